namespace QuaneVex.Extension.Intern
{
    /// <summary>
    /// Generic state enum of a job.
    /// </summary>
    internal enum JobState
    {
        /// <summary>
        /// State in which the handler for this job has not checked for prerequisites and hasn't delegated the job to the subsequent component yet.
        /// </summary>
        Created,

        /// <summary>
        /// State of a job thats prerequisites have been checked and that has been sent onto the subsequent component but the result has not arrived yet.
        /// </summary>
        Queued,

        /// <summary>
        /// Job execution has been started already.
        /// </summary>
        Running,

        /// <summary>
        /// Job has finished successfully. This is the desired final state.
        /// </summary>
        Successful,

        /// <summary>
        /// Job has failed. This is not the desired final state.
        /// </summary>
        Failed,

        /// <summary>
        /// Job has been cancelled.
        /// </summary>
        Cancelled,

        /// <summary>
        /// Job has been deleted before being executed, e.g. if a job is too old.
        /// </summary>
        Deleted,
        Rescheduled,
    }

    /// <summary>
    /// Possible actions that can be executed after the job finished.
    /// </summary>
    internal enum PostAction
    {
        /// <summary>
        /// No action defined.
        /// </summary>
        NOTHING,

        /// <summary>
        /// Reboot machine after job has finished.
        /// </summary>
        REBOOT,

        /// <summary>
        /// Shutdown machine after job has finished.
        /// </summary>
        SHUTDOWN,

        /// <summary>
        /// Reboot and shutdown machine after job has finished.
        /// </summary>
        REBOOT_SHUTDOWN
    }
}
