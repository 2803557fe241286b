namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    /// <summary>
    /// One Advanced Threat Protection hit from the UTM's ATP result set.
    /// </summary>
    public class AstaroThreat
    {
        public string SrcIP { get; set; } = string.Empty;
        public string DestIP { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public int Detected { get; set; }
    }
}
