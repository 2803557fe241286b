using QuaneVex.Client.MAB.TerraCloud;

namespace QuaneVex.Agents.TerraCloudBackupAgent
{
    /// <summary>
    /// One TerraCloud (EVault) job as TerraCloudFuncs reads it from the job's BackupStatus.xml:
    /// 317's BackupJob plus the original (uncompressed) size of the last run.
    /// </summary>
    public class EvaultJob : BackupJob
    {
        public long OriginalSize { get; set; }
    }
}
