using Microsoft.Management.Deployment;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;

/// <summary>
/// Interface for a Winget install options wrapper instance.
/// </summary>
public interface IInstallOptionsWrapper
{
    /// <summary>
    /// Indicates if the requirement to accept the source agreements should get skipped.
    /// </summary>
    bool AcceptPackageAgreements { get; set; }
    /// <summary>
    /// Gets or sets additional installer arguments to pass to the underlying installer.
    /// </summary>
    string AdditionalInstallerArguments { get; set; }
    /// <summary>
    /// Gets or sets replacement installer arguments to pass to the underlying installer.
    /// </summary>
    string ReplacementInstallerArguments { get; set; }
    /// <summary>
    /// Gets or sets a value indicating whether system restrictions should be ignored.
    /// </summary>
    bool Force { get; set; }
    /// <summary>
    /// Gets or sets the installer type to be used when installing the package.
    /// </summary>
    PackageInstallerType InstallerType { get; set; }
    /// <summary>
    /// Gets or sets the log output path to be used by the installed application.
    /// </summary>
    string LogOutputPath { get; set; }
    /// <summary>
    /// Gets or sets the mode to use when installing the package.
    /// </summary>
    PackageInstallMode PackageInstallMode { get; set; }
    /// <summary>
    /// Gets or sets the scope to use when installing the package.
    /// </summary>
    PackageInstallScope PackageInstallScope { get; set; }
    /// <summary>
    /// Gets or sets the package version ID that identifies the version to install.
    /// </summary>
    IPackageVersionIdWrapper? PackageVersionId { get; set; }
    /// <summary>
    /// Gets or sets the preferred install location to store the installed application.
    /// </summary>
    string PreferredInstallLocation { get; set; }
    /// <summary>
    /// Gets the underlying InstallOptions instance for the wrapped package version information.
    /// </summary>
    InstallOptions UnderlyingInstallOptions { get; }
}
