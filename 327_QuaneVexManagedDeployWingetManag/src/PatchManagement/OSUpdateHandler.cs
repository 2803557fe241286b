/*
 * Fetches a wishlist of Windows Update category IDs through the communication service, asks the
 * Windows Update Agent which updates apply, and keeps the updates that belong to a wished-for
 * category. The matched updates are then downloaded and installed one collection at a time, and a
 * report is built and sent after each stage. A run that reaches the end sends three reports: scan,
 * download and installation. Collections that fail to download are removed from the shared list
 * passed by ref, so only downloaded updates reach installation. Each report item carries an
 * attempt count looked up in the wishlist status database context by update ID, result code and
 * stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication.DTOs;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;
using WPMLib;
using WUApiLib;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement
{
    public class OSUpdateHandler : IOSUpdateHandler
    {
        /// <summary>
        /// The one Windows Update Agent session that creates the searcher, every downloader and the
        /// installer.
        /// </summary>
        private readonly UpdateSession _updateSession;
        private readonly WishlistStatusDBContext _wishlistStatusDBContext;
        private readonly IComService _comService;

        /// <summary>
        /// Windows Update Agent search criteria made of five and-groups joined by or: missing
        /// installs and optional installs, present uninstalls, and installs or uninstalls that
        /// still need a reboot. The line breaks are part of the string.
        /// </summary>
        private const string QUERY_STRING = "IsInstalled=0 and DeploymentAction='Installation' or IsInstalled=0 and DeploymentAction='OptionalInstallation' \r\n" +
            "or IsPresent=1 and DeploymentAction='Uninstallation' or IsInstalled=1 and DeploymentAction='Installation' \r\n" +
            "and RebootRequired=1 or IsInstalled=0 and DeploymentAction='Uninstallation' and RebootRequired=1";

        public OSUpdateHandler(WishlistStatusDBContext wishlistStatusDBContext, IComService comService, UpdateSession? updateSession = null)
        {
            _comService = comService ?? throw new ArgumentNullException(nameof(comService));
            _wishlistStatusDBContext = wishlistStatusDBContext ?? throw new ArgumentNullException(nameof(wishlistStatusDBContext));
            // When no session is passed in, a new COM UpdateSession is created here and used for
            // the whole life of the handler.
            _updateSession = updateSession ?? new UpdateSession();
        }

        public async Task HandleOSUpdateWishlistAsync()
        {
            OSUpdateWishlistDTO wishlist = await _comService.GetOSUpdateWishlist();

            SELogger.LogInformation($"Starting OS update wishlist processing with {wishlist.CategoryIds?.Count ?? 0} desired category IDs under SessionId {wishlist.SessionId}");

            // A null or empty category list ends the run before any search, and no report is sent
            // at all.
            if (wishlist.CategoryIds == null || wishlist.CategoryIds.Count == 0)
            {
                SELogger.LogInformation("No desired category IDs found in OS update wishlist! Will not process any updates.");
                return;
            }

            // Step 1: Search for available updates
            SELogger.LogDebug("Scanning for available OS updates");
            // The search runs synchronously inside this async method, so the caller's thread is
            // held until the agent answers.
            WUApiLib.ISearchResult searchResult = SearchAvailableUpdates();
            SELogger.LogInformation($"Found {searchResult.Updates.Count} available OS updates");

            // Step 2: Filter updates based on desired category IDs
            List<WUApiLib.UpdateCollection> updatesToInstall = FilterUpdatesForCategories(searchResult, wishlist.CategoryIds);
            // Each collection holds exactly one update, so this count is also the number of
            // matched updates.
            SELogger.LogInformation($"Filtered to {updatesToInstall.Count} update collections matching desired categories");

            // Every scan item gets status Available, result code 0 and no HResult, so this
            // report's status is InProgress when anything matched. With zero matches the item list
            // is empty, every Any check fails, and the status is Successful.
            var scanReport = CreateScanReport(updatesToInstall);
            scanReport.SessionId = wishlist.SessionId;
            scanReport.DesiredCategoryIds = wishlist.CategoryIds;
            scanReport.Status = GetOSUpdateWishlistStatus(scanReport);
            // The scan report goes out before downloading starts, so the receiver learns what was
            // found even if a later stage throws.
            await _comService.SendOSUpdateWishlistResult(scanReport);

            // Step 3: Download all qualified updates
            Dictionary<WUApiLib.UpdateCollection, WUApiLib.IDownloadResult> downloadResults = DownloadUpdates(updatesToInstall);

            // Step 4: Process download results and report them
            var downloadReport = ProcessDownloadResults(ref updatesToInstall, downloadResults);
            downloadReport.SessionId = wishlist.SessionId;
            downloadReport.DesiredCategoryIds = wishlist.CategoryIds;
            downloadReport.Status = GetOSUpdateWishlistStatus(downloadReport);
            await _comService.SendOSUpdateWishlistResult(downloadReport);

            // Step 5: Install successfully downloaded updates
            SELogger.LogDebug($"Proceeding to install {updatesToInstall.Count} successfully downloaded update collections");
            // Only collections that downloaded with orcSucceeded or orcSucceededWithErrors are
            // installed here.
            Dictionary<WUApiLib.UpdateCollection, WUApiLib.IInstallationResult> installationResults = InstallUpdates(updatesToInstall);

            // Step 6: Process installation results and report them
            var installationReport = ProcessInstallationResults(installationResults, updatesToInstall);
            installationReport.SessionId = wishlist.SessionId;
            // The installation report only lists updates that reached installation, so a download
            // failure would not show in it. The Failed status is carried over from the download
            // report. Example: of two updates, one fails to download and the other installs
            // cleanly; on its own items the report would be Successful, but it is sent as Failed.
            installationReport.Status = downloadReport.Status == OSUpdateWishlistStatus.Failed ? OSUpdateWishlistStatus.Failed : GetOSUpdateWishlistStatus(installationReport);
            installationReport.DesiredCategoryIds = wishlist.CategoryIds;
            await _comService.SendOSUpdateWishlistResult(installationReport);
        }

        /// <summary>
        /// Flattens the one-update collections into Discovery-stage items, all marked Available.
        /// </summary>
        private OSUpdateWishlistResultDTO CreateScanReport(List<UpdateCollection> updateCollections)
        {
            var report = new OSUpdateWishlistResultDTO();
            foreach (var collection in updateCollections)
            {
                foreach (WUApiLib.IUpdate update in collection)
                {
                    report.Items.Add(ProcessSingleUpdate(update, OSUpdateStage.Discovery, 0, OSUpdateStatus.Available, null));
                }
            }
            return report;
        }

        /// <summary>
        /// Walks the install results by collection. One collection result applies to every update
        /// in that collection, and orcSucceededWithErrors counts as success.
        /// </summary>
        private OSUpdateWishlistResultDTO ProcessInstallationResults(Dictionary<UpdateCollection, IInstallationResult> installationResults, List<UpdateCollection> updateCollections)
        {
            var report = new OSUpdateWishlistResultDTO();
            foreach (var kvp in installationResults)
            {
                WUApiLib.IInstallationResult result = kvp.Value;
                bool isSuccess = result.ResultCode == WUApiLib.OperationResultCode.orcSucceeded || result.ResultCode == WUApiLib.OperationResultCode.orcSucceededWithErrors;
                // Example: a successful result with RebootRequired true gives Installed_Reboot,
                // with false it gives Installed, and any other result code gives
                // InstallationFailed.
                OSUpdateStatus updateRawStatus = isSuccess ? (result.RebootRequired ? OSUpdateStatus.Installed_Reboot : OSUpdateStatus.Installed) : OSUpdateStatus.InstallationFailed;

                foreach (WUApiLib.IUpdate update in kvp.Key)
                {
                    if (isSuccess)
                    {
                        SELogger.LogDebug($"Installation succeeded for update '{update.Title}' (ID: {update.Identity.UpdateID}), RebootRequired: {result.RebootRequired}");
                    }
                    else
                    {
                        SELogger.LogError($"Installation failed for update '{update.Title}' (ID: {update.Identity.UpdateID}) with result code {result.ResultCode}");
                    }
                    // The numeric WUA result code is part of the key used to count attempts, so
                    // attempts are counted per outcome as well as per update and stage.
                    var item = ProcessSingleUpdate(update, OSUpdateStage.Installation, (int)result.ResultCode, updateRawStatus, result.HResult);
                    SELogger.LogDebug($"Installation attempt {item.Attempts} recorded for update '{update.Title}'");
                    report.Items.Add(item);
                }
            }
            return report;
        }

        /// <summary>
        /// Takes the list by ref and changes it in place. Failed collections are removed, which is
        /// how HandleOSUpdateWishlistAsync keeps them out of installation.
        /// </summary>
        private OSUpdateWishlistResultDTO ProcessDownloadResults(ref List<UpdateCollection> updateCollections, Dictionary<UpdateCollection, IDownloadResult> downloadResults)
        {
            var report = new OSUpdateWishlistResultDTO();
            var collectionsToRemove = new List<UpdateCollection>();
            foreach (var collection in updateCollections)
            {
                // The indexer throws if a collection has no entry. DownloadUpdates adds one result
                // for every collection in this list, so each lookup finds its entry.
                WUApiLib.IDownloadResult result = downloadResults[collection];
                bool isSuccess = result.ResultCode == WUApiLib.OperationResultCode.orcSucceeded || result.ResultCode == WUApiLib.OperationResultCode.orcSucceededWithErrors;
                // A failed download maps to Failed rather than InstallationFailed. Both make
                // GetOSUpdateWishlistStatus return Failed.
                OSUpdateStatus updateRawStatus = isSuccess ? OSUpdateStatus.Downloaded : OSUpdateStatus.Failed;
                if (!isSuccess)
                {
                    collectionsToRemove.Add(collection);
                }

                foreach (WUApiLib.IUpdate update in collection)
                {
                    report.Items.Add(ProcessSingleUpdate(update, OSUpdateStage.Download, (int)result.ResultCode, updateRawStatus, result.HResult));
                }
            }
            // Removal happens after the loop, because changing a List while enumerating it with
            // foreach throws InvalidOperationException.
            foreach (var collection in collectionsToRemove)
            {
                updateCollections.Remove(collection);
            }
            return report;
        }

        private OSUpdateItemDTO ProcessSingleUpdate(WUApiLib.IUpdate update, OSUpdateStage stage, int resultCode, OSUpdateStatus status, int? hResult)
        {
            // The attempt count comes from the database context for this update ID, result code
            // and stage. It becomes the Attempts value of the item.
            int attempts = _wishlistStatusDBContext.CountOSUpdateAttempt(update.Identity.UpdateID, resultCode, stage);
            return CreateItemFromUpdate(update, status, hResult, attempts);
        }

        /// <summary>
        /// Copies the WUA update's identity and metadata into a DTO. The COM collections for
        /// categories and KB article IDs are non-generic, so Cast is needed before LINQ can project
        /// them.
        /// </summary>
        private static OSUpdateItemDTO CreateItemFromUpdate(WUApiLib.IUpdate update, OSUpdateStatus status, int? hResult, int attempts)
        {
            return new OSUpdateItemDTO(
                updateId: update.Identity.UpdateID,
                revisionNumber: update.Identity.RevisionNumber,
                title: update.Title,
                categories: update.Categories.Cast<WUApiLib.ICategory>().Select(c => c.CategoryID).ToList(),
                type: update.Type,
                description: update.Description,
                attempts: attempts,
                statusChangedAt: DateTime.UtcNow,
                hResult: hResult,
                OSUpdateStatus: status,
                supportUrl: update.SupportUrl?.ToString(),
                kbArticleIDs: update.KBArticleIDs.Cast<string>().ToList(),
                lastDeploymentChangeTime: update.LastDeploymentChangeTime.ToUniversalTime(),
                recommendedHardDiskSpace: (long)update.RecommendedHardDiskSpace
                );
        }

        /// <summary>
        /// Uses the fixed criteria with a new searcher from the shared session. The search is
        /// blocking and its result is returned unchanged.
        /// </summary>
        private WUApiLib.ISearchResult SearchAvailableUpdates()
        {
            SELogger.LogDebug("Creating update searcher and querying Windows Update Agent");
            WUApiLib.IUpdateSearcher updateSearcher = _updateSession.CreateUpdateSearcher();
            WUApiLib.ISearchResult searchResult = updateSearcher.Search(QUERY_STRING);



            SELogger.LogDebug($"Update search completed. Found {searchResult.Updates.Count} updates");

            return searchResult;
        }

        /// <summary>
        /// Category IDs are compared with List.Contains, an exact, case-sensitive string match
        /// checked linearly for each category of each update.
        /// </summary>
        private List<WUApiLib.UpdateCollection> FilterUpdatesForCategories(WUApiLib.ISearchResult searchResult, List<string> categoryIds)
        {
            SELogger.LogDebug($"Filtering {searchResult.Updates.Count} updates for {categoryIds.Count} desired categories");

            var collections = new List<WUApiLib.UpdateCollection>();
            foreach (WUApiLib.IUpdate update in searchResult.Updates)
            {
                foreach (WUApiLib.ICategory category in update.Categories)
                {
                    if (categoryIds.Contains(category.CategoryID))
                    {
                        SELogger.LogTrace($"Update '{update.Title}' matched category '{category.Name}' (ID: {category.CategoryID})");
                        // Each match gets its own one-update collection, so every update is
                        // downloaded and installed on its own and one failure does not sink the
                        // others. An update is added once, at its first category that is in the
                        // wishlist.
                        collections.Add(new WUApiLib.UpdateCollection { update });
                        break;
                    }
                }
            }

            SELogger.LogDebug($"Filtering complete: {collections.Count} update collections matched");
            return collections;
        }

        /// <summary>
        /// Downloads the collections one after another, using a fresh downloader for each. Every
        /// collection gets its own result keyed by the same collection object, so
        /// ProcessDownloadResults can look the results up again.
        /// </summary>
        private Dictionary<WUApiLib.UpdateCollection, WUApiLib.IDownloadResult> DownloadUpdates(List<WUApiLib.UpdateCollection> updateCollections)
        {
            SELogger.LogInformation($"Starting download of {updateCollections.Count} update collections");
            var downloadResults = new Dictionary<WUApiLib.UpdateCollection, WUApiLib.IDownloadResult>();

            foreach (var updateCollection in updateCollections)
            {
                SELogger.LogDebug($"Downloading update collection with {updateCollection.Count} update(s)");
                WUApiLib.UpdateDownloader downloader = _updateSession.CreateUpdateDownloader();
                downloader.Updates = updateCollection;

                // A failed download is recorded in the result code rather than stopping the loop,
                // so later collections are still attempted.
                WUApiLib.IDownloadResult result = downloader.Download();

                SELogger.LogDebug($"Download result: {result.ResultCode}");
                downloadResults.Add(updateCollection, result);
            }

            SELogger.LogInformation($"Download phase completed. {downloadResults.Count} results collected");
            return downloadResults;
        }

        /// <summary>
        /// Checks statuses in a fixed order of precedence: Failed, then InstallationFailed, then
        /// Installed_Reboot, then Downloaded, then Available. Example: items with Installed_Reboot
        /// and Installed give RequiresReboot, and adding one InstallationFailed item turns the
        /// result into Failed. Items that are all Installed, or no items at all, give Successful.
        /// </summary>
        private OSUpdateWishlistStatus GetOSUpdateWishlistStatus(OSUpdateWishlistResultDTO result)
        {
            bool hasFailure = result.Items.Any(item => item.OSUpdateStatus == OSUpdateStatus.Failed);
            if (hasFailure)
            {
                return OSUpdateWishlistStatus.Failed;
            }

            bool hasDangerousStatus = result.Items.Any(item => item.OSUpdateStatus == OSUpdateStatus.InstallationFailed);
            if (hasDangerousStatus)
            {
                return OSUpdateWishlistStatus.Failed;
            }

            bool hasRebootRequired = result.Items.Any(item => item.OSUpdateStatus == OSUpdateStatus.Installed_Reboot);
            if (hasRebootRequired)
            {
                return OSUpdateWishlistStatus.RequiresReboot;
            }

            bool hasSuccess = result.Items.Any(item => item.OSUpdateStatus == OSUpdateStatus.Downloaded);
            if (hasSuccess)
            {
                return OSUpdateWishlistStatus.InProgress;
            }

            bool noneAvailable = result.Items.Any(item => item.OSUpdateStatus == OSUpdateStatus.Available);
            if (noneAvailable)
            {
                return OSUpdateWishlistStatus.InProgress;
            }

            return OSUpdateWishlistStatus.Successful;
        }

        /// <summary>
        /// One installer is created for the whole batch and its Updates property is swapped for
        /// each collection. The installer must support IUpdateInstaller4; if it does not, this
        /// throws before anything is installed.
        /// </summary>
        private Dictionary<WUApiLib.UpdateCollection, WUApiLib.IInstallationResult> InstallUpdates(List<WUApiLib.UpdateCollection> updateCollections)
        {
            SELogger.LogInformation($"Starting installation of {updateCollections.Count} update collections");
            var installationResults = new Dictionary<WUApiLib.UpdateCollection, WUApiLib.IInstallationResult>();

            var updateInstaller = _updateSession.CreateUpdateInstaller() as WUApiLib.IUpdateInstaller4 ?? throw new InvalidOperationException("Failed to create update installer");

            foreach (var updateCollection in updateCollections)
            {
                SELogger.LogDebug($"Installing update collection with {updateCollection.Count} update(s)");
                updateInstaller.Updates = updateCollection;
                // Turning off source prompts and forcing quiet mode stops the agent from asking
                // for media or showing UI during the unattended install.
                updateInstaller.AllowSourcePrompts = false;
                updateInstaller.ForceQuiet = true;
                // The install runs synchronously, and no reboot is started here; the need for one
                // is only read from RebootRequired and reported.
                WUApiLib.IInstallationResult result = updateInstaller.Install();

                SELogger.LogDebug($"Installation result: {result.ResultCode}, RebootRequired: {result.RebootRequired}");
                installationResults.Add(updateCollection, result);
            }

            SELogger.LogInformation($"Installation phase completed. {installationResults.Count} results collected");
            return installationResults;
        }
    }
}
