using Microsoft.Management.Deployment;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;

/// <summary>
/// Interface for a Winget package version ID wrapper instance.
/// </summary>
public interface IPackageVersionIdWrapper
{
    /// <summary>
    /// Gets the version.
    /// </summary>
    string Version { get; }
    /// <summary>
    /// Gets the underlying PackageVersionId instance for the wrapped package version ID information.
    /// </summary>
    PackageVersionId UnderlyingPackageVersionId { get; }
}
