namespace QuaneVex.Agents.EnginsightAgentHealthAgent
{
    /// <summary>
    /// One host of the Enginsight API's host list, read from its JSON by name (hostname, status,
    /// lastLoginTime; Json.NET matches them without regard to case). Id (_id) and Version
    /// (agent.version) are set by the caller.
    /// </summary>
    public class EnginsightHost
    {
        public string Id { get; set; } = string.Empty;
        public string HostName { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string LastLoginTime { get; set; } = string.Empty;
    }
}
