namespace QuaneVex.Agents.Helpers.EventLog
{
    /// <summary>The logon types of the Security log's logon events (4624 LogonType), by number.</summary>
    public enum LogonType
    {
        SystemOnly = 0,
        Unknown = 1,
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        Unlock = 7,
        NetworkClearText = 8,
        NewCredentials = 9,
        RemoteInteractive = 10,
        CachedInteractive = 11
    }
}
