namespace Solrovio.BSTOL
{
    /// <summary>
    /// The members after Scan number on from 1 in order, so adding, removing or reordering them
    /// changes the numeric values of later ones.
    /// </summary>
    public enum TransferCommand
    {
        Undetermined = 0,
        Scan,
        Install,
        ScanAfterInstall,
        DownloadOnly,
        InstallOnly,
        ClearDownloads,
        ScanAfterInstallOnly,

        // Names 049 (welraTo) uses: aliases of the value they mean; the two with no counterpart
        // above are values of their own after the last one.
        None = Undetermined,
        TRANSFER_COMMAND_SCAN = Scan,
        TRANSFER_COMMAND_INSTALL = InstallOnly,
        TRANSFER_COMMAND_DOWNLOAD = DownloadOnly,
        TRANSFER_COMMAND_DOWNLOAD_AND_INSTALL = Install,
        TRANSFER_COMMAND_CLEAR = ClearDownloads,
        Download = DownloadOnly,
        DownloadAndInstall = Install,
        ClearAll = ClearDownloads,
        AutoScan = ScanAfterInstallOnly,
        AutoScanDownload = ScanAfterInstall,
        InstallPatches = InstallOnly,
        InstallPatchesAndMswUpdates = Install,
        DownloadPatchesAndMswUpdates = DownloadOnly,
        InstallMswUpdates = ScanAfterInstallOnly + 1,
        InstallFeatureUpdates
    }
}
