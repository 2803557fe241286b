/*
 * Holds one backup job read from an event log entry: its name, time written, outcome and full
 * message text. ToString formats the job as an error line followed by the log text.
 */
using System;

namespace QuaneVex.Agents.MaxFocusBackupAgent
{
    /// <summary>
    /// getEventInformation casts the event code straight to this type, so each member's number must
    /// equal the event code it stands for.
    /// </summary>
    public enum BackupState : int
    {
        Failed = 102,

        Cancelled = 103,

        Successful = 105,

        Interrupted = 106,

        Complete_with_Exceptions = 108

    }
    class JobInfo
    {

        private string jobName = string.Empty;

        private DateTime jobDate = DateTime.MinValue;

        private BackupState backupState = BackupState.Successful;

        private string message = string.Empty;


        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        public BackupState BackupState
        {
            get { return backupState; }
            set { backupState = value; }
        }

        public DateTime JobDate
        {
            get { return jobDate; }
            set { jobDate = value; }
        }

        public string JobName
        {
            get { return jobName; }
            set { jobName = value; }
        }
        public override string ToString()
        {

            return "--Error: Job " + jobName + " has a bad state (" + backupState.ToString() + "). Datetime " + jobDate.ToString() + System.Environment.NewLine
                + "LogInfo: " + message;
        }
    }
}
