using System.ComponentModel;

namespace Solrovio.WELRATO.Consts
{
    /// <summary>
    /// The process exit codes of welraTo, as Program.Main's comment lists them (0-6, 98-120). 324
    /// (Intern/Solrovio/Install.cs, Scan.cs) reads 5/9 as partly failed, 8 as success with reboot, 7 as
    /// extended logging and 10 as pending reboot; 329 (ScanJob, WelratoJob) treats every non-zero code as
    /// failure and 104 as "another instance".
    /// </summary>
    public enum ExitCode
    {
        /// <summary>Sentinel default of ExitCodeEvaluator.DetectSpecialExitCode; never an exit code.</summary>
        [Description("Exit code not determined")] Uninitialized = -1,
        [Description("Ok")] Success = 0,
        [Description("Invalid commandline parameter(s)")] CommandLineParameterParseError = 1,
        [Description("Invalid commandline parameter(s): a mandatory parameter is missing")] MissingMandatoryCommandLineParameter = 1,
        [Description("Input file doesn't exist")] MissingInputFile = 2,
        [Description("Error while reading input file")] InvalidInputFile = 3,
        [Description("Some installations failed")] SomeInstallationsFailed = 5,
        [Description("File IO error: failed to save the result file")] FailedToSaveResultFile = 6,
        [Description("File IO error: file not found")] FileNotFound = 6,
        [Description("Failed to initialize extended logging")] InitializeExtendedLoggingFailed = 7,
        [Description("Ok, reboot required")] SuccessRebootRequired = 8,
        [Description("Some installations failed, reboot required")] SomeInstallationsFailedRebootRequired = 9,
        [Description("Not executed because a reboot is pending")] NotExecutedPendingReboot = 10,
        [Description("Operation requires elevation, welraTo started as nonelevated process")] NotStartedAsAdministrator = 98,
        [Description("Unexpected exception")] UnexpectedError = 101,
        [Description("Operation failed: error during scan")] ErrorDuringScan = 102,
        [Description("Another instance of welraTo is already running")] OtherRunningInstanceDetected = 104,
        [Description("Json validation error")] JsonValidationError = 109,
        [Description("Required executable not found")] RequiredExecutableNotFound = 112,
        [Description("Failed because system is low on resources")] OutOfMemory = 115,
        [Description("Failed because WMI is corrupted")] WmiIsCorrupted = 116,
        [Description("Operation failed: error during download")] ErrorDuringDownload = 117,
        [Description("Operation failed: error during installation")] ErrorDuringInstall = 118,
        [Description("Cannot start service wuauserv")] CannotStartWuauserv = 119,
        [Description("Insecure directory")] InsecureContentInProgramFolder = 120,
        [Description("Cannot stop service wuauserv")] CannotStopWuauserv = 121,
        [Description("Some downloads failed")] SomeDownloadsFailed = 122,
        [Description("All downloads failed")] AllDownloadsFailed = 123,
        [Description("All installations failed")] AllInstallationsFailed = 124,
        [Description("All installations failed, reboot required")] AllInstallationsFailedRebootRequired = 125,
    }
}
