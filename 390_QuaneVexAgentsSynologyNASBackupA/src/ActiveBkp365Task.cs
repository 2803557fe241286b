/*
 * Plain data holder for one task: a name, a status, success and warning counts, and when its last
 * backup ended, each exposed as a read-write property.
 */
using System;

namespace QuaneVex.Agents.SynologyNASBackupAgent
{
    public class ActiveBkp365Task
    {
        private string name = string.Empty;
        private ActiveBackup365Status status;
        private int succCnt;
        private int warningCnt;
        /// <summary>
        /// DateTime.MinValue stands for "no end time set" until a caller assigns one.
        /// </summary>
        private DateTime lastBackupEndTime = DateTime.MinValue;

        public string Name { get => name; set => name = value; }
        public ActiveBackup365Status Status { get => status; set => status = value; }
        public int SuccessCnt { get => succCnt; set => succCnt = value; }
        public int WarningCnt { get => warningCnt; set => warningCnt = value; }
        public DateTime LastBackupEndTime { get => lastBackupEndTime; set => lastBackupEndTime = value; }
    }
}
