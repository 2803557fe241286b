using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.ProxmoxNodeHealthAgent
{
    /// <summary>
    /// Allocation and Size are both in bytes, so Usage is unitless.
    /// </summary>
    public class NodeZFSPool
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The overall raids usage of this pool in bytes.
        /// </summary>
        public long Allocation { get; set; }
        /// <summary>
        /// The overall raids size of this pool in bytes.
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// ZFSPool health status.
        /// </summary>
        public string Health { get; set; } = "HEALTH_UNKNOWN";
        /// <summary>
        /// The overall raids usage of this pool in percent.
        /// </summary>
        public double Usage
        {
            get
            {
                double usage = 0;
                // A zero Size returns 0 instead of dividing by zero.
                if (this.Size != 0)
                {
                    // The casts avoid integer division on the long values. For example, Allocation
                    // 1234 of Size 10000 gives 12.34, rounded to 12.3.
                    usage = Math.Round((((double) this.Allocation / (double) this.Size)) * 100, 1);
                }
                return usage;
            }
        }
        /// <summary>
        /// The ZFS raids of this pool.
        /// </summary>
        public List<NodeZFSDisk> ZFSRaids { get; set; } = new List<NodeZFSDisk>();
        /// <summary>
        /// The file system status of this pool.
        /// </summary>
        public string FileSystemStatus { get; set; } = "UNKNOWN";
        /// <summary>
        /// The available/existing disks in raids.
        /// </summary>
        public List<NodeZFSDisk> ZFSDisks { get; set; } = new List<NodeZFSDisk>();
    }
}
