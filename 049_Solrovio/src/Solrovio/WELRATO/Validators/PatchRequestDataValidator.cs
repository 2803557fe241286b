/*
 * Checks a PatchRequestData for a field that is required only for some actions. Returns a
 * ValidationResult carrying the message, or ValidationResult.Success.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Solrovio.WELRATO.TransferData.CommonData;
using Solrovio.WELRATO.TransferData.RequestData;

namespace Solrovio.WELRATO.Validators
{
    public class PatchRequestDataValidator : ValidationAttribute
    {
        public static ValidationResult ValidateConditionalRequiredFields(PatchRequestData patchRequestData)
        {
            // UpdateIdentities is only mandatory for Install, Download, DownloadAndInstall
            if (patchRequestData.Action == Action.Install 
                || patchRequestData.Action == Action.Download
                || patchRequestData.Action == Action.DownloadAndInstall)
            {
                // A null list fails the same as an empty one; any action other than these three
                // passes without UpdateIdentities.
                if (patchRequestData.UpdateIdentities == null || patchRequestData.UpdateIdentities.Any() == false)
                    return new ValidationResult ($"{nameof(patchRequestData.UpdateIdentities)} must contain at least one item if {nameof(patchRequestData.Action)} is set to {patchRequestData.Action}");
            }

            return ValidationResult.Success;
        }
    }
}
