/*
 * Checks the health of ShadowProtect SPX backups by reading its local SQLite job database and the
 * state of its Windows services, and turns the findings into a Result.
 * ShadowProtectSPXAgent.execute reads the check's parameters and passes them to
 * ShadowProtectSPXFuncs.getShadowProtectSPXInfo, which fills in per-job, ignored-job, missing-job
 * and service values plus a text report. Any failed condition sets the shared Result state to
 * Critical, and nothing sets it back to OK. getRemoteData and getConfigurations use the same
 * helper to list jobs and to decide whether the check is offered at all.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.ServiceProcess;

namespace QuaneVex.Agents.ShadowProtectSPXAgent
{
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.IO;

    using QuaneVex.Agents.Helpers.Sensor;
    using QuaneVex.Agents.Helpers.ServiceInfo;
    using QuaneVex.DataTypes.Agents;

    using Services = QuaneVex.Agents.Helpers.ServiceInfo.Services;

    /// <summary>
    /// Agent entry point that only gathers parameters and hands the real work to
    /// ShadowProtectSPXFuncs, so the per-job rules all live in that helper.
    /// </summary>
    [Agent("ShadowProtectSPXAgent", "7026B78A-BC43-411C-A1D2-816889A2F5F7", true, Author = "Alex Example",
        Version = "1.0", CreateDate = "08.12.2015", Category = "backup")]
    public class ShadowProtectSPXAgent : GenericAgent
    {
    /// <summary>
    /// One helper instance is shared by execute, getConfigurations and getRemoteData; it keeps no
    /// state between calls apart from its constant database path.
    /// </summary>
    private ShadowProtectSPXFuncs funcs = new ShadowProtectSPXFuncs();
    private static readonly ILog log4 = LogManager.GetLogger(typeof(ShadowProtectSPXAgent));

    /// <summary>
    /// Builds the result in two stages: parameter reading with fallback defaults, then the helper
    /// call. An exception anywhere in between still yields a Critical result with "unknownInitErr"
    /// rather than propagating.
    /// </summary>
    public override Result execute() {
      Result result = new Result("main", 100, base.Guid);
      try {
        // Default threshold of 8 days applies only when the parameter is empty.
        double maxDaysWithoutABackup = 8;
        if (!isParameterEmpty("maxDaysWithoutABackup")) {
          string parsePref = base.Parameter["maxDaysWithoutABackup"];
          // Commas are turned into dots before parsing with the invariant culture, so "1,5" and
          // "1.5" are read as 1.5 under any culture. If parsing fails, TryParse sets the value to 0
          // instead of keeping the default of 8.
          if (parsePref.Contains(",")) {
            parsePref = parsePref.Replace(",", ".");
          }
          double.TryParse(parsePref, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutABackup);
        }
        // bool.TryParse leaves false for any text other than "true" or "false" in any letter case,
        // so a malformed value behaves like the default.
        bool pauseIsError = false;
        if (!isParameterEmpty("pauseIsError")) {
          bool.TryParse(base.Parameter["pauseIsError"], out pauseIsError);
        }
        // Kept as the raw remote-list string; it is split into names inside the helper, and an
        // empty string means every job is checked.
        string selectedJobsRaw = string.Empty;
        try {
          if (!isParameterEmpty("selectedJobs")) {
            selectedJobsRaw = base.Parameter["selectedJobs"];
          }
        } catch (Exception) { }
        // Only the exact string "positive" includes the listed jobs; any other value makes the
        // list an exclusion list.
        string jobMode = "positive";
        try {
          if (!isParameterEmpty("jobMode")) {
            jobMode = base.Parameter["jobMode"];
          }
        } catch (Exception) { }

        // The same Result object is passed in and returned, so values added here and the state set
        // inside the helper are combined.
        result = funcs.getShadowProtectSPXInfo(maxDaysWithoutABackup, pauseIsError, selectedJobsRaw, jobMode, result);
      } catch (Exception exc) {
        log4.Error("ShadowProtect SPX, init funcs", exc);
        result.State = ResultState.Critical;
        result.Message = "An unknown error occured during the initalisation of our ShadowProtect SPX check";
        result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
      }
      // The "summary" value mirrors whatever final state the helper or the catch block left, and
      // is added on both paths.
      result.addValue("summary", new ResultValue(result.State));

      return result;
    }

        /// <summary>
        /// Offers a single configuration only when the SPXService service is registered; a failed
        /// lookup is logged and yields an empty list, so the check is not offered.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations() {
      List<AgentConfiguration> configs = new List<AgentConfiguration>();
      try {
        if (funcs.isInstalled()) {
          AgentConfiguration configuration = new AgentConfiguration(base.AgentType, "ShadowProtect SPX Health", 30);
          configs.Add(configuration);
        }
      } catch (Exception exc) {
        log4.Error("ShadowProtectSPX isInstallable", exc);
      }
      return configs;
    }

        /// <summary>
        /// The information argument is not used. The answer maps each job name to its last backup
        /// time, and any exception from getJobs, such as "SPX database not found!", becomes the
        /// error text.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
      RemoteData rData = new RemoteData();
      try
      {
        Dictionary<string, string> jobs = funcs.getJobs();
        if (jobs.Count == 0)
        {
          rData.setError("No jobs found!");
        }
        else
        {
          foreach (KeyValuePair<string, string> job in jobs)
          {
            rData.addValue(job.Key, job.Value);
          }
        }
      }
      catch (Exception exc)
      {
        log4.Error("ShadowProtect SPX, getJobs remote", exc);
        rData.setError(exc.Message);
      }
      return rData;
    }
    }

    /// <summary>
    /// Dient zum Lesen der Datenbank von Shadowprotect
    /// </summary>
    internal class ShadowProtectSPXFuncs
    {
    /// <summary>
    /// Fixed location of the SPX database under the machine-wide application data folder, for
    /// example C:\ProgramData\StorageCraft\spx\spx.db3 on a default Windows install.
    /// </summary>
    private readonly string DB_PATH = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "StorageCraft\\spx\\spx.db3");
    /// <summary>
    /// Groups events by job name and uses max(jE.ts) as lastBackup. With SQLite's bare-column rule
    /// for max(), the paused, result and info values come from the same row as that newest event,
    /// giving one row per job that describes its latest run.
    /// </summary>
    private const string JOB_INFO = "select j.Name,j.type,j.paused,jE.updated,jE.ts,jE.result,jE.info , max(jE.ts) as lastBackup from job_event jE inner join job j on jE.job_id = j.id    group by j.name";
    /// <summary>
    /// Logs under the agent class's logger name, so helper messages appear alongside the agent's
    /// own.
    /// </summary>
    private static readonly ILog log4 = LogManager.GetLogger(typeof(ShadowProtectSPXAgent));

        /// <summary>
        /// Get backup infos from database
        /// </summary>
        public Result getShadowProtectSPXInfo(double maxDaysWithoutABackup, bool pauseIsError, string selectedJobsRaw, string jobMode, Result result) {
      // The report text is collected here and written to result.Message at the end, even when an
      // early check fails.
      StringBuilder fullOutput = new StringBuilder();
      fullOutput.AppendLine("ShadowProtect SPX Overview");
      fullOutput.AppendLine("----------------------------------------");
      List<string> selectedJobsRawList = new List<string>();
      try {
        // The install and database checks do not return early; they mark the result Critical so
        // that the database section below is skipped.
        if (!isInstalled()) {
          result.State = ResultState.Critical;
          result.addValue("notInstalled", new ResultValue(ResultState.Critical));
          fullOutput.AppendLine("--ERROR: Product is not installed");
        } else if (!File.Exists(DB_PATH)) {
          result.State = ResultState.Critical;
          result.addValue("noDB", new ResultValue(ResultState.Critical));
          fullOutput.AppendLine("--ERROR: We could not find the SPX database! Please contact our support so we can analyze the reasons.");
        }
        // Parsed even after a failed precondition, but the list is used only in the database
        // section.
        selectedJobsRawList = Helpers.OCC.OCCRemoteListParser.parseRemoteList(selectedJobsRaw);
      } catch (Exception exc) {
        log4.Error("ShadowProtect SPX, init funcs", exc);
        result.State = ResultState.Critical;
        fullOutput.AppendLine("An unknown error occured during the initalisation of our ShadowProtect SPX check!");
        result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
      }
      // The database part runs only if the incoming result is still OK after the precondition
      // checks.
      if (result.State == ResultState.OK)
            {
        List<string> jobNames = new List<string>();
        try
        {
          SQLiteConnection conn = new SQLiteConnection("Data Source=" + DB_PATH + ";Version=3;New=False;Compress=True;");
          conn.Open();
          SQLiteCommand command = conn.CreateCommand();
          command.CommandText = JOB_INFO;
          SQLiteDataReader reader = command.ExecuteReader();

          List<ResultValue> jobRValues = new List<ResultValue>();
          int jobsCntAll = 0;
          int jobsCntSelected = 0;
          int jobsCntOk = 0;
          while (reader.Read()) {
            jobsCntAll++;
            string name = reader["name"].ToString();
            // Names are gathered before filtering so that later missing-job and ignored-job
            // reporting can compare the selection with every job in the database.
            if (!jobNames.Contains(name)) {
              jobNames.Add(name);
            }
            // With an empty selection every row is checked. In positive mode, rows not on the list
            // are skipped; in any other mode, rows on the list are skipped.
            if (selectedJobsRawList.Count > 0) {
              if (jobMode == "positive") {
                if (!selectedJobsRawList.Contains(name)) {
                  continue;
                }
              } else {
                if (selectedJobsRawList.Contains(name)) {
                  continue;
                }
              }
            }
            jobsCntSelected++;
            fullOutput.AppendLine("--Check on job " + name);
            ResultValue jobRVal = new ResultValue(ResultState.Undefined);
            jobRVal.addValue("name", name);
            bool isPaused = false;
            bool isJobOk = true;
            try {
              // Only "True" or "False" in any case parse; any other text throws, the exception is
              // swallowed, and the job counts as not paused.
              if (!reader.IsDBNull(reader.GetOrdinal("paused"))) {
                isPaused = bool.Parse(reader["paused"].ToString());
              }
            } catch (Exception) { }
            log4.Debug("jobdate: " + reader["lastBackup"]);
            // Parsed with the current culture; an unparsable date escapes to the outer catch and
            // turns the whole check Critical with "unknownErr".
            DateTime lastBackup = DateTime.Parse(reader["lastBackup"].ToString());
            SPXResult jobResult = SPXResult.Undefined;
            try {
              log4.Debug("RAW result: " + reader["result"].ToString());
              // An empty or non-numeric column leaves Undefined, which the switch below treats as
              // OK. A number outside the enum still casts, for example 7, and falls into the
              // default branch as Critical.
              jobResult = (SPXResult)Int32.Parse(reader["result"].ToString());
            } catch (FormatException) {
              log4.Debug("State is empty, using \"Other\" as state");
            } catch (Exception exc) {
              log4.Debug("Unknown error, using \"Other\" as state", exc);
            }

            // Only OK and Undefined pass. Cancelled, Failed, Other or any unknown code makes the
            // job and the overall result Critical and tries to attach the error text from the info
            // JSON.
            switch (jobResult) {
              case SPXResult.OK:
              case SPXResult.Undefined:
                jobRVal.addValue("jobState", ResultState.OK);
                fullOutput.AppendLine("------OK: Last result is " + jobResult.ToString());
                break;
              default:
                result.State = ResultState.Critical;
                isJobOk = false;
                jobRVal.addValue("jobState", ResultState.Critical);
                fullOutput.AppendLine("------Error: Last result is " + jobResult.ToString());
                try {
                  string jsonField = reader["info"].ToString();
                  string errorInformation = this.getErrorInfoFromDatabase(jsonField);
                  if (!string.IsNullOrEmpty(errorInformation)) {
                    fullOutput.AppendLine("---------MSG: " + errorInformation);
                    jobRVal.addValue("errMsg", errorInformation);
                  }
                } catch (Exception exc) {
                }
                break;
            }
            jobRVal.addValue("jobStateStr", jobResult.ToString());


            // A paused job is always flagged with isPaused, but it fails the job only when
            // pauseIsError is set.
            if (isPaused) {
              jobRVal.addValue("isPaused", 1);
              if (pauseIsError) {
                isJobOk = false;
                result.State = ResultState.Critical;
                jobRVal.addValue("pauseState", ResultState.Critical);
                fullOutput.AppendLine("------Error: Job is paused!!");
              } else {
                jobRVal.addValue("pauseState", ResultState.OK);
                fullOutput.AppendLine("------OK: Job is paused!!");
              }
            } else {
              jobRVal.addValue("pauseState", ResultState.Undefined);
            }
            Math.Round((DateTime.Now - lastBackup).TotalDays, 1);
            // The age limit is delegated to BackupDate.backupValidForTimeSpan using the
            // maxDaysWithoutABackup threshold; a stale backup fails both the job and the whole
            // result.
            if (BackupDate.backupValidForTimeSpan(lastBackup, maxDaysWithoutABackup)) {
              fullOutput.AppendLine("------OK: Last backup is from " + lastBackup.ToString());
              jobRVal.addValue("lBkpDateState", ResultState.OK);
            } else {
              isJobOk = false;
              result.State = ResultState.Critical;
              fullOutput.AppendLine("------Error: Last backup is from " + lastBackup.ToString());
              jobRVal.addValue("lBkpDateState", ResultState.Critical);
            }
            jobRVal.addValue("date", lastBackup.ToString());
            fullOutput.AppendLine();
            jobRValues.Add(jobRVal);
            // A job counts as OK only if its result, its pause state and its backup age all
            // passed.
            if (isJobOk) {
              jobsCntOk++;
            }
          }
          // Close connections to db
          try {
            reader.Close();
            reader = null;
            conn.Close();
            conn = null;
          } catch (Exception exc) {

          }

          // The count includes filtered-out rows, so "noJobs" means the database returned no rows
          // at all, not that the selection matched nothing.
          if (jobsCntAll == 0) {
            result.State = ResultState.Critical;
            result.addValue("noJobs", new ResultValue(ResultState.Critical));
            fullOutput.AppendLine("--ERROR: No jobs found!");
          } else {
            if (jobRValues.Count > 0) {
              ResultValue jobOVVal = null;
              // The overview is Critical as soon as one checked job failed. For example, three
              // checked jobs with two OK give succCnt 2 and a Critical jobInfo.
              if (jobsCntOk != jobRValues.Count) {
                jobOVVal = new ResultValue(ResultState.Critical);
              } else {
                jobOVVal = new ResultValue(ResultState.OK);
              }
              jobOVVal.addValue("succCnt", jobsCntOk);
              jobRValues.ForEach(item => jobOVVal.addValue("items", item));
              result.addValue("jobInfo", jobOVVal);
            }

            StringBuilder jobsIgnoredInfo = new StringBuilder();

            if (selectedJobsRawList.Count > 0) {
              // Counts checked jobs against selected names. For example, a selection of A, B and C
              // with only A and B in the database gives 2 against 3, so the result becomes
              // Critical and C is reported as missing. A name listed twice also makes the counts
              // differ.
              if (jobMode == "positive" && jobsCntSelected != selectedJobsRawList.Count) {
                result.State = ResultState.Critical;
                fullOutput.AppendLine("");
                fullOutput.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");
                foreach (string str in selectedJobsRawList) {
                  log4.Debug("Selected Job check: " + str);
                  if (!jobNames.Contains(str)) {
                    fullOutput.AppendLine("-----------Job: " + str);
                    ResultValue jobIgnVal = new ResultValue(ResultState.Critical);
                    jobIgnVal.addValue("name", str);
                    result.addValue("missJobInfo", jobIgnVal);
                  }
                }
              }
              foreach (string jobFromDb in jobNames) {
                // && binds tighter than ||, so a job is ignored when it is absent from the list in
                // positive mode or present in it in exclusion mode. Ignored jobs are reported as
                // Critical values but do not change result.State.
                if (!selectedJobsRawList.Contains(jobFromDb) && jobMode == "positive" || selectedJobsRawList.Contains(jobFromDb) && jobMode != "positive") {
                  jobsIgnoredInfo.AppendLine("-----------Job: " + jobFromDb);
                  ResultValue jobIgnVal = new ResultValue(ResultState.Critical);
                  jobIgnVal.addValue("name", jobFromDb);
                  result.addValue("ignJobInfo", jobIgnVal);
                }
              }
            }
            try {
              if (!string.IsNullOrEmpty(jobsIgnoredInfo.ToString())) {
                fullOutput.AppendLine();
                fullOutput.AppendLine("--Info: jobs that are ignored due to your selection");
                fullOutput.AppendLine(jobsIgnoredInfo.ToString());
              }
            } catch (Exception exc) {

            }
          }

          fullOutput.AppendLine();
          fullOutput.AppendLine("Service Overview");
          fullOutput.AppendLine("-------------------------------");
          // Service checks run after the job checks, inside the same try, so a database error
          // above skips them.
          List<ServiceController> services = Services.getAutomaticServices(new List<string>() { "SPXService", "VSNAPVSS" }, false);
          int svcCntRunning = 0;
          List<ResultValue> svcRValues = new List<ResultValue>();
          foreach (ServiceController service in services) {
            ResultValue svcRVal = null;
            // Any status other than Running, including StartPending, fails the service and the
            // overall result.
            if (service.Status != ServiceControllerStatus.Running) {
              svcRVal = new ResultValue(ResultState.Critical);
              result.State = ResultState.Critical;
              fullOutput.AppendLine("--ERROR: Service " + service.DisplayName + " state is " + service.Status.ToString());
            } else {
              svcRVal = new ResultValue(ResultState.OK);
              fullOutput.AppendLine("--OK: Service " + service.DisplayName + " state is " + service.Status.ToString());
              svcCntRunning++;
            }
            svcRVal.addValue("svcName", service.ServiceName);
            svcRVal.addValue("dispName", service.DisplayName);
            svcRVal.addValue("svcState", service.Status.ToString());
            svcRValues.Add(svcRVal);
            // Releases the handle of each ServiceController returned by the helper once its values
            // are copied.
            service.Close();
          }
          if (svcRValues.Count > 0) {
            ResultValue svcOVVal = null;
            // As with jobs, a single stopped service makes svcInfo Critical; startCnt holds how
            // many services were running.
            if (svcCntRunning != svcRValues.Count) {
              svcOVVal = new ResultValue(ResultState.Critical);
            } else {
              svcOVVal = new ResultValue(ResultState.OK);
            }
            svcOVVal.addValue("startCnt", svcCntRunning);
            svcRValues.ForEach(item => svcOVVal.addValue("items", item));
            result.addValue("svcInfo", svcOVVal);
          }
        }
        catch (Exception exc)
        {
          log4.Error("ShadowProtect SPX, exec", exc);
          result.State = ResultState.Critical;
          fullOutput.AppendLine("An unknown error occured during the execution of our ShadowProtect SPX check!");
          result.addValue("unknownErr", new ResultValue(ResultState.Critical));
        }
      }
      result.Message = fullOutput.ToString();
      return result;
    }

    /// <summary>
    /// Lists job names with their last backup time rendered in the current culture. A missing
    /// install or database throws a specific message, and any database or date error is logged and
    /// rethrown with a generic one.
    /// </summary>
    public Dictionary<string, string> getJobs()
    {
      Dictionary<string, string> rDict = new Dictionary<string, string>();
      if (!this.isInstalled())
      {
        throw new Exception("SPX is not installed!");
      }
      if (!File.Exists(this.DB_PATH))
      {
        throw new Exception("SPX database not found!");
      }
      try
      {
        SQLiteConnection conn = new SQLiteConnection("Data Source=" + this.DB_PATH + ";Version=3;New=False;Compress=True;");
        conn.Open();
        SQLiteCommand command = conn.CreateCommand();
        command.CommandText = JOB_INFO;
        SQLiteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
          string name = reader["name"].ToString();
          DateTime lastBackup = DateTime.Parse(reader["lastBackup"].ToString());
          // Only the first row per name is kept, which guards against duplicate names if the query
          // ever returns them.
          if (!rDict.ContainsKey(name))
          {
            rDict.Add(name, lastBackup.ToString());
          }
        }
        // Close connections to db
        try {
          reader.Close();
          reader = null;
          conn.Close();
          conn = null;
        } catch (Exception exc) {

        }
      }
      catch (Exception exc)
      {
        log4.Error("ShadowProtect SPX, getting Jobs, sql call", exc);
        throw new Exception("Error receiving jobs from database!");
      }
      return rDict;
    }

    /// <summary>
    /// Pulls the "error" value from the job event's info JSON and appends the warnings, each cut at
    /// its first "&lt;". For example, the warning "Disk low&lt;br/&gt;" becomes "Disk low". Any
    /// parse or cast failure returns whatever was collected so far, so a missing "error" key yields
    /// an empty string.
    /// </summary>
    private string getErrorInfoFromDatabase(string jsonField) {
      string returnInfo = string.Empty;
      try {
        Newtonsoft.Json.Linq.JObject job =
          Newtonsoft.Json.Linq.JObject.Parse(jsonField);
        Newtonsoft.Json.Linq.JValue error = (Newtonsoft.Json.Linq.JValue)job["error"];
        returnInfo = error.Value.ToString();
        Newtonsoft.Json.Linq.JArray warnings = (Newtonsoft.Json.Linq.JArray)job["warnings"];
        if (warnings != null) {
          StringBuilder warnSB = new StringBuilder();
          foreach (Newtonsoft.Json.Linq.JToken tok in warnings) {
            Newtonsoft.Json.Linq.JValue warning = (Newtonsoft.Json.Linq.JValue)tok;
            string warningText = warning.Value.ToString();
            int tagIndex = warningText.IndexOf("<");
            warnSB.AppendLine(tagIndex >= 0 ? warningText.Substring(0, tagIndex) : warningText);
          }
          returnInfo += Environment.NewLine + "Warnings: " + warnSB.ToString();
        }
      } catch (Exception exc) {
      }
      return returnInfo;
    }

        /// <summary>
        /// Installed means the SPXService service exists; lookup errors are swallowed and reported
        /// as not installed.
        /// </summary>
        public bool isInstalled() {
      bool rbool = false;
      try {
        if (Services.IsServiceInstalled("SPXService")) {
          rbool = true;
        }
      } catch (Exception) {
      }
      return rbool;
    }
    }

    /// <summary>
    /// Values for backup results
    /// </summary>
    public enum SPXResult
    {
        OK = 0,
        Cancelled = 1,
        Failed = 2,
        Other = 3,
        /// <summary>
        /// Undefined is the fallback when the result column cannot be parsed, and
        /// getShadowProtectSPXInfo treats it like OK.
        /// </summary>
        Undefined = 999
    }
}
