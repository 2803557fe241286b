/*
 * Numeric codes for job kinds, internal job kinds and job statuses; where several names share one
 * value, any of them compares equal to that code.
 */
namespace QuaneVex.Agents.ArcServeUDPHealthAgent
{
    public enum JobType
    {       
        // Names isInternal uses, aliases of the codes they mean; placed so ToString() gives the names below.
        Backup = BackupJob, Restore = RestoreJob, Copy = CopyRecoveryPointJob, Full = BackupJobVMBackup, Restore_Local = RestoreJobVMBackup,
        Archive = FileCopyBackupJob, BackupVirtualStandby = VirtualConversionVStandby, Conversion = VirtualConversionVStandbyRPS,
        /// <summary>
        /// Codes are explicit and have gaps (7 to 10, 12, 17 to 19 and others), so (JobType)8 is
        /// still a valid value and its ToString() gives "8".
        /// </summary>
        BackupJob                       = 0,
        RestoreJob                      = 1,      
        CopyRecoveryPointJob            = 2,
        BackupJobVMBackup               = 3,
        RestoreJobVMBackup              = 4,
        FileCopyBackupJob               = 5,
        FileCopyPurgeJob                =  6,
        FileSystemCatalog               = 11,
        ExchangeGranularRecoveryCatalog = 13,
        FileCopyCatalogResync           = 14,
        FileSystemCatalogVMBackup       = 15,
        OneDemandFileSystemCatalog      = 16,
        OnDemandFileSystemCatalogVMBackup = 20,
        OutBoundReplicationJob          = 22,
        InboundReplicationJob           = 24,
        MergeJob                        = 30,
        MergeJobVMBackp                 = 31,
        MergeJobRPS                     = 32,
        VirtualConversionVStandby       = 40,
        VirtualConversionVStandbyRPS    = 41,
        BareMetalRecovery               = 42,
        /// <summary>
        /// More aliases: Replication is 22, Restore_Remote is 24 and CreateVMfromLastRestorePoint
        /// is 42.
        /// </summary>
        Replication = OutBoundReplicationJob, CreateVMfromLastRestorePoint = BareMetalRecovery, Restore_Remote = InboundReplicationJob
    }

    public enum InternalJob
    {
        /// <summary>
        /// Values 11, 13 and 30 match JobType's FileSystemCatalog, ExchangeGranularRecoveryCatalog
        /// and MergeJob, so a cast between the enums keeps those codes.
        /// </summary>
        GenerateFileSystemCatalog  = 11,
        GenerateExchangeCatalog = 13,
        MergeJob = 30,
        InternalUnknown = 51,
        Unknown = 999
    }

    /// <summary>
    /// Unnumbered members count up from ALL = -1, so Active is 0, Success 1 and
    /// BackupJob_Process_Exited 9; 10 has no member and Missed is 10000.
    /// </summary>
    public enum JobStatus {ALL = -1, Active, Success, Cancelled, Failed, Incomplete, Idle, Waiting, Crash, License_Failed, BackupJob_Process_Exited, Skipped = 11, Interrupted = 12, Unknown = 300, Missed = 10_000 };

}
