/*
 * Front for the wishlist worker used by the rest of the service. Callers start and stop it, ask
 * for a scan, or hand over a workload and await the reports. The hub feeds it each worker connect,
 * scan, result and disconnect together with the SignalR connection id, and OnWorkerConnected also
 * carries the session id the worker registered with.
 */
using Microsoft.Win32;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Enums;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.DataManagement;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Logging;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Rest;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement;

public interface IWishlistWorkerManager
{
    Task StartWorkerAsync();
    Task<ScanResultDTO> RequestScanAsync();
    Task<List<PackageWishlistResponseReportDTO>> SendWorkloadAndWaitAsync(List<WishlistWorkloadPackage> packages);
    void StopWorker();
    void OnWorkerConnected(string connectionId, uint sessionId);
    void OnWorkerScanResult(string connectionId, ScanResultDTO scanResult);
    void OnWorkerResult(string connectionId, List<PackageWishlistResponseReportDTO> results);
    void OnWorkerDisconnected(string connectionId);
}
