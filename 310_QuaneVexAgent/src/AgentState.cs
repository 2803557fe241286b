namespace QuaneVex.Agent
{
    /// <summary>
    /// Lifecycle states of an agent
    /// </summary>
    public enum AgentState
    {
        /// <summary>
        /// Zero is the default, so a new or uninitialised state reads as Initiated.
        /// </summary>
        Initiated = 0,
        Active = 1,
        Running = 2,
        Stopped = 3
    }
}
