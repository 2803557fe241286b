namespace QuaneVex.Extension.Intern.Solrovio
{
    /// <summary>
    /// Supported solrovio updates commands
    /// </summary>
    internal enum Commands
    {
        /// <summary>
        /// The member names are matched against the text solrovio updates uses, so casing and
        /// spelling must stay as is.
        /// </summary>
        Scan,
        Install
    }

    /// <summary>
    /// Command parameters with the exact same names as overgiven from solrovio updates
    /// </summary>
    internal enum Parameters
    {
        /// <summary>
        /// Names must match solrovio updates exactly; renaming a member breaks parameter lookup.
        /// </summary>
        Command,
        JobId,
        ClientId,
        FileName,
        InstallFile,
        ScanFile,
        AutoScan,
        DryRun,
        Verbose,
        TimeoutPatchInstall,
        TimeoutMswInstall,
        FileDepotUrl,
        FileDepotRetentionTime
    }

    /// <summary>
    /// Return codes of solrovio updates
    /// </summary>
    internal enum ReturnCode
    {
        /// <summary>
        /// Implicit values from 0 (Success) to 12 (FailedToSaveResultFile) are taken as process
        /// exit codes, so order must not change and new codes go at the end.
        /// </summary>
        Success,
        MissingMandatoryParameter,
        MissingInputFile,
        PermissionError,
        ProgramError,
        InstallationErrorOneOrMoreFailed,
        ProgramErrorOtherbRCTRunning,
        ProgramErrorInitLoggingFailed,
        /// <summary>
        /// SuccessRebootRequired is 8, so treating only 0 as success would report it as a failure.
        /// </summary>
        SuccessRebootRequired,
        InstallationErrorReboot,
        PendingRebootDetected,
        CorruptedWsusCab,
        FailedToSaveResultFile
    }
}
