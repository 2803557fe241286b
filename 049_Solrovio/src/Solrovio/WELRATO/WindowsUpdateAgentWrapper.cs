/*
 * Drives the Windows Update Agent COM API through one UpdateSession. Its searcher, service
 * manager, downloader and installer are created lazily on first use and reused by later calls on
 * the same instance. A search queries Windows Update, then Microsoft Update, and returns
 * InventoriedUpdate objects. Download and install take such a list, hand it to the agent, and pair
 * each input update by position with the agent's per-update result. Every agent call goes through
 * ExecuteWithRetry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using Solrovio.WELRATO.Helper;
using Solrovio.WELRATO.TransferData.RequestData;
using Solrovio.WELRATO.TransferData.ResponseData;
using WUApiLib;
using ServerSelection = Solrovio.WELRATO.TransferData.RequestData.ServerSelection;
using OperationResultCode = Solrovio.WELRATO.TransferData.ResponseData.OperationResultCode;
using Solrovio.BSTOL;

namespace Solrovio.WELRATO
{
    public class WindowsUpdateAgentWrapper
    {
        /// <summary>
        /// Two updates are equal when their IDs match ignoring case; if either is null they are
        /// unequal, even when both are null.
        /// </summary>
        private class InventoriedUpdateByIdEqualityComparer : IEqualityComparer<InventoriedUpdate>
        {
            public bool Equals(InventoriedUpdate x, InventoriedUpdate y)
            {
                if (x == null || y == null)
                    return false;

                return x.ID.Equals(y.ID, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(InventoriedUpdate u) => u.ID.GetHashCode();
        }

        private static readonly InventoriedUpdateByIdEqualityComparer _inventoriedUpdateComparer = new InventoriedUpdateByIdEqualityComparer();
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(WindowsUpdateAgentWrapper));


        private readonly IUpdateSession3 _updateSession;
        private Lazy<IUpdateServiceManager2> _updateServiceManager;
        /// <summary>
        /// One searcher serves every search of this instance, so it keeps Online, ServerSelection,
        /// ServiceID and the superseded flag from its last configuration.
        /// </summary>
        private Lazy<IUpdateSearcher3> _updateSearcher;
        private Lazy<IUpdateDownloader> _updateDownloader;
        private Lazy<IUpdateInstaller4> _updateInstaller;

        /// <summary>
        /// Only the session is created here, so a run that only searches never creates a downloader
        /// or installer.
        /// </summary>
        internal WindowsUpdateAgentWrapper()
        {
            _updateSession = new UpdateSession();
            _updateSearcher = new Lazy<IUpdateSearcher3>(() => GetUpdateSearcher());
            _updateServiceManager = new Lazy<IUpdateServiceManager2>(() => GetUpdateServiceManager());
            _updateDownloader = new Lazy<IUpdateDownloader>(() => GetUpdateDownloader());
            _updateInstaller = new Lazy<IUpdateInstaller4>(() => GetUpdateInstaller());
        }
        
        /// <summary>
        /// Both searches run when this is called, Windows Update first. Distinct applies only
        /// within one source, so an update reported by both sources appears twice, once tagged with
        /// each source.
        /// </summary>
        public IEnumerable<InventoriedUpdate> SearchForUpdates(PatchRequestData patchRequestData) =>
            SearchForUpdatesFromSource(patchRequestData, ServerSelection.WindowsUpdate)
            .Concat(SearchForUpdatesFromSource(patchRequestData, ServerSelection.MicrosoftUpdate));

        public IEnumerable<UpdateDownloadResult> DownloadUpdates(IEnumerable<InventoriedUpdate> updatesToDownload)
        {
            // An empty input returns at once without touching the agent or creating the
            // downloader.
            if (updatesToDownload.Any() == false)
                return Enumerable.Empty<UpdateDownloadResult>();

            _updateDownloader.Value.Updates = updatesToDownload.ToCollection();

            var downloadResults = ExecuteWithRetry(() => _updateDownloader.Value.Download(), "Downloading patches");
            // HResult is cast to uint for the description lookup, so a negative value such as
            // -2145124318 becomes 2149842978 (0x80240022).
            Func<InventoriedUpdate, IUpdateDownloadResult, UpdateDownloadResult> buildDownloadResult = 
                (updateToDownload, downloadResult) =>
                    new UpdateDownloadResult
                    {
                        UpdateID = updateToDownload.ID,
                        HRESULT = DataUtil.IntToHexString(downloadResult.HResult),
                        OperationResultCode = (OperationResultCode) downloadResult.ResultCode,
                        Message = ExitCodeHelper.GetWindowsExitCodeDescription((uint)downloadResult.HResult)
                    };

            // Zip pairs the n-th input update with the n-th agent result by position only, and
            // stops at the shorter sequence. The pairing and the result building run lazily, when
            // the caller enumerates.
            return updatesToDownload.Zip(downloadResults.ToEnumerable(updatesToDownload.Count()), buildDownloadResult);
        }

        public IEnumerable<UpdateInstallationResult> InstallUpdates(IEnumerable<InventoriedUpdate> updatesToInstall, Module.InstallPatchModule.InstallUpdateOptions installUpdateOptions)
        {
            if (updatesToInstall.Any() == false)
                return Enumerable.Empty<UpdateInstallationResult>();

            // All three options are set on every call, so none carries over from an earlier
            // install on the shared installer.
            _updateInstaller.Value.ForceQuiet = installUpdateOptions.ForceQuiet;
            _updateInstaller.Value.IsForced = installUpdateOptions.IsForced;
            _updateInstaller.Value.AttemptCloseAppsIfNecessary = installUpdateOptions.AttemptCloseBlockingApps;
            _updateInstaller.Value.Updates = updatesToInstall.ToCollection();

            // Checked before Install, against the same collection that was just handed to the
            // installer.
            bool containsUpgrade = _updateInstaller.Value.Updates.ContainsUpgrade();

            var installationResults = ExecuteWithRetry(() => _updateInstaller.Value.Install(), "Installing patches");
            Func<InventoriedUpdate, IUpdateInstallationResult, UpdateInstallationResult> buildInstallationResult =
                (updateToInstall, installationResult) => 
                    new UpdateInstallationResult
                    {
                        UpdateID = updateToInstall.ID,
                        HRESULT = DataUtil.IntToHexString(installationResult.HResult),
                        OperationResultCode = (OperationResultCode) installationResult.ResultCode,
                        Message = ExitCodeHelper.GetWindowsExitCodeDescription((uint)installationResult.HResult),
                        RebootRequired = installationResult.RebootRequired
                    };

            // Explicitly call Commit for Feature Updates
            if (installationResults.RebootRequired && containsUpgrade)
            {
                // Commit runs only when the installation as a whole asks for a reboot and the list
                // holds an upgrade. It happens before the returned results are enumerated.
                _log.Info("Committing feature update.");
                _updateInstaller.Value.Commit(0);
            }

            // Same positional pairing as for downloads; RebootRequired here is per update, unlike
            // the overall flag checked above.
            return updatesToInstall.Zip(installationResults.ToEnumerable(updatesToInstall.Count()), buildInstallationResult);
        }

        /// <summary>
        /// Retries only when the exception's HResult, as uint, is in ErrorsForRetry and fewer than
        /// maxRetryCount retries have happened; any other failure is rethrown unchanged. With the
        /// defaults there are at most six attempts.
        /// </summary>
        internal static TResult ExecuteWithRetry<TResult>(Func<TResult> function, string context, int maxRetryCount = 5, int maxTimeoutInMilliseconds = 30000)
        {
            var retryCount = 0;
            bool doRetry;
            int timeoutInMilliseconds = 0;
            var result = default(TResult);

            do
            {
                try
                {
                    // Zero on the first pass, so the first attempt starts at once; later passes
                    // wait the pause set in the catch.
                    Thread.Sleep(timeoutInMilliseconds);

                    _log.Info($"{context}{(retryCount > 0 ? $" (Retry #{retryCount})" : string.Empty)}.");
                    result = function();
                    doRetry = false;
                }
                catch (Exception ex)
                {
                    // Check HResult for retry
                    if (!ErrorHandlingConsts.ErrorsForRetry.Contains((uint)ex.HResult) || retryCount >= maxRetryCount)
                        throw;

                    doRetry = true;
                    retryCount++;
                    // The pause grows by 10 s per retry up to the cap: with the defaults the waits
                    // are 10, 20, 30, 30 and 30 s, two minutes in all before the sixth attempt.
                    timeoutInMilliseconds = Math.Min(retryCount * 10 * 1000, maxTimeoutInMilliseconds);
                    _log.Info($"{context} failed ({ex.Message}). {(retryCount <= maxRetryCount ? $"Next attempt in {timeoutInMilliseconds / (1000)} seconds." : $"Application exits after {retryCount} attempts")}");
                }
            }
            while (doRetry && retryCount <= maxRetryCount);

            // Reached only after a successful call, since a failure that is not retried leaves by
            // the throw.
            return result;
        }

        /// <summary>
        /// Points the shared searcher at one source, and both sources search online. Microsoft
        /// Update is searched as a registered service, so it is registered if missing before the
        /// searcher gets its ID.
        /// </summary>
        private void ConfigureUpdateSearcherAccordingToSource(ServerSelection serverSelection)
        {
            switch (serverSelection)
            {
                case ServerSelection.WindowsUpdate:
                    _updateSearcher.Value.Online = true;
                    _updateSearcher.Value.ServerSelection = WUApiLib.ServerSelection.ssWindowsUpdate;
                    break;

                case ServerSelection.MicrosoftUpdate:
                    _updateSearcher.Value.Online = true;

                    RegisterSearchService(ServiceConsts.MicrosoftSearchserviceID);

                    _updateSearcher.Value.ServerSelection = WUApiLib.ServerSelection.ssOthers;
                    _updateSearcher.Value.ServiceID = ServiceConsts.MicrosoftSearchserviceID;
                    break;

                // Any other ServerSelection value stops the program with InvalidInputFile.
                default:
                    _log.Error($"'{serverSelection}' is not a valid update source.");
                    throw new TerminationException(ExitCode.InvalidInputFile);
            }
        }

        private List<InventoriedUpdate> SearchForUpdatesFromSource(PatchRequestData patchRequestData, ServerSelection serverSelection)
        {
            // Set again on each search because the searcher is shared.
            _updateSearcher.Value.IncludePotentiallySupersededUpdates = patchRequestData.IncludeSupersededUpdates;
            ConfigureUpdateSearcherAccordingToSource(serverSelection);

            var searchResult = ExecuteWithRetry(
                () => _updateSearcher.Value.Search(patchRequestData.Query), 
                $"Searching '{serverSelection}' for patches");
                
            // Each agent result becomes an InventoriedUpdate tagged with its source. Distinct
            // keeps the first entry for each ID, and ToList runs the query now, so the count
            // logged below is final.
            var updates = searchResult
                .ToEnumerable()
                .Select(u => new InventoriedUpdate(u, serverSelection))
                .Distinct(_inventoriedUpdateComparer)
                .ToList();

            _log.Info($"Patch scan for '{serverSelection}' completed, found {updates.Count} entr{(updates.Count == 1 ? "y" : "ies")}");

            return updates;
        }

        private void RegisterSearchService(string searchServiceID)
        {
            if (!IsUpdateServiceRegistered(searchServiceID))
            {
                // Added with pending and online registration allowed and an empty authorization
                // cab path.
                _updateServiceManager.Value.AddService2(searchServiceID, (int)(AddServiceFlag.asfAllowPendingRegistration | AddServiceFlag.asfAllowOnlineRegistration), string.Empty);
            }
        }

        private bool IsUpdateServiceRegistered(string searchServiceID)
        {
            foreach (IUpdateService2 service in _updateServiceManager.Value.Services)
            {
                if (service.ServiceID.Equals(searchServiceID, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Factory for the lazy field: it runs on the first access of Value, while IsValueCreated
        /// is still false, so it creates the object from the shared session. The other three
        /// factories follow the same pattern.
        /// </summary>
        private IUpdateServiceManager2 GetUpdateServiceManager()
        {
            if (!_updateServiceManager.IsValueCreated)
            {
                return _updateSession.CreateUpdateServiceManager();
            }
            else
            {
                return _updateServiceManager.Value;
            }
        }

        private IUpdateSearcher3 GetUpdateSearcher()
        {
            if (!_updateSearcher.IsValueCreated)
            {
                // The cast to IUpdateSearcher3 needs the agent's searcher to support that
                // interface, or it throws InvalidCastException.
                return (IUpdateSearcher3)_updateSession.CreateUpdateSearcher();
            }
            else
            {
                return _updateSearcher.Value;
            }
        }

        private IUpdateDownloader GetUpdateDownloader()
        {
            if (!_updateDownloader.IsValueCreated)
            {
                return _updateSession.CreateUpdateDownloader();
            }
            else
            {
                return _updateDownloader.Value;
            }
        }

        private IUpdateInstaller4 GetUpdateInstaller()
        {
            if (!_updateInstaller.IsValueCreated)
            {
                // Cast to IUpdateInstaller4, which provides the Commit used after feature updates.
                return (IUpdateInstaller4)_updateSession.CreateUpdateInstaller();
            }
            else
            {
                return _updateInstaller.Value;
            }
        }
    }
}
