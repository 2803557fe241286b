using System;
using System.Collections.Generic;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using QuaneVex.Extension.Notifications;

namespace QuaneVex.Extension
{
    /// <summary>
    /// The patch management as the Patchmanagement agent drives it (266).
    /// </summary>
    public interface IPatchManagement
    {
        bool Initialized { get; }

        ProxyConfig Proxy { get; set; }

        void Initialize(string containerId, string iasUrl, string accessToken,
            string contextPath, string wsusCabUrl, IContainerLink containerLink,
            TimeSpan wsusCabCacheTimeSpan, TimeSpan welratoScanPrepCacheTimeSpan,
            TimeSpan welratoTimeoutPatchInstall, TimeSpan welratoTimeoutMswInstall,
            bool welratoDryRun, bool welratoAutoScan, TimeSpan autoScanOffset,
            TimeSpan autoScanInterval, TimeSpan wsusCabDownloadTimeout, string welratoFileDepotUrl, TimeSpan welratoFileDepotRetentionTime);

        List<Notification> PopAllNotifications();

        void Update(string iasUrl, string accessToken, string contextPath, string wsusCabUrl);
    }

    /// <summary>
    /// Hands out the one patch management and the one antivirus management of the process.
    /// </summary>
    public static class QuaneVexExtensionFactory
    {
        private static readonly Lazy<IPatchManagement> patchManagement = new Lazy<IPatchManagement>(() => new Intern.PatchManagement());
        private static readonly Lazy<IVirusManagement> aviraManagement = new Lazy<IVirusManagement>(() => new Intern.VirusManagement());

        public static IPatchManagement GetPatchManagement() => patchManagement.Value;

        public static IVirusManagement GetAviraManagement() => aviraManagement.Value;
    }
}
