using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.EnginsightAgentHealthAgent
{
    /// <summary>
    /// CVE severities of the Enginsight API, lowest first (the funcs compare them against the
    /// alerting severity and parse the API's text upper-cased).
    /// </summary>
    public enum Severity
    {
        LOW, MEDIUM, HIGH, CRITICAL
    }

    /// <summary>
    /// One CVE of a host, read from the API's JSON (appeased) and completed by the caller.
    /// </summary>
    public class CVEInstance
    {
        public string CveId { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Vendor { get; set; } = string.Empty;
        public string Product { get; set; } = string.Empty;
        public bool Appeased { get; set; }
        public Severity SevEnum { get; set; }
        public ResultState ResultState { get; set; }
    }
}
