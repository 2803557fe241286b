using System;

namespace QuaneVex.Agents.VeeamBackupApplianceAgent
{
    // The Veeam B&R REST records and names VeeamBackupFuncs reads. The enums are only compared by name with the strings the API returns.

    /// <summary>Bearer token of /api/oauth2/token, reused until ExpiryDate.</summary>
    public class LoginToken
    {
        public string AccessToken { get; set; } = string.Empty;
        public DateTime ExpiryDate { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// The agent's settings. The agent copies a parameter only when it is given; the defaults are
    /// the off values the checks test for (-1 limits, "NONE" updates) and the switches the agent
    /// itself starts from (health, ransomware and zero-size alerts on).
    /// </summary>
    public class VeeamConfig
    {
        public string Host { get; set; }
        public int Port { get; set; } = 9419;
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IgnoreWarnings { get; set; }
        public string SelectedJobsRAW { get; set; } = string.Empty;
        public string JobMode { get; set; } = string.Empty;
        public bool IncludeSpecialJobs { get; set; }
        public double MaxDaysSinceNoBackup { get; set; } = -1;
        public double MaxDaysSinceNoHealthBackup { get; set; } = -1;
        public bool AlertDisabledJobs { get; set; }
        public bool AlertHealthJobs { get; set; } = true;
        public bool AlertRansomwareDetections { get; set; } = true;
        public string RansomwareLevel { get; set; } = string.Empty;
        public bool AlertZeroSizeBackup { get; set; } = true;
        public int MaxDaysWithoutALicense { get; set; } = -1;
        public int MaxDaysWithoutASupport { get; set; } = -1;
        public string CheckForUpdates { get; set; } = "NONE";
    }

    public class VeeamJob
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string State { get; set; }
        public string Type { get; set; }
        public string LastResult { get; set; }
        public string LastMessage { get; set; }
        public DateTime LastRun { get; set; } = DateTime.MinValue;
        public string SessionID { get; set; }
        public bool HealthCheckEnabled { get; set; }
        public bool IsDisabled { get; set; }
        public bool HasZeroSizeLastSession { get; set; }
    }

    public class VeeamSession
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Result { get; set; }
        public string ResultMessage { get; set; }
        public DateTime EndTime { get; set; } = DateTime.MinValue;
        public bool IsZeroSize { get; set; }
    }

    public class VeeamLicense
    {
        public string Status { get; set; }
        public DateTime ExpirationDate { get; set; } = DateTime.MinValue;
        public DateTime SupportExpDate { get; set; } = DateTime.MinValue;
    }

    public class VeeamMalwareEvent
    {
        public string Type { get; set; }
        public string State { get; set; }
        public string Severity { get; set; }
        public DateTime DetectionTime { get; set; } = DateTime.MinValue;
        public string Details { get; set; }
        public string MachineName { get; set; }
    }

    public class VeeamUpdate
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string UpdateState { get; set; }
        public bool IsVBRLinuxAppliance { get; set; }
    }

    public class VeeamVersion
    {
        public string VersionString { get; set; } = string.Empty;
    }

    public enum VeeamJobType
    {
        Unknown, VSphereBackup, VSphereReplica, HyperVBackup, CloudDirectorBackup, EntraIDTenantBackup,
        EntraIDAuditLogBackup, WindowsAgentBackup, LinuxAgentBackup, FileBackup, ObjectStorageBackup,
        CloudBackupAzure, CloudBackupAWS, CloudBackupGoogle, BackupCopy, ProxmoxBackupJob, ConfigurationBackup
    }

    public enum VeeamJobResult { None, Success }

    public enum VeeamSessionState { Stopped }

    public enum VeeamLicenseState { Invalid }

    public enum VeeamMalwareState { Created, FalsePositive }

    public enum VeeamMalwareSeverity { Clean, Informative }

    public enum VeeamUpdateState { NotAvailable, CheckInProgress, Installing }

    public enum VeeamServerType { Unknown }
}
