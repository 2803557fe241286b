namespace QuaneVex.Agents.ProxmoxNodeHealthAgent
{
    /// <summary>One node of the cluster as GET nodes lists it (id, node, status).</summary>
    public class BaseNode
    {
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string State { get; set; } = "Unknown";
    }
}
