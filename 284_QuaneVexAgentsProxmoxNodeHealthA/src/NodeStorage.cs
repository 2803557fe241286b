namespace QuaneVex.Agents.ProxmoxNodeHealthAgent
{
    /// <summary>One disk of the node as GET nodes/{node}/disks/list reports it (devpath, health, type, model, serial).</summary>
    public class NodeStorage
    {
        public string Path { get; set; } = string.Empty;
        public string Health { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
    }
}
