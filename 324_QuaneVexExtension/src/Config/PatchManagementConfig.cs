using System;
using System.IO;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using QuaneVex.Utilities;

namespace QuaneVex.Extension
{
    /// <summary>
    /// Settings of the patch management, shared by every job (one instance). Connection settings come
    /// from PatchManagement.Initialize/Update; the welraTo files lie below the service's welrato folder,
    /// the shutdown request in the patch management data folder.
    /// </summary>
    public class PatchManagementConfig
    {
        public static PatchManagementConfig Instance { get; } = new PatchManagementConfig();

        public string ContainerId { get; set; }
        public string Token { get; set; }
        public string IASUrl { get; set; }
        public string ContextPath { get; set; }
        public string WsusCabUrl { get; set; }
        public IContainerLink ContainerLink { get; set; }
        public ProxyConfig Proxy { get; set; }
        public TimeSpan WsusCabCacheTimeSpan { get; set; }
        public TimeSpan WsusCabDownloadTimeout { get; set; }
        public TimeSpan WelratoScanPrepCacheTimeSpan { get; set; }
        public TimeSpan WelratoTimeoutPatchInstall { get; set; }
        public TimeSpan WelratoTimeoutMswInstall { get; set; }
        public bool WelratoDryRun { get; set; }
        public bool WelratoAutoScan { get; set; }
        public TimeSpan AutoScanOffset { get; set; }
        public TimeSpan AutoScanInterval { get; set; }
        public string FileDeportUrl { get; set; }
        public TimeSpan FileDepotRetentionTime { get; set; }

        /// <summary>The scan preparation file lies beside the wsus cab on the same server.</summary>
        public string ScanPrepUrl => WsusCabUrl == null ? null : WsusCabUrl.Substring(0, WsusCabUrl.LastIndexOf('/') + 1) + "scanprep.bin";

        public string ShutDownRequestFilePath => Path.Combine(PathTools.getDataFolder("patchmanagement"), "ShutdownRequested");
        public string WELRATOInstallPath => PathTools.getWelratoPath();
        public string WELRATOWorkingPath => Path.Combine(WELRATOInstallPath, "work");
        public string WELRATOLogFilePath => WELRATOInstallPath;
        public string WELRATOInstallCommandFile => Path.Combine(WELRATOWorkingPath, "install.json");
        public string WELRATOWsusCabFile => Path.Combine(WELRATOInstallPath, "wsusscn2.cab");
        public string ScanPrepFilePath => Path.Combine(WELRATOInstallPath, "scanprep.bin");

        /// <summary>Forgets the connection settings (on dispose of the patch management).</summary>
        public void Clear()
        {
            ContainerId = Token = IASUrl = ContextPath = WsusCabUrl = FileDeportUrl = null;
            ContainerLink = null;
            Proxy = null;
        }
    }
}
