using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Solrovio.WELRATO.Validators;
using Action = Solrovio.WELRATO.TransferData.CommonData.Action;

namespace Solrovio.WELRATO.TransferData.RequestData
{
    /// <summary>
    /// The patch action file (--patchactionfile) that CommandProcessor reads with DataUtil and
    /// validates. What the server asks for: the action, the Windows Update search criteria and, for
    /// Download/Install/DownloadAndInstall, the update IDs (PatchRequestDataValidator).
    /// </summary>
    [CustomValidation(typeof(PatchRequestDataValidator), nameof(PatchRequestDataValidator.ValidateConditionalRequiredFields))]
    public class PatchRequestData
    {
        [Required]
        [JsonConverter(typeof(StringEnumConverter))]
        public Action Action { get; set; }

        /// <summary>Windows Update search criteria, e.g. "IsInstalled=0 and IsHidden=0".</summary>
        [Required]
        public string Query { get; set; }

        /// <summary>Sets IUpdateSearcher3.IncludePotentiallySupersededUpdates.</summary>
        public bool IncludeSupersededUpdates { get; set; }

        public List<UpdateItemRequestData> UpdateIdentities { get; set; }

        /// <summary>IUpdateInstaller.IsForced ("advanced mode").</summary>
        public bool IsForced { get; set; }

        /// <summary>IUpdateInstaller.ForceQuiet: no installer UI.</summary>
        public bool ForceQuiet { get; set; }

        /// <summary>IUpdateInstaller4.AttemptCloseAppsIfNecessary.</summary>
        public bool AttemptCloseBlockingApps { get; set; }
    }

    /// <summary>One requested update, matched to the scan by UpdateID ignoring case.</summary>
    public class UpdateItemRequestData
    {
        [Required]
        public string UpdateID { get; set; }
    }

    /// <summary>
    /// The Windows Update source searched; an update found in both is listed once with both
    /// (PatchScanModule.GetScanResult).
    /// </summary>
    public enum ServerSelection
    {
        WindowsUpdate = 1,
        MicrosoftUpdate = 2
    }
}
