namespace QuaneVex.DataTypes.MessagingSchemes
{
    /// <summary>
    /// One entry of %ProgramData%\QuaneVex3\InstallSoftwareLog.json: a software patch whose files
    /// were handed to welrato for download. PatchId is the identity of the update, the name of its
    /// download folder patchdownload\Download_&lt;PatchId&gt; (049's DirConsts.DownloadDirNamePrefix).
    /// Written by 329's PatchDownloadHistoryLog, read and pruned by its PatchDownloadCleaner.
    /// </summary>
    public class SoftwareInstallEntry
    {
        public string PatchId { get; set; }
        public string SoftwareName { get; set; }
        public string SoftwareVersion { get; set; }
    }
}
