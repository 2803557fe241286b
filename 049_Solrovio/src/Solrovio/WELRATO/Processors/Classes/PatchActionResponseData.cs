/*
 * Defines one response object per patch action, and each of them converts into the shared
 * PatchResponseData. The base class holds the timestamp, the action, the internal operation result
 * and the scan list, and its static helper decides success from the exit code alone. The download,
 * install and scan variants differ in which result list they copy, in whether a reboot flag is
 * derived, and in where the timestamp comes from.
 */
using Solrovio.WELRATO.ActionResultData;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.TransferData.CommonData;
using Solrovio.WELRATO.TransferData.ResponseData;
using System;
using System.Collections.Generic;
using System.Linq;
using Action = Solrovio.WELRATO.TransferData.CommonData.Action;

namespace Solrovio.WELRATO.Processors.Classes
{
    public abstract class BasePatchActionResponseData
    {
        public DateTime TimeStamp { get; set; }

        public Action Action { get; set; }

        public OperationResultInternal OperationResult { get; set; }

        public IEnumerable<Update> ScanResults { get; set; }

        public abstract PatchResponseData ToPatchResponseData();

        public static bool IsOperationSucceeded(OperationResultInternal operationResult)
        {
            // Plain success and success-with-reboot both count as success; any other exit code,
            // including partial failures, gives false.
            return operationResult.ExitCode == ExitCode.Success || operationResult.ExitCode == ExitCode.SuccessRebootRequired;
        }
    }
    public class PatchDownloadResponseData : BasePatchActionResponseData
    {
        public IEnumerable<UpdateDownloadResult> UpdateDownloadResults { get; set; }

        public override PatchResponseData ToPatchResponseData() 
        {
            // No RebootRequired value is set for downloads, so that field keeps its default.
            return new PatchResponseData
            {
                Action = Action,
                Timestamp = TimeStamp,
                OperationResult = OperationResult.ToOperationResultDTO,
                Success = BasePatchActionResponseData.IsOperationSucceeded(OperationResult), 
                DownloadResult = UpdateDownloadResults,
                ScanResult = ScanResults
            };

        }
    }

    public class PatchInstallResponseData : BasePatchActionResponseData
    {
        public IEnumerable<UpdateInstallationResult> UpdateInstallationResults { get; set; }

        public override PatchResponseData ToPatchResponseData()
        {
            // RebootRequired is true as soon as any single installation result needs a reboot, and
            // an empty result list gives false.
            return new PatchResponseData
            {
                Action = Action,
                RebootRequired = UpdateInstallationResults.Any(r => r.RebootRequired),
                Success = BasePatchActionResponseData.IsOperationSucceeded(OperationResult),
                Timestamp = TimeStamp,
                OperationResult = OperationResult.ToOperationResultDTO,
                InstallationResult = UpdateInstallationResults,
                ScanResult = ScanResults
            };
        }
    }

    public class PatchScanResponseData : BasePatchActionResponseData
    {
        public override PatchResponseData ToPatchResponseData()
        {
            // The scan variant stamps the moment of conversion with DateTime.UtcNow, so a
            // TimeStamp set on this object is not carried into the output.
            return new PatchResponseData
            {
                Action = Action,
                Timestamp = DateTime.UtcNow,
                Success = BasePatchActionResponseData.IsOperationSucceeded(OperationResult),
                OperationResult = OperationResult.ToOperationResultDTO,
                ScanResult = ScanResults
            };
        }
    }
}
