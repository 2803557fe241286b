/*
 * Carries out the patch scan, download and install actions. Each action runs or reuses a scan
 * through the scan module. It then splits the requested update IDs into inventoried matches and
 * unmatched requests, passes both groups to the download or install module, and folds the
 * per-update result codes into one exit code. The last scan result is kept in a field so that a
 * DownloadAndInstall request can reuse the scan from its download step. That makes it matter that
 * DownloadPatches runs before InstallPatches on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Solrovio.WELRATO.ActionResultData;
using Solrovio.WELRATO.CommandLine;
using Solrovio.BSTOL;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Processors.Classes;
using Solrovio.WELRATO.TransferData;
using Solrovio.WELRATO.TransferData.CommonData;
using Solrovio.WELRATO.Exceptions.ModuleExceptions;
using Solrovio.WELRATO.TransferData.RequestData;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using Solrovio.WELRATO.Module;
using Microsoft.Win32;
using log4net;
using Solrovio.WELRATO.Helper;
using Solrovio.BSTOL.DataTransfer;
using Solrovio.WELRATO.TransferData.ResponseData;
using Update = Solrovio.WELRATO.TransferData.ResponseData.Update;
using Action = Solrovio.WELRATO.TransferData.CommonData.Action;

namespace Solrovio.WELRATO.Processors
{
    public class PatchesProcessor
    {
        private readonly ILog _log;
        private PatchScanResult _patchScanResult;

        public PatchesProcessor(ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// Matching compares update IDs without regard to case. If one request matches several
        /// inventoried updates, all of them are returned, and a duplicated request yields
        /// duplicated matches. For example, requests "ab" and "CD" against the inventory "AB" and
        /// "ef" give installable [AB] and not found [CD].
        /// </summary>
        public static (IEnumerable<InventoriedUpdate>, IEnumerable<UpdateItemRequestData>) GroupInInstallableAndNotInstallableRequests(IEnumerable<InventoriedUpdate> inventoriedUpdates, IEnumerable<UpdateItemRequestData> updateRequests)
        {
            var requestedInventoriedUpdates = updateRequests.SelectMany(i => inventoriedUpdates.Where(u => u.Update.Identity.UpdateID.Equals(i.UpdateID, StringComparison.OrdinalIgnoreCase))).ToList();
            // This check uses the same identity ID and case-insensitive rule as the match above,
            // so the two lists are built by the same rule.
            var notFoundInventoriedUpdates = updateRequests.Where(r => !requestedInventoriedUpdates.Where(u => u.Update.Identity.UpdateID.Equals(r.UpdateID, StringComparison.OrdinalIgnoreCase)).Any()).ToList();
            // Both lists are materialised, so callers can enumerate them more than once without
            // the matching running again.
            return (requestedInventoriedUpdates, notFoundInventoriedUpdates);
        }

        public PatchScanResponseData ScanForPatches(PatchScanModule scanModule, PatchRequestData patchRequestData, bool verbose)
        {
            using (_log.Method("ScanForPatches"))
            {
                // The scan always runs fresh here, and its result replaces the stored scan that a
                // later install might reuse.
                _patchScanResult = scanModule.PerformPatchScan(patchRequestData);

                // Only updates that are not installed are logged, and only in verbose mode;
                // otherwise this loop has no effect.
                foreach (var updateResult in _patchScanResult.ScanResult.Where(e => !e.IsInstalled))
                {
                    if (verbose)
                    {
                        _log.Info("Missing Patch: '" + updateResult.UpdateIdentity.UpdateID + "' (Title: " + updateResult.Title + " /Categories: " + String.Join(";", updateResult.Categories.Select(c => c.Name + " [" + c.CategoryId + "]")) + " /KBNumbers: " + String.Join(";", updateResult.KBArticleIDs) + ")");
                    }
                    
                }
                // The scan itself is always reported as a success with the description for code 0,
                // whatever it found.
                return new PatchScanResponseData
                {
                    Action = patchRequestData.Action,
                    TimeStamp = DateTime.UtcNow,
                    OperationResult = new OperationResultInternal(ExitCode.Success, ExitCodeHelper.GetWindowsExitCodeDescription(0), verbose),
                    ScanResults = _patchScanResult.ScanResult
                };
            }
        }

        public PatchDownloadResponseData DownloadPatches(PatchScanModule scanModule, DownloadModule downloadModule, PatchRequestData patchRequestData, bool verbose)
        {
            using (_log.Method("DownloadPatches"))
            {
                // Download always rescans, which refreshes the stored result that InstallPatches
                // reuses for DownloadAndInstall.
                _patchScanResult = scanModule.PerformPatchScan(patchRequestData);

                (var installableInventoriedUpdates, var notInstallableUpdates) = GroupInInstallableAndNotInstallableRequests(_patchScanResult.InventoriedUpdates, patchRequestData.UpdateIdentities);

                var updateDownloadResults = downloadModule.PerformDownload(installableInventoriedUpdates, notInstallableUpdates);

                return new PatchDownloadResponseData
                {
                    Action = patchRequestData.Action,
                    TimeStamp = DateTime.UtcNow,
                    OperationResult = GetFinalOperationResult(updateDownloadResults.Select(dr => dr.OperationResultCode), verbose),
                    ScanResults = _patchScanResult.ScanResult,
                    UpdateDownloadResults = updateDownloadResults
                };
            }
        }

        public PatchInstallResponseData InstallPatches(PatchScanModule scanModule, InstallPatchModule installPatchModule, PatchRequestData patchRequestData, bool verbose)
        {
            using (_log.Method("InstallPatches"))
            {
                //force rescan if this is standalone installation
                if (patchRequestData.Action != Action.DownloadAndInstall || _patchScanResult == null)
                {
                    // The stored scan is reused only when the action is DownloadAndInstall and a
                    // scan already exists; a plain install, or an install with no earlier scan,
                    // always scans again.
                    _patchScanResult = scanModule.PerformPatchScan(patchRequestData);
                }

                (var installableInventoriedUpdates, var notInstallableUpdates) = GroupInInstallableAndNotInstallableRequests(_patchScanResult.InventoriedUpdates, patchRequestData.UpdateIdentities);

                var updateInstallationResults = installPatchModule.PerformInstallPatches(installableInventoriedUpdates, notInstallableUpdates, patchRequestData);

                return new PatchInstallResponseData
                {
                    Action = patchRequestData.Action,
                    TimeStamp = DateTime.UtcNow,
                    OperationResult = GetFinalOperationResult(updateInstallationResults.Select(ir => ir.OperationResultCode), verbose),
                    ScanResults = _patchScanResult.ScanResult,
                    UpdateInstallationResults = updateInstallationResults
                };
            }
        }

        /// <summary>
        /// The download-named exit codes serve both downloads and installs. [Succeeded,
        /// SucceededWithErrors] gives Success, [Succeeded, Failed] gives SomeDownloadsFailed, and
        /// [Failed] gives AllDownloadsFailed. An empty sequence satisfies All, so it yields
        /// Success.
        /// </summary>
        private static OperationResultInternal GetFinalOperationResult(IEnumerable<OperationResultCode> actionResults, bool verbose)
        {
            if (actionResults.All(r => r == OperationResultCode.Succeeded || r == OperationResultCode.SucceededWithErrors))
            {
                return new OperationResultInternal(ExitCode.Success, ExitCodeHelper.GetWindowsExitCodeDescription(0), verbose);
            }
            
            // This is reached only when at least one code is neither Succeeded nor
            // SucceededWithErrors, so any success here means the outcome is mixed.
            if (actionResults.Any(r => r == OperationResultCode.Succeeded || r == OperationResultCode.SucceededWithErrors))
            {
                return new OperationResultInternal(ExitCode.SomeDownloadsFailed, ExitCodeHelper.GetWindowsExitCodeDescription(0x000000C7), verbose);
            }
            else
            {
                return new OperationResultInternal(ExitCode.AllDownloadsFailed, EnumHelper.GetEnumDescription(ExitCode.AllDownloadsFailed), verbose);
            }
        }
    }
}
