namespace QuaneVex.Agents.ArcServeHealthAgent
{
    /// <summary>
    /// Exit code the agent hands to ExecuteEventArgs; 0 is a completed run.
    /// </summary>
    public enum exitcode
    {
        SUCCESSFULL = 0
    }
}
