using Microsoft.Management.Deployment;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;

/// <summary>
/// Interface for a Winget package wrapper instance.
/// </summary>
public interface IPackageWrapper
{
    /// <summary>
    /// Gets the ID of the package.
    /// </summary>
    string Id { get; }
    /// <summary>
    /// Gets the name of the package.
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Gets the installed version information of the CatalogPackage.
    /// </summary>
    IPackageVersionInfoWrapper InstalledVersion { get; }
    /// <summary>
    /// Gets a list of available versions of the CatalogPackage.
    /// </summary>
    IReadOnlyList<IPackageVersionIdWrapper> AvailableVersions { get; }
    /// <summary>
    /// Gets a value indicating whether an update is available for the CatalogPackage. If there is, AvailableVersions can be used to retrieve the version.
    /// </summary>
    bool IsUpdateAvailable { get; }
    /// <summary>
    /// Gets the default install version information of the CatalogPackage.
    /// </summary>
    IPackageVersionInfoWrapper DefaultInstallVersion { get; }

    /// <summary>
    /// Gets package version information for a particular version, can return null if it does not exist.
    /// </summary>
    /// <param name="versionId">The version to get information about.</param>
    IPackageVersionInfoWrapper GetPackageVersionInfo(IPackageVersionIdWrapper versionId);
    /// <summary>
    /// Gets the underlying CatalogPackage instance for the wrapped package information.
    /// </summary>
    CatalogPackage UnderlyingCatalogPackage { get; }
}
