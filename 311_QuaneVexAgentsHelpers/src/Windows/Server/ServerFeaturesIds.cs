namespace QuaneVex.Agents.Helpers.Windows.Server
{
    /// <summary>
    /// Role ids of WMI's Win32_ServerFeature (its ID property), for ServerFeatures.HasServerFeatureById.
    /// </summary>
    public enum ServerFeaturesIds : uint
    {
        ADDomainService = 10,
        TerminalServices = 18
    }
}
