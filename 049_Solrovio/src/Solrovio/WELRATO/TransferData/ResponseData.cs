using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Solrovio.WELRATO.TransferData.RequestData;
using Solrovio.WELRATO.Validators;
using Action = Solrovio.WELRATO.TransferData.CommonData.Action;

namespace Solrovio.WELRATO.TransferData.ResponseData
{
    /// <summary>
    /// The patch result, written as Patch[&lt;JobId&gt;].json. 329 (WelratoJob) reads "InstallationResult"
    /// and "DownloadResult" from it, keeping "HRESULT", "OperationResultCode" and "Message" of each entry.
    /// </summary>
    [CustomValidation(typeof(PatchResponseDataValidator), nameof(PatchResponseDataValidator.ValidateConditionalRequiredFields))]
    public class PatchResponseData
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public Action Action { get; set; }
        public DateTime Timestamp { get; set; }
        public bool Success { get; set; }
        public bool RebootRequired { get; set; }
        public OperationResult OperationResult { get; set; }
        public IEnumerable<Update> ScanResult { get; set; }
        public IEnumerable<UpdateDownloadResult> DownloadResult { get; set; }
        public IEnumerable<UpdateInstallationResult> InstallationResult { get; set; }
    }

    /// <summary>The run's outcome as the server sees it (OperationResultInternal.ToOperationResultDTO).</summary>
    public class OperationResult
    {
        public bool Verbose { get; set; }
        public int ExitCode { get; set; }
        public string ErrorMsg { get; set; }
        public string VerboseMessage { get; set; }
        /// <summary>"0x" plus hex digits.</summary>
        public string HRESULT { get; set; }
    }

    /// <summary>
    /// Values 0-5 are WUApiLib.OperationResultCode's (the wrapper casts them across);
    /// UpdateNotFound is Solrovio's own, for a requested update the scan did not find.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum OperationResultCode
    {
        NotStarted = 0,
        InProgress = 1,
        Succeeded = 2,
        SucceededWithErrors = 3,
        Failed = 4,
        Aborted = 5,
        UpdateNotFound = 6
    }

    public class UpdateDownloadResult
    {
        public string UpdateID { get; set; }
        public string HRESULT { get; set; }
        public OperationResultCode OperationResultCode { get; set; }
        public string Message { get; set; }
    }

    public class UpdateInstallationResult : UpdateDownloadResult
    {
        public bool RebootRequired { get; set; }
    }

    /// <summary>Values as WUApiLib.UpdateType (cast across in PatchScanModule).</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UpdateType
    {
        Software = 1,
        Driver = 2
    }

    /// <summary>Values as WUApiLib.InstallationImpact (cast across in PatchScanModule).</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum InstallationImpact
    {
        Normal = 0,
        Minor = 1,
        RequiresExclusiveHandling = 2
    }

    public class UpdateIdentity
    {
        public UpdateIdentity() { }

        public UpdateIdentity(string updateID, int revisionNumber)
        {
            UpdateID = updateID;
            RevisionNumber = revisionNumber;
        }

        public string UpdateID { get; set; }
        public int RevisionNumber { get; set; }
    }

    public class Category
    {
        public string CategoryId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
    }

    /// <summary>One update of a scan, converted from IUpdate5 (PatchScanModule.Update5ToDto).</summary>
    public class Update
    {
        public UpdateIdentity UpdateIdentity { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public UpdateType Type { get; set; }
        public string SupportURL { get; set; }
        public DateTime LastDeploymentChangeTime { get; set; }
        public string MsrcSeverity { get; set; }
        public List<string> KBArticleIDs { get; set; } = new List<string>();
        public List<string> MoreInfoUrls { get; set; } = new List<string>();
        public List<string> SecurityBulletinIds { get; set; } = new List<string>();
        public List<string> CveIDs { get; set; } = new List<string>();
        public List<string> SupersededUpdateIDs { get; set; } = new List<string>();
        public bool RebootRequired { get; set; }
        public InstallationImpact InstallationImpact { get; set; }
        public bool IsHidden { get; set; }
        public bool IsInstalled { get; set; }
        public List<Category> Categories { get; set; } = new List<Category>();

        /// <summary>Every source the update was found through.</summary>
        [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
        public List<ServerSelection> ServerSelection { get; set; } = new List<ServerSelection>();
    }
}
