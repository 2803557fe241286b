/*
 * Holds optional pro parameters that PCAgent.execute copies in before the health checks.
 */
namespace QuaneVex.Agents.PCAgent
{
    public class ProSettings
    {
        public int MaxCPUTemp { get; set; } = -1;
        public string SpaceThreshold { get; set; } = "-1|B";
        public string IgnoredDrives { get; set; } = string.Empty;
    }
}
