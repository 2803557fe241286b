/*
 * Runs package-wishlist and OS-update cycles in the background of the host. Startup returns at
 * once while a background task waits for the communication service, sends a combined scan, resends
 * stored wishlist results, runs one package cycle and only then creates the two timers. Each
 * package cycle fetches the wishlist, resends leftover stored results, handles the new wishlist,
 * rescans, sends both reports and clears the result store. A bool flag per cycle makes a tick that
 * arrives while that same cycle is marked running get dropped, though the package and OS cycles
 * can run at the same time. Stopping disables the timers, and disposing releases them.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;
using QuaneVex.ManagedDeploy.WingetManagementService.Options;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;
using System.Text.Json;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement
{
    public class PatchManagementService : IHostedService, IDisposable
    {
        /// <summary>
        /// Both timers stay null until the first package cycle has finished, so every use outside
        /// the startup task goes through a null-conditional call.
        /// </summary>
        private Timer? _packageTimer = null;
        private Timer? _osUpdateTimer = null;

        private readonly IWishlistHandler _wishlistHandler;
        private readonly IOSUpdateHandler _osUpdateHandler;
        private readonly IComService _com;
        private readonly WishlistStatusDBContext _statusDBContext;
        private readonly ManagedDeployOptions _options;

        /// <summary>
        /// Each flag is set when its cycle starts and cleared when it ends, and a timer tick that
        /// finds it set is logged and dropped rather than queued.
        /// </summary>
        private bool _isRunningPackageUpdate;
        private bool _isRunningOSUpdate;

        public PatchManagementService(IWishlistHandler wishlistHandler, IOptions<ManagedDeployOptions> options, IComService comService, WishlistStatusDBContext statusDBContext, IShutdownHandler shutdownHandler, IOSUpdateHandler osUpdateHandler)
        {
            _wishlistHandler = wishlistHandler ?? throw new ArgumentNullException(nameof(wishlistHandler));
            _com = comService ?? throw new ArgumentNullException(nameof(comService));
            // Throws if either the options wrapper or its Value is null.
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _statusDBContext = statusDBContext ?? throw new ArgumentNullException(nameof(statusDBContext));
            _osUpdateHandler = osUpdateHandler ?? throw new ArgumentNullException(nameof(osUpdateHandler));
        }

        /// <summary>
        /// The host is not held up by the communication wait, because the whole startup sequence
        /// runs on a discarded background task and this method returns a completed task right away.
        /// </summary>
        public Task StartAsync(CancellationToken stoppingToken)
        {
            SELogger.LogInformation("ManagedDeploy Auto Update Service started");

            // Start the cycles asynchronously so the service startup isn't blocked.
            _ = Task.Factory.StartNew(startCycleAfterInit);

            SELogger.LogDebug("ManagedDeploy Auto Update Service started successfully.");
            SELogger.LogDebug($"Initial delay for package update cycle: {_options.MinsBetweenRuns} minutes");
            SELogger.LogDebug($"Initial delay for OS update cycle: {_options.HoursBetweenOSUpdateRuns} hours");

            return Task.CompletedTask;
        }

        /// <summary>
        /// wait for initialization of communication to execute updateStuff.
        /// once that is done, activate timers for update cycles: One to search for package updates, one to search OS updates
        /// </summary>
        private async Task startCycleAfterInit()
        {
            //wait until comservice is ready
            await WaitForInitializationAndProcessUnfinishedAsync();

            //at this point first run of the package update needs to be started as timer will not fire immediately.
            await RunPackageUpdateCycleAsync();

            //at this point, the database is flushed and we are prepared for sending things.

            // Schedule subsequent package runs based on MinsBetweenRuns; the OS update cycle starts immediately
            _packageTimer = new Timer(UpdateAllPackagesAsync, null, TimeSpan.FromMinutes(_options.MinsBetweenRuns), TimeSpan.FromMinutes(_options.MinsBetweenRuns));
            _osUpdateTimer = new Timer(UpdateOSAsync, null, TimeSpan.Zero, TimeSpan.FromHours(_options.HoursBetweenOSUpdateRuns));
        }


        /// <summary>
        /// wait for initialization of communication and then start scans again for unfinished wishlists
        /// </summary>
        internal async Task WaitForInitializationAndProcessUnfinishedAsync()
        {
            // Polls every three seconds with no timeout or cancellation, so neither cycle starts
            // until the communication service reports itself initialized.
            while (!_com.IsInitialized)
            {
                SELogger.LogDebug("Waiting for client communication to initialize before starting update cycle");
                await Task.Delay(TimeSpan.FromSeconds(3));
            }

            // Send initial scan result
            await SendInitialScan();

            // Send any wishlist results that weren't sent before a restart
            await SendWishlistResultsIfExist();
        }

        /// <summary>
        /// send the scan result at start of the container
        /// </summary>
        private async Task SendInitialScan()
        {
            try
            {
                // A failing scan or send is logged and swallowed, so startup still goes on to
                // resend stored results and run the first cycle.
                var scanResult = await _wishlistHandler.CreateCombinedScanAsync();

                SELogger.LogDebug($"Combined scan completed. Found {scanResult.Packages?.Count ?? 0} packages");
                SELogger.LogTrace($"Scan result: {scanResult}");

                await _com.SendScanResult(scanResult);
                SELogger.LogInformation("Initial scan result sent");
            }
            catch (Exception ex)
            {
                SELogger.LogError("Failed to send initial scan result");
                SELogger.LogError("Error type: " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        private async Task SendWishlistResultsIfExist()
        {
            List<WishlistResult>? wishlistResults = null;
            PackageWishlistResponseDTO? responseDTO = null;

            try
            {
                // Rows are removed only after a batch has been sent, so anything left here comes
                // from an earlier run or an earlier failed send.
                wishlistResults = _statusDBContext.GetWishlistResults();

                // With nothing stored, the method returns without sending anything.
                if (wishlistResults is null || !wishlistResults.Any())
                    return;

                SELogger.LogDebug($"Processing {wishlistResults.Count} unsent wishlist results");

                List<PackageWishlistResponseReportDTO> resultPackages = new List<PackageWishlistResponseReportDTO>();
                foreach (var item in wishlistResults)
                {
                    // Each row holds one report as JSON; a JSON literal null gives null here,
                    // while malformed JSON throws and lands in the catch below.
                    var deserializationResult = JsonSerializer.Deserialize<PackageWishlistResponseReportDTO>(item.ResultJson);

                    //exit if anything goes wrong
                    if (deserializationResult is null)
                    {
                        SELogger.LogError("Error while deserializing wishlist result");
                        SELogger.LogDebug("Failed wishlist result: " + item.ResultJson);
                        // Returning here leaves every stored row in place, the valid ones too, so
                        // the whole batch is tried again on the next call.
                        return;
                    }
                    resultPackages.Add(deserializationResult);
                }

                // The parsed reports go through the wishlist handler and are then wrapped into a
                // single response and validated before one send.
                resultPackages = await _wishlistHandler.DefineInstalledVersionAsync(resultPackages);
                responseDTO = new PackageWishlistResponseDTO(resultPackages);
                await _wishlistHandler.ValidateWishlistProcessingAsync(responseDTO);
                await _com.SendPackageWishlistResult(responseDTO);
                // Reached only if the send returned, so if any earlier step throws, the rows stay
                // stored for the next attempt.
                _statusDBContext.FlushWishlistResults();

                SELogger.LogDebug($"Processing of {wishlistResults.Count} unsent wishlist is done");
            }
            catch (Exception ex)
            {
                SELogger.LogError("Failed to send wishlist result");
                SELogger.LogError("Error type: " + ex.GetType().Name + " - " + ex.Message);
                // A built response already contains every separate result, so logging it and
                // returning avoids logging the same data twice.
                if (responseDTO is not null)
                {
                    SELogger.LogError($"Raw full response: {responseDTO}");
                    return;
                }
                if (wishlistResults is not null)
                {
                    SELogger.LogError("Raw separate results: " + String.Join(Environment.NewLine, wishlistResults.Select(x => x.ResultJson)));
                }
            }
        }

        /// <summary>
        /// The timer callback has to return void, so this wrapper is async void, and the awaited
        /// cycle catches its own exceptions.
        /// </summary>
        private async void UpdateAllPackagesAsync(object? state)
        {
            await RunPackageUpdateCycleAsync();
        }

        private async Task RunPackageUpdateCycleAsync()
        {
            // The first run, called directly from startup, sets this flag as well, so a timer tick
            // cannot overlap it either.
            if (_isRunningPackageUpdate)
            {
                SELogger.LogCritical("Update Cycle still running! Will not start in parallel!");
                return;
            }
            _isRunningPackageUpdate = true;

            try
            {
                SELogger.LogDebug("Starting scheduled auto update cycle");
                // If fetching the wishlist throws, the rest of the cycle is skipped, including the
                // resend of stored results.
                PackageWishlistDTO? wishlist = await _com.GetPackageWishlist();
                
                SELogger.LogTrace($"Received wishlist with {wishlist.Packages?.Count ?? 0} packages");
                // Stored results left from an earlier run are sent (and cleared on success) before
                // handling the new wishlist; whatever HandleWishlist leaves in the store is resent
                // by SendWishlistResultsIfExist after a restart if sending fails below.
                await SendWishlistResultsIfExist();

                PackageWishlistResponseDTO result = await _wishlistHandler.HandleWishlist(wishlist);
                // Both outgoing reports are stamped with the container id before sending.
                result.ContainerId = _com.ContainerId;


                SELogger.LogDebug("Wishlist processing completed");
                SELogger.LogInformation($"Wishlist result: {result}");

                var scanResult = await _wishlistHandler.CreateCombinedScanAsync();
                scanResult.ContainerId = _com.ContainerId;

                SELogger.LogDebug($"Combined scan completed. Found {scanResult.Packages?.Count ?? 0} packages");

                // The store is cleared only after both sends succeed; if sending the scan fails
                // after the result went out, the stored rows remain and are sent again later.
                await _com.SendPackageWishlistResult(result);
                await _com.SendScanResult(scanResult);
                _statusDBContext.FlushWishlistResults();

                // Restarting the timer makes the next run count from the end of this one: with
                // MinsBetweenRuns at 30, a cycle that ticks at minute 0 and ends at minute 10 next
                // runs at minute 40. On the first run the timer is still null, so nothing happens
                // here.
                _packageTimer?.Change(TimeSpan.FromMinutes(_options.MinsBetweenRuns), TimeSpan.FromMinutes(_options.MinsBetweenRuns));
            }
            catch (Exception ex)
            {
                SELogger.LogError("Auto update cycle failed");
                SELogger.LogError("Error type: " + ex.GetType().Name + " - " + ex.Message);
            }
            finally
            {
                _isRunningPackageUpdate = false;
            }
        }

        /// <summary>
        /// Unlike the package cycle, the guard and its reset live in this async void callback
        /// itself.
        /// </summary>
        private async void UpdateOSAsync(object? state)
        {
            if (_isRunningOSUpdate)
            {
                SELogger.LogCritical("OS Update Cycle still running! Will not start in parallel!");
                return;
            }
            _isRunningOSUpdate = true;

            try
            {
                SELogger.LogDebug("Starting scheduled OS update cycle");

                await _osUpdateHandler.HandleOSUpdateWishlistAsync();
                // The period restarts only after a successful run; after a failure the timer keeps
                // its existing schedule.
                _osUpdateTimer.Change(TimeSpan.FromHours(_options.HoursBetweenOSUpdateRuns), TimeSpan.FromHours(_options.HoursBetweenOSUpdateRuns));
            }
            catch (Exception ex)
            {
                SELogger.LogError("OS update cycle failed");
                SELogger.LogError("Error type: " + ex.GetType().Name + " - " + ex.Message);
            }
            // The catch takes every exception, so the flag is cleared on both the success and the
            // failure path.
            _isRunningOSUpdate = false;
        }

        /// <summary>
        /// A due time of -1 (Timeout.Infinite) disables the timers without disposing them, and a
        /// cycle already running is left to finish.
        /// </summary>
        public Task StopAsync(CancellationToken stoppingToken)
        {
            SELogger.LogInformation("ManagedDeploy Auto Update Service stopped");

            // Stop timers upon graceful service stop
            _packageTimer?.Change(-1, 0);
            _osUpdateTimer?.Change(-1, 0);

            SELogger.LogDebug("ManagedDeploy Auto Update Service stopped successfully.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The null-conditional calls cover disposal before the startup task has created the
        /// timers.
        /// </summary>
        public void Dispose()
        {
            SELogger.LogDebug("Disposing PatchManagementService.");
            _packageTimer?.Dispose();
            _osUpdateTimer?.Dispose();
        }
    }
}
