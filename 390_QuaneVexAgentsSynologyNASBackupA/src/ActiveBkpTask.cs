/*
 * Plain data holder for one task: a name, a status, error and warning counts, and when its last
 * backup ended, each exposed as a read-write property.
 */
using System;

namespace QuaneVex.Agents.SynologyNASBackupAgent
{
    public class ActiveBkpTask
    {
        private string name = string.Empty;
        private ActiveBackupStatus status;
        private int errorCnt;
        private int warningCnt;
        /// <summary>
        /// DateTime.MinValue stands for "no end time set" until a caller assigns one.
        /// </summary>
        private DateTime lastBackupEndTime = DateTime.MinValue;

        public string Name { get => name; set => name = value; }
        public ActiveBackupStatus Status { get => status; set => status = value; }
        public int ErrorCnt { get => errorCnt; set => errorCnt = value; }
        public int WarningCnt { get => warningCnt; set => warningCnt = value; }
        public DateTime LastBackupEndTime { get => lastBackupEndTime; set => lastBackupEndTime = value; }
    }
}
