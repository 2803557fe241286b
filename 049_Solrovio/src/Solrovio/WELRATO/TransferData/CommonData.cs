namespace Solrovio.WELRATO.TransferData.CommonData
{
    /// <summary>
    /// The patch action, named in a patch action file and echoed in the patch result.
    /// CommandLineValidator pairs each with the RunMode of the same name, so the
    /// values follow ApplicationArguments.RunMode (none is 0, so DataUtil's default-value
    /// omission never drops it from a result file).
    /// </summary>
    public enum Action
    {
        Scan = 1,
        Install = 2,
        Download = 4,
        DownloadAndInstall = 5
    }
}
