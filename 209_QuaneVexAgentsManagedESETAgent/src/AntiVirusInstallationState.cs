namespace QuaneVex.Agents.ManagedESETAgent
{
    /// <summary>
    /// What AVInstallationHelper finds on the machine before ESET is installed.
    /// </summary>
    public enum AntiVirusInstallationState
    {
        NoAntiVirusInstalled,
        OtherAntiVirusInstalled,
        Unknown
    }
}
