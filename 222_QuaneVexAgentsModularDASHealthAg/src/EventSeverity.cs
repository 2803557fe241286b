namespace QuaneVex.Agents.ModularDASHealthAgent
{
    /// <summary>
    /// Syslog granularity, for the event messages
    /// </summary>
    public enum EventSeverity : int
    {
        /// <summary>
        /// Lower numbers are more severe; the agent reports values below Notify (7).
        /// </summary>
        Unknown = 1,

        Emergency = 2,

        Alert = 3,

        Critical = 4,

        Error = 5,

        Warning = 6,
        /// <summary>
        /// Notify is the cut-off: this level and everything above it are ignored.
        /// </summary>
        Notify = 7,

        Info = 8,

        Debug = 9,

        Mark = 10

    }
} 
