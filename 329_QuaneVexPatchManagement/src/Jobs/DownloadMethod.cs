namespace QuaneVex.PatchManagement.Jobs
{
    /// <summary>
    /// Where a job may download from (meta.downloadMethod, read by DownloadMethodParser): the file
    /// depot with the origin as fallback, the origin only, or the file depot only.
    /// </summary>
    public enum DownloadMethod
    {
        ANY,
        DIRECT_ONLY,
        FILEDEPOT_ONLY
    }
}
