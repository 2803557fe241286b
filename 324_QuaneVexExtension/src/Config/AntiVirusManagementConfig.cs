using System;
using System.IO;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using QuaneVex.Utilities;

namespace QuaneVex.Extension
{
    /// <summary>
    /// Settings of the antivirus (Avira) management, shared by its commands (one instance).
    /// </summary>
    public class AntiVirusManagementConfig
    {
        public static AntiVirusManagementConfig Instance { get; } = new AntiVirusManagementConfig();

        public string ContainerId { get; set; }
        public string Token { get; set; }
        public string IASUrl { get; set; }
        public string ContextPath { get; set; }
        public SEContainerType ContainerType { get; set; }
        public string LicenseOwnerPattern { get; set; }
        public string WorkstationSetupUrl { get; set; }
        public string ServerSetupUrl { get; set; }
        public string VirusUpdateUrl { get; set; }
        public TimeSpan? UpdateInterval { get; set; }
        public IContainerLink ContainerLink { get; set; }
        public ProxyConfig Proxy { get; set; }
        public TimeSpan VirusSetupCacheTimeSpan { get; set; }
        public TimeSpan VirusSetupDownloadTimeout { get; set; }

        public string AviraTempDir => Path.Combine(PathTools.getDataFolder("antivirusmanagement"), "tmp");
        public string AviraInstallDestinationPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Avira\Antivirus");
        /// <summary>Avira writes this file when a product update waits for a restart.</summary>
        public string AviraPendingRebootFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Avira\Antivirus\CONFIG\rebootpending.txt");
    }

    /// <summary>Kind of machine the container runs on; a workstation is a client.</summary>
    public enum SEContainerType
    {
        Workstation = Client, Client = 0, Server = 1
    }
}
