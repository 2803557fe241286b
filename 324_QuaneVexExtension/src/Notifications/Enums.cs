/*
 * Declares enums for notification error kinds and installation outcomes, numbered implicitly from
 * zero.
 */
namespace QuaneVex.Extension.Notifications
{
    public enum ErrorType
    {
        GeneralError,
        PatchManagementError,
        AntiVirusManagementError,
        InstallationError,
        LicenseUpdateError,
        ScanResultUploadError,
        IasUpdateError,
        AviraScanInvalidProfile,
        AviraScanNotStarted
    }

    public enum InstallationState
    {
        InvalidLicense,
        InstallationFailed,
        InstallationFailedOtherAntiVirusInstalled,
        InstallationSuccessful,
        /// <summary>
        /// InstallationSucceeded is an alias with the same value as InstallationSuccessful, 3.
        /// </summary>
        InstallationSucceeded = InstallationSuccessful
    }
}
