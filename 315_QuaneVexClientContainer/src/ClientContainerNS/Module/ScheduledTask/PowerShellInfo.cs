using System;

namespace QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask
{
    /// <summary>
    /// Contains information about a PowerShell runtime
    /// </summary>
    public sealed class PowerShellInfo
    {
        /// <summary>
        /// Determines the PowerShell runtime kind
        /// </summary>
        public PowerShellRuntimeKind RuntimeKind { get; set; }

        /// <summary>
        /// Edition reported by PowerShell
        /// </summary>
        public string Edition { get; set; }

        /// <summary>
        /// Version reported by PowerShell
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Absolute path to the executable
        /// </summary>
        public string ExecutablePath { get; set; }

        /// <summary>
        /// File version
        /// </summary>
        public string FileVersion { get; set; }

        /// <summary>
        /// Detection source
        /// </summary>
        public string DiscoverySource { get; set; }

        /// <summary>
        /// Logical architecture interpretation based on WoW path
        /// </summary>
        public string Architecture { get; set; }

        /// <summary>
        /// String representation
        /// </summary>
        public override string ToString()
        {
            // Used as the per-runtime line in the detection log; null properties print as empty
            // text.
            return $"{RuntimeKind} {Edition} {Version} at {ExecutablePath} (FileVersion: {FileVersion}, Architecture: {Architecture}, Discovered via: {DiscoverySource})";
        }
    }
}
