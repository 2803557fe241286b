/*
 * Drives the Windows Package Manager API to scan installed packages, resolve wishlist versions,
 * and install, update or uninstall single packages, turning each outcome into a report DTO.
 * Install, update and uninstall each follow the same chain: a private async worker runs the WinGet
 * operation under a cancellation token tied to a timer, a static Process*Result method turns the
 * returned status into a message or a typed exception, and the public method catches that
 * exception and maps it to a StatusCode. ScanInstalledPackages fills the _lastMatches cache, and
 * ResolveVersions reads that cache before it queries the catalog by ID, so an earlier scan such as
 * CreateSystemScan saves lookups. All catalog access uses the source name chosen in the
 * constructor.
 */
using System.Data;
using Microsoft.Extensions.Options;
using Microsoft.Management.Deployment;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Options;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget.Wrappers;
using WindowsPackageManager.Interop;
using static QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs.PackageWishlistResponseReportDTO;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Winget
{
    /// <summary>
    /// Implementation of IWingetManager that contains all WinGet specific code.
    /// This class handles all direct interactions with the WinGet API.
    /// </summary>
    public sealed class WingetManager : IWingetManager ,IDisposable
    {
        /// <summary>
        /// Entry point to the WinGet API; every package manager, options object and filter in this
        /// class is created through it.
        /// </summary>
        private readonly WindowsPackageManagerFactory _factory;
        /// <summary>
        /// Wraps raw WinGet match results and catalog packages into the I*Wrapper types that
        /// callers and the cache work with.
        /// </summary>
        private readonly IWrapperFactory _wrapperFactory;
        /// <summary>
        /// Read for WingetOpTimeoutInMins, the per-operation timeout used by the install, update
        /// and uninstall workers.
        /// </summary>
        private readonly ManagedDeployOptions _options;
        /// <summary>
        /// Catalog name passed to GetPackageCatalogByName in both ScanInstalledPackages and
        /// FindPackageByID; set once in the constructor.
        /// </summary>
        private string _wingetSourceName;
        /// <summary>
        /// Result of the last full scan; ResolveVersions and non-forced ScanInstalledPackages calls
        /// read it instead of querying WinGet again.
        /// </summary>
        private IReadOnlyList<IMatchResultWrapper> _lastMatches;

        /// <summary>
        /// Initializes a new instance of WingetManager with dependency injection support.
        /// This constructor supports both production operation via IOptions and testing scenarios
        /// by allowing explicit dependency injection.
        /// </summary>
        /// <param name="options">The ManagedDeployOptions configuration</param>
        /// <param name="wrapperFactory">Factory for creating wrapper objects</param>
        /// <param name="catalogOptions">Optional custom catalog options for package management</param>
        /// <exception cref="ArgumentNullException">Thrown when required dependencies are null or invalid</exception>
        public WingetManager(IOptions<ManagedDeployOptions> options,
                             IWrapperFactory wrapperFactory,
                             AddPackageCatalogOptions? catalogOptions = null)
        {
            SELogger.LogTrace("Initializing WingetManager.");

            // The factory is created before the options check below, so a null options argument
            // still builds it before the exception is thrown.
            _factory = new WindowsPackageManagerFactory(new ActivationFactoryInstanceInitializer());
            _wrapperFactory = wrapperFactory;
            // Starts as null. A non-forced ScanInstalledPackages call made before any forced
            // scan therefore performs a full scan.
            _lastMatches = null!;

            // A null IOptions wrapper and a null Value both end in ArgumentNullException for
            // "options".
            var opts = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _options = opts;

            // With custom catalog options, the catalog is registered with WinGet first and its
            // name becomes the source for all later scans and lookups.
            if (catalogOptions != null)
            {
                // GetResults blocks the constructor until WinGet has finished adding the catalog,
                // so the source exists before any scan can use it.
                _factory.CreatePackageManager()
                        .AddPackageCatalogAsync(catalogOptions)
                        .GetResults();

                // The source name comes from catalogOptions.Name, so scans and lookups target the
                // catalog that was just added.
                _wingetSourceName = catalogOptions.Name;
            }
            else
            {
                // Without custom options the default public source name is used.
                _wingetSourceName = "winget";
            }

            SELogger.LogInformation($"WingetManager initialized with source name: {_wingetSourceName} and timeout: {_options.WingetOpTimeoutInMins} minutes.");
        }

        /// <summary>
        /// Creates a scan of all installed Winget packages on the system.
        /// Returns a result object containing the list of installed packages.
        /// </summary>
        public async Task<ScanResultDTO> CreateSystemScan()
        {
            SELogger.LogTrace("Creating system scan.");
            // A forced scan always queries WinGet and refreshes the cache, so later
            // ResolveVersions calls see the packages reported here.
            _lastMatches = ScanInstalledPackages(true);
            // Each match becomes one DTO. A package with no installed version is reported as
            // "Unknown". AvailableVersion is null when no update is available, the first entry of
            // AvailableVersions when one is, and "N/A" when an update is flagged but that list is
            // empty.
            var packages = _lastMatches.Select(m => new ScanPackageDTO
            {
                PackageIdentifier = m.CatalogPackage.Id,
                PackageName = m.CatalogPackage.Name,
                PackageVersion = m.CatalogPackage.InstalledVersion?.Version ?? "Unknown",
                AvailableVersion = m.CatalogPackage.IsUpdateAvailable ? m.CatalogPackage.AvailableVersions.FirstOrDefault()?.Version ?? "N/A" : null,
                Catalog = WingetCatalog.winget
            }).ToList();
            SELogger.LogDebug($"System scan created successfully. Found {packages.Count} packages.");
            // CreatedAt uses local time, the same clock as the report timestamps elsewhere in this
            // class.
            return new ScanResultDTO
            {
                Packages = packages,
                CreatedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Installs an Winget package with specified installation options.
        /// Supports version-specific installation with user consent management.
        /// </summary>
        public async Task<PackageWishlistResponseReportDTO> InstallPackage(IPackageWrapper package, 
                                                                           IInstallOptionsWrapper options, 
                                                                           WishlistWorkloadPackage target)
        {
            // Captured before any WinGet work so the report's start time also covers the time
            // spent on failure.
            var timestampBegin = DateTime.Now;

            SELogger.LogInformation($"Starting installation of package {package.Id} " 
                + (options.PackageVersionId?.Version != null ? $"version {options.PackageVersionId.Version}" : ""));

            // Every outcome, success or failure, returns a report; no exception leaves this method
            // from the installation itself.
            try
            {
                // The wrappers are unwrapped here because the WinGet API takes the raw
                // CatalogPackage and InstallOptions objects.
                string msg = await InstallPackageAsync(package.UnderlyingCatalogPackage, options.UnderlyingInstallOptions);

                SELogger.LogInformation($"Successfully installed package {package.Id}");

                // The reported version is the one requested in the options, not one read back from
                // the system; it is null when no specific version was requested.
                return new PackageWishlistResponseReportDTO(
                    package.Id, 
                    target.Action, 
                    target.DesiredVersion, 
                    LocalAction.install, 
                    options.PackageVersionId?.Version, 
                    null,
                    StatusCode.Success,
                    timestampBegin,
                    DateTime.Now,
                    [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", msg, MessageSeverity.Information)],
                    ResolveInstallationUser(target.Parameters?.InstallScope),
                    target.IsLatestVersion
                );
            }
            catch (WinGetConfigurationException ex)
            {
                // Configuration errors are reported as WingetError but carry only the message,
                // with no return code.
                SELogger.LogError($"WinGet configuration error during installation of package {package.Id}: {ex.Message}");

                return new PackageWishlistResponseReportDTO(
                    package.Id,
                    target.Action,
                    target.DesiredVersion,
                    LocalAction.install,
                    options.PackageVersionId?.Version,
                    null,
                    StatusCode.WingetError,
                    timestampBegin,
                    DateTime.Now,
                    [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", ex.Message ?? "", MessageSeverity.Error)],
                    ResolveInstallationUser(target.Parameters?.InstallScope),
                    target.IsLatestVersion
                );
            }
            catch (WingetException ex)
            {
                // Failures from WinGet that carry a return code land here, and the code is both
                // logged and written into the message text.
                SELogger.LogError($"Winget error {package.Id}: {ex.GetType().Name} - {ex.Message}. HResult: {ex.ReturnCode}");

                // This is the only install branch that passes ex.ReturnCode, as the extra argument
                // before the installation user.
                return new PackageWishlistResponseReportDTO(
                    package.Id,
                    target.Action,
                    target.DesiredVersion,
                    LocalAction.install,
                    options.PackageVersionId?.Version,
                    null,
                    StatusCode.WingetError,
                    timestampBegin,
                    DateTime.Now,
                    [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", $"HResult: {ex.ReturnCode}. {ex.Message}", MessageSeverity.Error)],
                    ex.ReturnCode,
                    ResolveInstallationUser(target.Parameters?.InstallScope),
                    target.IsLatestVersion
                );
            }
            catch (Exception ex)
            {
                // Anything not caught above, including the TimeoutException raised by
                // InstallPackageAsync, is reported as InternalError.
                SELogger.LogError($"Unexpected error during installation of package {package.Id}: {ex.GetType().Name} - {ex.Message}");

                return new PackageWishlistResponseReportDTO(
                    package.Id,
                    target.Action,
                    target.DesiredVersion,
                    LocalAction.install,
                    options.PackageVersionId?.Version,
                    null,
                    StatusCode.InternalError,
                    timestampBegin,
                    DateTime.Now,
                    [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", ex.Message ?? "", MessageSeverity.Error)],
                    ResolveInstallationUser(target.Parameters?.InstallScope),
                    target.IsLatestVersion
                );
            }
        }

        /// <summary>
        /// Installs a catalog package with the specified options.
        /// Core installation implementation with progress monitoring.
        /// </summary>
        private async Task<string> InstallPackageAsync(CatalogPackage package, InstallOptions options)
        {
            SELogger.LogDebug($"Installing package {package.Name} " 
                + (options.PackageVersionId?.Version != null ? $"version {options.PackageVersionId.Version}" : ""));

            // Cancelled only by the timer below; its token is passed to AsTask, so cancelling it
            // ends the await with OperationCanceledException.
            using var cts = new CancellationTokenSource();
            // The interval is minutes converted to milliseconds, e.g. 30 minutes gives 1,800,000
            // ms; a value of 0 makes the Timer constructor throw ArgumentException. The timer is
            // not started here.
            using var timeoutTimer = new System.Timers.Timer(TimeSpan.FromMinutes(_options.WingetOpTimeoutInMins).TotalMilliseconds);

            // The timer keeps its default auto-reset, so this can run more than once; repeated
            // Cancel calls on the same source have no further effect.
            timeoutTimer.Elapsed += (sender, e) =>
            {
                SELogger.LogWarning($"Installation timeout reached for package {package.Name} after {_options.WingetOpTimeoutInMins} minutes");
                cts.Cancel();
            };

            // The progress callback starts the timer when the first Installing report arrives, so
            // the timeout covers only the install phase and not the download.
            var progress = CreateInstallProgressAction(timeoutTimer, "Installation");

            try
            {
                var packageManager = _factory.CreatePackageManager();
                SELogger.LogDebug($"Starting WinGet installation for {package.Name}");
                // Progress reports are passed to the callback through Progress<T>, which may run
                // it on another thread than this method.
                var result = await packageManager.InstallPackageAsync(package, options).AsTask(cts.Token, new Progress<InstallProgress>(progress) );

                // The timer is stopped here on success. Its using declaration disposes it when
                // the method returns or throws.
                timeoutTimer.Stop();

                // A non-Ok status becomes an exception here, which the calling public method turns
                // into an error report.
                return ProcessInstallResult(package, result);
            }
            catch (OperationCanceledException)
            {
                // Cancellation can only come from the timer, so it is rethrown as a
                // TimeoutException with the configured duration.
                SELogger.LogError($"Installation of package {package.Name} timed out after {_options.WingetOpTimeoutInMins} minutes");
                throw new TimeoutException($"Installation of package {package.Name} timed out after {_options.WingetOpTimeoutInMins} minutes.");
            }
        }

        /// <summary>
        /// Processes the result of a package installation operation.
        /// Analyzes installation status and constructs appropriate response message.
        /// </summary>
        private static string ProcessInstallResult(CatalogPackage package, InstallResult result)
        {
            SELogger.LogDebug($"Processing install result for package {package.Name} with Status: {result.Status}");
            // Only Ok returns a message; each other status throws, carrying the HResult from
            // ExtendedErrorCode.
            switch (result.Status)
            {
                case InstallResultStatus.Ok:
                    SELogger.LogInformation($"Package {package.Name} installed successfully");
                    break;
                case InstallResultStatus.InstallError:
                    SELogger.LogError($"Installation error for package {package.Name}: {result.InstallerErrorCode}, HResult: {result.ExtendedErrorCode.HResult}");
                    // InstallError and DownloadError both become WingetInstallException and differ
                    // only in wording.
                    throw new WingetInstallException($"Error while trying to install package {package.Name}: {result.InstallerErrorCode}", result.ExtendedErrorCode.HResult);
                case InstallResultStatus.DownloadError:
                    SELogger.LogError($"Download error for package {package.Name}: {result.InstallerErrorCode}. HResult: {result.ExtendedErrorCode.HResult}");
                    throw new WingetInstallException($"Error while trying to download package {package.Name}: {result.InstallerErrorCode}", result.ExtendedErrorCode.HResult);
                // Any status not named above, including statuses WinGet may add, is treated as an
                // unknown state.
                default:
                    SELogger.LogError($"Unknown installation state for package {package.Name}: Status: {result.Status}, ErrorCode: {result.InstallerErrorCode}, HResult: {result.ExtendedErrorCode.HResult}");
                    throw new UnknownWingetStateException($"Unknown state while trying to install package {package.Name}: Status: {result.Status}, InstallErrorCode: {result.InstallerErrorCode}", result.ExtendedErrorCode.HResult);
            }

            // Reached only for Ok; e.g. a package named "Foo" gives "Finished install of Foo with
            // Ok".
            string msg = $"Finished install of {package.Name} with {result.Status}";

            // The reboot note is appended to the message so it appears in the report's information
            // message.
            if (result.RebootRequired)
            {
                SELogger.LogWarning($"Package {package.Name} installation requires system reboot");
                msg += " " + Environment.NewLine + " Reboot required";
            }

            SELogger.LogTrace(msg);

            return msg;
        }

        /// <summary>
        /// Updates an Winget package with specified update options.
        /// Handles version-specific updates with appropriate status reporting.
        /// </summary>
        public async Task<PackageWishlistResponseReportDTO> UpdatePackage(
            IPackageWrapper package,
            IInstallOptionsWrapper options,
            WishlistWorkloadPackage target)
        {
            // Logs the installed version followed by the target version; either may be empty when
            // not set.
            SELogger.LogInformation($"Starting update of package {package.Name}: {package.InstalledVersion?.Version} → {options.PackageVersionId?.Version}");
 
            var timestampBegin = DateTime.Now;

            try
            {
                // Runs the upgrade through the same timer-and-token scheme as installation.
                string msg = await UpdatePackageAsync(package.UnderlyingCatalogPackage, options.UnderlyingInstallOptions);

                SELogger.LogInformation($"Successfully updated package {package.Name}");

                return new PackageWishlistResponseReportDTO(
                    package.Id,
                    target.Action,
                    target.DesiredVersion,
                    LocalAction.update,
                    options.PackageVersionId?.Version,
                    null,
                    StatusCode.Success,
                    timestampBegin,
                    DateTime.Now,
                    [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", msg, MessageSeverity.Information)],
                    ResolveInstallationUser(target.Parameters?.InstallScope),
                    target.IsLatestVersion
                );
            }
            catch (NoWingetUpdateAvailableException ex)
            {
                // An upgrade that WinGet finds not applicable is not treated as an error: it is
                // reported as UpdateNotNeeded with Information severity.
                SELogger.LogWarning($"No update available for package {package.Id}: {ex.Message}");

                // Unlike InstallPackage, no branch here catches WingetException, so no return code
                // is ever passed to the update report.
                return new PackageWishlistResponseReportDTO(
                    package.Id,
                    target.Action,
                    target.DesiredVersion,
                    LocalAction.update,
                    options.PackageVersionId?.Version,
                    null,
                    StatusCode.UpdateNotNeeded,
                    timestampBegin,
                    DateTime.Now,
                    [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", ex.Message, MessageSeverity.Information)],
                    ResolveInstallationUser(target.Parameters?.InstallScope),
                    target.IsLatestVersion
                );
            }
            catch (WinGetConfigurationException ex)
            {
                SELogger.LogError($"WinGet configuration error during update of package {package.Id}: {ex.Message}");

                return new PackageWishlistResponseReportDTO(
                    package.Id,
                    target.Action,
                    target.DesiredVersion,
                    LocalAction.update,
                    options.PackageVersionId?.Version,
                    null,
                    StatusCode.WingetError,
                    timestampBegin,
                    DateTime.Now,
                    [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", ex.Message ?? "", MessageSeverity.Error)],
                    ResolveInstallationUser(target.Parameters?.InstallScope),
                    target.IsLatestVersion
                );
            }
            catch (Exception ex)
            {
                // TimeoutException from UpdatePackageAsync and all other failures not caught above
                // end here as InternalError.
                SELogger.LogError($"Unexpected error during update of package {package.Id}: {ex.GetType().Name} - {ex.Message}");

                return new PackageWishlistResponseReportDTO(
                    package.Id,
                    target.Action,
                    target.DesiredVersion,
                    LocalAction.update,
                    options.PackageVersionId?.Version,
                    null,
                    StatusCode.InternalError,
                    timestampBegin,
                    DateTime.Now,
                    [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", ex.Message ?? "", MessageSeverity.Error)],
                    ResolveInstallationUser(target.Parameters?.InstallScope),
                    target.IsLatestVersion
                );
            }
        }

        /// <summary>
        /// Updates a catalog package with the specified options.
        /// Core update implementation with progress monitoring.
        /// </summary>
        private async Task<string> UpdatePackageAsync(CatalogPackage package, InstallOptions options)
        {
            SELogger.LogDebug($"Updating package {package.Name} to version {options.PackageVersionId?.Version}");

            using var cts = new CancellationTokenSource();
            // Same timeout scheme as installation: minutes converted to milliseconds, and the
            // timer stays stopped until the first Installing report.
            using var timeoutTimer = new System.Timers.Timer(TimeSpan.FromMinutes(_options.WingetOpTimeoutInMins).TotalMilliseconds);

            timeoutTimer.Elapsed += (sender, e) =>
            {
                SELogger.LogWarning($"Update timeout reached for package {package.Name} after {_options.WingetOpTimeoutInMins} minutes");
                cts.Cancel();
            };

            // The "Update" label only changes the wording of the progress log lines.
            var progress = CreateInstallProgressAction(timeoutTimer, "Update");

            try
            {
                var packageManager = _factory.CreatePackageManager();
                SELogger.LogDebug($"Starting WinGet update for {package.Name}");
                // UpgradePackageAsync returns the same InstallResult type as installation, which
                // is why ProcessUpdateResult checks InstallResultStatus values.
                var result = await packageManager.UpgradePackageAsync(package, options).AsTask(cts.Token, new Progress<InstallProgress>(progress));

                timeoutTimer.Stop();

                // NoApplicableUpgrade becomes NoWingetUpdateAvailableException, which
                // UpdatePackage maps to UpdateNotNeeded.
                return ProcessUpdateResult(package, result);
            }
            catch (OperationCanceledException)
            {
                SELogger.LogError($"Update of package {package.Name} timed out after {_options.WingetOpTimeoutInMins} minutes");
                throw new TimeoutException($"Update of package {package.Name} timed out after {_options.WingetOpTimeoutInMins} minutes.");
            }
        }

        /// <summary>
        /// Processes the result of a package update operation.
        /// </summary>
        private static string ProcessUpdateResult(CatalogPackage package, InstallResult result)
        {
            SELogger.LogDebug($"Processing update result for package {package.Name} with Status: {result.Status}");
            // Unlike ProcessInstallResult, the exceptions thrown here carry no HResult.
            switch (result.Status)
            {
                // Thrown so that UpdatePackage can tell "nothing to do" apart from a real failure.
                case InstallResultStatus.NoApplicableUpgrade:
                    SELogger.LogWarning($"No update available for package {package.Name}");
                    throw new NoWingetUpdateAvailableException("No update available for package " + package.Name);
                case InstallResultStatus.InstallError:
                    SELogger.LogError($"Error while trying to update package {package.Name}: {result.InstallerErrorCode}");
                    throw new WingetInstallException($"Error while trying to update package {package.Name}: {result.InstallerErrorCode}");
                case InstallResultStatus.DownloadError:
                    SELogger.LogError($"Error while trying to download package {package.Name}: {result.InstallerErrorCode}");
                    throw new WingetInstallException($"Error while trying to download package {package.Name}: {result.InstallerErrorCode}");
                // The default label comes before the Ok case, but switch case order does not
                // affect matching in C#, so Ok still reaches its own branch.
                default:
                    SELogger.LogError($"Unknown state while trying to update package {package.Name}: {result.Status}");
                    throw new UnknownWingetStateException($"Unknown state while trying to update package {package.Name}: {result.Status}");
                // The only path that returns; e.g. "Finished update of Foo with Ok", plus a reboot
                // note when required.
                case InstallResultStatus.Ok:
                    string msg = $"Finished update of {package.Name} with {result.Status}";

                    if (result.RebootRequired)
                    {
                        msg += " " + Environment.NewLine + " Reboot required";
                    }

                    SELogger.LogTrace(msg);

                    return msg;
            }
        }

        /// <summary>
        /// Uninstalls an Winget package with specified uninstall options.
        /// Removes the catalog package with status reporting.
        /// </summary>
        public async Task<PackageWishlistResponseReportDTO> UninstallPackage(
            IPackageWrapper package,
            UninstallOptions options,
            WishlistWorkloadPackage target)
        {
            var timestampBegin = DateTime.Now;

            SELogger.LogInformation($"Starting uninstallation of package {package.Id}");

            try
            {
                // The uninstall options are passed through unchanged because this method takes the
                // raw UninstallOptions type.
                string msg = await UninstallPackageAsync(package.UnderlyingCatalogPackage, options);

                SELogger.LogInformation($"Successfully uninstalled package {package.Id}");

                // No version is reported for removal, and this constructor call has no
                // IsLatestVersion argument, unlike the install and update reports.
                return new PackageWishlistResponseReportDTO(
                    package.Id,
                    target.Action,
                    target.DesiredVersion,
                    LocalAction.remove,
                    null,
                    null,
                    StatusCode.Success,
                    timestampBegin,
                    DateTime.Now,
                    [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", msg, MessageSeverity.Information)],
                    ResolveInstallationUser(target.Parameters?.InstallScope));
            }
            catch (WinGetConfigurationException ex)
            {
                SELogger.LogError($"WinGet configuration error during uninstallation of package {package.Id}: {ex.Message}");

                return new PackageWishlistResponseReportDTO(
                    package.Id,
                    target.Action,
                    target.DesiredVersion,
                    LocalAction.remove,
                    null,
                    null,
                    StatusCode.WingetError,
                    timestampBegin,
                    DateTime.Now,
                    [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", ex.Message ?? "", MessageSeverity.Error)],
                    ResolveInstallationUser(target.Parameters?.InstallScope)
                );
            }
            catch (Exception ex)
            {
                // TimeoutException from UninstallPackageAsync and any result exception not caught
                // above are reported as InternalError.
                SELogger.LogError($"Unexpected error during uninstallation of package {package.Id}: {ex.GetType().Name} - {ex.Message}");

                return new PackageWishlistResponseReportDTO(
                    package.Id,
                    target.Action,
                    target.DesiredVersion,
                    LocalAction.@remove,
                    null,
                    null,
                    StatusCode.InternalError,
                    timestampBegin,
                    DateTime.Now,
                    [new PackageWishlistResponseReportMessageDTO("ManagedDeploy", ex.Message ?? "", MessageSeverity.Error)],
                    ResolveInstallationUser(target.Parameters?.InstallScope));
            }
        }

        /// <summary>
        /// Uninstalls a catalog package with the specified options.
        /// Core uninstall implementation with progress monitoring.
        /// </summary>
        private async Task<string> UninstallPackageAsync(CatalogPackage package, UninstallOptions options)
        {
            // Reads InstalledVersion without a null check, so a package with no installed version
            // throws here, before the timer is created.
            SELogger.LogDebug($"Uninstalling package {package.Name} version {package.InstalledVersion.Version}");

            using var cts = new CancellationTokenSource();

            // Same interval conversion as install and update, but this timer is started directly
            // below instead of by a progress report.
            using var timeoutTimer = new System.Timers.Timer(TimeSpan.FromMinutes(_options.WingetOpTimeoutInMins).TotalMilliseconds);
            timeoutTimer.Elapsed += (sender, e) =>
            {
                SELogger.LogWarning($"Uninstall timeout reached for package {package.Name} after {_options.WingetOpTimeoutInMins} minutes");
                cts.Cancel();
            };

            // Only logs progress; uninstall progress has no download phase, so nothing here starts
            // the timer.
            var progress = new Action<UninstallProgress>((UninstallProgress progress) =>
            {
                SELogger.LogTrace($"Uninstall progress for {package.Name}: {progress.State} {Math.Round(progress.UninstallationProgress * 100.0)}%");
            });

            try
            {
                var packageManager = _factory.CreatePackageManager();

                // Started just before the call, so the timeout covers the whole uninstall
                // operation.
                timeoutTimer.Start();

                SELogger.LogDebug($"Starting WinGet uninstallation for {package.Name}");
                var result = await packageManager.UninstallPackageAsync(package, options).AsTask(cts.Token, new Progress<UninstallProgress>(progress));

                // Stopped on success; the using declaration disposes the timer on every exit path.
                timeoutTimer.Stop();

                return ProcessUninstallResult(package, result);
            }
            catch (OperationCanceledException)
            {
                SELogger.LogError($"Uninstall of package {package.Name} timed out after {_options.WingetOpTimeoutInMins} minutes");

                throw new TimeoutException($"Uninstall of package {package.Name} timed out after {_options.WingetOpTimeoutInMins} minutes.");
            }
        }

        /// <summary>
        /// Processes the result of a package uninstallation operation.
        /// </summary>
        private static string ProcessUninstallResult(CatalogPackage package, UninstallResult result)
        {
            SELogger.LogDebug($"Processing uninstall result for package {package.Name} with Status: {result.Status}");
            // Only Ok returns a message; every other status throws either WingetUninstallException
            // or UnknownWingetStateException.
            switch(result.Status)
            {
                case UninstallResultStatus.UninstallError:
                    SELogger.LogError($"Error while trying to uninstall package {package.Id}: {result.Status}");
                    throw new WingetUninstallException($"Error while trying to uninstall package {package.Id}: {result.Status}");
                case UninstallResultStatus.InvalidOptions:
                    SELogger.LogError($"Invalid options while trying to uninstall package {package.Id}: {result.Status}");
                    throw new WingetUninstallException($"Invalid options while trying to uninstall package {package.Id}: {result.Status}");
                // BlockedByPolicy, CatalogError and InternalError are all treated as unknown
                // states, while UninstallError, InvalidOptions and ManifestError use
                // WingetUninstallException.
                case UninstallResultStatus.BlockedByPolicy:
                    SELogger.LogError($"Package {package.Id} is blocked by policy! This state was NOT expected! Please report this issue to the developers.");
                    throw new UnknownWingetStateException($"Package {package.Id} is blocked by policy! This state was NOT expected! Please report this issue to the developers.");
                case UninstallResultStatus.CatalogError:
                    SELogger.LogError($"There was an CatalogError while trying to uninstall package {package.Id}! This state was NOT expected! Please report this issue to the developers.");
                    throw new UnknownWingetStateException($"There was an CatalogError while trying to uninstall package {package.Id}! This state was NOT expected! Please report this issue to the developers.");
                case UninstallResultStatus.ManifestError:
                    SELogger.LogError($"There was an ManifestError while trying to uninstall package {package.Id}! This most likely means that the product version was created incorectly by its developer.");
                    throw new WingetUninstallException($"There was an ManifestError while trying to uninstall package {package.Id}! This most likely means that the product version was created incorectly by its developer.");
                case UninstallResultStatus.InternalError:
                    SELogger.LogError($"There was an InternalError while trying to uninstall package {package.Id}! This most likely indicates a propblem with winget or the package itself! Please report this issue to the developers.");
                    throw new UnknownWingetStateException($"There was an InternalError while trying to uninstall package {package.Id}! This most likely indicates a propblem with winget or the package itself! Please report this issue to the developers.");
                default:
                    SELogger.LogError($"Unknown state while trying to uninstall package {package.Id}: {result.Status}");
                    throw new UnknownWingetStateException($"Unknown state while trying to uninstall package {package.Id}: {result.Status}");
                // Reached only for Ok; the message uses the package Id rather than its Name, e.g.
                // "Successfully uninstalled Foo.Bar".
                case UninstallResultStatus.Ok:
                    string msg = "Successfully uninstalled " + package.Id;

                    if (result.RebootRequired)
                    {
                        msg += " " + Environment.NewLine + " Reboot required";
                    }

                    SELogger.LogTrace(msg);

                    return msg;
            }
        }
        /// <summary>
        /// Returns a new options object on each call, so callers can change it, for example to set
        /// a version, without affecting other operations.
        /// </summary>
        public InstallOptions GetDefaultInstallOptions()
        {
            SELogger.LogTrace("Creating default install options.");
            var options = _factory.CreateInstallOptions();

            // Accepts package agreements and installs silently with Force set and any install
            // scope.
            options.AcceptPackageAgreements = true;
            options.PackageInstallMode = PackageInstallMode.Silent;
            options.Force = true;
            options.PackageInstallScope = PackageInstallScope.Any;

            return options;
        }

        /// <summary>
        /// Returns a new silent, forced uninstall options object on each call.
        /// </summary>
        public UninstallOptions GetDefaultUninstallOptions()
        {
            SELogger.LogTrace("Creating default uninstall options.");
            var options = _factory.CreateUninstallOptions();

            options.PackageUninstallMode = PackageUninstallMode.Silent;
            options.Force = true;

            return options;
        }

        /// <summary>
        /// Builds one workload entry for every wishlist package, in input order; an empty wishlist
        /// gives an empty list.
        /// </summary>
        public async Task<List<WishlistWorkloadPackage>> ResolveVersions(PackageWishlistDTO wishlist)
        {
            SELogger.LogDebug("Resolving versions for wishlist packages.");
            var workload = new List<WishlistWorkloadPackage>();
            SELogger.LogDebug($"Resolving versions for {wishlist.Packages.Count} packages in wishlist");

            // Each package is resolved on its own, and a failure for one only nulls its version
            // without stopping the loop.
            foreach (var item in wishlist.Packages)
            {
                var packageVersion = item.DesiredVersion;
                bool isLatestVersion = false;

                // Only null or the exact lowercase "latest" triggers a lookup; any other string,
                // including "Latest", is passed through as an explicit version.
                if (packageVersion == null
                 || packageVersion == "latest")
                {
                    if (packageVersion == null)
                    {
                        SELogger.LogWarning("PackageVersion is null for package " + item.PackageId);
                    }

                    try
                    {
                        IPackageWrapper package;

                        // The cache is tried first; its Id comparison is case-sensitive, while the
                        // FindPackageByID fallback matches case-insensitively.
                        var cachedMatch = _lastMatches?
                            .FirstOrDefault(x => x.CatalogPackage.Id == item.PackageId);

                        // Before any scan the cache is null, so the null-conditional chain yields
                        // null and the catalog is queried instead.
                        if (cachedMatch?.CatalogPackage != null)
                        {
                            package = cachedMatch.CatalogPackage;
                        }
                        else
                        {
                            // Queries the catalog by ID; a null result becomes
                            // VersionNotFoundException, which the catch below turns into a null
                            // version.
                            var foundPackage = await FindPackageByID(item.PackageId);

                            package = foundPackage ?? throw new VersionNotFoundException("No version found for package " + item.PackageId);
                        }

                        // The default install version becomes the resolved version, e.g.
                        // DesiredVersion "latest" with default version "1.2.3" resolves to "1.2.3"
                        // with isLatestVersion true.
                        packageVersion = package.DefaultInstallVersion.Version;
                        isLatestVersion = true;

                        SELogger.LogInformation("Resolved latest version for " + item.PackageId + ": " + packageVersion);
                    }
                    catch (Exception ex)
                    {
                        // Any lookup failure leaves the resolved version null, and isLatestVersion
                        // stays false because it is only set after a successful read.
                        SELogger.LogError($"Failed to resolve version for package {item.PackageId}: {ex.GetType().Name} - {ex.Message}");

                        packageVersion = null;
                    }
                }
                else
                {
                    SELogger.LogTrace("Packageversion was defined as " + packageVersion + " for " + item.PackageId);
                }

                // Keeps both the original DesiredVersion (null or "latest") and the resolved
                // version, so later steps can tell a requested version from a resolved one.
                var package_result = new WishlistWorkloadPackage(item.PackageId, item.DesiredVersion, packageVersion, isLatestVersion, item.Parameters, item.DesiredState);
                workload.Add(package_result);
            }

            SELogger.LogInformation($"DesiredVersion resolution completed for {workload.Count} packages");

            return workload;
        }

        /// <summary>
        /// Lists installed packages through WinGet; with force false it reuses the cached result of
        /// an earlier scan when one exists.
        /// </summary>
        public List<IMatchResultWrapper> ScanInstalledPackages(bool force)
        {
            SELogger.LogInformation("Starting system scan for installed packages");

            // Before the first scan the cache is null, so even a non-forced call performs a full
            // scan.
            if (!force && _lastMatches != null)
            {
                SELogger.LogInformation("Using cached scan results");

                // Callers get a new list each time, so changing it leaves the cache unchanged,
                // though the wrapper objects inside are shared.
                return _lastMatches.ToList();
            }

            // A composite catalog joins the named source with the local installed-package data, so
            // matches carry both installed and available version information.
            var packageManager = _factory.CreatePackageManager();
            var findPackage = packageManager.GetPackageCatalogByName(_wingetSourceName);

            var packageCatalogOptions = _factory.CreateCreateCompositePackageCatalogOptions();

            packageCatalogOptions.Catalogs.Add(findPackage);
            // LocalCatalogs search behavior restricts results to what is installed locally,
            // matched against the named source where possible.
            packageCatalogOptions.CompositeSearchBehavior = CompositeSearchBehavior.LocalCatalogs;

            var packageCatalogRef = packageManager.CreateCompositePackageCatalog(packageCatalogOptions);
            var connectResult = packageCatalogRef.Connect();

            // Any status other than Ok stops the scan with a plain Exception, and the cache keeps
            // its previous contents.
            if (connectResult.Status != ConnectResultStatus.Ok)
            {
                SELogger.LogError($"Failed to connect to WinGet package catalog: {connectResult.Status}");

                throw new Exception($"Error while trying to connect to the pacckage catalog of winget. Connect result: {connectResult.Status}");
            }

            var options = _factory.CreateFindPackagesOptions();
            // Find options with no filters return every match in the connected catalog.
            var matches = connectResult.PackageCatalog.FindPackages(options).Matches.ToList();

            SELogger.LogInformation($"System scan completed - found {matches.Count} installed packages");

            // The cache is replaced only after a successful connect and search.
            _lastMatches = _wrapperFactory.CreateMatchResultWrappers(matches);

            // Returns a copy, the same way the cached path does.
            return _lastMatches.ToList();
        }

        /// <summary>
        /// Looks up one package by ID in the named source catalog alone, without the composite
        /// local data that ScanInstalledPackages uses.
        /// </summary>
        public async Task<IPackageWrapper?> FindPackageByID(string packageId)
        {
            SELogger.LogDebug($"Searching for package with ID: {packageId}");

            CatalogPackage? package = null;
            // A new package manager is created for each lookup; nothing from this query is cached.
            var catalog = _factory.CreatePackageManager().GetPackageCatalogByName(_wingetSourceName);
            var options = _factory.CreateFindPackagesOptions();
            var filter = _factory.CreatePackageMatchFilter();

            filter.Field = PackageMatchField.Id;
            // This is an exact match without case sensitivity, and only the first match is
            // taken.
            filter.Option = PackageFieldMatchOption.EqualsCaseInsensitive;
            filter.Value = packageId;
            options.Filters.Add(filter);

            // The result of Connect is used straight away without checking its status.
            var packageCatalog = await catalog.Connect().PackageCatalog.FindPackagesAsync(options);
            // Only the first match is used; zero matches give null.
            var matchResult = packageCatalog.Matches.FirstOrDefault();

            if (matchResult != null)
            {
                SELogger.LogDebug($"Found package: {matchResult.CatalogPackage.Name}");
                package = matchResult.CatalogPackage;
            }
            else
            {
                SELogger.LogWarning($"No package found for ID: {packageId}");
            }

            // Returns null when nothing matched, which ResolveVersions turns into a failed
            // resolution.
            return package != null ? _wrapperFactory.CreatePackageWrapper(package) : null;
        }

        /// <summary>
        /// Only logs; no WinGet object held by this class is released here.
        /// </summary>
        public void Dispose()
        {
            SELogger.LogDebug("Disposing WingetManager.");
        }

        /// <summary>
        /// Shared by install and update; action is only a label for the log text. The returned
        /// callback starts the given timer, which is how those timeouts begin.
        /// </summary>
        private Action<InstallProgress> CreateInstallProgressAction(System.Timers.Timer timeoutTimer, string action)
        {
            return new Action<InstallProgress>((InstallProgress progress) =>
            {
                // The timer starts on the first Installing report, so a long download never counts
                // against the timeout.
                if (progress.State == PackageInstallProgressState.Installing)
                {
                    SELogger.LogTrace($"{action} progress: {Math.Round(progress.InstallationProgress * 100.0)}%");

                    // The Enabled check starts the timer only once, so later Installing reports do
                    // not restart the countdown.
                    if (!timeoutTimer.Enabled)
                    {
                        SELogger.LogTrace($"First {action} status - starting timeout timer");
                        timeoutTimer.Start();
                    }
                }
                else if (progress.State == PackageInstallProgressState.Downloading)
                {
                    // Progress values are fractions scaled to percent, e.g. 0.456 logs as 46%.
                    SELogger.LogTrace($"{action} download progress: {Math.Round(progress.DownloadProgress * 100.0)}%");
                }
                else
                {
                    SELogger.LogTrace($"{action} state: {progress.State}");
                }
            });
        }
    }
}
