namespace QuaneVex.Client.MAV
{
    /// <summary>
    /// Kind of scheduled scan (ManagedSophos.createScanTask, ManagedWindowsDefender.createScanTask).
    /// The agents pick Full only for the exact setting "Full"; Quick is the default.
    /// </summary>
    public enum ScanMode
    {
        Quick = 0,
        Full = 1
    }
}
