/*
 * Reads the backup software's SQLite database, found through the Windows registry, and turns its
 * job table and error log into a monitoring Result. getXenBackupInfo first resolves the database
 * path with getDBPath; only if that works and the result is still Ok does it open a connection,
 * load every log entry with a nonzero code into errorTasks keyed by task ID, then walk the job
 * table. For each job that is enabled or has schedule type 2, it checks the age of the last backup
 * against the day limit and, for jobs run in the last 24 hours, folds that task's log entries into
 * one state. Findings go both into result values and into the text built in oldMessage, which
 * becomes the result message.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text;

namespace QuaneVex.Agents.XenBackupAgent
{
    /// <summary>
    /// Holds per-call state in its fields, so one instance should not run getXenBackupInfo on two
    /// threads at once.
    /// </summary>
    class XenBackupFuncs
    {
        /// <summary>
        /// Column names here must match the names passed to GetOrdinal in the job loop; a rename in
        /// one place throws at read time and ends in the catch block.
        /// </summary>
        private const string JOB_INFO = "Select ID,Displayname,ScheduleType,LastBackupDate,Enabled,BackupType,laststatus from Scheduler";
        /// <summary>
        /// Takes all logged entries with a nonzero code, not only recent ones; whether a job's
        /// entries count is decided later by that job's last backup date.
        /// </summary>
        private const string ERR_INFO = "Select TaskID,ErrorLevel,Errorcode,Message from SchedulerLog where ErrorCode != 0";
        /// <summary>
        /// Logs under the agent's type, so entries from these helpers appear with the agent's own
        /// log output.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(XenBackupAgent));
        /// <summary>
        /// Text report built during one call and copied into result.Message at the end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Maps a task ID from the log table to its entries, in read order; the job loop looks it
        /// up by the job's ID column.
        /// </summary>
        private Dictionary<int, List<ErrorLog>> errorTasks = new Dictionary<int, List<ErrorLog>>();

        public Result getXenBackupInfo(double maxDaysWithoutABackup, Result result)
        {
            // Recreated on each call so text from a previous run on the same instance does not
            // pile up.
            this.oldMessage = new StringBuilder();
            this.oldMessage.AppendLine("XenBackup Overview");
            this.oldMessage.AppendLine("---------------------------------");
            this.oldMessage.AppendLine("Only errors of the last 24 hours will be used for the sensor status.");

            // Added before any check, so the header value is present even when the installation is
            // not found.
            result.addValue("InfoHeader", new ResultValue(ResultState.Info));

            string dbPath = String.Empty;
            #region detect if xenbackup is setup and get database file

            try
            {
                // An empty path and an exception are handled the same way: the result turns
                // Critical, so the database block below is skipped.
                dbPath = getDBPath();
                if (String.IsNullOrEmpty(dbPath))
                {
                    result.addValue("notInstalled", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                    this.oldMessage.AppendLine("--No XenBackup installation found!");
                }
            }
            catch (Exception error)
            {
                log4.Error("XenBackup detect install",error);
                result.addValue("notInstalled", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                this.oldMessage.AppendLine("--No XenBackup installation found!");
            }
            #endregion


            // Everything after this reads the database, so it only runs when no earlier step has
            // moved the state away from Ok.
            if (result.State == ResultState.Ok)
            {
                #region prepare select connections and objects
                SQLiteConnection conn = null;
                #endregion

                try
                {
                    #region load errors
                    // Cleared per call; otherwise task IDs from an earlier run would keep their
                    // old entries and gain duplicates.
                    this.errorTasks = new Dictionary<int, List<ErrorLog>>();

                    // New=False means the file is not created when missing; opening then fails and
                    // the catch block marks the result Critical.
                    conn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;New=False;Compress=True;");
                    conn.Open();


                    SQLiteCommand command = conn.CreateCommand();
                    command.CommandText = ERR_INFO;
                    SQLiteDataReader reader = command.ExecuteReader();
                    // Groups entries by task ID: rows (7, ERR), (3, WRN), (7, WRN) give 7 → [ERR,
                    // WRN] and 3 → [WRN].
                    while (reader.Read())
                    {
                        int taskId = reader.GetInt32(reader.GetOrdinal("TaskID"));
                        int ErrorCode = reader.GetInt32(reader.GetOrdinal("Errorcode"));
                        string ErrorLevel = reader.GetString(reader.GetOrdinal("ErrorLevel"));
                        string Message = reader.GetString(reader.GetOrdinal("Message"));
                        ErrorLog errLog = new ErrorLog();
                        errLog.ErrorCode = ErrorCode;
                        errLog.ErrorLevel = ErrorLevel;
                        errLog.Msg = Message;

                        if (errorTasks.ContainsKey(taskId))
                        {
                            List<ErrorLog> errs = errorTasks[taskId];
                            errs.Add(errLog);
                            errorTasks[taskId] = errs;
                        }
                        else
                        {
                            List<ErrorLog> errs = new List<ErrorLog>();
                            errs.Add(errLog);
                            errorTasks.Add(taskId, errs);
                        }
                    }
                    // The reader must be closed before the same command runs the second query.
                    reader.Close();
                    reader = null;
                    #endregion

                    #region load job info
                    // The command object and connection are reused for the job query.
                    command.CommandText = JOB_INFO;
                    reader = command.ExecuteReader();

                    int jobsIn24Hours = 0;
                    StringBuilder lastStates = new StringBuilder();
                    StringBuilder errors = new StringBuilder();

                    while (reader.Read())
                    {
                        #region load row values
                        // Defaults stand in for NULL columns; a NULL LastBackupDate stays
                        // DateTime.MinValue, which makes the job look thousands of years old and
                        // so always over the day limit.
                        string displayName = "Unknown";
                        var scheduleType = -1;
                        var backupType = -1;
                        var enabled = -1;
                        var lastBackupDate = DateTime.MinValue;
                        var ID = -1;

                        if (!reader.IsDBNull(reader.GetOrdinal("ID")))
                        {
                            ID = reader.GetInt32(reader.GetOrdinal("ID"));
                        }

                        if (!reader.IsDBNull(reader.GetOrdinal("Displayname")))
                        {
                            displayName = reader.GetString(reader.GetOrdinal("Displayname"));
                        }

                        if (!reader.IsDBNull(reader.GetOrdinal("ScheduleType")))
                        {
                            scheduleType = reader.GetInt32(reader.GetOrdinal("ScheduleType"));
                        }

                        if (!reader.IsDBNull(reader.GetOrdinal("BackupType")))
                        {
                            backupType = reader.GetInt32(reader.GetOrdinal("BackupType"));
                        }

                        if (!reader.IsDBNull(reader.GetOrdinal("Enabled")))
                        {
                            enabled = reader.GetInt32(reader.GetOrdinal("Enabled"));
                        }

                        if (!reader.IsDBNull(reader.GetOrdinal("LastBackupDate")))
                        {
                            lastBackupDate = reader.GetDateTime(reader.GetOrdinal("LastBackupDate"));
                        }
                        #endregion

                        // only check if the job is enabled or is a scheduled job
                        if ((scheduleType == 2) || (enabled == 1))
                        {
                            #region check dates
                            // Age in days rounded to one decimal before the comparison: 8.04 days
                            // rounds to 8.0, which is not above a limit of 8, while 9.3 days is
                            // and turns the whole result Critical.
                            double days = Math.Round((DateTime.Now - lastBackupDate).TotalDays,1);
                            ResultValue job = new ResultValue(ResultState.Info);
                            // Only a strictly greater age fails, so an age equal to the limit
                            // passes.
                            if (days > maxDaysWithoutABackup)
                            {
                                result.State = ResultState.Critical;
                                job.addValue("dateState", ResultState.Critical);
                                job.addValue("name", displayName);
                                job.addValue("date", lastBackupDate.ToString());
                                this.oldMessage.AppendLine("---ERROR: Job " + displayName + ", last backup too old, is from " + lastBackupDate.ToString());
                            }
                            else
                            {
                                job.addValue("dateState", ResultState.Ok);
                            }
                            #endregion


                            #region analyse and save last backup states

                            // This window is 24 hours, matching the counter and the summary text.
                            if (lastBackupDate > DateTime.Now.AddDays(-1))
                            {
                                jobsIn24Hours++;

                                #region save states, errors
                                job.addValue("name", displayName);
                                job.addValue("date", lastBackupDate.ToString());

                                string lastState = "OK";
                                // check if the job have errors

                                if (errorTasks.ContainsKey(ID))
                                {
                                    List<ErrorLog> err = this.errorTasks[ID];
                                    errors.AppendLine("Errors for task " + displayName);

                                  
                                    // Entries are folded in order; ERR wins over all, WRN replaces
                                    // only a non-ERR state, and any other level leaves the state
                                    // as it is. Example: WRN, ERR, WRN ends as ERR.
                                    foreach (ErrorLog errlog in err)
                                    {
                                        errors.AppendLine(" --Code: " + errlog.ErrorCode);
                                        errors.AppendLine(" --Level: " + errlog.ErrorLevel);
                                        errors.AppendLine(" --Message: " + errlog.Msg);
                                        errors.AppendLine();

                                        ResultValue errorValue = new ResultValue(ResultState.Info);
                                        errorValue.addValue("name", displayName);
                                        errorValue.addValue("code", errlog.ErrorCode);
                                        errorValue.addValue("level", errlog.ErrorLevel);
                                        errorValue.addValue("msg", errlog.Msg);
                                        job.addValue("errorLog", errorValue);

                                        if (lastState == "UNK")
                                        {
                                            lastState = errlog.ErrorLevel;
                                        }
                                        else if (errlog.ErrorLevel == "ERR")
                                        {
                                            lastState = "ERR";
                                        }
                                        else if (errlog.ErrorLevel == "WRN" && lastState != "ERR")
                                        {
                                            lastState = "WRN";
                                        }
                                    }
                                }

                                // set error if the last state is WRN or ERR
                                if (lastState == "WRN" ||
                                    lastState == "ERR")
                                {
                                    result.State = ResultState.Critical;
                                    job.addValue("lastState", ResultState.Critical);
                                    lastStates.AppendLine("---ERROR: Job " + displayName + ", last state is " + lastState);
                                    lastStates.AppendLine("----------Last Backup: " + lastBackupDate.ToString());
                                }
                                else
                                {
                                    
                                    lastStates.AppendLine("---OK   : Job " + displayName + ", last state is " + lastState);
                                    lastStates.AppendLine("----------Last Backup: " + lastBackupDate.ToString());
                                    job.addValue("lastState", ResultState.Ok);
                                }
                                job.addValue("lastStateString", lastState);
                                // Jobs from the last 24 hours are added under backupInfo as well
                                // as under backups below, so the same ResultValue object appears
                                // in both.
                                result.addValue("backupInfo", job);
                                lastStates.AppendLine();


                                #endregion
                            }
                            // Added for every checked job, whether or not it ran in the last 24
                            // hours.
                            result.addValue("backups", job);
                            #endregion
                        }
                    }

                    #region create ok value for the backupcount and the standard error/warning message
                    // The 24-hour count is reported even when it is zero.
                    ResultValue state24H = new ResultValue(ResultState.Info);
                    state24H.addValue("jobs", jobsIn24Hours);
                    result.addValue("twenyFourInfo", state24H);

                    this.oldMessage.AppendLine(jobsIn24Hours.ToString() + " jobs has been done in the last 24 hours");

                    if (jobsIn24Hours > 0)
                    {
                        oldMessage.AppendLine("");
                        this.oldMessage.AppendLine("Job Info ( of the last 24 hours )");
                        this.oldMessage.AppendLine(lastStates.ToString());
                    }

                    // The error section appears only if some job from the last 24 hours had log
                    // entries.
                    if (!String.IsNullOrEmpty(errors.ToString()))
                    {
                        this.oldMessage.AppendLine("");
                        this.oldMessage.AppendLine("Error Information");
                        this.oldMessage.AppendLine(errors.ToString());
                    }
                    #endregion

                    // Reached only when both queries finished; on an exception the reader is left
                    // to the connection close in finally.
                    reader.Close();
                    reader = null;
                    #endregion
                }
                catch (Exception err)
                {
                    log4.Error("XenBackup Agent main funcs", err);
                    result.State = ResultState.Critical;
                    result.Message = "Unknown error occured while executing our XenBackup checks!";
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }
                finally
                {
                    // Close errors are swallowed so they cannot replace the result already built.
                    try
                    {
                        if (conn != null)
                        {
                            conn.Close();
                            conn = null;
                        }
                    }
                    catch (Exception) { }
                }

            }

            // Replaces any message set earlier in this method, including the one set in the catch
            // block, with the collected report.
            result.Message = this.oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Returns the database file path, or an empty string when no registry key is found or
        /// reading it throws; exceptions are logged, not rethrown.
        /// </summary>
        public string getDBPath()
        {
            string db = String.Empty;

            RegistryKey xen = null;
            try
            {
                // The Wow6432Node key, where 32-bit programs on 64-bit Windows keep their
                // settings, is tried first, then the native key.
                xen = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Addware\\XenBackup");
                if (xen == null)
                {
                    xen = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Addware\\XenBackup");
                }

                if (xen != null)
                {
                    // A full file path in DatabaseForcedFile wins; otherwise the file name
                    // database.db3 is joined to the DatabasePath folder.
                    db = xen.GetValue("DatabaseForcedFile", "").ToString();
                    if (String.IsNullOrEmpty(db))
                    {
                        db = xen.GetValue("DatabasePath", "").ToString();
                        // If both values are empty, Path.Combine yields the bare name
                        // database.db3, so the caller sees a non-empty path.
                        db = Path.Combine(db, "database.db3");
                    }
                }
                log4.Debug("Database Path found: " + db);

            }
            catch (Exception error)
            {
                log4.Error("XenBackup installed", error);
            }

            return db;
        }

        /// <summary>
        /// One log row; the defaults (-1, UNK, empty text) stand until the loader sets each
        /// property.
        /// </summary>
        internal class ErrorLog
        {
            private int errorCode = -1;
            private string errorLevel = "UNK";
            private string msg = String.Empty;

            public int ErrorCode
            {
                get
                {
                    return errorCode;
                }
                set
                {
                    errorCode = value;
                }
            }

            public string ErrorLevel
            {
                get
                {
                    return errorLevel;
                }
                set
                {
                    errorLevel = value;
                }
            }

            public string Msg
            {
                get
                {
                    return msg;
                }
                set
                {
                    msg = value;
                }
            }
        }
    }
}
