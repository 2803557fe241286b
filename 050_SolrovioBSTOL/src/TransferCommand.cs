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
        ScanAfterInstallOnly
    }
}
