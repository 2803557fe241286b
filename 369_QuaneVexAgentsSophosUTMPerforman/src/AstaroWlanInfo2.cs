namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    /// <summary>
    /// A connected access point: the fields of AstaroWlanInfo plus its configured location.
    /// </summary>
    public class AstaroWlanInfo2 : AstaroWlanInfo
    {
        public string Location { get; set; } = string.Empty;
    }
}
