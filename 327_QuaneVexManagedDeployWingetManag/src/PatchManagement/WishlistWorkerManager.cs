/*
 * Keeps one wishlist worker per active user session, indexed both by session id and by hub
 * connection id. StartWorkerAsync brings the worker set in line with the sessions that are active
 * now: it drops workers whose session ended or that stopped, then starts new workers in parallel.
 * Scan and workload requests go to every running worker and combine the answers. Hub callbacks
 * reach the right worker through the connection map. A semaphore runs the public operations one at
 * a time, and the callbacks take only the dictionary lock, so they can run while a gated operation
 * is awaiting workers.
 */
using Microsoft.AspNetCore.SignalR;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Interfaces;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;
using QuaneVex.ManagedDeploy.WingetManagementService.Services;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement;

public class WishlistWorkerManager : IWishlistWorkerManager
{
    /// <summary>
    /// Handed to every worker built by CreateWorker.
    /// </summary>
    private readonly IHubContext<IntercomHub> _hubContext;

    /// <summary>
    /// Main registry with at most one worker per session, and the set that every enumeration reads.
    /// </summary>
    private readonly Dictionary<uint, IWishlistWorker> _workersBySession = new();
    /// <summary>
    /// Filled only by OnWorkerConnected and uses ordinal comparison, so connection ids must match
    /// exactly.
    /// </summary>
    private readonly Dictionary<string, IWishlistWorker> _workersByConnection = new(StringComparer.Ordinal);

    /// <summary>
    /// Count of one, so start, scan, workload and stop never overlap.
    /// </summary>
    private readonly SemaphoreSlim _managerGate = new(1, 1);
    /// <summary>
    /// Guards both dictionaries; it is held only for dictionary access and never across an await or
    /// a Stop/OnConnected call.
    /// </summary>
    private readonly object _lookupLock = new();

    public WishlistWorkerManager(IHubContext<IntercomHub> hubContext)
    {
        _hubContext = hubContext;
    }

    public async Task StartWorkerAsync()
    {
        await _managerGate.WaitAsync();
        try
        {
            uint[] activeSessions = GetActiveUserSessionIds();
            SELogger.LogInformation($"Starting workers for {activeSessions.Length} active user session(s)");

            // Stop workers for sessions that are no longer active (e.g. user logged off)
            var activeSet = new HashSet<uint>(activeSessions);
            List<IWishlistWorker> stale;
            lock (_lookupLock)
            {
                // A worker is stale if its session is gone or it is no longer running. ToList
                // copies it out so RemoveWorker can change the dictionary without breaking this
                // enumeration.
                stale = _workersBySession.Values
                    .Where(w => !activeSet.Contains(w.SessionId) || !w.IsRunning)
                    .ToList();
            }
            foreach (IWishlistWorker worker in stale) RemoveWorker(worker);

            // Create and start workers for new sessions
            List<uint> sessionsToStart;
            lock (_lookupLock)
            {
                // Distinct stops duplicate session ids from starting two workers. For example,
                // active [1,2,2] with session 1 running gives [2].
                sessionsToStart = activeSessions
                    .Where(sessionId => !_workersBySession.ContainsKey(sessionId) || !_workersBySession[sessionId].IsRunning)
                    .Distinct()
                    .ToList();
            }

            var startTasks = new List<Task>();
            foreach (uint sessionId in sessionsToStart)
            {
                // The worker is registered before it starts, so an OnWorkerConnected arriving
                // during StartAsync finds it by session.
                IWishlistWorker worker = CreateWorker(sessionId);
                lock (_lookupLock)
                {
                    _workersBySession[sessionId] = worker;
                }
                // StartWorkerSafeAsync catches start failures, so one bad session cannot fault
                // WhenAll.
                startTasks.Add(StartWorkerSafeAsync(worker));
            }

            if (startTasks.Count > 0)
                await Task.WhenAll(startTasks);

            int running;
            lock (_lookupLock) running = _workersBySession.Values.Count(w => w.IsRunning);
            // Partial success is accepted, and the call throws only when no worker is running. The
            // finally block still releases the gate.
            if (running == 0)
            {
                throw new InvalidOperationException("No workers connected. Failed to start workers for any active session.");
            }

            SELogger.LogInformation($"Workers ready: {running} connected");
        }
        finally
        {
            _managerGate.Release();
        }
    }

    public async Task<ScanResultDTO> RequestScanAsync()
    {
        await _managerGate.WaitAsync();
        try
        {
            List<IWishlistWorker> workers = GetRunningWorkers();
            if (workers.Count == 0)
                throw new InvalidOperationException("No workers are connected. Call StartWorkerAsync first.");

            // A worker whose scan fails gives a new ScanResultDTO instead of an exception, so the
            // other workers' results still merge.
            var scanTasks = workers.Select(worker => RequestScanSafeAsync(worker)).ToArray();
            ScanResultDTO[] results = await Task.WhenAll(scanTasks);
            return MergeScanResults(results);
        }
        finally
        {
            _managerGate.Release();
        }
    }

    public async Task<List<PackageWishlistResponseReportDTO>> SendWorkloadAndWaitAsync(List<WishlistWorkloadPackage> packages)
    {
        await _managerGate.WaitAsync();
        try
        {
            List<IWishlistWorker> workers = GetRunningWorkers();
            if (workers.Count == 0)
                throw new InvalidOperationException("No workers are connected. Call StartWorkerAsync first.");

            // Every worker gets the same package list. There is no per-worker catch, so one
            // failure faults WhenAll and the exception propagates after the gate is released.
            var workloadTasks = workers.Select(w => w.SendWorkloadAndWaitAsync(packages)).ToArray();
            List<PackageWishlistResponseReportDTO>[] results = await Task.WhenAll(workloadTasks);

            // Reports are joined in worker order without deduplication, unlike scan packages.
            List<PackageWishlistResponseReportDTO> combined = results.SelectMany(r => r).ToList();
            SELogger.LogInformation($"Combined workload results from {workers.Count} worker(s): {combined.Count} reports");
            return combined;
        }
        finally
        {
            _managerGate.Release();
        }
    }

    public void StopWorker()
    {
        // Waits at most two minutes and stops the workers even on timeout. In that case it skips
        // Release, so the semaphore count never rises above one.
        bool acquired = _managerGate.Wait(TimeSpan.FromMinutes(2));
        if (!acquired)
        {
            SELogger.LogWarning("Timed out waiting for manager operations to finish before stopping workers");
        }

        try
        {
            List<IWishlistWorker> workers;
            lock (_lookupLock)
            {
                // Both maps are cleared before Stop, so later callbacks for these connections find
                // no worker and are dropped with a warning.
                workers = _workersBySession.Values.ToList();
                _workersBySession.Clear();
                _workersByConnection.Clear();
            }

            foreach (IWishlistWorker worker in workers)
            {
                try
                {
                    // Each Stop is isolated so one failure does not leave the rest running.
                    worker.Stop();
                }
                catch (Exception ex)
                {
                    SELogger.LogWarning($"Error stopping worker for session {worker.SessionId}: {ex.Message}");
                }
            }
        }
        finally
        {
            if (acquired)
                _managerGate.Release();
        }
    }

    public void OnWorkerConnected(string connectionId, uint sessionId)
    {
        SELogger.LogDebug($"WishlistWorkerManager notified: worker connected ({connectionId}) for session {sessionId}");

        IWishlistWorker? worker;
        lock (_lookupLock)
        {
            // A connection for a session with no registered worker is logged and never mapped, so
            // its later results are ignored.
            if (!_workersBySession.TryGetValue(sessionId, out worker))
            {
                SELogger.LogWarning($"Received connection {connectionId} for unknown session {sessionId}");
                return;
            }
            // A repeated connection id overwrites its previous mapping.
            _workersByConnection[connectionId] = worker;
        }
        worker.OnConnected(connectionId);
    }

    public void OnWorkerScanResult(string connectionId, ScanResultDTO scanResult)
    {
        IWishlistWorker? worker = FindWorkerByConnection(connectionId);
        if (worker == null)
        {
            SELogger.LogWarning("Received scan result from unknown connection " + connectionId);
            return;
        }

        SELogger.LogDebug($"WishlistWorkerManager notified: scan result from session {worker.SessionId}");
        worker.OnScanResult(scanResult);
    }

    public void OnWorkerResult(string connectionId, List<PackageWishlistResponseReportDTO> results)
    {
        IWishlistWorker? worker = FindWorkerByConnection(connectionId);
        if (worker == null)
        {
            SELogger.LogWarning("Received workload result from unknown connection " + connectionId);
            return;
        }

        SELogger.LogDebug($"WishlistWorkerManager notified: worker session {worker.SessionId} returned {results.Count} results");
        worker.OnResult(results);
    }

    public void OnWorkerDisconnected(string connectionId)
    {
        IWishlistWorker? worker;
        lock (_lookupLock)
        {
            // The lookup and removal happen as one step. Unknown connections return silently, and
            // the session entry stays so the next StartWorkerAsync can judge it by IsRunning.
            if (!_workersByConnection.Remove(connectionId, out worker))
                return;
        }

        SELogger.LogWarning($"Worker {connectionId} (session {worker.SessionId}) disconnected");
        worker.OnDisconnected(connectionId);
    }

    private async Task StartWorkerSafeAsync(IWishlistWorker worker)
    {
        try
        {
            await worker.StartAsync();
        }
        catch (Exception e)
        {
            SELogger.LogError($"Failed to start worker for session {worker.SessionId}: {e.GetType().Name} - {e.Message}");
            // Removing the failed worker keeps it out of the running count and lets the next
            // StartWorkerAsync create a new one.
            RemoveWorker(worker);
        }
    }

    private static async Task<ScanResultDTO> RequestScanSafeAsync(IWishlistWorker worker)
    {
        try
        {
            return await worker.RequestScanAsync();
        }
        catch (Exception ex)
        {
            SELogger.LogWarning($"Scan failed for session {worker.SessionId}: {ex.GetType().Name} - {ex.Message}");
            return new ScanResultDTO();
        }
    }

    private List<IWishlistWorker> GetRunningWorkers()
    {
        lock (_lookupLock)
        {
            // Returns a copy so callers can iterate and await without holding the lock.
            return _workersBySession.Values.Where(w => w.IsRunning).ToList();
        }
    }

    private IWishlistWorker? FindWorkerByConnection(string connectionId)
    {
        lock (_lookupLock)
        {
            return _workersByConnection.TryGetValue(connectionId, out var worker) ? worker : null;
        }
    }

    private void RemoveWorker(IWishlistWorker worker)
    {
        lock (_lookupLock)
        {
            _workersBySession.Remove(worker.SessionId);
            // Removes the worker's current connection first, then sweeps any other entries that
            // point to the same instance by reference, such as ids left from earlier connections.
            if (worker.ConnectionId != null)
                _workersByConnection.Remove(worker.ConnectionId);
            // Also remove any connection entries pointing to this worker (idempotent)
            foreach (var kvp in _workersByConnection.Where(kvp => kvp.Value == worker).ToList())
                _workersByConnection.Remove(kvp.Key);
        }

        // Stop runs outside the lock, and its failure is only logged.
        try { worker.Stop(); }
        catch (Exception ex)
        {
            SELogger.LogWarning($"Error stopping worker for session {worker.SessionId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Virtual so a subclass can supply its own session source.
    /// </summary>
    protected virtual uint[] GetActiveUserSessionIds()
    {
        return UserProcessLauncher.GetActiveUserSessionIds();
    }

    /// <summary>
    /// Virtual so a subclass can supply its own workers.
    /// </summary>
    protected virtual IWishlistWorker CreateWorker(uint sessionId)
    {
        return new WishlistWorker(sessionId, _hubContext);
    }

    private static ScanResultDTO MergeScanResults(IEnumerable<ScanResultDTO> results)
    {
        // CreatedAt is local time at merge, not any worker's scan time.
        var merged = new ScanResultDTO
        {
            CreatedAt = DateTime.Now,
            Packages = []
        };

        // Deduplicates by PackageIdentifier ignoring case, and the first occurrence wins. If
        // worker A reports "Foo.Bar" and worker B reports "foo.bar", only A's entry is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ScanResultDTO result in results)
        {
            // Results with no package list are skipped entirely, including their ContainerId.
            if (result.Packages == null) continue;
            // The first non-empty ContainerId among the results is kept.
            if (string.IsNullOrEmpty(merged.ContainerId) && !string.IsNullOrEmpty(result.ContainerId))
                merged.ContainerId = result.ContainerId;
            foreach (ScanPackageDTO pkg in result.Packages)
            {
                if (seen.Add(pkg.PackageIdentifier))
                    merged.Packages.Add(pkg);
            }
        }

        SELogger.LogInformation($"Merged user-context scan: {merged.Packages.Count} unique packages");
        return merged;
    }
}
