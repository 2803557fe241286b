/*
 * Runs a health check of a locally installed backup product and fills the caller's Result with a
 * text report and structured values. getArcServeUDPInfo finds the database folder through
 * getInstallPath and reads recent rows from the D2D and RPS job-history SQLite files. For each job
 * that did not succeed it pulls log lines through getDetailedErrorInformatioForJob. When no job
 * was counted it falls back to a longer, day-based window, and it finally checks the product's
 * services. Problems only ever raise result.State to Critical; no line lowers it. getJobnames and
 * getTargetNames read the same databases to list job names and agent names, the latter in the
 * combined format that the agent ignore list is matched against.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.ServiceInfo;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.ServiceProcess;
using System.Text;

namespace QuaneVex.Agents.ArcServeUDPHealthAgent
{
	/// <summary>
	/// Holds no instance state. Every call rereads the registry and opens its own SQLite
	/// connections, so calls share nothing but the static logger and the query texts.
	/// </summary>
	public class ArcServeUDPFuncs
    {
        /// <summary>
        /// Shared logger, registered under the agent type rather than this class, so its entries
        /// appear under that logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ArcServeUDPHealthAgent));

        /// <summary>
        /// Template for the D2D job query. {0} takes a cutoff in milliseconds since the epoch from
        /// ToUnixTime. The grouping yields one row per combination of job name, running agent and
        /// dispose agent, and SQLite fills the other columns from a row of that group. The column
        /// order matters, because callers read utcendtime by position 3.
        /// </summary>
        private const string JOB_HISTORY_NO_INTERNAL = "Select jobid,status,utcstarttime,utcendtime,job_name,running_agent_name,jobtype,dispose_agent_name " +
            "from job_history where utcendtime > {0} group by job_name,running_agent_name,dispose_agent_name";

        /// <summary>
        /// Same column list, filter and grouping as the template above, taking the same millisecond
        /// cutoff in {0}.
        /// </summary>
        private const string JOB_HISTORY_ALL = "Select jobid,status,utcstarttime,utcendtime,job_name,running_agent_name,jobtype,dispose_agent_name from job_history where utcendtime > {0} group by job_name,running_agent_name,dispose_agent_name";

        /// <summary>
        /// Returns every job_name row without filtering; getJobnames removes empty and duplicate
        /// names itself.
        /// </summary>
        private const string JOB_HISTORY_NAMES = "Select job_name from job_history";

        /// <summary>
        /// Reads both agent columns of every history row; getTargetNames pairs them with
        /// createCombinedName.
        /// </summary>
        private const string JOB_AGENT_NAMES = "Select running_agent_name, dispose_agent_name from job_history";

        /// <summary>
        /// RPS variant of the history query: same columns, filter and grouping, but rows with
        /// jobtype 51 are left out. Column position 3 is again utcendtime.
        /// </summary>
        private const string RPS_HISTORY_ALL = "Select jobid,status,utcstarttime,utcendtime,job_name,running_agent_name,jobtype,dispose_agent_name from job_history where utcendtime > {0} and jobtype != 51 group by job_name,running_agent_name,dispose_agent_name";

        /// <summary>
        /// Activity-log query keyed by job id, limited to five rows of log level 2 ordered by
        /// localtime.
        /// </summary>
        private const string RPS_LOG_JOB = "Select logmsg,utctime,loglevel from view_actlog_job_full where jobid = {0} and loglevel = 2 order by localtime Limit 5";

        /// <summary>
        /// Text used by getDetailedErrorInformatioForJob for both the D2D and the RPS activity log;
        /// {0} takes the integer job id.
        /// </summary>
        private const string LOG_JOB = "Select logmsg,utctime,loglevel from view_actlog_job_full where jobid = {0} and loglevel = 2 order by localtime Limit 5";

        #region Functions

        /// <summary>
        /// Hauptmethode. Prüft per DB Abfrage ob der Job erfolgreich war (Ergebnis)
        /// </summary>
        public Result getArcServeUDPInfo(double maxDaysWithoutABackup, bool noInternal, string ignoreJobs, string ignoreAgents,bool ignoreRPS, int timespan, Result result)
        {
            // Collects the human-readable report. It is written to result.Message only at the very
            // end, so every branch below, including failures, appends to it and still reaches the
            // caller. The method expects result.State to be OK on entry, because any other state
            // skips all database and service checks.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ArcServe UDP Overview");
            sb.AppendLine("---------------------------------------");
            // Initialize
            string dbPath = string.Empty;
            string actPath = string.Empty;
            string rPSDBPath = string.Empty;
            string rPSActPath = string.Empty;

            // Job names whose failures are reported as Unknown instead of Critical. A null or
            // empty parameter leaves the list empty, so nothing is ignored.
            List<string> jNames = new List<string>();
            if (!string.IsNullOrEmpty(ignoreJobs))
            {
                jNames = OCCRemoteListParser.parseRemoteList(ignoreJobs);
            }
            // Agent entries to skip entirely. Each is matched against the running agent name alone
            // or against the combined name from createCombinedName, which is the format
            // getTargetNames returns.
            List<string> agNames = new List<string>();
            if (!string.IsNullOrEmpty(ignoreAgents))
            {
                agNames = OCCRemoteListParser.parseRemoteList(ignoreAgents);
            }

            try
            {
                string UDPPath = getInstallPath();
                // An empty path means neither registry key held a Path value, or reading the
                // registry failed.
                if (string.IsNullOrEmpty(UDPPath))
                {
                    result.State = ResultState.Critical;
                    sb.AppendLine("--ERROR: The product could not be found on this system!");
                    result.addValue("notInstalled", new ResultValue(ResultState.Critical));
                }
                else if (!Directory.Exists(UDPPath))
                {
                    result.State = ResultState.Critical;
                    sb.AppendLine("--ERROR: The product could not be found on this system!");
                    result.addValue("notInstalled", new ResultValue(ResultState.Critical));
                }
                else
                {
                    // The D2D job history and activity log are expected directly in the folder
                    // getInstallPath returns, which already ends with a separator.
                    dbPath = Path.Combine(UDPPath, "D2D.JOBHISTORY");
                    actPath = Path.Combine(UDPPath, "D2D.ACTIVITYLOG");

                    // Either file missing marks the check Critical. That later skips the whole job
                    // and service section, so the report then holds only this error.
                    if (!File.Exists(dbPath) || !File.Exists(actPath))
                    {
                        result.State = ResultState.Critical;
                        result.addValue("noDbErr", new ResultValue(ResultState.Critical));
                        sb.AppendLine("--ERROR: The database could not be found on this system");
                    }
                    // RPS paths are set even when the D2D files are missing. Whether they exist is
                    // checked only where they are used, and a missing RPS database is not an
                    // error.
                    rPSDBPath = Path.Combine(UDPPath, "RPS.JOBHISTORY");
                    rPSActPath = Path.Combine(UDPPath, "RPS.ACTIVITYLOG");
                }
            }
            catch (Exception e)
            {
                // Any exception during path discovery or the file checks ends the check as
                // Critical with the unknownInitErr value.
                log4.Error("ArcServeUDP in init process",e);
                sb.AppendLine("An unknown error has occured during the initialisation of our ArcServe UDP check");
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // Gate for the whole job, fallback and service section. It runs only when neither the
            // steps above nor the caller set a non-OK state.
            if (result.State == ResultState.OK)
            {
                // Declared outside the inner try so the finally block can close it. It is
                // reassigned for each database opened below, and the finally block closes the one
                // held last.
                SQLiteConnection connection = null;
                try
                {
                    // Cutoff for the recent-job window, in milliseconds since the epoch to match
                    // how utcendtime is compared. For timespan 24 it is the value for now minus
                    // 86,400,000.
                    long unixTime = ToUnixTime(DateTime.UtcNow.AddHours(-timespan));
                    SQLiteCommand com = null;
                    SQLiteDataReader reader = null;
                    StringBuilder sbJobs = new StringBuilder();
                    // These counters run across both the D2D and the RPS loop. The success and
                    // failure totals feed sumJobs and the fallback decision, and listJRepCount
                    // enforces one shared limit of 50 reported rows.
                    int succJCount = 0, failJCount = 0, listJRepCount = 0;
                    // An empty D2D database or activity log skips the D2D loop without any error;
                    // the RPS section and the fallback still run.
                    if (new FileInfo(dbPath).Length > 0 && new FileInfo(actPath).Length > 0)
                    {
                        #region JobHistory
                        try
                        {
                            // New=False refers to an existing database file; the same connection
                            // string is repeated for every database this class opens.
                            connection = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;New=False;Compress=True;");
                            connection.Open();
                        }
                        catch (Exception e)
                        {
                            // A failed open marks the check Critical with connErr. The state test
                            // below then adds notOpenErr as well and skips the query.
                            log4.Debug("ArcServe UDP, job DB not available: ", e);
                            sb.AppendLine("No connection to job DB possible!");
                            ResultValue critConDb = new ResultValue(ResultState.Critical);
                            result.addValue("connErr", critConDb);
                            result.State = ResultState.Critical;
                        }
                        if (connection.State != ConnectionState.Open)
                        {
                            result.State = ResultState.Critical;
                            result.addValue("notOpenErr", new ResultValue(ResultState.Critical));
                            sb.AppendLine("Could not open connection to the database");
                        }
                        else
                        {
                            // Only the millisecond cutoff is substituted into the query text.
                            com = new SQLiteCommand(string.Format(JOB_HISTORY_NO_INTERNAL, unixTime), connection);
                            reader = com.ExecuteReader();
                            // Each grouped row becomes one jobInf value unless it is skipped by
                            // the agent ignore list, by the 50-row limit or, for internal types,
                            // by the noInternal flag.
                            while (reader.Read())
                            {
                                // Starts as Unknown; the classification below is stored in the
                                // jobState entry.
                                ResultValue job = new ResultValue(ResultState.Unknown);

                                string jName = reader["job_name"].ToString();
                                string diName = reader["dispose_agent_name"].ToString();
                                // The numeric columns are parsed from their text form. An empty or
                                // non-numeric value throws and ends the run in the outer catch
                                // with unknownErr.
                                int jId = Int32.Parse(reader["jobid"].ToString());
                                string runName = reader["running_agent_name"].ToString();
                                // The status number is cast to JobStatus without checking that it
                                // is defined. An undefined value prints as its number and is
                                // counted as failed.
                                JobStatus soverallStatus = (JobStatus)Int32.Parse(reader["status"].ToString());
                                int jobType = Int32.Parse(reader["jobtype"].ToString());
                                // Ignored agents are skipped before counting, so they never use
                                // one of the 50 report slots and never count as success or
                                // failure.
                                if (agNames.Count > 0)
                                {
                                    if (agNames.Contains(runName) || agNames.Contains(createCombinedName(runName, diName)))
                                    {
                                        log4.Debug("Ignoring " + runName + " OR " + createCombinedName(runName, diName));
                                        continue;
                                    }
                                }

                                // The counter is raised before the internal-type test, so rows
                                // later dropped by noInternal still use up slots. With 60
                                // qualifying rows, the first 50 are reported and the other 10 are
                                // neither reported nor counted.
                                listJRepCount++;
                                if (listJRepCount > 50)
                                {
                                    continue; 
                                }
                                // Naming for types isInternal returns false for: the job name if
                                // present, else the dispose agent if it differs from the running
                                // agent, else the job id.
                                if (!isInternal(jobType))
                                {

                                    // Example: an empty job_name with running agent srv1 and
                                    // dispose agent srv2 gives the name srv2. With both agents
                                    // srv1, the name becomes ID plus the job id.
                                    if (string.IsNullOrEmpty(jName))
                                    {
                                        // check for disposolmeDorName -> Replication (not used as we skip this)
                                        if (diName != runName)
                                        {
                                            job.addValue("name",diName);
                                            sbJobs.AppendLine("--Check on job " + runName + "( " + diName + ")");
                                        }
                                        else
                                        {
                                            job.addValue("name", "ID: " + jId);
                                            sbJobs.AppendLine("--Check on job " + runName + "( ID: "+jId+")");
                                        }
                                    }
                                    else
                                    {
                                        sbJobs.AppendLine("--Check on job " + runName + "(" + jName + ")");
                                        job.addValue("name", jName);
                                    }
                                }
                                else{
                                    // With noInternal set, rows of the types isInternal lists are
                                    // dropped here, after they were counted against the limit.
                                    if (noInternal)
                                    {
                                        continue;
                                    }
                                    // Known JobType values are shown by enum name plus id; an
                                    // undefined number falls back to the id alone.
                                    if (Enum.IsDefined(typeof(JobType), jobType))
                                    {
                                        JobType jInfo = (JobType)jobType;
                                        sbJobs.AppendLine("--Check on job " + runName + "(" + jInfo.ToString() + ")");
                                        job.addValue("name", jInfo.ToString()+ " , ID: " + jId);
                                    }
                                    else
                                    {
                                        sbJobs.AppendLine("--Check on job " + runName + "( ID: " + jId + ")");
                                        job.addValue("name", "ID: " + jId);
                                    }
                                }
                                job.addValue("runnName", runName);
                                //Check States: Has to be JobStatus.Success
                                if (soverallStatus == JobStatus.Success && soverallStatus != JobStatus.Idle && soverallStatus != JobStatus.Waiting && soverallStatus != 0)
                                {
                                    job.addValue("jobState", ResultState.OK);
                                    succJCount++;
                                    sbJobs.AppendLine("------OK: Status is " + soverallStatus);
                                }
                                else if(!jNames.Contains(jName))
                                {
                                    result.State = ResultState.Critical;
                                    job.addValue("jobState", ResultState.Critical);
                                    failJCount++;
                                    sbJobs.AppendLine("------ERROR: Status is " + soverallStatus);
                                    // Reads up to five level-2 log lines for this job id from the
                                    // D2D activity log; an empty result adds no msg value.
                                    string detMsg = getDetailedErrorInformatioForJob(jId, actPath);
                                    if (!string.IsNullOrEmpty(detMsg))
                                    {
                                        sbJobs.AppendLine("---------MSG: " + detMsg);
                                        job.addValue("msg", detMsg);
                                    }
                                }
                                else
                                {
                                    // Ignored job names still count in failJCount and still get
                                    // their log lines, but only this value is marked Unknown.
                                    // result.State is not raised here, though sumJobs later turns
                                    // Critical because failJCount is above zero.
                                    job.addValue("jobState",ResultState.Unknown);
                                    failJCount++;
                                    sbJobs.AppendLine("------Information: Status is " + soverallStatus);
                                    string detMsg = getDetailedErrorInformatioForJob(jId, actPath);
                                    if (!string.IsNullOrEmpty(detMsg))
                                    {
                                        sbJobs.AppendLine("---------MSG: " + detMsg);
                                        job.addValue("msg", detMsg);
                                    }
                                }
                                // The status text is stored for OK rows too, so the raw status
                                // name sits next to the classified jobState.
                                job.addValue("jobStateStr", soverallStatus.ToString());
                                // Position 3 of the row's value collection is utcendtime, given
                                // the SELECT column order. It is parsed as milliseconds and shown
                                // in local time, so reordering the SELECT list would change this
                                // value.
                                DateTime endTime = FromUnixTime(Int64.Parse(reader.GetValues()[3]));
                                job.addValue("lastFinish", endTime.ToLocalTime().ToString());
                                sbJobs.AppendLine("------INFO: Last finish time is " + endTime.ToLocalTime().ToString());
                                result.addValue("jobInf",job);
                            }
                            // The reader is closed and cleared here; the connection itself stays
                            // open until it is replaced or closed in the finally block.
                            if (reader != null)
                            {
                                reader.Close();
                                reader = null;
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        // An empty file is only logged, not reported. If no RPS rows are counted
                        // either, the fallback check below decides the state.
                        log4.Debug("One of those files is empty: " +dbPath + " or " + actPath);
                    }
                     
                    #region RPS JobHistory
                    // Stays true unless the RPS query fails. It is shared with the fallback block,
                    // so a failed query here also skips the fallback's RPS read.
                    bool historyCon = true;
                    // ignoreRPS turns off both this section and the RPS part of the fallback.
                    if (!ignoreRPS)
                    {
                        try
                        {
                            // Missing RPS files are skipped silently; empty ones are only logged.
                            if (File.Exists(rPSDBPath) && File.Exists(rPSActPath))
                            {
                                if (new FileInfo(rPSDBPath).Length > 0 && new FileInfo(rPSActPath).Length > 0)
                                {
                                    // Reuses the connection variable, so the finally block closes
                                    // this RPS connection rather than the D2D one.
                                    connection = new SQLiteConnection("Data Source=" + rPSDBPath + ";Version=3;New=False;Compress=True;");
                                    connection.Open();
                                    // Uses the same hour-based cutoff as the D2D query.
                                    com = new SQLiteCommand(string.Format(RPS_HISTORY_ALL, unixTime), connection);
                                    // A failing query is logged and leaves historyCon false, so no
                                    // rows are read and no error is added to the result.
                                    try
                                    {
                                        reader = com.ExecuteReader();
                                    }
                                    catch
                                    {
                                        historyCon = false;
                                        log4.Debug("Connection to RPS not possible. 2nd attempt");
                                    }
                                    if (historyCon)
                                    {
                                        // Same filtering, naming, classification and counting as
                                        // the D2D loop; the only difference is that log lines come
                                        // from the RPS activity log.
                                        while (reader.Read())
                                        {
                                            ResultValue job = new ResultValue(ResultState.Unknown);

                                            string jName = reader["job_name"].ToString();
                                            string diName = reader["dispose_agent_name"].ToString();
                                            int jId = Int32.Parse(reader["jobid"].ToString());
                                            string runName = reader["running_agent_name"].ToString();
                                            JobStatus soverallStatus = (JobStatus)Int32.Parse(reader["status"].ToString());
                                            int jobType = Int32.Parse(reader["jobtype"].ToString());
                                            if (agNames.Count > 0)
                                            {
                                                if (agNames.Contains(runName) || agNames.Contains(createCombinedName(runName, diName)))
                                                {
                                                    log4.Debug("Ignoring " + runName + " OR " + createCombinedName(runName, diName));
                                                    continue;
                                                }
                                            }

                                            // Continues the count from the D2D loop, so if D2D
                                            // rows already used all 50 slots, no RPS row is
                                            // reported.
                                            listJRepCount++;
                                            if (listJRepCount > 50)
                                            {
                                                continue;
                                            }

                                            if (!isInternal(jobType))
                                            {

                                                if (string.IsNullOrEmpty(jName))
                                                {
                                                    // check for disposolmeDorName -> Replication (not used as we skip this)
                                                    if (diName != runName)
                                                    {
                                                        job.addValue("name", diName);
                                                        sbJobs.AppendLine("--Check on job " + runName + "( " + diName + ")");
                                                    }
                                                    else
                                                    {
                                                        job.addValue("name", "ID: " + jId);
                                                        sbJobs.AppendLine("--Check on job " + runName + "( ID: " + jId + ")");
                                                    }
                                                }
                                                else
                                                {
                                                    sbJobs.AppendLine("--Check on job " + runName + "(" + jName + ")");
                                                    job.addValue("name", jName);
                                                }
                                            }
                                            else
                                            {
                                                if (noInternal)
                                                {
                                                    continue;
                                                }
                                                if (Enum.IsDefined(typeof(JobType), jobType))
                                                {
                                                    JobType jInfo = (JobType)jobType;
                                                    sbJobs.AppendLine("--Check on job " + runName + "(" + jInfo.ToString() + ")");
                                                    job.addValue("name", jInfo.ToString() + " , ID: " + jId);
                                                }
                                                else
                                                {
                                                    sbJobs.AppendLine("--Check on job " + runName + "( ID: " + jId + ")");
                                                    job.addValue("name", "ID: " + jId);
                                                }
                                            }
                                            job.addValue("runnName", runName);
                                            //Check States: Has to be JobStatus.Success
                                            if (soverallStatus == JobStatus.Success && soverallStatus != JobStatus.Idle && soverallStatus != JobStatus.Waiting && soverallStatus != 0)
                                            {
                                                job.addValue("jobState", ResultState.OK);
                                                succJCount++;
                                                sbJobs.AppendLine("------OK: Status is " + soverallStatus);
                                            }
                                            else if (!jNames.Contains(jName))
                                            {
                                                result.State = ResultState.Critical;
                                                job.addValue("jobState", ResultState.Critical);
                                                failJCount++;
                                                sbJobs.AppendLine("------ERROR: Status is " + soverallStatus);
                                                // Log lines for RPS jobs are read from
                                                // RPS.ACTIVITYLOG with the same job-id query.
                                                string detMsg = getDetailedErrorInformatioForJob(jId, rPSActPath);
                                                if (!string.IsNullOrEmpty(detMsg))
                                                {
                                                    sbJobs.AppendLine("---------MSG: " + detMsg);
                                                    job.addValue("msg", detMsg);
                                                }
                                            }
                                            else
                                            {
                                                job.addValue("jobState", ResultState.Unknown);
                                                failJCount++;
                                                sbJobs.AppendLine("------Information: Status is " + soverallStatus);
                                                string detMsg = getDetailedErrorInformatioForJob(jId, rPSActPath);
                                                if (!string.IsNullOrEmpty(detMsg))
                                                {
                                                    sbJobs.AppendLine("---------MSG: " + detMsg);
                                                    job.addValue("msg", detMsg);
                                                }
                                            }
                                            job.addValue("jobStateStr", soverallStatus.ToString());
                                            DateTime endTime = FromUnixTime(Int64.Parse(reader.GetValues()[3]));
                                            job.addValue("lastFinish", endTime.ToLocalTime().ToString());
                                            sbJobs.AppendLine("------INFO: Last finish time is " + endTime.ToLocalTime().ToString());
                                            result.addValue("jobInf", job);
                                        }
                                    }
                                    // Runs whether or not the query succeeded. When it failed,
                                    // reader is still null from earlier, so nothing is closed.
                                    if (reader != null)
                                    {
                                        reader.Close();
                                        reader = null;
                                    }
                                    //end while reader checks
                                }
                                else
                                {
                                    log4.Debug("One of those files is empty: " + rPSDBPath + " or " + rPSActPath);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any error opening or reading the RPS database marks the check
                            // Critical with connErr, the same key used for a D2D connection
                            // failure.
                            log4.Debug("ArcServe UDP, rps job DB not available", e);
                            sb.AppendLine("No connection to rps job DB possible!");
                            ResultValue critConDb = new ResultValue(ResultState.Critical);
                            result.addValue("connErr", critConDb);
                            result.State = ResultState.Critical;
                        }
                    }
                    else
                    {
                        log4.Debug("Ignoring Replications [24h]");
                    }
                    #endregion
                    // The totals cover both databases. Rows skipped by the ignore list, the 50-row
                    // limit or noInternal are in neither count.
                    sb.AppendLine("--"+ succJCount +  " successfull jobs (24 hours)");
                    sb.AppendLine("--" + failJCount + " failed jobs (24 hours)");

                    // The job section appears only if at least one row was reported.
                    if (!string.IsNullOrEmpty(sbJobs.ToString()))
                    {
                        sb.AppendLine("");
                        sb.AppendLine("Job Overview");
                        sb.AppendLine("------------------------------");
                        sb.AppendLine(sbJobs.ToString());
                    }
                    // sumJobs is Critical whenever any job was counted as failed, including jobs
                    // on the name ignore list, while result.State may still be OK in that case.
                    ResultValue resVal = null;
                    if (failJCount > 0)
                    {
                        resVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        resVal = new ResultValue(ResultState.OK);
                    }
                    resVal.addValue("success", succJCount);
                    resVal.addValue("failed", failJCount);
                    result.addValue("sumJobs",resVal);
                    // Fallback for when no job was counted in the recent window, including when
                    // every row was skipped. It only asks whether any job finished within
                    // maxDaysWithoutABackup days.
                    if (succJCount + failJCount <= 0)
                    {
                        #region No jobs yet - do fallback checks
                        try
                        {
                            // Opens the D2D database even if it was found empty earlier; a failure
                            // here is reported as connErr.
                            connection = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;New=False;Compress=True;");
                            connection.Open();
                            // Replaces the hour cutoff with a day cutoff in milliseconds. For
                            // example, 7 days gives now minus 604,800,000, and 0.5 gives twelve
                            // hours. The RPS fallback query below uses the same value.
                            unixTime = ToUnixTime(DateTime.UtcNow.AddDays((-maxDaysWithoutABackup)));

                            com = new SQLiteCommand(string.Format(JOB_HISTORY_NO_INTERNAL, unixTime), connection);
                            reader = com.ExecuteReader();

                            bool found = false;
                            // Stops at the first row that passes the noInternal filter. Neither
                            // the agent ignore list nor the job status matters here, so even a
                            // failed job within the window counts as found.
                            while (reader.Read())
                            {
                                string jName = reader["job_name"].ToString();
                                int jobType = Int32.Parse(reader["jobtype"].ToString());
                                if (noInternal && isInternal(jobType))
                                {
                                    continue;
                                }
                                
                                DateTime endTime = FromUnixTime(Int64.Parse(reader.GetValues()[3]));
                                log4.Debug("Found job within maxDays: " + jName + ",time: " + endTime.ToString());
                                log4.Debug("maxDays: " + maxDaysWithoutABackup.ToString());
                                found = true;
                                break;
                            }
                            reader.Close();
                            reader = null;
                            // With no qualifying row, nothing finished within the window; this is
                            // reported as maxDaysErr with the configured day count.
                            if (!found)
                            {
                                sb.AppendLine();
                                sb.AppendLine("--ERROR: The last backup is older than " + maxDaysWithoutABackup.ToString() + " days!");
                                result.State = ResultState.Critical;
                                ResultValue maxDaysVal = new ResultValue(ResultState.Critical);
                                maxDaysVal.addValue("maxDays",maxDaysWithoutABackup);
                                result.addValue("maxDaysErr", maxDaysVal);
                            }
                        }
                        catch (Exception e)
                        {
                            // Open or query errors here also end up as connErr and Critical.
                            log4.Debug("ArcServe UDP, job DB not available: ", e);
                            sb.AppendLine("No connection to job DB possible!");
                            ResultValue critConDb = new ResultValue(ResultState.Critical);
                            result.addValue("connErr", critConDb);
                            result.State = ResultState.Critical;
                        }
                        // The RPS fallback runs whatever the D2D fallback found, and reports its
                        // own maxDaysRepErr.
                        bool foundRep = false;
                        if (!ignoreRPS)
                        {
                            try
                            {
                                // Unlike the main RPS section, file sizes are not checked here.
                                if (File.Exists(rPSDBPath) && File.Exists(rPSActPath))
                                {
                                    connection = new SQLiteConnection("Data Source=" + rPSDBPath + ";Version=3;New=False;Compress=True;");
                                    connection.Open();

                                    com = new SQLiteCommand(string.Format(RPS_HISTORY_ALL, unixTime), connection);
                                    try
                                    {
                                        reader = com.ExecuteReader();
                                    }
                                    catch
                                    {
                                        // As in the main RPS section, a failed query is only
                                        // logged and leaves foundRep false without reporting an
                                        // error.
                                        historyCon = false;
                                        log4.Debug("Connection to RPS not possible. 2nd attempt");
                                    }
                                    if (historyCon)
                                    {
                                        while (reader.Read())
                                        {
                                            string jName = reader["job_name"].ToString();
                                            int jobType = Int32.Parse(reader["jobtype"].ToString());
                                            if (noInternal && isInternal(jobType))
                                            {
                                                continue;
                                            }
                                            
                                            DateTime endTime = FromUnixTime(Int64.Parse(reader.GetValues()[3]));
                                            log4.Debug("Found rps within maxDays: " + jName + ",time: " + endTime.ToString());
                                            log4.Debug("maxDays: " + maxDaysWithoutABackup.ToString());
                                            foundRep = true;
                                            break;
                                        }
                                        reader.Close();
                                        reader = null;
                                        // Only reached when the query ran. No qualifying RPS row
                                        // within the day window gives maxDaysRepErr.
                                        if (!foundRep)
                                        {
                                            sb.AppendLine();
                                            sb.AppendLine("--ERROR: The last replication is older than " + maxDaysWithoutABackup.ToString() + " days!");
                                            result.State = ResultState.Critical;
                                            ResultValue maxDaysVal = new ResultValue(ResultState.Critical);
                                            maxDaysVal.addValue("maxDays", maxDaysWithoutABackup);
                                            result.addValue("maxDaysRepErr", maxDaysVal);
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                log4.Debug("ArcServe UDP, rps job DB not available: ", e);
                                sb.AppendLine("No connection to rps job DB possible!");
                                ResultValue critConDb = new ResultValue(ResultState.Critical);
                                result.addValue("connErr", critConDb);
                                result.State = ResultState.Critical;
                            }
                        }
                        else
                        {
                            log4.Debug("Ignoring Replications [ALL]");
                        }
                        #endregion
                    }
                    #region Get Services
                    // The name is passed in three capitalisations; each controller returned is
                    // checked below.
                    List<ServiceController> arcServiceList = Services.getAutomaticServices(new List<String> { "arcserve UDP", "ARCserve UDP", "Arcserve UDP" }, true);
                    sb.AppendLine();
                    sb.AppendLine("Service Overview");
                    sb.AppendLine("---------------------------");
                    bool foundSvc = false;

                    List<ResultValue> lDets = new List<ResultValue>();
                    int running = 0;
                    // A service counts as OK only in the Running state. Any other state, including
                    // start or stop pending, is reported as stopped and sets Critical.
                    foreach (ServiceController item in arcServiceList)
                    {
                        foundSvc = true;
                        ResultValue detLVal = null;
                        
                        if (item.Status != ServiceControllerStatus.Running)
                        {
                            result.State = ResultState.Critical;
                            detLVal = new ResultValue(ResultState.Critical);
                            sb.AppendLine(ResultState.Critical.ToString() + ": " + item.DisplayName + " is stopped.");
                        }
                        else
                        {
                            detLVal = new ResultValue(ResultState.OK);
                            sb.AppendLine(ResultState.OK.ToString() + ": " + item.DisplayName + " is running.");
                            running++;
                        }
                        detLVal.addValue("svcState", item.Status.ToString());
                        detLVal.addValue("svcName", item.ServiceName);
                        detLVal.addValue("dispName", item.DisplayName);
                        lDets.Add(detLVal);
                    }
                    // An empty service list gives noSvcInfo and Critical.
                    if (!foundSvc)
                    {
                        sb.AppendLine("--ERROR: No service found!");
                        result.addValue("noSvcInfo", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                    else
                    {
                        ResultValue svcOVVal = null;
                        // Summary value: Critical unless every listed service is running, with
                        // startCnt holding the running count and one items entry per service.
                        if (running != lDets.Count)
                        {
                            result.State = ResultState.Critical;
                            svcOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            svcOVVal = new ResultValue(ResultState.OK);
                        }
                        svcOVVal.addValue("startCnt", running);
                        lDets.ForEach(delegate (ResultValue item)
                        {
                            svcOVVal.addValue("items", item);
                        });
                        result.addValue("svcInfo",svcOVVal);
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    // Any unexpected exception in the job, fallback or service section, such as a
                    // failed parse, ends the run as Critical with unknownErr. The report keeps
                    // what was appended before it.
                    log4.Error("ArcServeUDP in exec process", e);
                    sb.AppendLine("An unknown error has occured during the execution of our ArcServe UDP check");
                    result.State = ResultState.Critical;
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }
                finally
                {
                    // Closes only the connection the variable held last; close errors are
                    // swallowed so they cannot replace the result.
                    try
                    {
                        if (connection != null)
                        {
                            connection.Close();
                            connection = null;
                        }
                    }
                    catch (Exception) { }
                }
            }
            
            // The message is set on every path, including early initialisation failures, and the
            // Result instance passed in is the one returned.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Returns true for the listed archive, backup, standby, conversion, copy, VM-creation,
        /// full, restore and replication types. It returns false for any other value, including
        /// numbers not defined in JobType. getArcServeUDPInfo uses it to choose how a row is named
        /// and, with noInternal, whether the row is dropped.
        /// </summary>
        public bool isInternal(int jobType)
        {
            switch (jobType)
            {
                case (int)JobType.Archive:
                case (int)JobType.Backup:
                case (int)JobType.BackupVirtualStandby:
                case (int)JobType.Conversion:
                case (int)JobType.Copy:
                case (int)JobType.CreateVMfromLastRestorePoint:
                case (int)JobType.Full:
                    return true;
                case (int)JobType.Restore:
                case (int)JobType.Restore_Local:
                case (int)JobType.Restore_Remote:
                    return true;
                case (int)JobType.Replication:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Lists distinct, non-empty job names from the D2D history in first-seen order. Any error,
        /// such as a missing install path or database, yields the names collected so far, which may
        /// be none.
        /// </summary>
        public List<string> getJobnames()
        {
            // With no install path found, the combined path is just the file name and is resolved
            // against the working directory.
            string dbPath = Path.Combine(getInstallPath(), "D2D.JOBHISTORY");
            List<string> lNames = new List<string>();
            SQLiteConnection connection = null;
            SQLiteDataReader reader = null;
            try
            {         
                // FileInfo.Length throws for a missing file, and the outer catch turns that into
                // an empty list. An empty file is skipped without opening it.
                if (new FileInfo(dbPath).Length > 0)
                {
                    connection = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;New=False;Compress=True;");
                    connection.Open();
                    SQLiteCommand com = new SQLiteCommand(JOB_HISTORY_NAMES, connection);
                    reader = com.ExecuteReader();
                    while (reader.Read())
                    {
                        // A failing row is skipped so the remaining names are still read.
                        try
                        {
                            string jName = reader["job_name"].ToString();
                            if (!string.IsNullOrEmpty(jName) && !lNames.Contains(jName))
                            {
                                lNames.Add(jName);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception) { }
            return lNames;
        }
        /// <summary>
        /// Converts to milliseconds since the epoch, not seconds, the same unit FromUnixTime reads
        /// back. Example: one second after the epoch gives 1000.
        /// </summary>
        private long ToUnixTime(DateTime date)
        {
            DateTime epoch = new DateTime(1970, 1, 1,0,0,0,DateTimeKind.Utc);
            // Local times are converted to UTC first; ToUniversalTime treats an Unspecified kind
            // as local.
            return Convert.ToInt64((date.ToUniversalTime() - epoch).TotalMilliseconds);
        }
        /// <summary>
        /// Inverse of ToUnixTime: treats the value as milliseconds after the epoch and returns a
        /// UTC DateTime, which callers convert with ToLocalTime for display. Example: 1000 gives
        /// one second past the epoch.
        /// </summary>
        private DateTime FromUnixTime(long unixTime)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddMilliseconds(unixTime);
        }
        /// <summary>
        /// Reads the engine version from the registry as DisplayVersion followed by Build in
        /// parentheses; for example, A and B give A(B). It checks the CA key first and the Arcserve
        /// key only if the CA key is absent, so a present key without DisplayVersion yields an
        /// empty string.
        /// </summary>
        private string getInstalledVersion()
        {
            string version = string.Empty;
            RegistryKey installPath = null;
            try
            {

                installPath = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CA\\ARCserve Unified Data Protection\\Engine\\Version");
                if (installPath != null)
                {
                    version = installPath.GetValue("DisplayVersion", string.Empty).ToString();
                    if (!string.IsNullOrEmpty(version))
                    {
                        // Build is appended only when DisplayVersion exists; a missing Build gives
                        // empty parentheses.
                        version = version + "(" + installPath.GetValue("Build", string.Empty).ToString() + ")";
                    }
                }
                else
                {
                    installPath = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Arcserve\\Unified Data Protection\\Engine\\Version");
                    if (installPath != null)
                    {
                        version = installPath.GetValue("DisplayVersion", string.Empty).ToString();
                        if (!string.IsNullOrEmpty(version))
                        {
                            version = version + "(" + installPath.GetValue("Build", string.Empty).ToString() + ")";
                        }
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                try
                {
                    if (installPath != null)
                    {
                        installPath.Close();
                        installPath = null;
                    }
                }
                catch (Exception) { }
            }

            return version;
        }
        /// <summary>
        /// Opens the given activity-log database and reads up to five level-2 entries for the job
        /// id, ordered by localtime. It returns them as lines of local time, a colon and the log
        /// message. Any error is logged and the lines read so far are returned, so callers treat an
        /// empty string as no detail.
        /// </summary>
        private string getDetailedErrorInformatioForJob(int jobId, string dbPath)
        {
            string pathLog = dbPath;
            SQLiteConnection conLog = null;
            StringBuilder sb = new StringBuilder();
            try
            {
                conLog = new SQLiteConnection("Data Source=" + pathLog + ";Version=3;New=False;Compress=True;");
                conLog.Open();


                // The integer job id is formatted straight into the query text.
                SQLiteCommand comLog = new SQLiteCommand(string.Format(LOG_JOB, jobId), conLog);
                SQLiteDataReader readerLog = comLog.ExecuteReader();

                while (readerLog.Read())
                {
                    // Position 1 is utctime in the selected columns, parsed as milliseconds.
                    DateTime time = FromUnixTime(Int64.Parse(readerLog.GetValues()[1]));

                    //Specify the log msg
                    string logmsg = readerLog["logmsg"].ToString();
                    sb.AppendLine(time.ToLocalTime().ToString() + ": " + logmsg);
                }
                readerLog.Close();
                readerLog = null;
            }
            catch (Exception e)
            {
                log4.Error("ArcServeUDP inJobDetMsg",e);
            }
            finally
            {
                try
                {
                    if (conLog != null)
                    {
                        conLog.Close();
                        conLog = null;
                    }
                }
                catch (Exception) { }
            }
            return sb.ToString();
        }
        #endregion

        // Prüft, ob eine Installation vorhanden ist
        public bool isInstalled()
        {
            // Only checks that a registry install path exists; unlike getArcServeUDPInfo it does
            // not test that the folder or the databases are present.
            bool inst = false;

            if (!string.IsNullOrEmpty(getInstallPath()))
            {
                inst = true;
            }
            return inst;
        }
        /// <summary>
        /// Returns the engine's database folder: the registry Path value with database\ appended,
        /// so a Path of C:\X becomes C:\X\database\. It tries the Arcserve key first and the CA key
        /// only if the first is absent. It returns an empty string when neither key yields a Path
        /// or the registry read fails.
        /// </summary>
        private string getInstallPath()
        {
            string path = string.Empty;
            RegistryKey installPath = null;
            try
            {
                installPath = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Arcserve\\Unified Data Protection\\Engine\\InstallPath");
                if (installPath != null)
                {
                    path = installPath.GetValue("Path", string.Empty).ToString();
                    if (!string.IsNullOrEmpty(path))
                    {
                        // The trailing separator lets callers combine file names directly onto the
                        // result.
                        path = Path.Combine(path, "database\\");
                    }
                }
                else
                {
                    installPath = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CA\\ARCserve Unified Data Protection\\Engine\\InstallPath");
                    if (installPath != null)
                    {
                        path = installPath.GetValue("Path", string.Empty).ToString();
                        if (!string.IsNullOrEmpty(path))
                        {
                            path = Path.Combine(path, "database\\");
                        }
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                try
                {
                    if (installPath != null)
                    {
                        installPath.Close();
                        installPath = null;
                    }
                }
                catch (Exception) { }
            }

            return path;
        }

        /// <summary>
        /// Collects agent names from both the D2D and the RPS history: each running agent name and
        /// each running and dispose pair from createCombinedName, deduplicated in first-seen order.
        /// These are the values the agent ignore list is matched against in getArcServeUDPInfo.
        /// Each database is read in its own try block, so a failure with one only logs and keeps
        /// the other's names in the list.
        /// </summary>
        public List<string> getTargetNames()
        {
            string path = getInstallPath();
            // With no install path, both file names are relative to the working directory.
            string dbPath = Path.Combine(path, "D2D.JOBHISTORY");
            string dbPathRPS = Path.Combine(path, "RPS.JOBHISTORY");

            SQLiteConnection connection = null;
            SQLiteDataReader reader = null;
            List<string> lNames = new List<string>();
            try
            {
                #region D2D
                connection = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;New=False;Compress=True;");
                connection.Open();
                SQLiteCommand com = new SQLiteCommand(JOB_AGENT_NAMES, connection);
                reader = com.ExecuteReader();
                while (reader.Read())
                {
                    try
                    {
                        string jRan = reader["running_agent_name"].ToString();
                        string jDis = reader["dispose_agent_name"].ToString();
                        // Both the plain running name and the combined pair are added, so either
                        // form can be chosen for ignoring.
                        string comCom = createCombinedName(jRan, jDis);
                        if (!lNames.Contains(jRan))
                        {
                            lNames.Add(jRan);
                        }
                        if (!lNames.Contains(comCom))
                        {
                            lNames.Add(comCom);
                        }
                    }
                    catch (Exception) { }
                }
                reader.Close();
                connection.Close();
                #endregion
            }
            catch (Exception e)
            {
                log4.Debug("No D2D Agents available: " + e.Message);
            }
            finally
            {
                try
                {
                    // Closes again after the normal close. Any exception, for example from a
                    // reader still null because opening failed, is swallowed.
                    reader.Close();
                    connection.Close();
                }
                catch
                {
                }
            }
            try
            {
                #region RPS
                // The RPS block reuses the same variables and may meet names already found in D2D;
                // the Contains checks keep the list free of duplicates.
                connection = new SQLiteConnection("Data Source=" + dbPathRPS + ";Version=3;New=False;Compress=True;");
                connection.Open();
                SQLiteCommand com = new SQLiteCommand(JOB_AGENT_NAMES, connection);
                reader = com.ExecuteReader();
                while (reader.Read())
                {
                    try
                    {
                        string jRan = reader["running_agent_name"].ToString();
                        string jDis = reader["dispose_agent_name"].ToString();
                        string comCom = createCombinedName(jRan, jDis);
                        if (!lNames.Contains(jRan))
                        {
                            lNames.Add(jRan);
                        }
                        if (!lNames.Contains(comCom))
                        {
                            lNames.Add(comCom);
                        }
                    }
                    catch (Exception) { }
                }
                reader.Close();
                connection.Close();
                #endregion
            }
            catch (Exception e)
            {
                log4.Debug("No RPS Agents available: " + e.Message);
            }
            finally
            {
                try
                {
                    reader.Close();
                    connection.Close();
                }
                catch
                {
                }
            }

            return lNames;
        }

        /// <summary>
        /// Joins the two agent names with the separator |:|, so srv1 and srv2 give srv1|:|srv2. The
        /// same format builds target names and matches the ignore list, so both uses must stay in
        /// sync.
        /// </summary>
        private string createCombinedName(string runningAgentName, string disposolmeDorName)
        {
            return runningAgentName + "|:|" + disposolmeDorName;
        }
        
    }
}
