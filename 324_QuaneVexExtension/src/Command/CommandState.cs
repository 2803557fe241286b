namespace QuaneVex.Extension.Command
{
    /// <summary>
    /// Enum of possible command states
    /// </summary>
    internal enum CommandState
    {
        /// <summary>
        /// Order implies the lifecycle QUEUED, RUNNING, FINISHED; default(CommandState) is QUEUED.
        /// </summary>
        QUEUED,
        RUNNING,
        FINISHED
    }
}
