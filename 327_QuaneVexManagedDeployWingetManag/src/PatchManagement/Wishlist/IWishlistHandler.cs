/*
 * Declares a three-stage enum for OS updates and the async contract a wishlist handler fulfils:
 * scanning, filling in installed versions, validating a response, and turning a wishlist into a
 * response.
 */
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Models;
using Microsoft.Win32;
using System.Text.Json;
using WUApiLib;
using WindowsPackageManager.Interop;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;
/// <summary>
/// Members take the values 0, 1 and 2 in the order declared, so reordering them changes any stored
/// numeric value.
/// </summary>
public enum OSUpdateStage
{
    Discovery,
    Download,
    Installation
}
public interface IWishlistHandler
{
    Task<ScanResultDTO> CreateCombinedScanAsync();
    /// <summary>
    /// Returns a list of the same report type it receives.
    /// </summary>
    Task<List<PackageWishlistResponseReportDTO>> DefineInstalledVersionAsync(List<PackageWishlistResponseReportDTO> resultsList);
    Task ValidateWishlistProcessingAsync(PackageWishlistResponseDTO response);
    Task<PackageWishlistResponseDTO> HandleWishlist(PackageWishlistDTO wishlist);
}
