namespace QuaneVex.Agents.DatacoreHealthAgent
{
    /// <summary>
    /// Values 2 and 3 are not defined; Foreign continues at 5 and the following members count up
    /// from there.
    /// </summary>
    public enum DiskPoolStatus
    {
        OK = Running, // name the funcs use; before Running so ToString() gives Running
        Running = 0,
        Initializing = 1,
        MissingDisks = 4,
        Foreign,
        Removing,
        Offline,
        Unknown,
        FailedRedundancy,
        Suspended
    }

    public enum LogLevel
    {
        Trace = 0,
        Info,
        Warning,
        Error,
        Diagnostic
    }

    public enum LogicalDiskFailure
    {
        Undefined,
        Healthy,
        NoDiskAccess,
        OutOfMemory
    }

    public enum LogicalDiskStatus
    {
        Online,
        OK = Online, // name the funcs use; after Online so ToString() gives Online
        Offline,
        NotPresent,
        NotReady
    }

    /// <summary>
    /// Each state is a distinct power of two, so states can be combined; ALL equals 31.
    /// </summary>
    public enum MonitorState
    {
        Undefined = 1,
        Healthy = 2,
        Attention = 4,
        Warning = 8,
        Critical = 16,
        RestartRequired = 32, // a state the funcs report as healthy
        ALL = Undefined | Healthy | Attention | Warning | Critical
    }

    public enum PrecenseStatus
    {
        Unknown = 0,
        Present,
        NotPresent
    }

    /// <summary>
    /// Numbers are explicit, so casting an integer state to this enum depends on them staying
    /// fixed.
    /// </summary>
    public enum VDiskState
    {
        Online = 0,
        Offline = 1,
        FailedRedundancy = 2,
        Failed = 3,
        Unknown = 4
    }
}
