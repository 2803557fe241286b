/*
 * Provides a base type that owns a Windows Update Agent wrapper and a global reboot-required flag,
 * plus a download module built on it. The download module merges two kinds of result into one
 * list. Requests that had no inventory match get synthetic "not found" results, and the wrapper
 * supplies real download results for the inventoried updates. PerformDownload resets its success
 * and failure counters to zero first, so a call that throws leaves them at zero. Termination
 * exceptions pass through unchanged, and every other failure is wrapped in a
 * DownloadModuleException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using Solrovio.WELRATO.Exceptions.ModuleExceptions;
using Solrovio.WELRATO.Module.Wrapper;
using Solrovio.WELRATO.TransferData.ResponseData;
using System.Security.Principal;
using Solrovio.WELRATO.Exceptions.FrameworkExceptions;
using Solrovio.WELRATO.Helper;
using WUApiLib;
using Solrovio.WELRATO.TransferData.RequestData;
using Solrovio.WELRATO.TransferData.CommonData;
using log4net;
using Solrovio.BSTOL;
using Solrovio.BSTOL.DataTransfer;
using Solrovio.WELRATO.Consts;
using OperationResultCode = Solrovio.WELRATO.TransferData.ResponseData.OperationResultCode;

namespace Solrovio.WELRATO.Module
{
       public class BasePatchModule
    {
        private readonly WindowsUpdateAgentWrapper _windowsUpdateAgentWrapper;
        private bool _rebootRequiredGlobal;

        public BasePatchModule()
        {
            _windowsUpdateAgentWrapper = new WindowsUpdateAgentWrapper();
            // Only this constructor runs the reboot check when the object is created.
            RebootRequiredGlobal = RebootRequiredChecker.Check(false);
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one skips the reboot check, so
        /// RebootRequiredGlobal starts as false until a derived module sets it.
        /// </summary>
        public BasePatchModule(WindowsUpdateAgentWrapper windowsUpdateAgentWrapper)
        {
            _windowsUpdateAgentWrapper = windowsUpdateAgentWrapper;
        }

        public bool RebootRequiredGlobal
        {
            get { return _rebootRequiredGlobal; }
            // Only derived modules can change the flag; outside code can only read it.
            protected set { _rebootRequiredGlobal = value; }
        }

        protected WindowsUpdateAgentWrapper WindowsUpdateAgentWrapper
        {
            get { return _windowsUpdateAgentWrapper; }
        }
    }

    public class DownloadModule : BasePatchModule
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(DownloadModule));
        /// <summary>
        /// These counters describe the most recent PerformDownload call only and are overwritten on
        /// each call.
        /// </summary>
        private int _lastPatchesFailed;
        private int _lastPatchesSucceeded;

        public int PatchesSucceeded
        {
            get { return _lastPatchesSucceeded; }
        }

        public virtual int PatchesFailed
        {
            get { return _lastPatchesFailed; }
        }

        public IEnumerable<UpdateDownloadResult> PerformDownload(IEnumerable<InventoriedUpdate> requestedInventoriedUpdates, IEnumerable<UpdateItemRequestData> notInventoriedUpdates)
        {
            using (_log.Method("PerformDownload"))
            {
                try
                {
                    // Reset before any work so that an exception thrown below does not leave the
                    // counts from an earlier call.
                    _lastPatchesFailed = 0;
                    _lastPatchesSucceeded = 0;


                    //Variable für the response
                    var result = notInventoriedUpdates.Select(CreateDownloadResultForNotFoundUpdate).Concat(WindowsUpdateAgentWrapper.DownloadUpdates(requestedInventoriedUpdates)).ToList();

                    // The list holds the not-found entries first, then the wrapper's results, and
                    // ToList makes sure both counts run over the same materialised list. Any code
                    // other than Succeeded counts as failed, including UpdateNotFound: two
                    // unmatched requests plus three downloads with one failure give 3 failed and 2
                    // succeeded.
                    _lastPatchesFailed = result.Count(p => p.OperationResultCode != OperationResultCode.Succeeded);
                    _lastPatchesSucceeded = result.Count(p => p.OperationResultCode == OperationResultCode.Succeeded);
                    return result;
                }
                catch (TerminationException)
                {
                    // Rethrown as is so that callers can still recognise a termination and it is
                    // not hidden inside a DownloadModuleException.
                    throw;
                }
                catch (Exception ex)
                {
                    throw new DownloadModuleException(ex);
                }
            }
        }

        /// <summary>
        /// The result carries only the requested ID and UpdateNotFound, because there is no
        /// inventoried update to take other details from.
        /// </summary>
        private static UpdateDownloadResult CreateDownloadResultForNotFoundUpdate(UpdateItemRequestData notFoundUpdate)
        {
            return new UpdateDownloadResult()
            {
                UpdateID = notFoundUpdate.UpdateID,
                OperationResultCode = OperationResultCode.UpdateNotFound
            };
        }
    }
}
