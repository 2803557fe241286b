using System;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.AcronisTrueImageCheckAgent
{
    /// <summary>
    /// Holds the state of one backup for a single run. lastBackup stays MinValue when the backup
    /// has never run, which toString and the summary treat as "not run yet".
    /// </summary>
    class BackupInformation
    {
        public string backupUID { get; set; }
        public string backupName { get; set; }
        public DateTime lastBackup { get; set; }
        public ResultState logState { get; set; }
        public ResultState lastBkupDateState { get; set; }

        public int code { get; set; }

        public int module { get; set; }

        public string message { get; set; }

        /// <summary>
        /// Constructor for backups not run up today
        /// </summary>
        /// <param name="backupUID">the UID of the backup</param>
        /// <param name="backupName">the name of the backup</param>
        public BackupInformation(string backupUID, string backupName)
        {
            this.backupUID = backupUID;
            this.backupName = backupName;
            this.lastBkupDateState = ResultState.OK;
        }

        /// <summary>
        /// Constructor for backups run up today
        /// </summary>
        /// <param name="backupUID">the UID of the backup</param>
        /// <param name="backupName">the name of the backup</param>
        /// <param name="lastBackup">the date of the last run</param>
        /// <param name="code">the code given by the log file</param>
        public BackupInformation(string backupUID, string backupName, DateTime lastBackup, int code, int module, string errorMessage)
        {
            this.backupUID = backupUID;
            this.backupName = backupName;
            this.lastBackup = lastBackup;
            this.module = module;
            this.lastBkupDateState = ResultState.OK;
            this.logState = ResultState.OK;
            this.code = code;
            this.message = errorMessage;
        }

        /// <summary>
        /// Adds information about the backup result, given by the log file, to the object.
        /// </summary>
        /// <param name="code">the result code</param>
        /// <param name="errorMessage">the errorMessage, if there is one</param>
        public void addLogInfos(int code, string errorMessage)
        {
            this.code = code;
            this.message = errorMessage;
        }

        /// <summary>
        /// Sets the status, if the last run is newer than the maxDayWithoutBkup paramenter.
        /// </summary>
        /// <param name="state">the resulting status</param>
        public void setLastBkupDateState(ResultState state)
        {
            this.lastBkupDateState = state;
        }

        /// <summary>
        /// Sets the status, if the last run of the backup was successfull or not
        /// </summary>
        /// <param name="state">the resulting status</param>
        public void setlogState(ResultState state)
        {
            this.logState = state;
        }

        /// <summary>
        /// The string result of the backup information in the object.
        /// </summary>
        /// <returns>A string with the result information of the object.</returns>
        public string toString()
        {
            string result = string.Empty;
            if (this.lastBackup == DateTime.MinValue)
            {
                result = "--" + this.lastBkupDateState + ": Backup not run yet ";
            }
            else
            {
                result = "--" + this.lastBkupDateState + ": Last Backup on " + this.lastBackup.ToString() + Environment.NewLine +
                         "--" + this.logState + ": Backup state is " + this.logState.ToString() + Environment.NewLine +
                         "Backup information: " + this.message;
            }
            return result;

        }

    }
}
