namespace QuaneVex.Agents.ProxmoxNodeHealthAgent
{
    /// <summary>One vdev of a ZFS pool (a raid such as mirror-0, or a disk) with its zpool status error counters.</summary>
    public class NodeZFSDisk
    {
        public string Name { get; set; } = string.Empty;
        public string State { get; set; } = "UNKNOWN";
        public long ReadErrors { get; set; }
        public long WriteErrors { get; set; }
        public long ChecksumErrors { get; set; }
    }
}
