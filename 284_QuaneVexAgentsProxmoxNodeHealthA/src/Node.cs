using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.ProxmoxNodeHealthAgent
{
    /// <summary>
    /// One host node's health snapshot. All lists and CephStatus start non-null, so readers need no
    /// null checks unless a setter assigns null.
    /// </summary>
    public class Node
    {
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public double CpuUsage { get; set; }
        public double LoadAVG { get; set; }
        /// <summary>
        /// Percentage rounded to one decimal, e.g. RamUsed 3 of RamTotal 8 gives 37.5. Operands are
        /// doubles, so a RamTotal of 0 yields NaN or infinity rather than 0, unlike the ZFS pool
        /// usage.
        /// </summary>
        public double RamUsage { get { return Math.Round(100.0 * (this.RamUsed / this.RamTotal), 1); } }
        public double RamUsed { get; set; }
        public double RamTotal { get; set; }
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// Stays "Unknown" until a state is assigned.
        /// </summary>
        public string State { get; set; } = "Unknown";
        /// <summary>
        /// Same rounding as RamUsage, e.g. HDUsed 50 of HDTotal 200 gives 25. An HDTotal of 0 also
        /// gives NaN or infinity.
        /// </summary>
        public double HDUsage { get { return Math.Round(100.0 * (this.HDUsed / this.HDTotal), 1); } }
        public double HDTotal { get; set; }
        public double HDUsed { get; set; }
        /// <summary>
        /// The storages of this node.
        /// </summary>
        public List<NodeStorage> Storages { get; set; } = new List<NodeStorage>();
        /// <summary>
        /// List of certificates of this node.
        /// </summary>
        public List<NodeCertificates> Certs { get; set; } = new List<NodeCertificates>();
        /// <summary>
        /// List of updates for this node.
        /// </summary>
        public List<NodeUpdate> Updates { get; set; } = new List<NodeUpdate>();
        /// <summary>
        /// The ceph health status of the cluster.
        /// </summary>
        public NodeCeph CephStatus { get; set; } = new NodeCeph();
        /// <summary>
        /// The ZFS pools of this node.
        /// </summary>
        public List<NodeZFSPool> ZFSPools = new List<NodeZFSPool>();
    }
}
