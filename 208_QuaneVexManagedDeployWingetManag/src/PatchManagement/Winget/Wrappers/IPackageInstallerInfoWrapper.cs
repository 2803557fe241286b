using Microsoft.Management.Deployment;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;

/// <summary>
/// Interface for a Winget package installer info wrapper instance.
/// </summary>
public interface IPackageInstallerInfoWrapper
{
    /// <summary>
    /// Gets the type of installer.
    /// </summary>
    PackageInstallerType InstallerType { get; }
    /// <summary>
    /// Gets the underlying PackageInstallerInfo instance for the wrapped package installer information.
    /// </summary>
    PackageInstallerInfo UnderlyingPackageInstallerInfo { get; }
}
