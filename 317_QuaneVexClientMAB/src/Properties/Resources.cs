namespace QuaneVex.Client.MAB.Properties
{
    /// <summary>
    /// The program's resources: the three ActiveImage Protector templates that
    /// ManagedNetJapan.createSchedulesAndProfiles writes into the AipService folder
    /// (Profiles\Backup_QuaneVex.xml, Profiles\Backup_QuaneVexINC.xml, Schedules\Backup_QuaneVex.xml).
    /// Their placeholders are what the caller formats in: {0} = backup target folder for the two
    /// profiles, {0} = start time "HH:mm" for the schedule.
    /// </summary>
    internal static class Resources
    {
        /// <summary>Full backup of every volume into {0}.</summary>
        internal static string Backup_QuaneVexFULL =>
@"<?xml version=""1.0"" encoding=""utf-8""?>
<Profile>
  <Name>Backup_QuaneVex</Name>
  <BackupType>Full</BackupType>
  <Source>AllVolumes</Source>
  <Destination>{0}</Destination>
  <FileName>Backup_QuaneVex</FileName>
  <Compression>Standard</Compression>
  <Verify>true</Verify>
</Profile>
";

        /// <summary>Incremental backup into {0}, based on Backup_QuaneVex.</summary>
        internal static string Backup_QuaneVexINC =>
@"<?xml version=""1.0"" encoding=""utf-8""?>
<Profile>
  <Name>Backup_QuaneVexINC</Name>
  <BackupType>Incremental</BackupType>
  <BaseProfile>Backup_QuaneVex</BaseProfile>
  <Source>AllVolumes</Source>
  <Destination>{0}</Destination>
  <FileName>Backup_QuaneVex</FileName>
  <Compression>Standard</Compression>
  <Verify>true</Verify>
</Profile>
";

        /// <summary>Daily schedule at {0} (HH:mm): incremental runs on Backup_QuaneVexINC, a full on Backup_QuaneVex weekly.</summary>
        internal static string Backup_QuaneVexSchedule =>
@"<?xml version=""1.0"" encoding=""utf-8""?>
<Schedule>
  <Name>Backup_QuaneVex</Name>
  <Enabled>1</Enabled>
  <BaseProfile>Backup_QuaneVex</BaseProfile>
  <IncrementalProfile>Backup_QuaneVexINC</IncrementalProfile>
  <Recurrence>Daily</Recurrence>
  <StartTime>{0}</StartTime>
  <FullBackupEvery>Week</FullBackupEvery>
</Schedule>
";
    }
}
