using System;

namespace QuaneVex.Client.MAB.TerraCloud
{
    /// <summary>
    /// One TerraCloud (EVault) backup job as ManagedTerraCloud.getBackupJobs reads it from the
    /// job's BackupStatus.xml and task log.
    /// </summary>
    public class BackupJob
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>agentdata:result, or "unknown" when the job has no BackupStatus.xml.</summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>agentdata:dateTime; MinValue while the job never ran.</summary>
        public DateTime LastRun { get; set; } = DateTime.MinValue;

        public int ErrorCount { get; set; }

        public int WarningCount { get; set; }

        /// <summary>agentdata:logFile, the task log of the last run.</summary>
        public string LogFile { get; set; } = string.Empty;

        /// <summary>"Verarbeitete komprimierte Bytes" from the task log; 0 when not found.</summary>
        public long BackupSizeBytesCompressed { get; set; }
    }
}
