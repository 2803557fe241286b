/*
 * Serves as the SignalR hub that the client and the worker processes call into. Client calls pass
 * a new token or init data on to IComService and a shutdown request on to IShutdownHandler.
 * Workers register with a session id and report scans and results, which go to
 * IWishlistWorkerManager keyed by connection id. A shared set records which connections registered
 * as workers, so on disconnect a worker is reported to the manager while any other connection ends
 * the service.
 */
using Microsoft.AspNetCore.SignalR;
using QuaneVex.Logger;
using QuaneVex.SmartDeploy.Intercom;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Communication;

public class IntercomHub: Hub
{
    /// <summary>
    /// Static because SignalR creates a hub instance per invocation, so an instance field would not
    /// outlive the call; every access takes _workerLock since connects and disconnects can run
    /// concurrently.
    /// </summary>
    private static readonly HashSet<string> _workerConnections = new();
    private static readonly object _workerLock = new();
    private const string WorkerGroupName = "Workers";

    private readonly IComService _comService;
    private readonly IShutdownHandler _shutdownHandler;
    private readonly IWishlistWorkerManager _workManager;

    public IntercomHub(IComService comService, IShutdownHandler shutdownHandler, IWishlistWorkerManager workManager)
    {
        _comService = comService;
        _shutdownHandler = shutdownHandler;
        _workManager = workManager;

        SELogger.LogDebug("SignalR IntercomHub created");
    }

    public void NewToken(string token) 
    {
        SELogger.LogInformation("Received new authentication token from client");

        _comService.UpdateToken(token);
    }

    public void InitData(InitData data)
    {
        SELogger.LogInformation("Received initialization data for container " + data.ContainerId);

        _comService.Initialize(data);
    }

    public void Shutdown(ShutdownRequest request)
    {
        SELogger.LogInformation("Client shutdown requested with reason: " + request.Reason);

        // Exit code 0 marks a requested shutdown, while OnDisconnectedAsync uses 1 when a
        // connection that never registered as a worker drops.
        _shutdownHandler.ShutdownEnvironment(0);
    }

    public async Task WorkerRegister(int sessionId)
    {
        var connectionId = Context.ConnectionId;
        SELogger.LogInformation($"Worker registered: {connectionId} for session {sessionId}");

        lock (_workerLock)
        {
            _workerConnections.Add(connectionId);
        }

        await Groups.AddToGroupAsync(connectionId,WorkerGroupName); // create group needed to send messages to workers specifically

        _workManager.OnWorkerConnected(connectionId, (uint)sessionId);
    }

    public void WorkerReportScan(ScanResultDTO scanResult)
    {
        // A scan whose Packages list is null is logged as having 0 packages and is still forwarded
        // unchanged.
        SELogger.LogInformation($"Worker {Context.ConnectionId} reported scan with {scanResult.Packages?.Count ?? 0} packages");
        _workManager.OnWorkerScanResult(Context.ConnectionId, scanResult);
    }

    public void WorkerReportResult(List<PackageWishlistResponseReportDTO> results)
    {
        SELogger.LogInformation($"Worker {Context.ConnectionId} reported {results.Count} workload results");
        _workManager.OnWorkerResult(Context.ConnectionId, results);
    }

    public override Task OnConnectedAsync() 
    {
        SELogger.LogDebug("SignalR client connected: " + Context.ConnectionId);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        string connectionId = Context.ConnectionId;

        SELogger.LogInformation("SignalR client disconnected: " + connectionId);

        if (exception != null)
        {
            // Log the complete exception details to help diagnose connection issues
            SELogger.LogWarning($"Client disconnection included exception: {exception.GetType().Name} - {exception.Message}");
            SELogger.LogDebug($"Client disconnection exception stack trace: {exception}");
        }

        bool isWorker;
        lock (_workerLock)
        {
            // Remove returns true only for a connection that went through WorkerRegister, so one
            // locked call both tests and forgets it.
            isWorker = _workerConnections.Remove(connectionId);
        }

        if (isWorker)
        {
            SELogger.LogInformation($"Worker {connectionId} disconnected");
            _workManager.OnWorkerDisconnected(connectionId);
            return base.OnDisconnectedAsync(exception);
        }

        // Give a short grace period for any pending operations
        _ = Task.Run(async () =>
        {
            await Task.Delay(3000);
            SELogger.LogInformation("Initiating graceful shutdown after client disconnection");
            _shutdownHandler.ShutdownEnvironment(1);
        });

        return base.OnDisconnectedAsync(exception);
    }
}
