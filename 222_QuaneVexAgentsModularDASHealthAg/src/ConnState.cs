namespace QuaneVex.Agents.ModularDASHealthAgent
{
    /// <summary>
    /// Interface state for a ConnUnitPort
    /// </summary>

    public enum ConnState:int
    {

        /// <summary>
        /// Online (2) is the only state treated as healthy for units and ports.
        /// </summary>
        Unknown = 1,

        Online = 2,

        Offline = 3,

        Bypassed = 4

    }
} 
