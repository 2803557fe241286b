/*
 * Builds one health report for a Backup Exec installation by reading its SQL database, the Windows
 * service list and, where needed, job log files, and fills the passed-in Result with states,
 * structured values and a text Message. getSymantecBackupResult drives everything in a fixed
 * order. First it finds the database server, from saved settings or from the registry through
 * getDBServerConfig, and tests it with isConnectionPossible. Next it checks the services, then
 * loads jobs through getJobOverview and rates each one with isJobInError. The instance fields
 * existentJobs and ignoreCases carry state between these steps. The static resetTimeDuration
 * narrows the run-time history that getAverageJobDurationInSeconds averages.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.Agent.Common.Database;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;

namespace QuaneVex.Agents.SymantecBackupExecAgent
{
    /// <summary>
    /// Holds per-instance state between calls: existentJobs grows with every job name read, and
    /// ignoreCases is replaced at the start of each report run. Reusing one instance therefore
    /// carries job names over from earlier runs.
    /// </summary>
    class SymantecBackupFuncs
    {
        #region VARIABLES

        /// <summary>
        /// Catalog name passed to every MsSql connection opened here, both in the connection test
        /// and in the job and alert queries.
        /// </summary>
        private const string DATABASE_NAME = "BEDB";
        private const string DATABASE_SERVER = @"\BKUPEXEC";

        /// <summary>
        /// This block and the constants below are German message fragments. skipJobDueToIgnoreCase
        /// matches them as plain substrings against a job's alert text and log file.
        /// getIgnoreCaseList picks them by topic key, and getIgnoreCaseTopic maps a matched
        /// fragment back to the reason shown in the report.
        /// </summary>
        private const string SQL_TRANSACTION_LOG = "ist zur Verwaltung von Transaktionsprotokollen konfiguriert, jedoch werden keine Transaktionsprotokoll-Backups durchgeführt";
        private const string SQL_TRANSACTION_LOG_ADD = "ist zur Verwaltung von Transaktionsprotokollen konfiguriert. Transaktionsprotokoll-Backups werden nicht durchgeführt.";
        private const string GRANULAR_FAIL = "Granular Recovery Technology (GRT) nicht. GRT-Wiederherstellungen können für";
        private const string GRANULAR_FAIL_TWO = "Wiederherstellungen, die Granular Recovery Technology verwenden, stehen möglicherweise";
        private const string GRANULAR_FAIL_THREE = "Wiederherstellungen, die Granular Recovery Technology verwenden, stehen";
        private const string GRANUARL_FAIL_FOUR = "Sie können bei aktivierter GRT-Option keine Wiederherstellung der Anwendungsdaten von diesem Backup durchführen";
        private const string GRANULAR_FAIL_FIVE = "die Granular Recovery Technology (GRT) nicht unterstützten";
        private const string GRANULAR_FAIL_SIX = "keine GRT-Wiederherstellung von Applikationsdaten erstellen";
        private const string GRANULAR_FAIL_SEVEN = "Granular Recovery Technology (GRT)-Vorgängen konnten die erforderlichen Startkonfigurationsdateien nicht geladen werden.";
        private const string ZZZVIRTAPP_FAIL = "Kann weder Verzeichnis \\zzzVirtApp000zzz noch die dazugehörigen Unterverzeichnisse sichern.";
        private const string PROTECTED_RES = "Die Liste der geschützten Ressourcen hat sich seit der letzten Instanz dieses Auftrags geändert";
        /// <summary>
        /// Not matched as text: skipJobDueToIgnoreCase treats this marker specially and skips any
        /// job whose last result is Success_with_Exception when the marker is in the ignore list.
        /// </summary>
        private const string ALL_WARNINGS = "all warnings";
        private const string XML_CONFIG_UNSUPPORTED_DRIVES = "Konfigurations-XML-Datei konnte nicht geöffnet werden";
        private const string IDR_RETRY = "Es wird empfohlen, den IDR-Vorbereitungsassistent erneut";
        private const string AD_RECOVERY_AGENT = "Sie müssen den Active Directory Recovery Agent auf dem Medienserver installieren";
        private const string SQL_AGENT = "Sie müssen den Agent for Microsoft SQL Server auf dem Medienserver installieren";
        private const string REMOTE_AGENT_NOT_INSTALLED = "da Backup Exec Remote Agent nicht installiert";
        private const string REMOTE_AGENT_TOO_OLD = "Auf dem Zielcomputer läuft eine ältere Version von Backup Exec Remote Agent";
        private const string REMOTE_AGENT_TOO_OLD_2 = "Auf dem Remote-Computer läuft eine ältere Version von Backup Exec Agent";


        /// <summary>
        /// The column order matters because getJobOverview reads CurrentStatus by index 3 and
        /// FinalJobStatus by index 7. The left join yields nulls in every summary column for a job
        /// without a history row. The report lists jobs in the alphabetical order produced here.
        /// </summary>
        private const string JOB_LIST_INFO = "SELECT job.JobID  ,job.TaskTypeID ,job.JobName ,job.CurrentStatus ,job.NextDueDate ,job.LastNextDueDate" +
            ",job.HistoryID ,jobSum.FinalJobStatus ,jobSum.EndTime,jobSum.ElapsedTimeSeconds,jobSum.IsJobActive,jobSum.FinalErrorDescription" +
            ",jobSum.TotalSkippedFiles " +
            "FROM BEDB.dbo.Jobs as job  left join BEDB.dbo.JobHistorySummary as jobSum on job.HistoryID = jobSum.JobHistoryID " +
            "where job.TaskTypeID = 200 or job.TaskTypeID = 300" +
            " order by job.JobName";

        /// <summary>
        /// {0} takes the job GUID as a string, and TOP 1 with a descending date gives only the
        /// newest alert, with its log file path.
        /// </summary>
        private const string JOB_ALERT_MSG = "Select TOP 1 AlertID,AlertDate,AlertMessage,HasExtendedMessage,ExtendedMessage,JobLogFilePath FROM alert where JobInstanceID = '{0}' "
            + "order by AlertDate DESC";

        /// <summary>
        /// {0} takes the job GUID. At most ten of the newest non-zero run times are returned,
        /// limited to the two final status values in the filter. These rows are the sample that
        /// getAverageJobDurationInSeconds averages.
        /// </summary>
        private const string JOB_ELAPSED_TIME = "SELECT  TOP 10 ElapsedTimeSeconds FROM    JobHistorySummary WHERE   (ElapsedTimeSeconds <> 0) AND "
             + "(FinalJobStatus = 19 OR FinalJobStatus = 3) AND (JobID = '{0}') and TaskTypeID != 460 order by EndTime DESC";

        /// <summary>
        /// Same query as above with an extra EndTime cutoff. {1} must be in the yyyy-MM-dd HH:mm:ss
        /// form that CONVERT style 120 parses, which getAverageJobDurationInSeconds produces from
        /// resetTimeDuration.
        /// </summary>
        private const string JOB_ELAPSED_TIME_WITH_DATE = "SELECT  TOP 10 ElapsedTimeSeconds FROM    JobHistorySummary WHERE   (ElapsedTimeSeconds <> 0) AND "
            + "(FinalJobStatus = 19 OR FinalJobStatus = 3) AND (JobID = '{0}') AND ENDTIME > CONVERT(datetime,'{1}',120) and TaskTypeID != 460 order by EndTime DESC";

        /// <summary>
        /// {0} takes the job GUID; at most ten non-zero data sizes are returned for
        /// getAverageDataInBytes.
        /// </summary>
        private const string JOB_TOTAL_BYTES = "SELECT  Top 10 TotalDataSizeBytes FROM    JobHistorySummary WHERE   (TotalDataSizeBytes <> 0) AND (FinalJobStatus = 19) AND (JobID = '{0}') and TaskTypeID != 460";

        private readonly static ILog log4 = LogManager.GetLogger(typeof(SymantecBackupExecAgent));

        /// <summary>
        /// Static and so shared by every instance. When it is not DateTime.MinValue, run-time
        /// averages only use runs that ended after this moment, so older durations stop affecting
        /// the too-long and too-short checks.
        /// </summary>
        public static DateTime resetTimeDuration = DateTime.MinValue;

        /// <summary>
        /// Collects every job name read from the database and is never cleared in this class. The
        /// missing-job check and the ignored-job list at the end of the report both read it.
        /// </summary>
        private List<String> existentJobs = new List<string>();
        /// <summary>
        /// Filled from ignoreCasesRaw at the start of each getSymantecBackupResult call and read by
        /// skipJobDueToIgnoreCase. It must therefore be set before any job is rated.
        /// </summary>
        private List<string> ignoreCases = new List<string>();
        #endregion

        /// <summary>
        /// Runs three stages in order: connection setup, service check and job check. After the
        /// first stage the method stops early if the result is no longer Good. Each later stage
        /// catches its own exceptions, so a failed service check still lets the job check run.
        /// Every problem sets result.State to Error, adds a keyed ResultValue and appends a line to
        /// the text placed in result.Message.
        /// </summary>
        public Result getSymantecBackupResult(Dictionary<string, String> oldDBConfig,
           bool useWindowsAuth, string username, string password, double maxDaysWithoutABackup, bool pauseError, string ignoreCasesRaw, int skippedFiles, int percent, string selectedJobsRaw, string jobMode, string checkDurOpt, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Symantec Backup Report");
            sb.AppendLine("------------------------------------");

            string dbServer = String.Empty;
            List<string> jobList = new List<string>();

            try
            {
                // Created before anything else so that the "Backups (24 hours)" measurement can be
                // stored later in the job stage.
                result.MeasurementValues = new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.number);

                ignoreCases = getIgnoreCaseList(ignoreCasesRaw);
                // Non-empty means the user picked jobs. jobMode then decides whether the list
                // includes or excludes them, and it also turns on the days-without-backup check.
                jobList = OCCRemoteListParser.parseRemoteList(selectedJobsRaw);

                //Rescue..
                if (oldDBConfig.Count > 0)
                {
                    log4.Debug("in oldConf");
                    // A non-empty saved configuration must have the "usedDatabase" key. Without it
                    // the indexer throws, and the outer catch reports unknownInitErr.
                    string dbFile = oldDBConfig["usedDatabase"].ToString();

                    bool isLocal = true;
                    if (oldDBConfig.ContainsKey("isLocal"))
                    {
                        if (oldDBConfig["isLocal"].Trim() != string.Empty)
                        {
                            log4.Debug("isLocalRAW = " + oldDBConfig["isLocal"]);
                            // TryParse sets isLocal to false whenever parsing fails, so a value
                            // such as "yes" selects a remote server, while a missing or blank
                            // value keeps the default of true.
                            Boolean.TryParse(oldDBConfig["isLocal"], out isLocal);
                        }
                        log4.Debug("isLocal = " + isLocal.ToString());
                    }

                    if (isLocal)
                    {
                        // Local means the stored value is only an instance name. For example, host
                        // name "SRV1" and stored "BKUPEXEC" give "SRV1\BKUPEXEC"; otherwise the
                        // stored value is used as the full server name.
                        dbServer = Dns.GetHostName() + "\\" + dbFile;
                    }
                    else
                    {
                        dbServer = dbFile;
                    }
                }
                else
                {
                    log4.Debug("in auto-detect");
                    dbServer = getDBServerConfig();
                }


                // An empty string comes back from getDBServerConfig when no registry key is found
                // or the lookup throws.
                if (dbServer == String.Empty)
                {
                    ResultValue rv = new ResultValue(ResultState.Error);
                    result.addValue("nosymantecdb", rv);
                    sb.AppendLine("No Symantec database information could be found. If Symantec Backup Exec is installed please contact support at support@monitoring.example!");
                    result.State = ResultState.Error;
                }
                else
                {
                    ConnectionStatus cStat = ConnectionStatus.UNKNOWN;

                    if (!useWindowsAuth)
                    {
                        // Missing credentials set the result to Error here, so the early return
                        // after this block happens whatever the connection test below reports.
                        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                        {
                            ResultValue rv = new ResultValue(ResultState.Error);
                            result.addValue("needauth", rv);
                            sb.AppendLine("Please enter username/password to establish the connection to the Symantec database.");
                            result.State = ResultState.Error;
                        }

                        cStat = isConnectionPossible(dbServer, username, password, useWindowsAuth);
                    }
                    else
                    {
                        cStat = isConnectionPossible(dbServer, String.Empty, String.Empty, useWindowsAuth);
                    }

                    // Turns the connection outcome into a result key and a hint for the user. Only
                    // OK leaves the state as it was. UNKNOWN and any other value share the same
                    // key and text.
                    switch (cStat)
                    {
                        case ConnectionStatus.OK:
                            break;
                        case ConnectionStatus.USER_PASS_ERR:
                            result.State = ResultState.Error;
                            result.addValue("userpasserr", new ResultValue(ResultState.Error));
                            sb.AppendLine("Connection to Symantec Database is not possible due to username//password problems. Please make sure youre entered credentials are correct.");
                            break;
                        case ConnectionStatus.PIPE_ERROR:
                            result.State = ResultState.Error;
                            result.addValue("pipeerr", new ResultValue(ResultState.Error));
                            sb.AppendLine("Symantec database is not configured for remote access. Please install SQL Management Studio Express (for your sql server version), connect once to the Symantec Database and restart QuaneVex services to resolve this issue.");
                            break;
                        case ConnectionStatus.UNKNOWN:
                            result.State = ResultState.Error;
                            result.addValue("unknownconnerr", new ResultValue(ResultState.Error));
                            sb.AppendLine("No connection to the database was possible. If Symantec Backup Exec is installed please contact support at support@monitoring.example!");
                            break;
                        default:
                            result.State = ResultState.Error;
                            result.addValue("unknownconnerr", new ResultValue(ResultState.Error));
                            sb.AppendLine("No connection to the database was possible. If Symantec Backup Exec is installed please contact support at support@monitoring.example!");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("SymantecBackup Funcs, init settings,test DB", ex);
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                sb.AppendLine("--Error: An unknown error has occured during the initialisation of our Symantec Backup Exec!");
            }

            //Here if no access by username//password or no database connection possible..
            if (result.State != ResultState.Good)
            {
                result.Message = sb.ToString();
                return result;
            }

            // Filled in the job stage with jobs left out by the selection and printed at the very
            // end, after any job-stage error text.
            StringBuilder sbIgnored = new StringBuilder();
            try
            {
                bool backupExecServicePresent = false;
                sb.AppendLine();

                sb.AppendLine("Service Overview");
                sb.AppendLine("------------------------------------");

                int startCount = 0;
                List<ResultValue> svcOvList = new List<ResultValue>();

                // Only services whose display name contains "Backup Exec" are looked at, and only
                // those that isAutomatic accepts are rated. Any that is not Running makes the
                // whole result Error.
                foreach (var service in ServiceController.GetServices())
                {
                    if (service.DisplayName.Contains("Backup Exec"))
                    {
                        backupExecServicePresent = true;
                        var svc = new ServiceControllerEx(service.ServiceName);
                        if (svc.isAutomatic())
                        {
                            ResultValue svcOvRes = new ResultValue(ResultState.Good);
                            if (service.Status != ServiceControllerStatus.Running)
                            {
                                svcOvRes = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                sb.AppendLine("--ERROR: Service " + service.DisplayName + " has a bad state: " + service.Status.ToString());
                            }
                            else
                            {
                                startCount++;
                                svcOvRes = new ResultValue(ResultState.Good);
                                sb.AppendLine("--OK: Service " + service.DisplayName + " has state: " + service.Status.ToString());
                            }
                            svcOvRes.addValue("dispName", service.DisplayName);
                            svcOvRes.addValue("svcName", service.ServiceName);
                            svcOvRes.addValue("svcState", service.Status.ToString());
                            svcOvList.Add(svcOvRes);
                            sb.AppendLine();
                        }
                    }
                    // Every controller from GetServices is closed and disposed, matching or not,
                    // because each one holds its own handle.
                    service.Close();
                    service.Dispose();
                }

                if (!backupExecServicePresent)
                {
                    ResultValue rv = new ResultValue(ResultState.Error);
                    result.State = ResultState.Error;
                    result.addValue("noservicefound", rv);
                    sb.AppendLine("-ERROR: No services found!");
                }
                else
                {
                    ResultValue svcOVVal = null;
                    // For example, three automatic services with two running give startCount 2
                    // against three entries, so svcInfo becomes Error along with the overall
                    // state.
                    if (startCount != svcOvList.Count)
                    {
                        result.State = ResultState.Error;
                        svcOVVal = new ResultValue(ResultState.Error);
                    }
                    else
                    {
                        svcOVVal = new ResultValue(ResultState.Good);
                    }
                    svcOVVal.addValue("startCnt", startCount);
                    svcOvList.ForEach(item =>
                    {
                        svcOVVal.addValue("items", item);
                    });

                    result.addValue("svcInfo", svcOVVal);


                }
            }
            catch (Exception ex)
            {
                log4.Error("SymantecBackup Funcs, serviceCheck", ex);
                result.State = ResultState.Error;
                result.addValue("serviceError", new ResultValue(ResultState.Error));
                sb.AppendLine("-ERROR: No service check could be made!");
            }


            try
            {
                #region jobs
                //Job Status..
                StringBuilder sbJobResult = new StringBuilder();

                List<JobExtended> failedJobs = new List<JobExtended>();

                // getJobOverview returns an empty list when it cannot connect, and a partial list
                // if reading fails partway. An empty list is reported as nojobsfound.
                List<JobExtended> joblist = getJobOverview(dbServer, username, password, useWindowsAuth, percent);

                ResultValue jobOVVal = null;

                if (joblist.Count == 0)
                {
                    jobOVVal = new ResultValue(ResultState.Error);
                    result.addValue("nojobsfound", jobOVVal);
                    result.State = ResultState.Error;
                    sbJobResult.AppendLine("No jobs found..");
                }

                int numberOfJobs = 0;
                int jobLast24Hours = 0;

                StringBuilder sbRuntimeResult = new StringBuilder();

                bool proceedToRunTimeCheck = false;
                int successCount = 0;
                List<ResultValue> jobOVvList = new List<ResultValue>();

                List<string> toOldJobs = new List<string>();
                foreach (JobExtended job in joblist)
                {
                    bool inError = false;

                    // Recorded before the selection filter so that left-out jobs still show up in
                    // the ignored-job list and count as existing in the missing-job check.
                    if (!existentJobs.Contains(job.Name))
                    {
                        existentJobs.Add(job.Name);
                    }

                    if (jobList.Count > 0)
                    {
                        // "positive" keeps only the selected names; any other jobMode skips the
                        // selected names and keeps the rest.
                        if (jobMode == "positive")
                        {
                            if (!jobList.Contains(job.Name))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (jobList.Contains(job.Name))
                            {
                                continue;
                            }
                        }
                    }

                    JobResultInfo eResult;

                    try
                    {
                        // A job whose last result has the underlying value zero and whose last due
                        // date is more than two days old is left out of all counts. It is noted in
                        // toOldJobs so the positive-mode check can list it as missing. The empty
                        // catch means a failure here simply rates the job as usual.
                        if (job.LastResult == 0)
                        {
                            if (job.LastNextDueDate < DateTime.Now.AddDays(-2))
                            {
                                log4.Debug("Skipped job " + job.Name + " because of onetime character");
                                toOldJobs.Add(job.Name);
                                continue;
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }


                    // Counts only jobs that passed the selection and the age skip. The
                    // positive-mode check compares this number with the size of the selection.
                    numberOfJobs++;

                    // LastRunTime is the EndTime of the last history row, so this counts jobs that
                    // finished within the last 24 hours; the count goes into the measurement
                    // below.
                    if (job.LastRunTime > DateTime.Now.AddDays(-1))
                    {
                        jobLast24Hours++;
                    }

                    // FullMsg and LogPath are only filled by getJobOverview when the last result
                    // is not good. The skipped-files argument is the user's threshold, with 9999
                    // and 0 handled specially in isJobInError.
                    eResult = isJobInError(job.JobStatus, job.LastResult, job.FullMsg, job.LogPath, job.SkippedFiles, skippedFiles, pauseError); //Skipped files digit
                    if (eResult.InError)
                    {
                        jobOVVal = new ResultValue(ResultState.Error);
                        // With pauseError set, a paused or on-hold job is shown as a Warning line,
                        // but its JobState reason below still makes the overall result Error. A
                        // plain Hold status is only softened to Warning when pauseError is off.
                        if (job.JobStatus == JobStatusCodes.Paused || job.JobStatus == JobStatusCodes.OnHold || (job.JobStatus == JobStatusCodes.Hold && !pauseError))
                        {
                            jobOVVal = new ResultValue(ResultState.Warning);
                            sbJobResult.AppendLine("-INFO: Job " + job.Name + ", Jobstate: " + job.JobStatus.ToString() + ", Last Result: " + job.LastResult.ToString() + ", Last runtime: " + job.LastRunTime.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                        }
                        else
                        {
                            result.State = ResultState.Error;
                            inError = true;
                            sbJobResult.AppendLine("-ERROR: Job " + job.Name + ", Jobstate: " + job.JobStatus.ToString() + ", Last Result: " + job.LastResult.ToString() + ", Last runtime: " + job.LastRunTime.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                        }
                    }
                    else
                    {
                        jobOVVal = new ResultValue(ResultState.Good);
                        sbJobResult.AppendLine("-OK: Job " + job.Name + ", Jobstate: " + job.JobStatus.ToString() + ", Last Result: " + job.LastResult.ToString() + ", Last runtime: " + job.LastRunTime.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                        // A job whose bad status matched an ignore case, a skipped-file threshold
                        // or the pause rule stays Good but shows the reason returned by
                        // isJobInError.
                        if (eResult.IgnoreReason != String.Empty)
                        {
                            jobOVVal.addValue("ignoreReason", eResult.IgnoreReason);
                            sbJobResult.AppendLine("----ignored job status because: " + eResult.IgnoreReason);
                        }
                    }
                    jobOVVal.addValue("lastresultStr", job.LastResult.ToString());

                    // LatestResult puts the job into the "Failed Jobs (Details)" section built
                    // after the loop, and its short and full messages are attached to its overview
                    // entry.
                    if (eResult.ErrReasons.Contains(ErrorReason.LatestResult))
                    {
                        jobOVVal.addValue("lastresultState", ResultState.Error);
                        failedJobs.Add(job);
                        result.State = ResultState.Error;
                        jobOVVal.addValue("message", job.ShortMsg);
                        jobOVVal.addValue("fullmessage", job.FullMsg);
                        inError = true;
                    }
                    else
                    {
                        jobOVVal.addValue("lastresultState", ResultState.Good);
                    }

                    if (job.JobStatus == JobStatusCodes.OnHold || job.JobStatus == JobStatusCodes.Paused)
                    {
                        jobOVVal.addValue("isPaused", 1);
                    }

                    // The overall state only turns Error here when pauseError is set. Without it,
                    // a JobState reason leaves the result alone but still marks this job as not
                    // successful.
                    if (eResult.ErrReasons.Contains(ErrorReason.JobState))
                    {
                        if (pauseError)
                        {
                            result.State = ResultState.Error;
                        }
                        jobOVVal.addValue("isPausedState", ResultState.Error);
                        inError = true;
                    }
                    else
                    {
                        jobOVVal.addValue("isPausedState", ResultState.Good);
                    }

                    jobOVVal.addValue("skipped", job.SkippedFiles.ToString());
                    if (eResult.ErrReasons.Contains(ErrorReason.SkippedFiles))
                    {
                        jobOVVal.addValue("skippedState", ResultState.Error);
                        inError = true;
                    }
                    else
                    {
                        jobOVVal.addValue("skippedState", ResultState.Good);
                    }

                    //Long  run times..
                    jobOVVal.addValue("name", job.Name);
                    jobOVVal.addValue("lastruntime", job.LastRunTime.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                    // Days-without-backup only runs when jobs are selected. -1 turns it off and
                    // shows Warning instead. Otherwise BackupDate.backupValidForTimeSpan judges
                    // the local last run time against the allowed number of days.
                    if (jobList.Count > 0)
                    {
                        if (maxDaysWithoutABackup != -1)
                        {
                            if (!BackupDate.backupValidForTimeSpan(job.LastRunTime.ToLocalTime(), maxDaysWithoutABackup))
                            {
                                inError = true;
                                result.State = ResultState.Error;
                                sbJobResult.AppendLine("--Error: Job: " + job.Name + ", Last runtime is older than " + maxDaysWithoutABackup + " days!!");
                                jobOVVal.addValue("lastRunTimeState", ResultState.Error);
                            }
                            else
                            {
                                jobOVVal.addValue("lastRunTimeState", ResultState.Good);
                            }
                        }
                        else
                        {
                            jobOVVal.addValue("lastRunTimeState", ResultState.Warning);
                        }
                    }
                    else
                    {
                        // Causes the "Attention" notice and the xDayswithoBkup value after the
                        // loop. This does not change result.State.
                        proceedToRunTimeCheck = true;
                        jobOVVal.addValue("lastRunTimeState", ResultState.Warning);
                    }


                    // A percent of -1 turns off both run-time checks. A zero upper or lower bound
                    // from getJobOverview means no history average was available, so the check is
                    // skipped.
                    if (percent != -1)
                    {
                        if (job.AverageElapsedWithDiff != 0)
                        {
                            // checkDurOpt is searched for substrings, so "both" turns on both
                            // directions, and "toolong" or "tooshort" turns on one each.
                            if (checkDurOpt.Contains("both") || checkDurOpt.Contains("toolong"))
                            {
                                if (job.ElapsedSeconds > job.AverageElapsedWithDiff)
                                {
                                    log4.Debug("ElapsedSeconds: " + job.ElapsedSeconds);
                                    log4.Debug("Average normal: " + job.AverageElapsedSeconds);
                                    log4.Debug("AverageWithDiff:" + job.AverageElapsedWithDiff);
                                    int average = job.AverageElapsedSeconds;
                                    int current = job.ElapsedSeconds;
                                    // Splits seconds into h:m:s by division and remainder. For
                                    // example, 4530 seconds gives 1 hour with 930 left over, then
                                    // 15 minutes with 30 left, formatted as "01:15:30".
                                    int hoursAverage = (int)average / 3600;
                                    average = average % 3600;
                                    int minutesAverage = (int)average / 60;
                                    average = average % 60;
                                    int hoursCurrent = (int)current / 3600;
                                    current = current % 3600;
                                    int minutesCurrent = (int)current / 60;
                                    current = current % 60;
                                    // Only jobs whose average is at least ten minutes get
                                    // reported. An average of 540 seconds, which is 9 minutes and
                                    // 0 hours, never raises a run-time entry, however far the
                                    // current run strays.
                                    if (hoursAverage > 0 || minutesAverage >= 10)
                                    {
                                        string avgString = String.Format("{0:D2}:{1:D2}:{2:D2}", hoursAverage, minutesAverage, average);
                                        string curString = String.Format("{0:D2}:{1:D2}:{2:D2}", hoursCurrent, minutesCurrent, current);

                                        ResultValue resVal = new ResultValue(ResultState.Error);
                                        resVal.addValue("name", job.Name);
                                        resVal.addValue("avgrun", avgString);
                                        resVal.addValue("currun", curString);

                                        if (job.IsActive)
                                        {
                                            resVal.addValue("isactive", "Yes");
                                        }
                                        else
                                        {
                                            resVal.addValue("isactive", "No");
                                        }

                                        sbRuntimeResult.AppendLine("Job: " + job.Name + ", Runtime: " + curString + ", (Average is " + avgString + ")");
                                        if (job.IsActive)
                                        {
                                            sbRuntimeResult.AppendLine("--- and is still running");
                                        }
                                        // Reported under jobslongrun and in the runtime section.
                                        // This neither changes result.State nor counts against
                                        // successCount.
                                        result.addValue("jobslongrun", resVal);
                                    }
                                }
                            }
                        }
                        // Only finished jobs are checked for being too short, because a running
                        // job's elapsed time is still growing.
                        if (job.AverageElapsedWithDiffDown != 0 && !job.IsActive)
                        {
                            if (checkDurOpt.Contains("both") || checkDurOpt.Contains("tooshort"))
                            {
                                if (job.ElapsedSeconds < job.AverageElapsedWithDiffDown)
                                {
                                    log4.Debug("Total secs: " + job.ElapsedSeconds);
                                    log4.Debug("avg with diff down: " + job.AverageElapsedWithDiffDown);
                                    log4.Debug("avg with diff up: " + job.AverageElapsedWithDiff);
                                    log4.Debug("acg normal: " + job.AverageElapsedSeconds);

                                    int average = job.AverageElapsedSeconds;
                                    int current = job.ElapsedSeconds;
                                    int hoursAverage = (int)average / 3600;
                                    average = average % 3600;
                                    int minutesAverage = (int)average / 60;
                                    average = average % 60;
                                    int hoursCurrent = (int)current / 3600;
                                    current = current % 3600;
                                    int minutesCurrent = (int)current / 60;
                                    current = current % 60;
                                    if (hoursAverage > 0 || minutesAverage >= 10)
                                    {
                                        string avgString = String.Format("{0:D2}:{1:D2}:{2:D2}", hoursAverage, minutesAverage, average);
                                        string curString = String.Format("{0:D2}:{1:D2}:{2:D2}", hoursCurrent, minutesCurrent, current);

                                        ResultValue resVal = new ResultValue(ResultState.Error);
                                        resVal.addValue("name", job.Name);
                                        resVal.addValue("avgrun", avgString);
                                        resVal.addValue("currun", curString);
                                        if (job.IsActive)
                                        {
                                            resVal.addValue("isactive", "Yes");
                                        }
                                        else
                                        {
                                            resVal.addValue("isactive", "No");
                                        }
                                        sbRuntimeResult.AppendLine("Job: " + job.Name + ", Runtime: " + curString + ", (Average is " + avgString + ")");
                                        // Too-short runs share the jobslongrun key and the same
                                        // report section with too-long runs; only the number
                                        // comparison differs.
                                        result.addValue("jobslongrun", resVal);
                                    }
                                }
                            }
                        }
                    }

                    // A job counts as successful unless an error, a skipped-file reason, a
                    // JobState reason or an expired backup age flagged it. Run-time deviations
                    // never affect this count.
                    if (!inError)
                    {
                        successCount++;
                    }

                    // Exactly one entry is added per counted job, which is what makes the
                    // comparison with successCount after the loop valid.
                    jobOVvList.Add(jobOVVal);
                } //end job assemble

                if (proceedToRunTimeCheck)
                {
                    sb.AppendLine("Attention! x-days without backup function is inactive. This function is only in use, if jobs are selected!");
                    result.addValue("xDayswithoBkup", new ResultValue(ResultState.Error));
                }

                result.MeasurementValues.setValue("Backups (24 hours)", jobLast24Hours);

                if (failedJobs.Count > 0)
                {
                    result.State = ResultState.Error;
                    sb.AppendLine();
                    sb.AppendLine("Failed Jobs (Details)");
                    sb.AppendLine("------------------------------------");
                    foreach (JobExtended job in failedJobs)
                    {
                        ResultValue rvJob = new ResultValue(ResultState.Error);
                        sb.AppendLine("--Job: " + job.Name);
                        sb.AppendLine("-----Status: " + job.LastResult.ToString());
                        sb.AppendLine("-----JobStatus: " + job.JobStatus.ToString());
                        sb.AppendLine("-----Short message: " + job.ShortMsg);
                        sb.AppendLine("-----Long message:  " + job.FullMsg);
                        rvJob.addValue("name", job.Name);
                        rvJob.addValue("result", job.LastResult.ToString());
                        rvJob.addValue("message", job.ShortMsg);
                        rvJob.addValue("fullmessage", job.FullMsg);
                        rvJob.addValue("jobstatus", job.JobStatus.ToString());
                        result.addValue("failedJobList", rvJob);
                    }
                }

                // Any counted job with a flagged reason makes the joblist summary and the overall
                // result Error. successCount is stored so a reader can see how many passed.
                if (successCount != jobOVvList.Count)
                {
                    result.State = ResultState.Error;
                    jobOVVal = new ResultValue(ResultState.Error);
                }
                else
                {
                    jobOVVal = new ResultValue(ResultState.Good);
                }

                jobOVVal.addValue("succCnt", successCount);
                jobOVvList.ForEach(item =>
                {
                    jobOVVal.addValue("items", item);
                });

                result.addValue("joblist", jobOVVal);

                if (sbJobResult.ToString() != string.Empty)
                {
                    sb.AppendLine();
                    sb.AppendLine("Job Overview");
                    sb.AppendLine("------------------------------------");
                    sb.AppendLine(sbJobResult.ToString());
                }

                if (sbRuntimeResult.ToString() != string.Empty)
                {
                    sb.AppendLine();
                    sb.AppendLine("Jobs with runtime errors");
                    sb.AppendLine("-------------------------------------");
                    sb.AppendLine(sbRuntimeResult.ToString());
                }



                //Check if there are jobs that are not in the list of existent jobs!!.. aka missing jobs
                if (jobList.Count > 0)
                {

                    if (jobMode == "positive")
                    {
                        // Runs only when the counted jobs differ from the selection. For example,
                        // selecting A, B and C while C no longer exists gives 2 against 3, so C is
                        // listed because existentJobs never saw it. Selected jobs skipped for age
                        // are listed as well.
                        if (numberOfJobs != jobList.Count)
                        {
                            result.State = ResultState.Error;
                            sb.AppendLine("");
                            sb.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");
                            foreach (string job in jobList)
                            {
                                if (!existentJobs.Contains(job))
                                {
                                    sb.AppendLine("-----------Job: " + job);
                                    ResultValue resMissing = new ResultValue(ResultState.Error);
                                    resMissing.addValue("name", job);
                                    result.addValue("missJobInfo", resMissing);
                                }
                                if (toOldJobs.Contains(job))
                                {
                                    sb.AppendLine("-----------Job: " + job);
                                    ResultValue resMissing = new ResultValue(ResultState.Error);
                                    resMissing.addValue("name", job);
                                    result.addValue("missJobInfo", resMissing);
                                }
                            }
                        }
                    }
                    // Lists every known job that the selection left out, whether by not being
                    // chosen in positive mode or by being chosen in any other mode.
                    foreach (string job in existentJobs)
                    {
                        if ((!jobList.Contains(job) && jobMode == "positive") || (jobList.Contains(job) && jobMode != "positive"))
                        {
                            sbIgnored.AppendLine("-----------Job: " + job);
                            ResultValue resMissing = new ResultValue(ResultState.Error);
                            resMissing.addValue("name", job);
                            result.addValue("ignJobInfo", resMissing);
                        }
                    }
                }

                #endregion
            }
            catch (Exception ex)
            {
                log4.Error("SymantecBackup Funcs, jobOverview", ex);
                ResultValue rv = new ResultValue(ResultState.Error);
                result.State = ResultState.Error;
                result.addValue("jobError", rv);
                sb.AppendLine("--ERROR: No job information available!");
            }

            try
            {
                // Printed last, so the ignored-job list follows any job-stage error text.
                if (!string.IsNullOrEmpty(sbIgnored.ToString()))
                {
                    sb.AppendLine();
                    sb.AppendLine("--Info: jobs that are ignored due to your selection");
                    sb.AppendLine(sbIgnored.ToString());
                }
            }
            catch (Exception ex)
            {

            }

            result.Message = sb.ToString();
            return result;
        }


        /// <summary>
        /// Maps a matched fragment or the ALL_WARNINGS marker to the text stored as IgnoreReason.
        /// Several fragments share one topic, and an unknown phrase gives an empty string.
        /// </summary>
        private string getIgnoreCaseTopic(string ignoreCasePhrase)
        {
            switch (ignoreCasePhrase)
            {
                case GRANULAR_FAIL:
                case GRANULAR_FAIL_TWO:
                case GRANULAR_FAIL_THREE:
                case GRANUARL_FAIL_FOUR:
                case GRANULAR_FAIL_FIVE:
                case GRANULAR_FAIL_SIX:
                    return "GRANULARNOTSUPPORTED";
                case SQL_TRANSACTION_LOG:
                case SQL_TRANSACTION_LOG_ADD:
                    return "SQLTRANSACTIONLOG";
                case REMOTE_AGENT_TOO_OLD_2:
                case REMOTE_AGENT_NOT_INSTALLED:
                case REMOTE_AGENT_TOO_OLD:
                    return "REMOTEAGENT";
                case PROTECTED_RES:
                    return "PROTECTEDRESSOURCE";
                case XML_CONFIG_UNSUPPORTED_DRIVES:
                    return "XMLCONFIGFAIL";
                case ALL_WARNINGS:
                    return "ALL warnings ignored!";
                case IDR_RETRY:
                    return "IDRRETRY";
                case SQL_AGENT:
                    return "SQL agent ignored";
                case AD_RECOVERY_AGENT:
                    return "AD Recovery Agent ignored";
                case GRANULAR_FAIL_SEVEN:
                    return "GRANULARSTARTFILES";

            }
            return string.Empty;
        }


        /// <summary>
        /// Passes Scheduled as the job status. checkForGoodStatus treats Scheduled as good, so only
        /// lastResult decides the outcome.
        /// </summary>
        private JobResultInfo isJobInError(JobStatusCodes lastResult, String fullMsg, string logfile, int jobSkippedFiles, int compareSkippedFiles, bool pauseError)
        {
            return isJobInError(JobStatusCodes.Scheduled, lastResult, fullMsg, logfile, jobSkippedFiles, compareSkippedFiles, pauseError);
        }

        /// <summary>
        /// Rates one job from its current and last status. If both are good, the job is not in
        /// error. Otherwise paused or on-hold jobs are ignored, or flagged when pauseError is set.
        /// All other cases try the ignore list and then the skipped-file rule. ErrReasons tells the
        /// caller which overview fields to mark.
        /// </summary>
        private JobResultInfo isJobInError(JobStatusCodes jobStatus, JobStatusCodes lastResult, String fullMsg, string logfile, int jobSkippedFiles, int compareSkippedFiles, bool pauseError)
        {
            JobResultInfo result = new JobResultInfo();
            result.InError = false;


            if (!checkForGoodStatus(jobStatus) || !checkForGoodStatus(lastResult))
            {
                // Without pauseError, a paused or on-hold job is not in error and its reason reads
                // "pause status". The check below only runs when pauseError is set.
                if (jobStatus == JobStatusCodes.Paused || jobStatus == JobStatusCodes.OnHold)
                {
                    if (!pauseError)
                    {
                        result.IgnoreReason = "pause status";
                        return result;
                    }
                }

                if (jobStatus == JobStatusCodes.Paused || jobStatus == JobStatusCodes.OnHold)
                {
                    log4.Debug("in error because pause");
                    result.InError = true; //Pause is error
                    result.ErrReasons.Add(ErrorReason.JobState);
                }
                else
                {
                    // Only reached for bad statuses other than Paused or OnHold, including a plain
                    // Hold. An ignore-list match takes priority over every other rule.
                    object[] retArr = skipJobDueToIgnoreCase(fullMsg, logfile, lastResult);

                    if ((bool)retArr[0])
                    {
                        result.IgnoreReason = retArr[1].ToString();
                    }
                    else if (lastResult == JobStatusCodes.Success_with_Exception)
                    {
                        //Maybe sikpped files issue...
                        if (compareSkippedFiles == 9999) //Proceed without checking for skipped files..
                        {
                            result.IgnoreReason = "skipped files (global)";
                        }
                        else if (compareSkippedFiles != 0) //proceed to check for skipped files..
                        {
                            // Needs an exact match, not a maximum. For example, a threshold of 5
                            // accepts a job that skipped 5 files, but one that skipped 4 or 6
                            // files is in error for both skipped files and last result.
                            if (compareSkippedFiles == jobSkippedFiles)
                            {
                                result.IgnoreReason = "skipped files";
                            }
                            else
                            {
                                log4.Error("Bad status: " + jobStatus.ToString() + " lastResult: " + lastResult.ToString());
                                result.InError = true;
                                result.ErrReasons.Add(ErrorReason.SkippedFiles);
                                result.ErrReasons.Add(ErrorReason.LatestResult);
                            }
                        }
                        else
                        {
                            log4.Debug("skipped file error");
                            result.InError = true;
                            result.ErrReasons.Add(ErrorReason.SkippedFiles);
                            result.ErrReasons.Add(ErrorReason.LatestResult);
                        }
                    }
                    else
                    {
                        // Any other bad last result, NotYetRun included, is an error unless an
                        // ignore case matched above.
                        log4.Debug("latest result error");
                        result.InError = true;
                        result.ErrReasons.Add(ErrorReason.LatestResult);
                    }
                }

            }

            return result;
        }


        /// <summary>
        /// Returns a two-slot array: slot 0 is true when the job should be ignored, and slot 1
        /// holds the topic text from getIgnoreCaseTopic. Phrases are checked in ignore-list order
        /// and the first match wins.
        /// </summary>
        private object[] skipJobDueToIgnoreCase(String fullAlertString, string logPath, JobStatusCodes status)
        {
            string content = string.Empty;
            object[] retVal = new object[2];
            retVal[0] = false;
            retVal[1] = "";


            try
            {
                // FileShare.ReadWrite lets the log be read even while another process still has it
                // open for writing.
                using (FileStream fileStream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(fileStream, System.Text.Encoding.UTF8))
                {
                    content = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {

            }




            if (ignoreCases.Count == 0)
                return retVal;

            foreach (string ignorePhrase in ignoreCases)
            {
                log4.Debug("found ignorePhrase: " + ignorePhrase);
                // The marker skips any Success_with_Exception result without searching text. For
                // other statuses the marker is still checked as a substring, like any phrase.
                if (ignorePhrase == ALL_WARNINGS && status == JobStatusCodes.Success_with_Exception)
                {
                    retVal[0] = true;
                    retVal[1] = getIgnoreCaseTopic(ignorePhrase);
                    return retVal;
                }

                // string.Contains is an ordinal, case-sensitive match, so a fragment only hits
                // when it appears with the same letters and case.
                if ((fullAlertString.Contains(ignorePhrase)) || (content.Contains(ignorePhrase)))
                {
                    log4.Error("contained phrase : " + ignorePhrase);
                    retVal[0] = true;
                    retVal[1] = getIgnoreCaseTopic(ignorePhrase);
                    return retVal;
                }
            }

            return retVal;
        }

        #region db-related

        /// <summary>
        /// Reads every job of the two task types and builds a JobExtended from the job row and its
        /// last history summary. It adds the newest alert for jobs with a bad last result and a
        /// duration average from up to ten past runs. Any exception ends the loop, and the jobs
        /// read so far are returned.
        /// </summary>
        public List<JobExtended> getJobOverview(string dbServer, string username, string password, bool integrated, int percent)
        {


            DatabaseManager db = null;
            List<JobExtended> joblist = new List<JobExtended>();
            try
            {
                MsSql database = new MsSql(DATABASE_NAME, dbServer, 0, username, password, integrated);
                db = new DatabaseManager(database);

                if (db.dbConnect())
                {
                    DataTable result = db.sendSqlCommandV2(JOB_LIST_INFO, false);
                    foreach (DataRow row in result.Rows)
                    {
                        JobExtended job = new JobExtended();
                        job.Id = (Guid)row["JobID"];

                        #region Basics
                        job.Name = row["JobName"].ToString();
                        log4.Debug("jobName:" + job.Name);

                        try
                        {
                            // Index 3 is CurrentStatus in JOB_LIST_INFO. A null or failing cast
                            // leaves JobStatus at whatever JobExtended starts with.
                            if (row.IsNull(3) == false)
                            {
                                job.JobStatus = (JobStatusCodes)((int)row["CurrentStatus"]);
                            }
                        }
                        catch (Exception ex)
                        {

                        }



                        // Index 7 is FinalJobStatus. A null value means the left join found no
                        // history row, so the job counts as NotYetRun, which checkForGoodStatus
                        // rates as bad.
                        if (row.IsNull(7) == false)
                        {
                            job.LastResult = (JobStatusCodes)((int)row["FinalJobStatus"]);
                        }
                        else
                        {
                            job.LastResult = JobStatusCodes.NotYetRun;
                        }

                        job.SkippedFiles = 0;


                        log4.Debug("skipped files before:" + job.SkippedFiles.ToString());

                        // The skipped-file count is read only when a history row exists. The int
                        // cast is tried first and a double cast second; if both fail, the default
                        // of 0 set above stays.
                        try
                        {
                            if ((row.IsNull("FinalJobStatus") == false))
                            {
                                try
                                {
                                    job.SkippedFiles = (int)row["TotalSkippedFiles"];
                                    log4.Debug("skipped files after:" + job.SkippedFiles.ToString());
                                }
                                catch (Exception ex3)
                                {
                                    try
                                    {
                                        job.SkippedFiles = (int)((double)row["TotalSkippedFiles"]);
                                        log4.Debug("skipped files after:" + job.SkippedFiles.ToString());
                                    }
                                    catch (Exception ex4)
                                    {
                                        log4.Debug("Skipped files ex, even fallback didn't work: " + ex4);
                                    }
                                }
                            }
                        }
                        catch (Exception exST)
                        {
                            log4.Error("Skipped files ex2", exST);
                        }

                        if (row.IsNull("EndTime") == false)
                        {
                            job.LastRunTime = (DateTime)row["EndTime"];

                        }

                        try
                        {
                            if (row.IsNull("LastNextDueDate") == false)
                            {
                                job.LastNextDueDate = (DateTime)row["LastNextDueDate"];
                            }
                        }
                        catch (Exception e)
                        {

                        }


                        // The alert is fetched only for bad last results and opens its own
                        // connection per job through the same MsSql settings. Jobs with a good
                        // result keep FullMsg and LogPath unset.
                        if (!checkForGoodStatus(job.LastResult))
                        {
                            if (row.IsNull("FinalErrorDescription") == false)
                            {
                                job.ShortMsg = row["FinalErrorDescription"].ToString();
                            }
                            string[] strGotAlert = getFullAlertMessage(database, job.Id.ToString());
                            string strAlert = strGotAlert[0];
                            string logPath = strGotAlert[1];
                            job.FullMsg = strAlert;
                            job.LogPath = logPath;
                        }

                        #endregion Basics

                        #region Calculated

                        try
                        {
                            // A null elapsed time becomes an empty string that int.Parse rejects,
                            // so -1 marks it as unknown and turns off the average lookup below.
                            job.ElapsedSeconds = int.Parse(row["ElapsedTimeSeconds"].ToString());
                        }
                        catch (Exception e)
                        {
                            job.ElapsedSeconds = -1;
                        }

                        try
                        {
                            job.IsActive = (Boolean)row["IsJobActive"];
                        }
                        catch (Exception e)
                        {

                        }
                        //get job duration as seconds
                        if (job.ElapsedSeconds != -1)
                        {
                            // Returns null when no past durations are left, in which case the
                            // three averages keep their initial values. The caller reads zero as
                            // no average.
                            int[] averageDurArr = getAverageJobDurationInSeconds(job.Id, database, percent);
                            if (averageDurArr != null)
                            {
                                int averageWithPercentUp = averageDurArr[1];
                                int avergaeSeconds = averageDurArr[0];
                                int averageWithPercentDown = averageDurArr[2];
                                job.AverageElapsedSeconds = avergaeSeconds;
                                job.AverageElapsedWithDiff = averageWithPercentUp;
                                job.AverageElapsedWithDiffDown = averageWithPercentDown;
                            }
                        }

                        #endregion Calculated


                        joblist.Add(job);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Symantec Backup Funcs, getJobOverview", ex);
            }
            finally
            {
                try
                {
                    if (db != null)
                    {
                        db.dbDisconnect();
                        db = null;
                    }
                }
                catch (Exception ex)
                {

                }
            }
            return joblist;
        }


        /// <summary>
        /// Averages up to ten past run times after dropping outliers. Returns { average, average +
        /// percent, average - percent } in whole seconds, or null when no rows remain. The
        /// connection is opened and closed here, separately from the caller's.
        /// </summary>
        private int[] getAverageJobDurationInSeconds(Guid jobId, MsSql database, int percentUser)
        {
            DatabaseManager db = new DatabaseManager(database);
            db.dbConnect();
            List<int> durations = new List<int>();
            List<int> durationsTemp = new List<int>();
            int sum = 0;
            List<int> fineDurTemp = new List<int>();
            int[] retArr = new int[3];

            string SQL_COMMAND = string.Empty;

            // A set resetTimeDuration switches to the date-filtered query. Its value is formatted
            // to the yyyy-MM-dd HH:mm:ss form that the SQL CONVERT style expects.
            if (resetTimeDuration != DateTime.MinValue)
            {
                string resetTime = String.Format("{0:yyyy-MM-dd HH:mm:ss}", resetTimeDuration);
                SQL_COMMAND = string.Format(JOB_ELAPSED_TIME_WITH_DATE, jobId.ToString(), resetTime); //inserted job id
            }
            else
            {
                SQL_COMMAND = string.Format(JOB_ELAPSED_TIME, jobId.ToString()); //inserted job id
            }

            DataTable result = db.sendSqlCommandV2(SQL_COMMAND, false);

            // A user percent of 20 becomes 0.2. The same factor sets both the outlier tolerance
            // and the width of the result band.
            double percent = percentUser / 100.0;

            //collect the durations
            foreach (DataRow row in result.Rows)
            {
                durationsTemp.Add((int)row[0]);
            }

            int value = 0;

            int dbl;


            //Get the good durations first only..
            foreach (int i in durationsTemp)
            {
                int countAbove = 0;
                int countBelow = 0;
                foreach (int y in durationsTemp) {
                    // The tolerance is a share of the tested value i. For example, with durations
                    // 100, 100, 100, 100, 100 and 500 at 10 percent, testing 500 finds five values
                    // more than 50 below it, so 500 is marked. Testing 100 finds one value above
                    // it, so 100 stays.
                    int diff = (value = y) - i;
                    int diffval = 0;
                    if (diff == 0)
                    {
                        continue;
                    }
                    if (diff < 0)
                    {
                        diffval = (int)(percent * i);
                        if (Math.Abs(diff) > diffval)
                        {
                            countAbove += 1;
                        }
                        continue;
                    }
                    diffval = (int)(percent * i);
                    if (diff > diffval)
                    {
                        countBelow += 1;
                    }
                }
                // With at most ten rows from the query, more than three outliers on one side marks
                // an entry for removal, and the entry added is the one being tested.
                if (countAbove > 3)
                {
                    fineDurTemp.Add(i);
                }
                if (countBelow > 3)
                {
                    fineDurTemp.Add(i);
                }
            }

            // List.Remove drops only the first equal value per call. A duration marked once is
            // removed once, even if the same number appears several times.
            foreach (int i in fineDurTemp)
            {
                durationsTemp.Remove(i);
            }

            durations = new List<int>(durationsTemp);

            db.dbDisconnect();

            if (durations.Count > 0)
            {
                foreach (int length in durations)
                {
                    sum += length;
                }
                int devi = 0;

                // Integer division truncates. For example, durations 100, 110 and 90 at 20 percent
                // give sum 300, average 100 and deviation 20, so the result is { 100, 120, 80 }.
                retArr[0] = (int)(sum / durations.Count);//this is the average
                dbl = (int)(sum / durations.Count);
                devi = (int)(dbl * percent);
                retArr[1] = (sum / durations.Count) + devi;
                retArr[2] = (sum / durations.Count) - devi;

                return retArr;
            }
            return null;
        }

        //not in use, duration is used atm..
        private long[] getAverageDataInBytes(Guid jobId, MsSql database, int percentUser)
        {
            DatabaseManager db = new DatabaseManager(database);
            db.dbConnect();
            List<long> sizes = new List<long>();
            List<long> sizeTemp = new List<long>();
            long sum = 0;
            List<long> fineSizeTemp = new List<long>();
            // Unlike the duration version, this returns two slots: the upper band first and the
            // lower band second, with no plain average.
            long[] retArr = new long[2];

            DataTable result = db.sendSqlCommandV2(string.Format(JOB_TOTAL_BYTES, jobId.ToString()), false);

            double percent = percentUser / 100.0;

            foreach (DataRow row in result.Rows)
            {
                long size = (long)row[0];

            }

            long value = 0;

            //Get the good bytes first..
            foreach (long i in sizeTemp)
            {
                int countAbove = 0;
                int countBelow = 0;
                foreach (long x in sizeTemp)
                {
                    long diff = (value = x) - i;
                    long diffval = 0;
                    if (diff == 0)
                    {
                        continue;
                    }
                    if (diff < 0)
                    {
                        diffval = (int)(percent * i);
                        if (Math.Abs(diff) > diffval)
                        {
                            countAbove += 1;
                        }
                        continue;
                    }
                    diffval = (int)(percent * i);
                    if (diff > diffval)
                    {
                        countBelow += 1;
                    }
                }
                if (countAbove > 3)
                {
                    fineSizeTemp.Add(value);
                }
                if (countBelow > 3)
                {
                    fineSizeTemp.Add(i);
                }
            }

            foreach (long i in fineSizeTemp)
            {
                sizeTemp.Remove(i);
            }

            sizes = new List<long>(sizeTemp);

            db.dbDisconnect();
            //Now lets just go with the results
            if (sizes.Count > 0)
            {
                foreach (long size in sizes)
                {
                    int integerSize = (int)size;
                    sum += integerSize;
                }
                sum = (long)((long)sum / sizes.Count);
                retArr[0] = (long)(sum * percent) + sum;

                retArr[1] = sum - (long)(sum * percent);
                return retArr;
            }

            return null;
        }

        /// <summary>
        /// Turns the user's topic keys into the fragments that skipJobDueToIgnoreCase searches for.
        /// A key can add several fragments, repeats are added only once and unknown keys are
        /// dropped.
        /// </summary>
        private List<String> getIgnoreCaseList(string ignoreString)
        {
            List<string> list = new List<string>();

            List<String> splitRes = OCCRemoteListParser.parseRemoteList(ignoreString);

            foreach (String item in splitRes)
            {
                switch (item)
                {
                    case "REMOTEAGENT":
                        {
                            if (!list.Contains(REMOTE_AGENT_NOT_INSTALLED))
                            {
                                list.Add(REMOTE_AGENT_NOT_INSTALLED);
                            }

                            if (!list.Contains(REMOTE_AGENT_TOO_OLD))
                            {
                                list.Add(REMOTE_AGENT_TOO_OLD);
                            }

                            if (!list.Contains(REMOTE_AGENT_TOO_OLD_2))
                            {
                                list.Add(REMOTE_AGENT_TOO_OLD_2);
                            }

                            break;
                        }
                    case "SQLTRANSACTIONLOG":
                        {
                            if (!list.Contains(SQL_TRANSACTION_LOG))
                            {
                                list.Add(SQL_TRANSACTION_LOG);
                            }

                            if (!list.Contains(SQL_TRANSACTION_LOG_ADD))
                            {
                                list.Add(SQL_TRANSACTION_LOG_ADD);
                            }
                            break;
                        }
                    case "GRANULARNOTSUPPORTED":
                        {
                            if (!list.Contains(GRANULAR_FAIL))
                            {
                                list.Add(GRANULAR_FAIL);
                            }

                            if (!list.Contains(GRANULAR_FAIL_TWO))
                            {
                                list.Add(GRANULAR_FAIL_TWO);
                            }

                            if (!list.Contains(GRANULAR_FAIL_THREE))
                            {
                                list.Add(GRANULAR_FAIL_THREE);
                            }


                            if (!list.Contains(GRANUARL_FAIL_FOUR))
                            {
                                list.Add(GRANUARL_FAIL_FOUR);
                            }

                            if (!list.Contains(GRANULAR_FAIL_FIVE))
                            {
                                list.Add(GRANULAR_FAIL_FIVE);
                            }

                            if (!list.Contains(GRANULAR_FAIL_SIX))
                            {
                                list.Add(GRANULAR_FAIL_SIX);
                            }
                            break;
                        }
                    case "GRANULARSTARTFILES":
                        {
                            if (!list.Contains(GRANULAR_FAIL_SEVEN))
                            {
                                list.Add(GRANULAR_FAIL_SEVEN);
                            }
                            break;
                        }
                    case "PROTECTEDRESSOURCE":
                        {
                            if (!list.Contains(PROTECTED_RES))
                            {
                                list.Add(PROTECTED_RES);
                            }
                            break;
                        }
                    // The key maps to the ALL_WARNINGS marker, which skipJobDueToIgnoreCase treats
                    // as a status rule rather than searching for it as text.
                    case "ALLWARNINGS":
                        {
                            {
                                if (!list.Contains(ALL_WARNINGS))
                                {
                                    list.Add(ALL_WARNINGS);
                                }
                            }
                            break;
                        }
                    case "IDRRETRY":
                        {
                            if (!list.Contains(IDR_RETRY))
                            {
                                list.Add(IDR_RETRY);
                            }
                            break;
                        }
                    case "SQLAGENT":
                        {
                            if (!list.Contains(SQL_AGENT))
                            {
                                list.Add(SQL_AGENT);
                            }
                            break;
                        }
                    case "ADRECOVER":
                        {
                            {
                                if (!list.Contains(AD_RECOVERY_AGENT))
                                {
                                    list.Add(AD_RECOVERY_AGENT);
                                }
                            }
                            break;
                        }
                    default:
                        break;
                }
            }

            return list;
        }


        /// <summary>
        /// Returns { alert text, job log path } for the newest alert of the given job, with both
        /// left empty when there is no alert or the query fails. The log path is what
        /// skipJobDueToIgnoreCase later opens.
        /// </summary>
        private string[] getFullAlertMessage(MsSql msSql, string GUID)
        {
            DatabaseManager db = null;
            string[] fullMessage = new string[2];
            fullMessage[0] = string.Empty;
            fullMessage[1] = string.Empty;
            try
            {
                string retString = string.Empty;
                db = new DatabaseManager(msSql);
                db.dbConnect();
                DataTable result = db.sendSqlCommandV2(string.Format(JOB_ALERT_MSG, GUID), false);
                foreach (DataRow row in result.Rows)
                {
                    string alertMSg = row["AlertMessage"].ToString();
                    if ((bool)row["HasExtendedMessage"])
                    {
                        // The extended text is appended straight after the main message with no
                        // separator, and ignore phrases are searched across the joined string.
                        alertMSg += row["ExtendedMessage"].ToString();
                    }

                    fullMessage[1] = row["JobLogFilePath"].ToString();
                    retString = alertMSg;
                }
                fullMessage[0] = retString;
            }
            catch (Exception e)
            {
                log4.Error("Symantec Backup Exec, alert message", e);
            }
            finally
            {
                // Disconnects only when the manager reports a live connection, and any error while
                // disconnecting is swallowed so the message is still returned.
                if (db != null)
                {
                    if (db.IsConnected)
                    {
                        try
                        {
                            db.dbDisconnect();
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                }
            }

            return fullMessage;
        }

        /// <summary>
        /// Opens and closes one connection to the catalog. A false return from dbConnect gives
        /// UNKNOWN, while exceptions are sorted by their message text.
        /// </summary>
        public ConnectionStatus isConnectionPossible(string dbserver, string username, string password, bool integrated)
        {
            DatabaseManager db = null;
            try
            {
                MsSql database = new MsSql(DATABASE_NAME, dbserver, 0, username, password, integrated);
                db = new DatabaseManager(database);
                log4.Debug("BEDB," + dbserver + "," + integrated.ToString());
                bool isConnected = db.dbConnect();

                if (isConnected)
                {
                    return ConnectionStatus.OK;
                }
                else
                {
                    return ConnectionStatus.UNKNOWN;
                }
            }
            catch (Exception e)
            {
                // Login failures are recognised in English, ignoring case, and in German. The
                // named-pipes error 40 text marks a server that cannot be reached remotely.
                // Anything else counts as UNKNOWN.
                if (e.Message.IndexOf("Login Failed", StringComparison.OrdinalIgnoreCase) >= 0 || e.Message.Contains("Fehler bei der Anmeldung"))
                {
                    log4.Error("SymantecBackupExec isConnection Possible, authentication failed. No access!");
                    return ConnectionStatus.USER_PASS_ERR;
                }
                else if (e.Message.Contains("Pipes-Provider, error: 40"))
                {
                    log4.Error("SymantecBackupExec isConnection Possible, Not configured for remote acces. Please install SQL Management Studio Express (for your sql server version), connect once to the Symantec Database and restart QuaneVex services to resolve this issue.");
                    return ConnectionStatus.PIPE_ERROR;
                }
                else
                {
                    log4.Error("SymantecBackupExec isConnectionPossible", e);
                    return ConnectionStatus.UNKNOWN;
                }
            }
            finally
            {

                try
                {
                    if (db != null)
                    {
                        db.dbDisconnect();
                        db = null;
                    }
                }
                catch (Exception ex)
                {

                }
            }
        }


        #endregion

        /// <summary>
        /// Lists the statuses that count as good. NotYetRun, the hold states and any value not
        /// named here count as bad, so a new status code is treated as a failure until it is added.
        /// </summary>
        private bool checkForGoodStatus(JobStatusCodes statusCode)
        {
            switch (statusCode)
            {
                case JobStatusCodes.Completed:
                case JobStatusCodes.Dispatched:
                case JobStatusCodes.Pending:
                case JobStatusCodes.Recovered:
                case JobStatusCodes.Resumed:
                case JobStatusCodes.Running:
                case JobStatusCodes.Ready:
                case JobStatusCodes.Scheduled:
                case JobStatusCodes.Success:
                case JobStatusCodes.Superceded:
                case JobStatusCodes.ToBeScheduled:
                case JobStatusCodes.LinkedToAnotherJob:
                    return true;
                case JobStatusCodes.NotYetRun:
                case JobStatusCodes.OnHold:
                case JobStatusCodes.Paused:
                case JobStatusCodes.Hold:
                    return false;
                default:
                    return false;
            }
        }




        /// <summary>
        /// Probes six registry paths under the 64-bit view of HKLM, covering both vendor names and
        /// the Wow6432Node copies. It builds "server\instance" from the first key found and returns
        /// an empty string when none exists or reading fails.
        /// </summary>
        private string getDBServerConfig()
        {
            RegistryKey Key = null;
            RegistryKey Key64 = null;
            try
            {

                Key64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                Key = Key64.OpenSubKey("SOFTWARE\\Symantec\\Backup Exec For Windows\\BEDatabase");

                if (Key == null)
                {
                    Key = Key64.OpenSubKey("SOFTWARE\\Wow6432Node\\Symantec\\Backup Exec For Windows\\BEDatabase");
                }

                if (Key == null)
                {
                    Key = Key64.OpenSubKey("SOFTWARE\\VERITAS\\Backup Exec For Windows\\BEDatabase");
                }

                if (Key == null)
                {
                    Key = Key64.OpenSubKey("SOFTWARE\\Wow6432Node\\VERITAS\\Backup Exec For Windows\\BEDatabase");
                }

                if (Key == null)
                {
                    Key = Key64.OpenSubKey("SOFTWARE\\VERITAS\\BEDatabase");
                }

                if (Key == null)
                {
                    Key = Key64.OpenSubKey("SOFTWARE\\Wow6432Node\\VERITAS\\BEDatabase");
                }


                if (Key == null)
                {
                    return string.Empty;
                }
                else
                {
                    string dbServer = string.Empty;
                    string dbInstance = string.Empty;

                    try
                    {
                        dbServer = Key.GetValue("Server Database Server Name", string.Empty).ToString();
                    }
                    catch (Exception ex)
                    {

                    }

                    // A missing instance value falls back to BKUPEXEC, while a value that exists
                    // but is empty stays empty.
                    if (new List<string>(Key.GetValueNames()).Contains("Server Database Instance Name"))
                    {
                        try
                        {
                            dbInstance = Key.GetValue("Server Database Instance Name", "").ToString();
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                    else
                    {
                        dbInstance = "BKUPEXEC";
                    }


                    // For example, with no server and no instance value the result is
                    // "SRV1\BKUPEXEC". An empty server with an instance uses the host name in its
                    // place. Only when both are empty is the bare host name returned, and a server
                    // with an empty instance is returned as is.
                    if (dbServer == String.Empty && dbInstance == string.Empty)
                    {
                        dbServer = Dns.GetHostName();
                        log4.Debug("Symantec, both Empty.. so use default: " + dbServer);
                    }
                    else if (!string.IsNullOrEmpty(dbInstance))
                    {
                        if (dbServer == String.Empty)
                        {
                            dbServer = Dns.GetHostName();
                        }
                        dbServer = dbServer + @"\" + dbInstance;
                    }


                    return dbServer;
                }


            }
            catch (Exception e)
            {
                log4.Error("Symantec Backup Exec, config detection failed", e);
                return string.Empty;
            }
            finally
            {
                // Both keys are closed here whichever path returned, and errors while closing are
                // ignored.
                try
                {
                    if (Key64 != null)
                    {
                        Key64.Close();
                    }
                    if (Key != null)
                    {
                        Key.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

        }




    }//end class
}//end namespace
