/*
 * Processes a package wishlist against the Windows Package Manager state of this machine and
 * returns one report per handled package. HandleWishlist scans system-context packages and,
 * through a background worker, user-context packages. It resolves target versions and splits the
 * workload into patches of missing packages, uninstalls (including downgrades when disk space
 * allows), user-scope work delegated to the worker, and machine installs or updates. Uninstalls
 * run before a re-scan and the installs. Most reports are persisted to the status DB context and
 * counted by the status tracker, whose StartTracking must run before processing and
 * FinaliseTracking after it. Installed versions are filled in afterwards, and successes are
 * checked against a fresh system scan. One cached user-context scan is shared by all methods; it
 * is cleared at the start of each cycle, after delegated user-scope work and after a combined
 * scan.
 */
using QuaneVex.Helpers;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;
using QuaneVex.ManagedDeploy.WingetManagementService.Options;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Logging;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;

using System.Data;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;
using Microsoft.Management.Deployment;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist
{
    /// <summary>
    /// Instances keep a cached user-context scan between calls, so the handler carries state; both
    /// public entry points that scan begin or end by clearing that cache.
    /// </summary>
    public class WishlistHandler : IWishlistHandler
    {
        private readonly ManagedDeployOptions _options;
        private readonly IDiskChecker _diskChecker;
        private readonly IWingetManager _wingetManager;
        private readonly WishlistStatusTracker _wishlistStatusTracker;
        private readonly IInstallerLogHandler _installerLogFileHandler;
        private readonly WishlistStatusDBContext _statusDBContext;
        private readonly IWishlistWorkerManager _wishlistWorkManager;

        /// <summary>
        /// Holds the last worker scan result. Null means nothing is cached, and
        /// TryGetUserContextScan then asks the worker again. DefineInstalledVersionAsync reads this
        /// field directly and never refreshes it.
        /// </summary>
        private ScanResultDTO? _cachedUserScan;

        /// <summary>
        /// Fails fast with ArgumentNullException for any missing dependency. That includes an
        /// options wrapper whose Value is null, because the null-coalescing throw applies to the
        /// unwrapped value.
        /// </summary>
        public WishlistHandler(IOptions<ManagedDeployOptions> options, IDiskChecker diskChecker, IWingetManager wingetManager,
            WishlistStatusTracker wishlistStatusTracker, IInstallerLogHandler installerLogFileHandler, WishlistStatusDBContext statusDBContext,
            IWishlistWorkerManager wishlistWorkManager)
        {
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _diskChecker = diskChecker ?? throw new ArgumentNullException(nameof(diskChecker));
            _wingetManager = wingetManager ?? throw new ArgumentNullException(nameof(wingetManager));
            _wishlistStatusTracker = wishlistStatusTracker ?? throw new ArgumentNullException(nameof(wishlistStatusTracker));
            _installerLogFileHandler = installerLogFileHandler ?? throw new ArgumentNullException(nameof(installerLogFileHandler));
            _statusDBContext = statusDBContext ?? throw new ArgumentNullException(nameof(statusDBContext));
            _wishlistWorkManager = wishlistWorkManager ?? throw new ArgumentNullException(nameof(wishlistWorkManager));
        }

        /// <summary>
        /// Reports are collected in two batches. The first batch holds skipped patches, tracker
        /// start reports, downgrade disk-space failures, worker results and uninstall results. It
        /// gets installed versions right after the uninstalls. The second batch holds install and
        /// update results and gets installed versions after the installs. Both batches are appended
        /// to the response and then validated together.
        /// </summary>
        public async Task<PackageWishlistResponseDTO> HandleWishlist(PackageWishlistDTO wishlist)
        {
            SELogger.LogInformation($"Starting wishlist processing with {wishlist.Packages.Count} packages");
            SELogger.LogDebug($"Handling wishlist: {wishlist}");
            var results = new List<PackageWishlistResponseReportDTO>();

            // Invalidate cached user scan at the start of each wishlist processing cycle
            // to ensure we don't use stale data across agent invocations
            InvalidateUserScanCache();

            // Try to start the worker early so it is warm for the user-context scan.
            await EnsureWorkerStarted();

            (List<IMatchResultWrapper> installedPackages, HashSet<string> userInstalledIds) =
                await ScanForPackages();
            SELogger.LogDebug($"Combined scan: {installedPackages.Count} system + {userInstalledIds.Count} user-context packages.");

            // PrepareWorkload removes patch entries for packages that are not installed from
            // wishlist.Packages, so the caller's DTO is changed by this call.
            var workload = await PrepareWorkload(wishlist, installedPackages);
            SELogger.LogDebug($"Prepared workload: {workload.Count} packages to process.");

            // Analyze workload and split between patch, install, and uninstall operations
           
            // Separate patch targets from regular install/uninstall operations:
            // Patch actions on uninstalled packages result in info-messages and status code 10
            var patchTargets = workload.Where(p =>
                p.Action == PackageAction.Patch &&
                !IsPackageInstalled(p.PackageId, installedPackages, userInstalledIds)).ToList();
            // Patch targets for packages not found in either scan get NoRetry information reports.
            // Removal from the workload then matches by exact package ID, so every other entry
            // with that same ID leaves the workload as well. These entries are removed before
            // StartTracking, so they are never tracked.
            results.AddRange(HandleNotPatchedTargets(patchTargets));
            workload.RemoveAll(w => patchTargets.Any(p => p.PackageId == w.PackageId));

            // Start tracking installation attempts before creating the workload analysis report.
            results.AddRange(_wishlistStatusTracker.StartTracking(workload));

            // Keeps installs plus patches of installed packages. OrderBy with a boolean key puts
            // false first, so plain installs run before patches, and the sort is stable within
            // each group. Example: [Patch A, Install B, Patch C] becomes [Install B, Patch A,
            // Patch C].
            var installTargets = workload.Where(p =>
                    p.Action == PackageAction.Install ||
                    (p.Action == PackageAction.Patch && IsPackageInstalled(p.PackageId, installedPackages, userInstalledIds)))
                .OrderBy(p => p.Action == PackageAction.Patch)
                .ToList();
            // Uninstall targets keep their workload order; machine-scope entries among them run
            // before any install.
            var uninstallTargets = workload.Where(p => p.Action == PackageAction.Uninstall).ToList();
            SELogger.LogDebug($"Install targets: {installTargets.Count}, Uninstall targets: {uninstallTargets.Count}.");

            // A downgrade is an install target that is not the latest version and whose
            // system-installed version compares Greater than the resolved version. Example:
            // installed 2.0 with target 1.5 counts as a downgrade. Only the system scan is
            // consulted here, not the user-context IDs.
            var downgradeTargets = installTargets.Where(pkg => !pkg.IsLatestVersion &&
                                                installedPackages.Any(instlPkg =>
                                                    instlPkg.CatalogPackage.Id.ToLower() == pkg.PackageId.ToLower() &&
                                                    instlPkg.CatalogPackage.InstalledVersion.CompareToVersion(pkg.Version) == CompareResult.Greater)).ToList();

            // With enough space, a downgrade stays in installTargets and is also queued for
            // uninstall. Uninstalls run first, so the later install puts the lower version onto a
            // clean slot.
            if (_diskChecker.HasFreeSpace())
            {
                uninstallTargets.AddRange(downgradeTargets);
            }
            else
            {
                // Without space, each downgrade is dropped from the install list and reported as
                // UnknownError with local action Uninstall. No status tracking is recorded for it.
                foreach (var target in downgradeTargets)
                {
                    installTargets.Remove(target);
                    var freeSpaceMessage =
                        $"Not enough free disk space to downgrade {target.PackageId}. Required at least {_options.MinDiskFreeInMB}MB of free space";
                    var report = new PackageWishlistResponseReportDTO(target.PackageId, target.Action, target.DesiredVersion, LocalAction.Uninstall,
                        null, null, StatusCode.UnknownError, DateTime.Now, DateTime.Now, new List<PackageWishlistResponseReportMessageDTO>() {
                            new ("ManagedDeploy", freeSpaceMessage, MessageSeverity.Error)
                        }, PackageWishlistResponseReportDTO.ResolveInstallationUser(target.Parameters?.InstallScope));
                    // The report is persisted at once and joins the first batch, so it still
                    // receives an installed version from DefineInstalledVersionAsync.
                    _statusDBContext.AddWishlistResult(new WishlistResult(report.ToString()));
                    results.Add(report);
                    SELogger.LogError(freeSpaceMessage);
                }
            }
          

            // Delegate user-scope packages to the worker
            var userScopeInstall = installTargets.Where(p => p.Parameters?.InstallScope == InstallScope.User).ToList();
            // Only entries whose parameters explicitly say User scope are delegated. Entries with
            // null parameters or System scope stay on the machine path.
            var userScopeUninstall = uninstallTargets.Where(p => p.Parameters?.InstallScope == InstallScope.User).ToList();
            // Delegated entries are removed from the machine lists by reference, so the local
            // uninstall and install loops never see them.
            installTargets.RemoveAll(p => userScopeInstall.Contains(p));
            uninstallTargets.RemoveAll(p => userScopeUninstall.Contains(p));
            // The worker receives a single batch, with install entries first and uninstall entries
            // after them.
            var userScopeWorkload = userScopeInstall.Concat(userScopeUninstall).ToList();

            if (userScopeWorkload.Count > 0)
            {
                SELogger.LogInformation($"Delegating {userScopeWorkload.Count} user-scope packages to worker");
                // Waits for the worker to finish the whole batch. Its reports join the first batch
                // and are not passed through this class's status tracking or DB persistence.
                var userScopeResults = await _wishlistWorkManager.SendWorkloadAndWaitAsync(userScopeWorkload);
                results.AddRange(userScopeResults);

                // Re-scan after user-scope processing so the cache reflects new system state
                InvalidateUserScanCache();
                // The user-scope work may have changed user-installed packages. Rescanning here
                // gives the next ScanForPackages and both DefineInstalledVersionAsync calls fresh
                // user data instead of the scan taken before delegation.
                await TryGetUserContextScan();
            }

           

            SELogger.LogInformation($"Workload analysis: {installTargets.Count} install/update targets, {uninstallTargets.Count} uninstall targets, {downgradeTargets.Count} downgrades detected, {userScopeWorkload.Count} user-scope delegated");
            // The response starts empty. It is filled only through the two
            // DefineInstalledVersionAsync batches, whose returned lists are the same report
            // objects.
            var response = new PackageWishlistResponseDTO(new List<PackageWishlistResponseReportDTO>());

            // Execute uninstall operations first to avoid conflicts
            results.AddRange(await HandleUninstallTargets(uninstallTargets, installedPackages));
            // Get installed versions after uninstall operations for regular packages
            response.Reports.AddRange(await DefineInstalledVersionAsync(results));
            // Clearing is required so that the second DefineInstalledVersionAsync call does not
            // append the first batch to the response a second time.
            results.Clear();

            // Re-scan installed packages to reflect any changes from uninstall operations
            (installedPackages, userInstalledIds) = await ScanForPackages(true);
            SELogger.LogDebug($"Re-scanned installed packages after uninstalls: {installedPackages.Count} system + {userInstalledIds.Count} user.");

            // Uses the list re-scanned after the uninstalls, so a package just removed for a
            // downgrade no longer matches. It then takes the fresh-install path instead of the
            // update path.
            results.AddRange(await HandleInstallTargets(installTargets, installedPackages));
            SELogger.LogDebug("Handled install targets.");

            // Must come after every install and uninstall has called TrackStatus, and it pairs
            // with the StartTracking call made earlier in this cycle.
            _wishlistStatusTracker.FinaliseTracking();

            // Fill the installed version for all reports after install and update operations
            response.Reports.AddRange(await DefineInstalledVersionAsync(results));
            // Changes report statuses in place inside the response. It must therefore run after
            // both batches were added and after installed versions were filled.
            await ValidateWishlistProcessingAsync(response);
            // The timestamp is set last, after validation, so it marks when processing ended
            // rather than when it started.
            response.CreatedAt = DateTime.Now;

            SELogger.LogInformation($"Wishlist processing completed with {response.Reports.Count} results");
            return response;
        }

        /// <summary>
        /// Validate the wishlist processing results by comparing the processed versions with the host system state
        ///
        /// OperationSuccess requires the actual system state to match the installed version, even if the operation itself reported success.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public Task ValidateWishlistProcessingAsync(PackageWishlistResponseDTO response)
        {
            // Only reports that claim OperationSuccess are checked. Failures and skips keep the
            // status they already have.
            List<PackageWishlistResponseReportDTO>? operationSucessReports = response.Reports.Where(r => r.Status == StatusCode.OperationSuccess).ToList();
            // Takes a new forced system scan rather than reusing earlier lists, so the check
            // reflects state after all installs and uninstalls.
            var installedPackages = _wingetManager.ScanInstalledPackages(true);

            foreach (var report in operationSucessReports)
            {
                // A report with neither a processed nor an installed version is treated as a
                // finished uninstall and left as success.
                if (string.IsNullOrWhiteSpace(report.ProcessedVersion) && string.IsNullOrWhiteSpace(report.InstalledVersion))
                {
                    // This report refers to an uninstall operation, so no version information is expected
                    continue;
                }

                // Reports carrying an installation user are left unchecked. Only machine
                // installations are compared against the system scan.
                if (string.IsNullOrWhiteSpace(report.InstallationUser))
                {
                    // we can only validate reports from machine installations, as we do not have access to the user context that was used for the user installation post reboot. 

                    var installedPackage = installedPackages.FirstOrDefault(x => x.CatalogPackage.Id.ToLower() == report.PackageId.ToLower());
                    // Fails when the package is absent, or when the installed version is missing
                    // or compares other than Equal to the processed version. A null
                    // InstalledVersion yields null from the conditional access, which is not
                    // Equal. Example: processed 1.2.0 with installed 1.1.0 compares Lesser and
                    // becomes PostProcessingFailed.
                    if (installedPackage == null || installedPackage.CatalogPackage.InstalledVersion?.CompareToVersion(report.ProcessedVersion ?? "") != CompareResult.Equal)
                    {
                        var message =
                            $"Post processing operation success validation failed: Installed version ({report.InstalledVersion}) does not match processed version ({report.ProcessedVersion}) for package {report.PackageId}.";
                        SELogger.LogError(message);
                        report.Status = StatusCode.PostProcessingFailed;
                        report.Messages.Add(new PackageWishlistResponseReportMessageDTO("ManagedDeploy", message, MessageSeverity.Error));
                    }
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs synchronously and wraps the result in a completed task. It mutates the given
        /// reports and returns that same list. Versions come from a forced system scan merged with
        /// the cached user scan. When that cache is null, only system data is used.
        /// </summary>
        public Task<List<PackageWishlistResponseReportDTO>> DefineInstalledVersionAsync(List<PackageWishlistResponseReportDTO> wishlistResponse)
        {
            SELogger.LogDebug("Defining installed versions for wishlist response.");
            var installedPackagesSystem = _wingetManager.ScanInstalledPackages(true);
            var installedPackages = BuildInstalledVersionLookup(installedPackagesSystem, _cachedUserScan);

            wishlistResponse.ForEach(report =>
            {
                // Keys in the lookup are lowercase, so the report ID is lowered to match. A
                // package missing from both scans keeps whatever InstalledVersion its report
                // already had.
                if (installedPackages.TryGetValue(report.PackageId.ToLower(), out var installedVersion))
                {
                    report.InstalledVersion = installedVersion;
                    SELogger.LogDebug("Filled installed version for package " + report.PackageId + ": " + installedVersion);
                }
                else
                {
                    SELogger.LogDebug("No installed version found for package " + report.PackageId + ".");
                }
            });

            return Task.FromResult(wishlistResponse);
        }

        /// <summary>
        /// Builds a system scan and extends it with packages seen only in user context, then shuts
        /// the worker down. If the worker cannot start, the user scan request fails, is logged, and
        /// the system scan is returned alone.
        /// </summary>
        public async Task<ScanResultDTO> CreateCombinedScanAsync()
        {
            await EnsureWorkerStarted();
            var systemScan = await _wingetManager.CreateSystemScan();
            var userScan = await TryGetUserContextScan();

            if (userScan?.Packages != null)
            {
                // The ID set is built before user packages are appended. So duplicates inside the
                // user scan itself are all added, while IDs already in the system scan are skipped
                // without regard to case.
                var systemIds = new HashSet<string>(
                    systemScan.Packages.Select(p => p.PackageIdentifier),
                    StringComparer.OrdinalIgnoreCase);

                var userOnly = userScan.Packages
                    .Where(p => !systemIds.Contains(p.PackageIdentifier))
                    .ToList();

                systemScan.Packages.AddRange(userOnly);
                SELogger.LogDebug($"Combined scan: added {userOnly.Count} user-only packages to {systemIds.Count} system packages.");
            }

            // Stop the worker for the management verb since it's not needed afterwards
            _wishlistWorkManager.StopWorker();
            InvalidateUserScanCache();
            return systemScan;
        }

        /// <summary>
        /// The user part comes from the cache when it is present. forceSystem only affects the
        /// system scan passed to the winget manager.
        /// </summary>
        private async Task<(List<IMatchResultWrapper> installedPackages, HashSet<string> userInstalledIds)> ScanForPackages(bool forceSystem = false)
        {
            var systemPackages = _wingetManager.ScanInstalledPackages(forceSystem);
            SELogger.LogDebug($"System-context scan: {systemPackages.Count} packages.");

            var userScan = await TryGetUserContextScan();
            var userInstalledIds = BuildUserInstalledLookup(userScan);
            SELogger.LogDebug($"User-context scan: {userInstalledIds.Count} additional packages.");

            return (systemPackages, userInstalledIds);
        }

        /// <summary>
        /// Attempts to start the background worker. Failures are non-fatal.
        /// </summary>
        private async Task EnsureWorkerStarted()
        {
            try
            {
                // Any exception is caught below, so a worker that cannot start never aborts a
                // wishlist run or a combined scan.
                await _wishlistWorkManager.StartWorkerAsync();
            }
            catch (Exception ex)
            {
                SELogger.LogWarning("Could not start worker, user-context scans will be unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Requests a user-context scan from the worker.
        /// Returns null if the worker is unavailable.
        /// </summary>
        private async Task<ScanResultDTO?> TryGetUserContextScan()
        {
            // A cache hit returns without contacting the worker. Callers that need current data
            // must clear the cache first.
            if (_cachedUserScan != null)
            {
                SELogger.LogDebug("Using cached user-context scan result");
                return _cachedUserScan;
            }

            try
            {
                // Whatever the worker returns is cached, including null. A null result leaves the
                // cache empty, so the next call asks the worker again.
                _cachedUserScan = await _wishlistWorkManager.RequestScanAsync();
                return _cachedUserScan;
            }
            catch (Exception ex)
            {
                SELogger.LogWarning("Could not get user-context scan, proceeding with system-only scan: " + ex.Message);
                // On failure the cache stays null and callers continue with system-only data.
                // BuildUserInstalledLookup turns this null into an empty set.
                return null;
            }
        }

        /// <summary>
        /// Clears the cached user-context scan, forcing a fresh scan on the next call.
        /// Call this after operations that change installed state (install, uninstall, update, reboot).
        /// </summary>
        private void InvalidateUserScanCache()
        {
            _cachedUserScan = null;
        }

        /// <summary>
        /// Builds a HashSet of package identifiers from a user-context ScanResultDTO for fast membership checks.
        /// </summary>
        private static HashSet<string> BuildUserInstalledLookup(ScanResultDTO? userScan)
        {
            // Returns an empty case-insensitive set instead of null, so IsPackageInstalled can
            // call Contains without a null check.
            if (userScan?.Packages == null)
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Duplicate identifiers collapse into one entry, and membership ignores case.
            return new HashSet<string>(
                userScan.Packages.Select(p => p.PackageIdentifier),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a dictionary mapping normalized package ID (lowercase) to installed version,
        /// combining both system-context and user-context scans.
        /// System-context entries take precedence over user-context entries.
        /// </summary>
        private static Dictionary<string, string?> BuildInstalledVersionLookup(
            List<IMatchResultWrapper> systemPackages,
            ScanResultDTO? userScan)
        {
            // Normalize to lowercase for case-insensitive lookup
            var lookup = systemPackages.ToDictionary(
                p => p.CatalogPackage.Id.ToLower(),
                p => p.CatalogPackage.InstalledVersion?.Version);

            // ToDictionary throws ArgumentException if the system scan holds two packages whose
            // IDs become equal after lowercasing. A system package with no installed version maps
            // to null.
            if (userScan?.Packages == null)
                return lookup;

            foreach (var pkg in userScan.Packages)
            {
                var key = pkg.PackageIdentifier.ToLower();
                // User entries are added only for keys the system scan lacks, so system data wins.
                // Example: system foo at 1.0 and user foo at 2.0 give foo mapped to 1.0.
                if (!lookup.ContainsKey(key))
                    lookup[key] = pkg.PackageVersion;
            }

            return lookup;
        }

        /// <summary>
        /// Checks whether a package is installed, either in the system-context or user-context scan.
        /// </summary>
        private static bool IsPackageInstalled(string packageId, List<IMatchResultWrapper> systemPackages, HashSet<string> userInstalledIds)
        {
            // Both sources match without regard to case. A package counts as installed if either
            // the system scan or the user-context scan has it.
            return systemPackages.Any(p => p.CatalogPackage.Id.Equals(packageId, StringComparison.OrdinalIgnoreCase))
                || userInstalledIds.Contains(packageId);
        }

        /// <summary>
        /// Patch requests for packages missing from the system scan become workload entries without
        /// version resolution. All remaining wishlist packages go to the winget manager, which
        /// resolves their versions.
        /// </summary>
        private async Task<List<WishlistWorkloadPackage>> PrepareWorkload(PackageWishlistDTO wishlist, List<IMatchResultWrapper> installedApps)
        {
            SELogger.LogDebug("Preparing workload from wishlist.");
            var workload = new List<WishlistWorkloadPackage>();

            // Patch requests for packages that are not installed need no version resolution: use NULL
            var latestVersionPackages = wishlist.Packages
                .Where(p => p.DesiredState == PackageAction.Patch && !installedApps.Any(y => y.CatalogPackage.Id == p.PackageId))
                .ToList();
            foreach (var package in latestVersionPackages)
            {
                var workloadPackge = new WishlistWorkloadPackage(package.PackageId, package.DesiredVersion, null, true, package.Parameters, PackageAction.Patch);
                workload.Add(workloadPackge);
                // The loop runs over a separate list, so removing entries from wishlist.Packages
                // does not disturb it. The removal keeps these packages out of ResolveVersions.
                wishlist.Packages.Remove(package);
            }

            // Resolve versions for remaining packages
            workload.AddRange(await _wingetManager.ResolveVersions(wishlist));

            // Pre-built patch entries come first in the returned list, followed by the entries
            // resolved by the winget manager.
            return workload;
        }

        /// <summary>
        /// Handles each target on its own. An exception is turned into a failed report for that
        /// package, and the loop moves on to the next one. Skipped and disk-space reports are
        /// persisted and then continue early, so they bypass TrackStatus. Real install or update
        /// attempts, and caught exceptions, are counted.
        /// </summary>
        private async Task<List<PackageWishlistResponseReportDTO>> HandleInstallTargets(List<WishlistWorkloadPackage> installTargets, List<IMatchResultWrapper> installedPackages)
        {
            SELogger.LogInformation($"Handling install targets: {installTargets.Count} packages to process.");
            var results = new List<PackageWishlistResponseReportDTO>();

            foreach (var target in installTargets)
            {
                PackageWishlistResponseReportDTO? wishlistResponse = null;
                try
                {
                    var installedPackageMatch = installedPackages.FirstOrDefault(p => p.CatalogPackage.Id.ToLower() == target.PackageId.ToLower());
                    // ResolvePackage throws NullReferenceException when the catalog has no match.
                    // The general catch below turns that into a GeneralError report.
                    var packToInstall = await ResolvePackage(target, installedPackageMatch);
                    // Throws VersionNotFoundException when the wanted version is not among the
                    // available versions. The matching catch reports that as OperationFailed.
                    var options = CreateInstallOptionsForPackage(packToInstall, target);
                    var InstallationStartTimestamp = DateTime.Now;

                    var isInstalled = installedPackageMatch != null;
                    CompareResult? installedVersionCompare = null;
                    if (isInstalled)
                    {

                        if (options.PackageVersionId?.Version != null)
                        {
                            // The comparison runs only for installed packages that have a chosen
                            // version ID. Otherwise installedVersionCompare stays null.
                            installedVersionCompare = packToInstall.InstalledVersion?.CompareToVersion(options.PackageVersionId.Version);
                        }
                    }

                    // Proceeds with an update only when the installed version is Lesser than the
                    // chosen one. Example: installed 1.0 with target 1.2 updates. Installed 1.2
                    // with target 1.2 gives Equal and is skipped.
                    bool isNewInstall = isInstalled && options.PackageVersionId?.Version != null && installedVersionCompare == CompareResult.Lesser;
                    if (isInstalled && !isNewInstall)
                    {
                        // Equal or Greater versions are reported as NoRetry with no local action.
                        // Any other case is also reported as NoRetry but logged as a warning. That
                        // covers a missing comparison or a missing installed version.
                        if (installedVersionCompare.HasValue && installedVersionCompare.Value == CompareResult.Equal)
                        {
                            SELogger.LogDebug($"Package {target.PackageId} is already installed in the target version {target.Version} - skipping");
                            var messages = new List<PackageWishlistResponseReportMessageDTO>() {
                                new ("ManagedDeploy", $"Package {target.PackageId} is already installed in the target version {target.Version}", MessageSeverity.Information)
                            };
                            wishlistResponse = new PackageWishlistResponseReportDTO(target.PackageId, target.Action, target.DesiredVersion, LocalAction.NoAction,
                                null, null, StatusCode.NoRetry, DateTime.Now, DateTime.Now, messages, PackageWishlistResponseReportDTO.ResolveInstallationUser(target.Parameters?.InstallScope));
                        }
                        else if (installedVersionCompare.HasValue && installedVersionCompare.Value == CompareResult.Greater)
                        {
                            SELogger.LogDebug($"Package {target.PackageId} is already installed in the greater version {packToInstall.InstalledVersion?.Version} - skipping");
                            var messages = new List<PackageWishlistResponseReportMessageDTO>() {
                                new ("ManagedDeploy", $"Package {target.PackageId} is already installed in the greater version {packToInstall.InstalledVersion?.Version}", MessageSeverity.Information)
                            };
                            wishlistResponse = new PackageWishlistResponseReportDTO(target.PackageId, target.Action, target.DesiredVersion, LocalAction.NoAction,
                                null, null, StatusCode.NoRetry, DateTime.Now, DateTime.Now, messages, PackageWishlistResponseReportDTO.ResolveInstallationUser(target.Parameters?.InstallScope));
                        }
                        else
                        {
                            SELogger.LogWarning($"Package {target.PackageId} is in the unknown/illegal state {packToInstall.InstalledVersion?.Version} - skipping");
                            var messages = new List<PackageWishlistResponseReportMessageDTO>() {
                                new ("ManagedDeploy", $"Package {target.PackageId} is in the unknown/illegal state {packToInstall.InstalledVersion?.Version}", MessageSeverity.Warning)
                            };
                            wishlistResponse = new PackageWishlistResponseReportDTO(target.PackageId, target.Action, target.DesiredVersion, LocalAction.NoAction,
                                null, null, StatusCode.NoRetry, DateTime.Now, DateTime.Now, messages, PackageWishlistResponseReportDTO.ResolveInstallationUser(target.Parameters?.InstallScope));
                        }

                        // These skip reports are persisted here because the continue below
                        // bypasses the shared persistence at the end of the loop.
                        _statusDBContext.AddWishlistResult(new WishlistResult(wishlistResponse.ToString()));
                        results.Add(wishlistResponse);
                        continue;
                    }


                    // Disk space is checked again before each package, so a batch can fail midway
                    // once space runs out. The report is UnknownError and no attempt is tracked.
                    if (!_diskChecker.HasFreeSpace())
                    {
                        var freeSpaceMessage = $"Not enough free disk space to install {target.PackageId}. Required at least {_options.MinDiskFreeInMB}MB of free space";
                       
                        SELogger.LogError(freeSpaceMessage);
                        wishlistResponse = new PackageWishlistResponseReportDTO(target.PackageId, target.Action, target.DesiredVersion, LocalAction.Install,
                            null, null, StatusCode.UnknownError, DateTime.Now, DateTime.Now, new List<PackageWishlistResponseReportMessageDTO>() {
                            new ("ManagedDeploy", freeSpaceMessage, MessageSeverity.Error) }, PackageWishlistResponseReportDTO.ResolveInstallationUser(target.Parameters?.InstallScope));
                        _statusDBContext.AddWishlistResult(new WishlistResult(wishlistResponse.ToString()));
                        results.Add(wishlistResponse);
                        continue;
                    }
                    else if (isInstalled == false)
                    {
                        SELogger.LogInformation($"Installing new package: {target.PackageId} version {target.Version}");
                        // A package missing from the re-scanned system list is installed fresh.
                        // This also applies to packages that were just uninstalled for a
                        // downgrade.
                        wishlistResponse = await _wingetManager.InstallPackage(packToInstall, options, target);
                    }
                    else
                    {
                        string actionVerb = target.Action == PackageAction.Patch ? "Patching" : "Updating";
                        string requestedVersion = options.PackageVersionId?.Version ?? "unknown";
                        SELogger.LogInformation($"{actionVerb} package: {target.PackageId} from {packToInstall.InstalledVersion.Version} to {requestedVersion}");

                        // Installed packages that reach this point have a Lesser installed
                        // version, so the winget manager runs an update toward the chosen version.
                        wishlistResponse = await _wingetManager.UpdatePackage(packToInstall, options, target);
                    }

                    var InstallationEndTimestamp = DateTime.Now;
                    // Every status ordered at or above OperationFailed counts as a failure. The
                    // installer type is looked up again from the chosen version so the installer
                    // log can be parsed for errors within the install's time window.
                    if (wishlistResponse.Status >= StatusCode.OperationFailed)
                    {
                        SELogger.LogError($"Error occurred during installation of package {target.PackageId}.");
                        var installerType = packToInstall.GetPackageVersionInfo(options.PackageVersionId).GetApplicableInstaller(options).InstallerType;
                        wishlistResponse.Messages.AddRange(TryExtractErrors(target.PackageId, options.LogOutputPath, installerType, InstallationStartTimestamp, InstallationEndTimestamp));
                    }
                }
                catch (VersionNotFoundException e)
                {
                    // Every catch reports local action Install, even for updates, and sets the
                    // resolved version as the processed version.
                    SELogger.LogError(e, $"DesiredVersion not found for package {target.PackageId}.");
                    wishlistResponse = new PackageWishlistResponseReportDTO(target.PackageId, target.Action, target.DesiredVersion, LocalAction.Install, target.Version,
                                                  null, StatusCode.OperationFailed, DateTime.Now, DateTime.Now, new List<PackageWishlistResponseReportMessageDTO>() {
                            new ("ManagedDeploy", e.Message, MessageSeverity.Error) }, PackageWishlistResponseReportDTO.ResolveInstallationUser(target.Parameters?.InstallScope));
                }
                catch (COMException e)
                {
                    // Converts the COM HRESULT to a managed exception so the report carries its
                    // message. If no message is available, the text after the prefix is empty.
                    Exception exception = Marshal.GetExceptionForHR(e.ErrorCode);
                    SELogger.LogError(e, $"COM-Exception occurred for package {target.PackageId}.");
                    wishlistResponse = new PackageWishlistResponseReportDTO(target.PackageId, target.Action, target.DesiredVersion, LocalAction.Install, target.Version,
                                                   null, StatusCode.OperationFailed, DateTime.Now, DateTime.Now, new List<PackageWishlistResponseReportMessageDTO>() {
                            new ("ManagedDeploy", $"COM-Exception: {exception?.Message}", MessageSeverity.Error) }, PackageWishlistResponseReportDTO.ResolveInstallationUser(target.Parameters?.InstallScope));
                }
                catch (Exception e)
                {
                    SELogger.LogError(e, $"General error occurred for package {target.PackageId}.");
                    wishlistResponse = new PackageWishlistResponseReportDTO(target.PackageId, target.Action, target.DesiredVersion, LocalAction.Install, target.Version,
                                                   null, StatusCode.GeneralError, DateTime.Now, DateTime.Now, new List<PackageWishlistResponseReportMessageDTO>() {
                            new ("ManagedDeploy", e.Message, MessageSeverity.Error) }, PackageWishlistResponseReportDTO.ResolveInstallationUser(target.Parameters?.InstallScope));
                }

                // Track installation attempts per DesiredVersion and update report
                wishlistResponse.Attempts = _wishlistStatusTracker.TrackStatus(target.PackageId, (int)wishlistResponse.Status, wishlistResponse.Action);
                SELogger.LogDebug($"Package {target.PackageId} processed with status {wishlistResponse.Status}, Attempt: {wishlistResponse.Attempts}, DesiredState: {wishlistResponse.Action}.");

                // Reports that reach here were produced by an install, an update or a catch. Each
                // one is tracked once above and persisted once here.
                _statusDBContext.AddWishlistResult(new WishlistResult(wishlistResponse.ToString()));
                results.Add(wishlistResponse);
            }

            SELogger.LogTrace($"Handled install targets: {results.Count} processed.");
            return results;
        }

        /// <summary>
        /// Matches only against the system list passed in, which is the scan taken before any
        /// uninstall. A package installed only in user context is treated as not installed and
        /// skipped.
        /// </summary>
        private async Task<List<PackageWishlistResponseReportDTO>> HandleUninstallTargets(List<WishlistWorkloadPackage> uninstallTargets, List<IMatchResultWrapper> installedPackages)
        {

            SELogger.LogInformation($"Handling uninstall targets: {uninstallTargets.Count} packages to process.");
            var results = new List<PackageWishlistResponseReportDTO>();

            foreach (var target in uninstallTargets)
            {
                var installedPackageMatch = installedPackages.FirstOrDefault(p => p.CatalogPackage.Id.ToLower() == target.PackageId.ToLower());
                PackageWishlistResponseReportDTO? wishlistResponse = null;
                if (installedPackageMatch != null)
                {
                    SELogger.LogInformation("Uninstalling package: " + target.PackageId);
                    var options = CreateUninstallOptionsForPackage(target);
                    wishlistResponse = await _wingetManager.UninstallPackage(installedPackageMatch.CatalogPackage, options, target);
                    // A real uninstall records an attempt with the tracker. The skip branch below
                    // only reads the existing count with GetAttempts and records nothing.
                    wishlistResponse.Attempts = _wishlistStatusTracker.TrackStatus(target.PackageId, (int)wishlistResponse.Status, wishlistResponse.Action);
                }
                else
                {
                    SELogger.LogInformation("Package " + target.PackageId + " is not installed, skipping uninstall");
                    // A missing package becomes an information report with NoRetry and no local
                    // action, not an error.
                    wishlistResponse = new PackageWishlistResponseReportDTO(target.PackageId, target.Action, target.DesiredVersion, LocalAction.NoAction, null, null, StatusCode.NoRetry, DateTime.Now, DateTime.Now,
                        new List<PackageWishlistResponseReportMessageDTO>() { new("ManagedDeploy", "Package is not installed", MessageSeverity.Information) },
                        PackageWishlistResponseReportDTO.ResolveInstallationUser(target.Parameters?.InstallScope));
                    wishlistResponse.Attempts = _wishlistStatusTracker.GetAttempts(target.PackageId);
                }

                SELogger.LogDebug($"Package {target.PackageId} processed with status {wishlistResponse.Status}, Attempt: {wishlistResponse.Attempts}, DesiredState: {wishlistResponse.Action}");
                _statusDBContext.AddWishlistResult(new WishlistResult(wishlistResponse.ToString()));
                results.Add(wishlistResponse);
            }

            SELogger.LogTrace($"Handled uninstall targets: {results.Count} processed");
            return results;
        }


        /// <summary>
        /// Each package that was marked for patching but is not installed gets a NoRetry
        /// information report. The report is persisted immediately, and no attempt is tracked.
        /// </summary>
        private List<PackageWishlistResponseReportDTO> HandleNotPatchedTargets(List<WishlistWorkloadPackage> notPatchedTargets)
        {
            var results = new List<PackageWishlistResponseReportDTO>();
            foreach (var target in notPatchedTargets)
            {
                SELogger.LogDebug($"Package {target.PackageId} is marked for patching but is not installed. Skipping patch action.");
                var wishlistResponse = new PackageWishlistResponseReportDTO(target.PackageId, target.Action, target.DesiredVersion, LocalAction.NoAction, target.Version,
                    null, StatusCode.NoRetry, DateTime.Now, DateTime.Now, new List<PackageWishlistResponseReportMessageDTO>() {
                            new ("ManagedDeploy", "Package is not installed - skipping patch action", MessageSeverity.Information) }, PackageWishlistResponseReportDTO.ResolveInstallationUser(target.Parameters?.InstallScope));
                _statusDBContext.AddWishlistResult(new WishlistResult(wishlistResponse.ToString()));
                results.Add(wishlistResponse);
            }
            return results;
        }

        private UninstallOptions CreateUninstallOptionsForPackage(WishlistWorkloadPackage target)
        {
            SELogger.LogTrace("Creating uninstall options for package " + target.PackageId + ".");
            // Starts from the winget manager's default uninstall options and adds a per-target log
            // file path from the installer log handler.
            var options = _wingetManager.GetDefaultUninstallOptions();
            options.LogOutputPath = _installerLogFileHandler.CreateLogFilePath(target);
            return options;
        }

        /// <summary>
        /// For a package that is already installed, this returns Unknown without probing, so
        /// updates take the default logging branch in CreateInstallOptionsForPackage. Otherwise Wix
        /// is probed first and then Msi, by setting InstallerType on the options and testing the
        /// chosen version. The first applicable type wins.
        /// </summary>
        private PackageInstallerType GetInstallerType(IPackageWrapper package, IInstallOptionsWrapper installOptionsWrapper)
        {
            SELogger.LogDebug("Determining installer type for package " + package.Id + ".");
            if (package.InstalledVersion != null)
            {
                SELogger.LogDebug("Package " + package.Id + " is already installed.");
                return PackageInstallerType.Unknown;
            }

            Microsoft.Management.Deployment.PackageInstallerInfo? tmpInstallerInfo = null;

            // The default install version is used unless the options already carry a specific
            // version ID, which CreateInstallOptionsForPackage always sets before calling here.
            var tmpAvailablePackageInfo = package.DefaultInstallVersion;
            if (installOptionsWrapper.PackageVersionId is not null)
            {
                SELogger.LogTrace($"Using specified package version ID: {installOptionsWrapper.PackageVersionId.Version} for package {package.Id}.");
                tmpAvailablePackageInfo = package.GetPackageVersionInfo(installOptionsWrapper.PackageVersionId);
            }

            List<PackageInstallerType> installerTypeList = new()
            {
                PackageInstallerType.Wix,
                PackageInstallerType.Msi
            };

            foreach (var installerType in installerTypeList)
            {
                installOptionsWrapper.InstallerType = installerType;
                if (tmpAvailablePackageInfo.HasApplicableInstaller(installOptionsWrapper))
                {
                    SELogger.LogDebug("Using installer type for " + package.Id + ": " + Enum.GetName<PackageInstallerType>(installerType));
                    return installerType; // Return the first applicable installer type
                }
            }

            //Try with default installer type
            installOptionsWrapper.InstallerType = PackageInstallerType.Unknown;
            // Falls back to an Unknown installer type, which lets the library pick any applicable
            // installer. If none exists, an exception is thrown, and the install loop reports it
            // as GeneralError.
            tmpInstallerInfo = tmpAvailablePackageInfo.GetApplicableInstaller(installOptionsWrapper).UnderlyingPackageInstallerInfo
                               ?? throw new Exception("No Installer could be found for the given DesiredVersion and Installparameters");

            SELogger.LogDebug("Using installer type for " + package.Id + ": " + Enum.GetName<PackageInstallerType>(tmpInstallerInfo.InstallerType));
            return tmpInstallerInfo.InstallerType;
        }

        /// <summary>
        /// Each error string found in the log between the two timestamps becomes an error message
        /// with the source InstallerErrorLog. If nothing is found, the returned list is empty.
        /// </summary>
        private List<PackageWishlistResponseReportMessageDTO> TryExtractErrors(string packageId, string? logOutputPath, PackageInstallerType installerType, DateTime startInst, DateTime endInstall)
        {
            SELogger.LogDebug("Attempting to extract errors from installer log for package " + packageId + ".");
            var errors = _installerLogFileHandler.ExtractErrorInformationsFromLog(startInst, endInstall, logOutputPath, installerType, packageId);
            var results = new List<PackageWishlistResponseReportMessageDTO>();
            foreach (var error in errors)
            {
                SELogger.LogError("Installer error log action: " + error + ".");
                results.Add(new PackageWishlistResponseReportMessageDTO("InstallerErrorLog", error, MessageSeverity.Error));
            }
            return results;
        }

        private async Task<IPackageWrapper> ResolvePackage(WishlistWorkloadPackage target, IMatchResultWrapper? installedPackageMatch)
        {
            SELogger.LogDebug("Resolving package " + target.PackageId + " for installation.");
            IPackageWrapper? packToInstall;
            // An installed match is reused directly, and only missing packages trigger a catalog
            // search by ID.
            if (installedPackageMatch != null)
            {
                SELogger.LogDebug("Using installed package reference for " + target.PackageId);
                packToInstall = installedPackageMatch.CatalogPackage;
            }
            else
            {
                SELogger.LogDebug("Package " + target.PackageId + " is not installed - searching catalog");
                packToInstall = await _wingetManager.FindPackageByID(target.PackageId);
            }

            if (packToInstall == null)
                throw new NullReferenceException("Package " + target.PackageId + " could not be found in the catalog");

            return packToInstall;
        }

        /// <summary>
        /// Builds the options in a fixed order: the base defaults, the custom arguments, the scope,
        /// the exact version and finally the installer-type-dependent logging. The logging step
        /// needs the version ID already set, because GetInstallerType probes that version.
        /// </summary>
        private IInstallOptionsWrapper CreateInstallOptionsForPackage(IPackageWrapper packToInstall, WishlistWorkloadPackage target)
        {
            SELogger.LogTrace($"Creating install options for package {packToInstall.Id} with version {target.Version}.");
            var options = new InstallOptionsWrapper(_wingetManager.GetDefaultInstallOptions())
            {
                PreferredInstallLocation = target.Parameters?.InstallDir ?? string.Empty,
                LogOutputPath = _installerLogFileHandler.CreateLogFilePath(target)
            };

            // With OverrideUsingCustomParams the custom parameters replace the installer's own
            // arguments. Otherwise they are added to them. A null CustomParams becomes an empty
            // string.
            if (target.Parameters != null && target.Parameters.OverrideUsingCustomParams)
            {
                options.ReplacementInstallerArguments = target.Parameters?.CustomParams ?? string.Empty;
            }
            else
            {
                options.AdditionalInstallerArguments = target.Parameters?.CustomParams ?? string.Empty;
            }

            // Null parameters or an unmatched scope map to Any, which leaves the scope choice to
            // the package manager.
            options.PackageInstallScope = target.Parameters?.InstallScope switch
            {
                QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs.InstallScope.System => PackageInstallScope.SystemOrUnknown,
                QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs.InstallScope.User => PackageInstallScope.UserOrUnknown,
                _ => PackageInstallScope.Any
            };

            IPackageVersionIdWrapper? tmpAvailablePackageId = null;
            try
            {
                // Picks the first available version that compares Equal to the resolved target
                // version. If a comparison throws, it falls back to the first available version
                // instead.
                tmpAvailablePackageId = packToInstall.AvailableVersions
                    .FirstOrDefault(x => packToInstall.GetPackageVersionInfo(x).CompareToVersion(target.Version) == CompareResult.Equal);
            } catch (Exception ex)
            {
                SELogger.LogWarning($"Error comparing versions for package {packToInstall.Name}: {ex.Message}");
                tmpAvailablePackageId = packToInstall.AvailableVersions.FirstOrDefault();
            }

            // With no matching version the method throws VersionNotFoundException, and
            // HandleInstallTargets reports OperationFailed for that package.
            if (tmpAvailablePackageId == null)
                throw new VersionNotFoundException($"DesiredVersion {target.Version} could not be associated with any of the available versions for {packToInstall.Name}!");

            options.PackageVersionId = tmpAvailablePackageId;

            //Determine correct installer type or throw an exception if it cannot be found
            var logOutputPath = _installerLogFileHandler.CreateLogFilePath(target);

            // GetInstallerType also writes InstallerType on the options while probing, and this
            // assignment then stores the final result.
            options.InstallerType = GetInstallerType(packToInstall, options);
            switch (options.InstallerType)
            {
                case PackageInstallerType.Wix:
                case PackageInstallerType.Msi:
                    // MSI-based installers log through the /l*vx argument. The package manager log
                    // path is cleared, and the argument goes onto whichever argument string is in
                    // use. Example: empty additional arguments become " /l*vx " followed by the
                    // log path.
                    options.LogOutputPath = string.Empty; // Installer runs with cmd argument /l*vx -> No LogOutputPath Option for Wix/Msi
                    if (!string.IsNullOrEmpty(options.ReplacementInstallerArguments))
                    {
                        options.ReplacementInstallerArguments = options.ReplacementInstallerArguments + $" /l*vx {logOutputPath}";
                    }
                    else
                    {
                        options.AdditionalInstallerArguments = options.AdditionalInstallerArguments + $" /l*vx {logOutputPath}";
                    }
                    break;

                default:
                    // All other installer types, including Unknown for already installed packages,
                    // use the package manager's own log output path.
                    options.LogOutputPath = logOutputPath;
                    break;
            }

            SELogger.LogDebug($"Install options for package {packToInstall.Id} created." +
                              $"PackageVersionId: {options.PackageVersionId.ToString()}, " +
                              $"PreferredInstallLocation: {options.PreferredInstallLocation}, " +
                              $"AdditionalInstallerArguments: {options.AdditionalInstallerArguments}, " +
                              $"ReplacementInstallerArguments: {options.ReplacementInstallerArguments}, " +
                              $"InstallScope: {options.PackageInstallScope}, " +
                              $"InstallerType: {options.InstallerType}, " +
                              $"LogOutputPath: {options.LogOutputPath}.");
            return options;
        }
    }
}
