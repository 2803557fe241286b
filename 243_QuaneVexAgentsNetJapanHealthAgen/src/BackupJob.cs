/*
 * Holds the recorded state of one backup job: its name, when it last ran, the last result and
 * status text, and whether it is enabled. Each property reads and writes its backing field with no
 * checks.
 */
using System;


namespace QuaneVex.Agents.NetJapanHealthAgent
{
    public class BackupJob
    {
        private string name = string.Empty;
        /// <summary>
        /// Starts at DateTime.MinValue until a caller assigns a run time.
        /// </summary>
        private DateTime lastRunTime = DateTime.MinValue;
        private BackupState lastResult;
        private string lastStatusMessage = string.Empty;
        private bool isEnabled;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public DateTime LastRunTime
        {
            get { return lastRunTime; }
            set { lastRunTime = value; }
        }

        public BackupState LastResult
        {
            get { return lastResult; }
            set { lastResult = value; }
        }

        public string LastStatusMessage
        {
            get { return lastStatusMessage; }
            set { lastStatusMessage = value; }
        }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }
    }
}
