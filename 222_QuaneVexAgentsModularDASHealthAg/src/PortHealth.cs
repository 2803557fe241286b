namespace QuaneVex.Agents.ModularDASHealthAgent
{
    /// <summary>
    /// Operational Status of the port
    /// </summary>

    public enum PortHealth:int
    {

        /// <summary>
        /// OK (3) and Unused (2) are the only port health values accepted without error.
        /// </summary>
        Unknown = 1,

        Unused = 2,

        OK = 3,

        Warning = 4,

        Failure = 5,

        NotParticipating = 6,

        Initializing = 7,

        Bypass = 8

    }
} 
