namespace Solrovio.WELRATO.Consts
{
    /// <summary>
    /// File names only; callers combine them with the working or output directories.
    /// </summary>
    internal static class FileConsts
    {
        /// <summary>
        /// Writes the exception into a file
        /// </summary>
        internal static readonly string ExceptionFileName = "Exception.txt";

        /// <summary>
        /// Stores current meta information
        /// </summary>
        internal static readonly string SoftwareScanMetaInfoFileName = "SoftwareScanMetaInfo.txt";

        /// <summary>
        /// For Windows update scanning.
        /// Will be overwritten, if scan is finished.
        /// </summary>
        internal static readonly string AutoScanTempFileName = "AutoScan.tmp";

        /// <summary>
        /// For Windows update scanning
        /// </summary>
        internal static readonly string AutoScanFinalFileName = "AutoScan.json";

        /// <summary>
        /// Output for scan action
        /// </summary>
        internal static readonly string MissingPatchesFileName = "MissingPatches.txt";

        /// <summary>
        /// Stores current meta information
        /// </summary>
        internal static readonly string PatchScanMetaInfoFileName = "PatchScanMetaInfo.txt";

        /// <summary>
        /// Defines the file name in the download directory
        /// </summary>
        internal static readonly string InstallFileName = "InstallFile";

        /// <summary>
        /// Contains install specification
        /// </summary>
        internal static readonly string InstallInfoFileName = "InstallInfo.txt";

        /// <summary>
        /// Executable file to run the downloaded file after launch of automatic installer
        /// </summary>
        internal static readonly string BBSRunExecutableFileName = "BDSRun.exe";
    }
}
