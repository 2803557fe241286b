namespace QuaneVex.ManagedDeploy.WingetManagementService.Options;

/// <summary>
/// The settings section "ManagedDeployOptions" that the services take as
/// IOptions&lt;ManagedDeployOptions&gt;. The defaults here are what the embedded
/// Assets/ManagedDeployConfig.json falls back to: its entries are "default", which
/// ManagedDeployLocalConfigHelper.AddJsonFileWithFilteredDefaults removes, so these values apply
/// unless the local ManagedDeployConfig.json sets others.
/// </summary>
public class ManagedDeployOptions
{
    public const string SectionName = "ManagedDeployOptions";

    /// <summary>Minutes between two package update cycles.</summary>
    public int MinsBetweenRuns { get; set; } = 60;

    /// <summary>Hours between two OS update cycles.</summary>
    public int HoursBetweenOSUpdateRuns { get; set; } = 24;

    /// <summary>Free space (MB) the system drive must have before an install or a downgrade.</summary>
    public int MinDiskFreeInMB { get; set; } = 2048;

    /// <summary>Time limit of one winget install, update or uninstall, in minutes (must be positive).</summary>
    public int WingetOpTimeoutInMins { get; set; } = 30;

    /// <summary>Folder for the installers' own logs; a missing folder falls back to %TEMP%\ManagedDeploy\InstallerLogs.</summary>
    public string PathForInstallerLog { get; set; } = @"C:\ProgramData\quanevex\ManagedDeploy\InstallerLogs";

    /// <summary>Failed attempts for one package and desired version after which WishlistStatusTracker stops trying.</summary>
    public int MaxAttempts { get; set; } = 3;

    /// <summary>File in which WishlistStatusDBContext keeps unsent results and attempt counts.</summary>
    public string StatusDatabasePath { get; set; } = "WishlistStatus.json";
}
