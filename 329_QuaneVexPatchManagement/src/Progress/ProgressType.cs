namespace QuaneVex.PatchManagement.Progress
{
    /// <summary>
    /// The progress message types a job posts to /{containerId}/job/{jobId}/progress (sent upper
    /// case by ProgressHandler): the job frame, one start/progress/finish triple per job kind, and
    /// one result per checked requirement.
    /// </summary>
    public enum ProgressType
    {
        JOB_START,
        JOB_FINISH,
        SCAN_START,
        SCAN_PROGRESS,
        SCAN_FINISH,
        DOWNLOAD_START,
        DOWNLOAD_PROGRESS,
        DOWNLOAD_FINISH,
        INSTALL_START,
        INSTALL_PROGRESS,
        INSTALL_FINISH,
        REQUIREMENT_FILE_EXISTS,
        REQUIREMENT_FILE_AGE,
        REQUIREMENT_FILE_HASH
    }
}
