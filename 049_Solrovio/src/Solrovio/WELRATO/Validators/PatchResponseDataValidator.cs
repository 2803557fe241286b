/*
 * Checks a PatchResponseData for result lists that depend on its Action: Download checks
 * DownloadResult, Install checks InstallationResult, DownloadAndInstall checks both, and other
 * actions pass. Each check returns a ValidationResult carrying its message, or
 * ValidationResult.Success.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Solrovio.WELRATO.TransferData.CommonData;
using Solrovio.WELRATO.TransferData.ResponseData;

namespace Solrovio.WELRATO.Validators
{
    public class PatchResponseDataValidator : ValidationAttribute
    {
        public static ValidationResult ValidateConditionalRequiredFields(PatchResponseData patchResponseData)
        {
            // Conditional Validation
            if (patchResponseData.Action == Action.Download)
                return ValidateDownloadResult(patchResponseData);

            if (patchResponseData.Action == Action.Install)
                return ValidateInstallationResult(patchResponseData);

            if (patchResponseData.Action == Action.DownloadAndInstall)
            {
                var validateDownloadResult = ValidateDownloadResult(patchResponseData);
                // The download check runs first and its failure is returned at once, so the
                // installation list is looked at only once the downloads pass.
                if (validateDownloadResult != ValidationResult.Success)
                    return validateDownloadResult;

                return ValidateInstallationResult(patchResponseData);
            }

            // Any Action other than the three above needs no result list.
            return ValidationResult.Success;
        }

        private static ValidationResult ValidateDownloadResult(PatchResponseData patchResponseData)
        {
            var validateResultCommandLineResult = patchResponseData.DownloadResult;
            // Only a present but empty list fails; a null list passes, so a response may leave it
            // out.
            if (validateResultCommandLineResult != null && validateResultCommandLineResult.Any() == false)
                return new ValidationResult($"{nameof(patchResponseData.DownloadResult)} must contain at least one item if {nameof(patchResponseData.Action)} is set to {patchResponseData.Action}");

            return ValidationResult.Success;
        }

        private static ValidationResult ValidateInstallationResult(PatchResponseData patchResponseData)
        {
            var validateResultCommandLineResult = patchResponseData.InstallationResult;
            // Same rule as for downloads: null passes, an empty list fails.
            if (validateResultCommandLineResult != null && validateResultCommandLineResult.Any() == false)
                return new ValidationResult($"{nameof(patchResponseData.InstallationResult)} must contain at least one item if {nameof(patchResponseData.Action)} is set to {patchResponseData.Action}");

            return ValidationResult.Success;
        }
    }
}
