namespace QuaneVex.Agent
{
    /// <summary>
    /// Lifecycle states of an agent
    /// </summary>
    public enum AgentState
    {
        // The other names callers use are aliases of the value they mean. Within each value the
        // canonical name sits where Enum.ToString()'s binary search lands, so ToString() gives it.
        // runningInterval: the agent's timer is running (GenericContainer.removeAgent).
        /// <summary>
        /// Zero is the default, so a new or uninitialised state reads as Initiated.
        /// </summary>
        Initiated = 0,
        Active = 1,
        Running = 2,
        runningInterval = Running,
        Stopped = 3
    }
}
