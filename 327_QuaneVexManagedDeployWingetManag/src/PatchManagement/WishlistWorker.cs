/*
 * Starts a helper process inside a user session, waits for it to connect back over the SignalR
 * hub, then drives it with scan and workload requests and turns its replies into awaited results.
 * Each public request method takes a one-slot semaphore, replaces the matching
 * TaskCompletionSource, sends a hub message to the worker's connection and awaits that source with
 * a timeout. The public On* callbacks complete those sources. StartAsync must succeed first, since
 * both request methods refuse to run without a connection id. Disconnects and cleanup fault
 * pending sources so waiters end before their timeouts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;
using QuaneVex.ManagedDeploy.WingetManagementService.Services;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement;

/// <summary>
/// Session-bound worker that executes wishlist operations inside a user session.
/// The worker process is started in the session, connects back to the hub, and receives
/// commands (scan, workload execution) over that connection, answering with results.
/// </summary>
public class WishlistWorker : IWishlistWorker
{
    /// <summary>
    /// The connect and scan limits each bound one wait. The operation limit is per package and is
    /// multiplied by the package count in SendWorkloadAndWaitAsync.
    /// </summary>
    private static readonly TimeSpan WorkerConnectTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan WorkerScanTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan WorkerOperationTimeout = TimeSpan.FromMinutes(30);

    private readonly IHubContext<IntercomHub> _hubContext;
    /// <summary>
    /// One slot serializes start, scan, workload and stop, so only one request of any kind is
    /// pending at a time. The On* callbacks do not take this gate.
    /// </summary>
    private readonly SemaphoreSlim _workerGate = new(1, 1);

    /// <summary>
    /// These sources are replaced per request. Callbacks use TrySet*, so a second result for a
    /// source that is already completed is ignored.
    /// </summary>
    private TaskCompletionSource<string>? _workerConnectedTcs;
    private TaskCompletionSource<ScanResultDTO>? _scanResultTcs;
    private TaskCompletionSource<List<PackageWishlistResponseReportDTO>>? _workResultTcs;
    /// <summary>
    /// This is set only after the connect source completes. Null means not connected, which both
    /// request methods and IsRunning check.
    /// </summary>
    private string? _workerConnectionId;
    private Process? _workerProcess;

    public WishlistWorker(uint sessionId, IHubContext<IntercomHub> hubContext)
    {
        SessionId = sessionId;
        _hubContext = hubContext;
    }

    public uint SessionId { get; }
    public string? ConnectionId => _workerConnectionId;
    /// <summary>
    /// A worker whose process has exited counts as not running even if a connection id is still
    /// stored, so StartAsync launches a new one.
    /// </summary>
    public bool IsRunning => _workerConnectionId != null && _workerProcess is { HasExited: false };

    /// <summary>
    /// Starts the worker process and waits until it has connected back to the service hub.
    /// Does nothing if the worker of this session is already running.
    /// </summary>
    public async Task StartAsync()
    {
        await _workerGate.WaitAsync();
        try
        {
            if (IsRunning)
            {
                SELogger.LogDebug($"Worker for session {SessionId} already running, skipping start");
                return;
            }

            // Kills any leftover process and faults its pending sources, so an old worker does not
            // keep running beside the new one.
            CleanupWorker();

            // The sources are created before the process launches, so a connect callback that
            // arrives quickly already has a source to complete.
            _workerConnectedTcs = new TaskCompletionSource<string>();
            _scanResultTcs = new TaskCompletionSource<ScanResultDTO>();
            _workResultTcs = new TaskCompletionSource<List<PackageWishlistResponseReportDTO>>();
            _workerConnectionId = null;

            StartWorkerProcess();

            var connectionId = await WaitWithTimeout(
                _workerConnectedTcs.Task, WorkerConnectTimeout,
                $"Worker for session {SessionId} failed to connect");

            _workerConnectionId = connectionId;
            SELogger.LogInformation(
                $"Worker for session {SessionId} connected with connectionId: {connectionId}");
        }
        catch (Exception e)
        {
            SELogger.LogError($"Worker start failed for session {SessionId}: {e.GetType().Name} - {e.Message}");
            // Kills the launched process and clears state, then rethrows so the caller sees the
            // original exception, such as a TimeoutException from the connect wait.
            CleanupWorker();
            throw;
        }
        finally
        {
            _workerGate.Release();
        }
    }

    /// <summary>
    /// Asks the worker to run a scan and waits for its report.
    /// </summary>
    public async Task<ScanResultDTO> RequestScanAsync()
    {
        await _workerGate.WaitAsync();
        try
        {
            if (_workerConnectionId == null)
                throw new InvalidOperationException(
                    $"Worker for session {SessionId} is not connected. Call StartAsync first.");

            // A fresh source per scan keeps an earlier completed result from being returned again.
            _scanResultTcs = new TaskCompletionSource<ScanResultDTO>();

            await _hubContext.Clients.Client(_workerConnectionId)
                .SendAsync("RequestScan");

            SELogger.LogInformation($"Requested scan from worker for session {SessionId}");

            var result = await WaitWithTimeout(
                _scanResultTcs.Task, WorkerScanTimeout,
                $"Worker for session {SessionId} failed to report scan");

            // Packages may be null, in which case the count is logged as 0.
            SELogger.LogInformation(
                $"Worker scan for session {SessionId} completed with {result.Packages?.Count ?? 0} packages");
            return result;
        }
        catch (Exception e)
        {
            SELogger.LogError(
                $"Worker scan request failed for session {SessionId}: {e.GetType().Name} - {e.Message}");
            throw;
        }
        finally
        {
            _workerGate.Release();
        }
    }

    /// <summary>
    /// Dispatches the workload packages to the worker and awaits the execution report.
    /// </summary>
    public async Task<List<PackageWishlistResponseReportDTO>> SendWorkloadAndWaitAsync(
        List<WishlistWorkloadPackage> packages)
    {
        await _workerGate.WaitAsync();
        try
        {
            if (_workerConnectionId == null)
                throw new InvalidOperationException(
                    $"Worker for session {SessionId} is not connected. Call StartAsync first.");

            // A fresh source per workload, for the same reason as in RequestScanAsync.
            _workResultTcs = new TaskCompletionSource<List<PackageWishlistResponseReportDTO>>();

            await _hubContext.Clients.Client(_workerConnectionId)
                .SendAsync("ExecuteWorkload", packages);

            SELogger.LogInformation(
                $"Sent {packages.Count} workload packages to worker for session {SessionId}");

            // The timeout grows with the package count. Three packages give 90 minutes, and an
            // empty list still gets 30 minutes through Math.Max.
            var workTimeout = WorkerOperationTimeout * Math.Max(1, packages.Count);
            var results = await WaitWithTimeout(
                _workResultTcs.Task, workTimeout,
                $"Worker for session {SessionId} failed to report results within {workTimeout.TotalMinutes} minutes");

            SELogger.LogInformation($"Worker for session {SessionId} returned {results.Count} results");
            return results;
        }
        catch (TimeoutException e)
        {
            SELogger.LogError($"Worker operation timed out for session {SessionId}: {e.Message}");
            return CreateErrorReports(packages, $"Worker timed out: {e.Message}");
        }
        catch (Exception e)
        {
            SELogger.LogError(
                $"Worker execution failed for session {SessionId}: {e.GetType().Name} - {e.Message}");
            return CreateErrorReports(packages, $"Worker error: {e.Message}");
        }
        finally
        {
            _workerGate.Release();
        }
    }

    public void Stop()
    {
        // Stop is synchronous and waits up to two minutes. If the gate stays busy, cleanup runs
        // anyway, killing the process and faulting pending sources so the in-flight operation
        // ends.
        var acquired = _workerGate.Wait(TimeSpan.FromMinutes(2));
        if (!acquired)
        {
            SELogger.LogWarning(
                $"Timed out waiting for worker operations to finish before stopping worker for session {SessionId}");
        }

        try
        {
            CleanupWorker();
        }
        finally
        {
            // Releasing without having acquired would let another caller in early. It would also
            // push the holder's own later release past the maximum of one.
            if (acquired)
                _workerGate.Release();
        }
    }

    public void OnConnected(string connectionId)
    {
        SELogger.LogDebug($"WishlistWorker session {SessionId} notified: connected ({connectionId})");
        // Before the first start the source is null and the notification is ignored. After the
        // source completes, a repeated call has no effect.
        _workerConnectedTcs?.TrySetResult(connectionId);
    }

    public void OnScanResult(ScanResultDTO scanResult)
    {
        SELogger.LogDebug($"WishlistWorker session {SessionId} notified: scan result received");
        _scanResultTcs?.TrySetResult(scanResult);
    }

    public void OnResult(List<PackageWishlistResponseReportDTO> results)
    {
        SELogger.LogDebug($"WishlistWorker session {SessionId} notified: returned {results.Count} results");
        _workResultTcs?.TrySetResult(results);
    }

    public void OnDisconnected(string connectionId)
    {
        // Ignores disconnects from other connections and any disconnect while no connection id is
        // recorded.
        if (_workerConnectionId != connectionId) return;

        SELogger.LogWarning(
            $"Worker for session {SessionId} ({connectionId}) disconnected unexpectedly, failing pending tasks");

        // One exception instance faults all three sources. Sources that already completed are left
        // unchanged by TrySetException.
        var error = new InvalidOperationException("Worker disconnected before reporting results");
        _workerConnectedTcs?.TrySetException(error);
        _scanResultTcs?.TrySetException(error);
        _workResultTcs?.TrySetException(error);
        _workerConnectionId = null;
    }

    private void StartWorkerProcess()
    {
        // The worker executable is expected in the same directory as the running service
        // executable.
        var serviceDir = Path.GetDirectoryName(Environment.ProcessPath)
                         ?? throw new InvalidOperationException("Could not determine service executable directory");
        var exePath = Path.Combine(serviceDir, "ManagedDeploy.Worker.exe");

        SELogger.LogInformation($"Starting worker process for session {SessionId}: {exePath}");
        _workerProcess = UserProcessLauncher.StartAsUser(exePath, SessionId, null);

        // A null return or an immediate exit both count as a launch failure. StartAsync's catch
        // then cleans up.
        if (_workerProcess == null || _workerProcess.HasExited)
            throw new InvalidOperationException($"Failed to start worker process for session {SessionId}");

        SELogger.LogInformation($"Worker process for session {SessionId} started with PID: {_workerProcess.Id}");
    }

    private void CleanupWorker()
    {
        try
        {
            if (_workerProcess is { HasExited: false })
            {
                SELogger.LogInformation(
                    $"Killing worker process for session {SessionId}, PID: {_workerProcess.Id}");
                // Killing the whole tree also ends any processes the worker itself started.
                _workerProcess.Kill(entireProcessTree: true);
            }
        }
        catch (Exception e)
        {
            SELogger.LogWarning($"Error cleaning up worker process for session {SessionId}: {e.Message}");
        }
        finally
        {
            // This runs even when Kill throws, so the process handle and connection id are always
            // cleared.
            _workerProcess?.Dispose();
            _workerProcess = null;
            var stopError = new InvalidOperationException("Worker stopped before reporting results");
            _scanResultTcs?.TrySetException(stopError);
            _workResultTcs?.TrySetException(stopError);
            _workerConnectionId = null;
        }
    }

    private static List<PackageWishlistResponseReportDTO> CreateErrorReports(
        List<WishlistWorkloadPackage> packages, string message)
    {
        // Each report has Error status, LocalAction.None, start and end times both set to now, and
        // a single error message from WishlistWorker. Its installation user is resolved for user
        // scope.
        return packages.Select(p => new PackageWishlistResponseReportDTO(
            p.PackageId,
            p.Action,
            p.DesiredVersion,
            LocalAction.None,
            null,
            null,
            StatusCode.Error,
            DateTime.Now,
            DateTime.Now,
            [new PackageWishlistResponseReportMessageDTO("WishlistWorker", message, MessageSeverity.Error)],
            PackageWishlistResponseReportDTO.ResolveInstallationUser(InstallScope.User),
            null)).ToList();
    }

    private static async Task<T> WaitWithTimeout<T>(Task<T> task, TimeSpan timeout, string timeoutMessage)
    {
        // Races the task against a delay that never ends on its own and is cancelled once the
        // timeout passes. The awaited task itself is never cancelled.
        using var cts = new CancellationTokenSource(timeout);
        var completed = await Task.WhenAny(task, Task.Delay(Timeout.Infinite, cts.Token));

        if (completed == task)
        {
            // Stops the timer so it does not linger after the task has won.
            cts.Cancel();
            // Awaiting returns the result, or rethrows the task's exception, such as the
            // InvalidOperationException set on disconnect.
            return await task;
        }

        // Reached when the cancelled delay finishes first. SendWorkloadAndWaitAsync catches this
        // exception type to build error reports.
        throw new TimeoutException(timeoutMessage);
    }
}
