/*
 * Holds the outcome of one backup check: job names keyed by GUID, an error flag, how many days ago
 * the last backup ran, and the GUIDs of running job messages, each exposed through a plain get/set
 * property.
 */
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.SymantecBackupExecAgent
{
    public class BackupResult
    {
        public Dictionary<Guid, String> BackupJobs
        {
            get { return backupJobs; }
            set { backupJobs = value; }
        }

        public bool Error
        {
            get { return error; }
            set { error = value; }
        }
        public double LastBackupInDays
        {
            get { return lastBackupsInDays; }
            set { lastBackupsInDays = value; }
        }
        public List<Guid> RunningJobMsgIDs
        {
            get { return runningJobMsgIDs; }
            set { runningJobMsgIDs = value; }
        }

        Dictionary<Guid, String> backupJobs = new Dictionary<Guid, String>();

        /// <summary>
        /// A value of -1 means no backup age has been set.
        /// </summary>
        double lastBackupsInDays = -1;

        List<Guid> runningJobMsgIDs = new List<Guid>();

        bool error;

    }
}
