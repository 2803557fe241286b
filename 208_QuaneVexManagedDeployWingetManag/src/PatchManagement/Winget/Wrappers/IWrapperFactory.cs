using Microsoft.Management.Deployment;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;

/// <summary>
/// Factory for creating wrapper instances.
/// </summary>
public interface IWrapperFactory
{
    /// <summary>
    /// Create a package wrapper instance from a catalog package.
    /// </summary>
    /// <param name="catalogPackage">A CatalogPackage instance.</param>
    /// <returns>Package wrapper instance that represents the catalog package.</returns>
    IPackageWrapper CreatePackageWrapper(CatalogPackage catalogPackage);
    /// <summary>
    /// Create a match result wrapper instance from a match result.
    /// </summary>
    /// <param name="matchResult">A MatchResult instance.</param>
    /// <returns>Match result wrapper instance that represents the match result.</returns>
    IMatchResultWrapper? CreateMatchResultWrapper(MatchResult matchResult);
    /// <summary>
    /// Create a package version info wrapper instance from a package version info.
    /// </summary>
    /// <param name="packageVersionInfo">A PackageVersionInfo instance.</param>
    /// <returns>Package version info wrapper instance that represents the package version info.</returns>
    IPackageVersionInfoWrapper? CreatePackageVersionInfoWrapper(PackageVersionInfo packageVersionInfo);
    /// <summary>
    /// This is the only single-item factory method here whose result is not nullable.
    /// </summary>
    IPackageVersionIdWrapper CreatePackageVersionIdWrapper(PackageVersionId packageVersionId);
    /// <summary>
    /// Create a package installer info wrapper instance from a package installer info.
    /// </summary>
    /// <param name="packageInstallerInfo">A PackageInstallerInfo instance.</param>
    /// <returns>Package installer info wrapper instance that represents the package installer info.</returns>
    IPackageInstallerInfoWrapper? CreatePackageInstallerInfoWrapper(PackageInstallerInfo packageInstallerInfo);
    /// <summary>
    /// Create an install options wrapper instance from an install options.
    /// </summary>
    /// <param name="installOptions">An InstallOptions instance.</param>
    /// <returns>Install options wrapper instance that represents the install options.</returns>
    IInstallOptionsWrapper CreateInstallOptionsWrapper(InstallOptions installOptions);
    /// <summary>
    /// Create new match result wrappers, given a list of match results.
    /// </summary>
    List<IMatchResultWrapper> CreateMatchResultWrappers(IEnumerable<MatchResult> matchResults);
}
