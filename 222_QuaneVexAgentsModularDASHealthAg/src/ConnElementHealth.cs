namespace QuaneVex.Agents.ModularDASHealthAgent
{
    /// <summary>
    /// Operational Status of the device
    /// </summary>

    public enum ConnElementHealth:int
    {

        /// <summary>
        /// Values match the raw integers read from the table; a value outside 1 to 5 still casts.
        /// </summary>
        Unknown = 1,

        Unused = 2,

        OK = 3,

        Warning = 4,

        Failed = 5

    }
} 
