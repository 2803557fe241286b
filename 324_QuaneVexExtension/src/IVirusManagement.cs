using System;
using System.Collections.Generic;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using QuaneVex.Extension.Avira;
using QuaneVex.Extension.Notifications;

namespace QuaneVex.Extension
{
    /// <summary>
    /// The antivirus (Avira) management as the Antivirus agent drives it (019).
    /// </summary>
    public interface IVirusManagement
    {
        bool Initialized { get; }

        ProxyConfig Proxy { get; set; }

        void Initialize(string containerId, string accessToken, SEContainerType containerType, string iasUrl,
            string workstationSetupUrl, string serverSetupUrl, string definitionsUpdateUrl, TimeSpan? licenseCheckInterval,
            string contextPath, string licenseOwnerPattern, IContainerLink containerLink, TimeSpan virusSetupCacheTimeSpan,
            TimeSpan virusSetupDownloadTimeout);

        void Update(string accessToken, string iasUrl, string workstationSetupUrl, string serverSetupUrl,
            string definitionsUpdateUrl, TimeSpan? licenseCheckInterval, string contextPath, string licenseOwnerPattern);

        List<Notification> PopAllNotifications();

        void ScheduleJobs(AviraJob[] jobs);

        void SetConfig(AviraConfigKeys cfg, string value);

        void StartScan(string profile);
    }
}
