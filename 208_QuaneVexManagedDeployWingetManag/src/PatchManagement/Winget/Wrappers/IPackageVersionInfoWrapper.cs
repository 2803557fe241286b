using Microsoft.Management.Deployment;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;

/// <summary>
/// Interface for a Winget package version information wrapper instance.
/// </summary>
public interface IPackageVersionInfoWrapper
{
    /// <summary>
    /// Gets the version.
    /// </summary>
    string Version { get; }
    /// <summary>
    /// Compares a version string to the version of this IPackageVersionInfo and returns the result.
    /// </summary>
    /// <param name="otherVersion">Version of package to compare to this one.</param>
    /// <returns>Result of the version comparison.</returns>
    CompareResult CompareToVersion(string otherVersion);
    /// <summary>
    /// Gets the underlying PackageVersionInfo instance for the wrapped package version information.
    /// </summary>
    PackageVersionInfo UnderlyingPackageVersionInfo { get; }
    /// <summary>
    /// Determines if there is an applicable installer for the specified options.
    /// </summary>
    /// <param name="options">The installation options.</param>
    /// <returns>True if there is an applicable installer; otherwise, false.</returns>
    bool HasApplicableInstaller(IInstallOptionsWrapper options);
    /// <summary>
    /// Gets the applicable installer for the specified options.
    /// </summary>
    /// <param name="options">The installation options.</param>
    /// <returns>The applicable installer, or null if none found.</returns>
    IPackageInstallerInfoWrapper? GetApplicableInstaller(IInstallOptionsWrapper options)
;
}
