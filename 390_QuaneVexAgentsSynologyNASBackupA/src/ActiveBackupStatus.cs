/*
 * Two enums name backup status codes, each with its own separate numbering.
 */
namespace QuaneVex.Agents.SynologyNASBackupAgent
{
    public enum ActiveBackupStatus
    {
        Unknown = 1,
        Successful = 2,
        Warning = 3,
        Error = 4,
        NoBackupYet = 5,
    }

    public enum ActiveBackup365Status
    {
        Unknown = 0,
        Successful = 1,
        /// <summary>
        /// Codes here skip values; 2, 3 and 5 have no name.
        /// </summary>
        Successful_With_Exceptions = 4,
        Warning = 6,
        Error = 7
    }
}
