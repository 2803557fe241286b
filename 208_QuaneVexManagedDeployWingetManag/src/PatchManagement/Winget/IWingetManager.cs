using Microsoft.Management.Deployment;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget;

/// <summary>
/// Contract for scanning, resolving and changing packages. Every change operation returns one
/// report entry for its target.
/// </summary>
public interface IWingetManager
{
    /// <summary>
    /// Creates a system scan of all installed packages, with in-depth information about their location and context.
    /// </summary>
    /// <returns>Returns an instance of <see cref="ScanResultDTO"/>.</returns>
    Task<ScanResultDTO> CreateSystemScan();
    /// <summary>
    /// Resolves the versions in the Wishlist with their corresponding catalog packages.
    /// </summary>
    /// <param name="wishlist">The wishlist entries.</param>
    Task<List<WishlistWorkloadPackage>> ResolveVersions(PackageWishlistDTO wishlist);

    /// <summary>
    /// Returns one match wrapper per installed package found. The force flag is passed through to
    /// the implementation.
    /// </summary>
    List<IMatchResultWrapper> ScanInstalledPackages(bool force = false);

    /// <summary>
    /// Searches the Winget catalog for a package by package ID.
    /// </summary>
    /// <param name="packageId">The desired package ID.</param>
    /// <returns>Returns an instance of <see cref="IPackageWrapper"/>.</returns>
    Task<IPackageWrapper?> FindPackageByID(string packageId);
    /// <summary>
    /// Gets the default installation options for installing packages in the Winget catalog.
    /// </summary>
    /// <returns>Returns a working instance of <see cref="InstallOptions"/>.</returns>
    InstallOptions GetDefaultInstallOptions();
    /// <summary>
    /// Unlike install and update, uninstall works with the raw WinGet options type rather than a
    /// wrapper.
    /// </summary>
    UninstallOptions GetDefaultUninstallOptions();

    /// <summary>
    /// Each call yields a single report describing what was done for the given wishlist target.
    /// </summary>
    Task<PackageWishlistResponseReportDTO> InstallPackage(IPackageWrapper package, IInstallOptionsWrapper options, WishlistWorkloadPackage target);
    Task<PackageWishlistResponseReportDTO> UpdatePackage(IPackageWrapper package, IInstallOptionsWrapper options, WishlistWorkloadPackage target);
    Task<PackageWishlistResponseReportDTO> UninstallPackage(IPackageWrapper package, UninstallOptions options, WishlistWorkloadPackage target);
}
