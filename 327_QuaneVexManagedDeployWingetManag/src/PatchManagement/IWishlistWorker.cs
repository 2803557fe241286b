/*
 * Describes one worker bound to a session: StartAsync launches it and Stop ends it,
 * RequestScanAsync and SendWorkloadAndWaitAsync return the same types that arrive through
 * OnScanResult and OnResult, and OnConnected and OnDisconnected carry its connection id, which
 * stays null until one is known.
 */
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Logging;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement;

public interface IWishlistWorker
{
    uint SessionId { get; }

    string? ConnectionId { get; }
    bool IsRunning { get; }

    Task StartAsync();
    Task<ScanResultDTO> RequestScanAsync();
    Task<List<PackageWishlistResponseReportDTO>> SendWorkloadAndWaitAsync(List<WishlistWorkloadPackage> packages);
    void Stop();

    void OnConnected(string connectionId);
    void OnScanResult(ScanResultDTO scanResult);
    void OnResult(List<PackageWishlistResponseReportDTO> results);
    void OnDisconnected(string connectionId);
}
