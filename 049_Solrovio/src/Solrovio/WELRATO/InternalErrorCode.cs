/*
 * Lists internal failure codes as negative numbers from -1 to -7, one per failure kind.
 */
namespace Solrovio.WELRATO
{
    public enum InternalErrorCode
    {
        ProcessDidNotFinishInTime = -1,
        ProcessDidNotFinish = -2,
        DownloadFailed = -3,
        UninstalledButInstallFailed = -4,
        ApplicationNeedsToBeClosed = -5,
        DownloadedFilesMissing = -6,
        DownloadedFilesCorrupt = -7,
    }
}
