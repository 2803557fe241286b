namespace QuaneVex.Agents.ProxmoxNodeHealthAgent
{
    /// <summary>One pending package update as GET nodes/{node}/apt/update lists it (Package, OldVersion, Version, Priority, Origin).</summary>
    public class NodeUpdate
    {
        public string PackageName { get; set; } = string.Empty;
        public string OldVersion { get; set; } = string.Empty;
        public string NewVersion { get; set; } = string.Empty;
        public string Priority { get; set; } = string.Empty;
        public string Origin { get; set; } = string.Empty;
    }
}
