/*
 * Checks SQL Server Agent jobs through SQL Server Management Objects, reached almost entirely by
 * reflection on the loaded SMO assemblies. getMsSqlTaskInfo connects to the server, walks a
 * snapshot of its jobs, filters them by the selected list and mode, and grades each job on its
 * enabled state, its last outcome and the age of its last run. It records values on the passed
 * Result and builds a text log that becomes the Result's Message. getJobs connects the same way
 * and returns job names with their last-run dates for the selection list. Both fill the same
 * cached assembly fields and copy the job collection through getSMOCollectionFromType.
 */
using log4net;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace QuaneVex.Agents.MsSqlTaskAgent
{
    internal class MsSqlTaskFuncs
    {
        /// <summary>
        /// Logs under the agent class's logger, so entries from both classes share one logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MsSqlTaskAgent));

        // sql objects
        private Assembly sqlConnInf;

        /// <summary>
        /// Assemblies cached on first use by either public method and reused on later calls of the
        /// same instance; the SMO types and enums are then looked up by name from them.
        /// </summary>
        private Assembly sqlSdkSfc;
        private Assembly sqlSMO;
        private Assembly sqlEnum;

        /// <summary>
        /// Runs the full check and returns the passed Result. Every problem is reported by setting
        /// State to Error, adding a named flag value and appending a line to ResultLog, and the
        /// outer catch keeps exceptions from leaving the method. Connecting is only attempted when
        /// the incoming State is Ok, and the job stage only runs if connecting left it Ok.
        /// </summary>
        public Result getMsSqlTaskInfo(string dbServer, string username, string password, bool useWinAuth, double maxDaysWithoutAJob, string selectedJobsRaw,
            string jobMode, bool ignoreNotEnabled, Result result)
        {
            // Collects the readable report. It replaces result.Message at the end, so any Message
            // set earlier on this path is overwritten.
            StringBuilder ResultLog = new StringBuilder();
            List<string> selectedJobs = new List<string>();
            ResultLog.AppendLine("MS SQL Task Overview");
            ResultLog.AppendLine("-----------------------------------------------");
            Object svr = null;
            Object csn = null;
            try
            {
                // When the parsed list is empty, the job filtering below is skipped and every job
                // is checked.
                selectedJobs = OCCRemoteListParser.parseRemoteList(selectedJobsRaw);

                //load assemblies
                try
                {
                    if (sqlConnInf == null)
                    {
                        // typeof makes the runtime load the referenced SMO assemblies; instances
                        // are then created through these Assembly objects by type name.
                        sqlConnInf = typeof(Microsoft.SqlServer.Management.Common.SqlConnectionInfo).Assembly;
                    }
                    if (sqlSdkSfc == null)
                    {
                        sqlSdkSfc = typeof(Microsoft.SqlServer.Management.Sdk.Sfc.SqlRequest).Assembly;
                    }
                    if (sqlSMO == null)
                    {
                        sqlSMO = typeof(Microsoft.SqlServer.Management.Smo.Server).Assembly;
                    }
                    if (sqlEnum == null)
                    {
                        sqlEnum = typeof(Microsoft.SqlServer.Management.Smo.DatabaseStatus).Assembly;
                    }

                    if (result.State == ResultState.Ok)
                    {
                        var serverObj = sqlSMO.GetType("Microsoft.SqlServer.Management.Smo.Server");
                        object[] param = null;
                        // With Windows authentication the Server is built from the server name
                        // alone. Without both a username and a password it logs in as the process
                        // identity through LoginSecure; with both, it connects as that Windows
                        // account through the ConnectAsUser properties.
                        if (useWinAuth)
                        {
                            param = new object[] { dbServer };
                            svr = Activator.CreateInstance(serverObj, param);
                            csn = svr.GetType().GetProperty("ConnectionContext").GetValue(svr, null);
                            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                            {
                                csn.GetType().GetProperty("LoginSecure").SetValue(csn, true, null);
                            }
                            else
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(username) && username.Contains("\\"))
                                    {
                                        var userData = username.Split(new string[] { "\\" }, StringSplitOptions.None);
                                        username = userData[1] + "@" + userData[0];
                                    }
                                }
                                catch (Exception)
                                {
                                }

                                csn.GetType().GetProperty("ConnectAsUser").SetValue(csn, true, null);
                                csn.GetType().GetProperty("ConnectAsUserName").SetValue(csn, username, null);
                                csn.GetType().GetProperty("ConnectAsUserPassword").SetValue(csn, password, null);
                            }
                        }
                        else
                        {
                            // SQL authentication: a ServerConnection is built from the server,
                            // login and password and wrapped in a Server, and LoginSecure is
                            // switched off so that the SQL login is used.
                            param = new object[] { dbServer, username, password };
                            var svrcServerConnection = serverObj;
                            var clsCon = sqlConnInf.GetType("Microsoft.SqlServer.Management.Common.ServerConnection");
                            var connection = Activator.CreateInstance(clsCon, param);

                            param = new object[] { connection };
                            svr = Activator.CreateInstance(svrcServerConnection, param);
                            csn = svr.GetType().GetProperty("ConnectionContext").GetValue(svr, null);
                            csn.GetType().GetProperty("LoginSecure").SetValue(csn, false, null);
                        }
                        try
                        {
                            // Connect is looked up on the connection context's runtime type and
                            // invoked on csn, which is that same context. A failure here only
                            // marks the result, and the State check further down then skips the
                            // job stage.
                            var Connect = svr.GetType().GetProperty("ConnectionContext").GetValue(svr, null).GetType().GetMethod("Connect");
                            Connect.Invoke(csn, null);
                        }
                        catch (Exception ex)
                        {
                            log4.Error("MsSql Health funcs connect", ex);
                            result.State = ResultState.Error;
                            ResultLog.AppendLine("Could not establish connection with the given instance and server/username/password combination");
                            result.addValue("connectFail", new ResultValue(ResultState.Error));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures while creating the server objects, such as a type that
                    // cannot be found. csn may already be set by then and is still disconnected at
                    // the end.
                    log4.Debug("MSSqlTask Error while initializing connection...", ex);
                    result.State = ResultState.Error;
                    ResultLog.AppendLine("An unknown error occured during the initialisation of the MS SQL Task Check");
                    result.addValue("sqlInitError", new ResultValue(ResultState.Error));
                }

                if (result.State == ResultState.Ok)
                {
                    try
                    {
                        // The job stage requires an open connection. If IsOpen is false, nothing
                        // is checked, no job value is added and State stays as it was.
                        var csOpen = (bool)svr.GetType().GetProperty("ConnectionContext").GetValue(svr, null).GetType().GetProperty("IsOpen").GetValue(csn, null);
                        if (csOpen)
                        {
                            Object jobs = null;
                            try
                            {
                                // Reading JobServer fails on editions without the job agent. Any
                                // other exception here sets Error and leaves jobs null, which
                                // means no job is checked.
                                jobs = svr.GetType().GetProperty("JobServer").GetValue(svr, null);
                            }
                            catch (Exception ex)
                            {
                                // Property reads through reflection wrap the SMO exception in a
                                // TargetInvocationException, so the inner exception's type name is
                                // what identifies an edition without job support.
                                if (ex.InnerException != null && ex.InnerException.GetType().Name == "UnsupportedFeatureException")
                                {
                                    result.State = ResultState.Error;
                                    ResultLog.AppendLine("--ERROR: SQL Jobs are not supported in this server version! ( Are you using just an SQL Express server? )");
                                    result.addValue("sqlNotSupp", new ResultValue(ResultState.Error));
                                }
                                else
                                {
                                    log4.Debug("MSSqlTask, error while reading job server", ex);
                                    result.State = ResultState.Error;
                                    ResultLog.AppendLine("Could not read job status information");
                                    result.addValue("jobStatErr", new ResultValue(ResultState.Error));
                                }
                            }
                            if (jobs != null)
                            {
                                Type job = sqlSMO.GetType("Microsoft.SqlServer.Management.Smo.Agent.Job");

                                // Jobs is copied into a Job array first, so the loop runs over a
                                // snapshot of the collection taken at this point.
                                var jobEnum = getSMOCollectionFromType(jobs, job, "Jobs");

                                // foundJobs collects every job name on the server, filtered ones
                                // included, for the missing and ignored listings. jobResults holds
                                // only the checked jobs, and succCnt counts the checked jobs that
                                // passed all three tests.
                                List<string> foundJobs = new List<string>();

                                int succCnt = 0;

                                List<ResultValue> jobResults = new List<ResultValue>();

                                foreach (var item in jobEnum)
                                {
                                    // bRV stays true only if the job passes all three tests below;
                                    // each failing test also sets the overall State to Error.
                                    bool bRV = true;
                                    string jobName = item.GetType().GetProperty("Name").GetValue(item, null).ToString();
                                    foundJobs.Add(jobName);

                                    // Filtering by mode: "positive" checks only the selected jobs,
                                    // and any other mode value checks every job except the
                                    // selected ones. Names match exactly and case-sensitively.
                                    if (selectedJobs.Count > 0)
                                    {
                                        if (jobMode == "positive")
                                        {
                                            if (!selectedJobs.Contains(jobName))
                                            {
                                                log4.Debug("ignored, not found in selectedJobs: " + selectedJobs.Count);
                                                continue;
                                            }
                                        }
                                        else if (selectedJobs.Contains(jobName))
                                        {
                                            log4.Debug("ignored, found in selectedJobs: " + selectedJobs.Count);
                                            continue;
                                        }
                                    }

                                    // These values are read by reflection on each Job. ToLocalTime
                                    // below treats LastRunDate as UTC unless its Kind is Local.
                                    bool isEnabled = (bool)item.GetType().GetProperty("IsEnabled").GetValue(item, null);
                                    DateTime lastRunDateUtc = (DateTime)item.GetType().GetProperty("LastRunDate").GetValue(item, null);
                                    Object jobState = item.GetType().GetProperty("LastRunOutcome").GetValue(item, null);
                                    string jobRuntimeState = item.GetType().GetProperty("State").GetValue(item, null).ToString();

                                    ResultValue jobResultValue = new ResultValue(ResultState.Informational);

                                    ResultLog.AppendLine("---" + "Check on Job " + jobName);
                                    // A disabled job is recorded with disabled set to 1. With
                                    // ignoreNotEnabled it is only informational; otherwise it
                                    // fails both the job and the whole check.
                                    if (!isEnabled)
                                    {
                                        jobResultValue.addValue("disabled", 1);
                                        if (ignoreNotEnabled)
                                        {
                                            ResultLog.AppendLine("------" + "INFO: Job is disabled");
                                            jobResultValue.addValue("ignState", ResultState.Informational);
                                        }
                                        else
                                        {
                                            result.State = ResultState.Error;
                                            ResultLog.AppendLine("------" + "ERROR: Job is disabled");
                                            jobResultValue.addValue("ignState", ResultState.Error);
                                            bRV = false;
                                        }
                                    }
                                    else
                                    {
                                        jobResultValue.addValue("disabled", 0);
                                        ResultLog.AppendLine("------" + "OK: Job is enabled");
                                        jobResultValue.addValue("ignState", ResultState.Ok);
                                    }

                                    // The last outcome is parsed as the SMO CompletionResult enum
                                    // and compared with Failed, Cancelled and Unknown. Any of
                                    // these fails the job, and any other outcome passes.
                                    var completionRes = sqlEnum.GetType("Microsoft.SqlServer.Management.Smo.Agent.CompletionResult");

                                    if (Enum.Parse(completionRes, jobState.ToString(), true).Equals(Enum.Parse(completionRes, "Failed ", true))
                                       || Enum.Parse(completionRes, jobState.ToString(), true).Equals(Enum.Parse(completionRes, "Cancelled ", true))
                                       || Enum.Parse(completionRes, jobState.ToString(), true).Equals(Enum.Parse(completionRes, "Unknown ", true)))
                                    {
                                        result.State = ResultState.Error;
                                        ResultLog.AppendLine("------" + "ERROR: Last job result is " + jobState);
                                        jobResultValue.addValue("jobState", ResultState.Error);
                                        bRV = false;
                                    }
                                    else
                                    {
                                        ResultLog.AppendLine("------" + "OK: Last job result is " + jobState);
                                        jobResultValue.addValue("jobState", ResultState.Ok);
                                    }

                                    // Age in days, rounded to one decimal. A run 12.04 days ago
                                    // gives 12.0, which passes the default limit of 12, while
                                    // 12.06 days gives 12.1 and fails. With a limit of 0, any age
                                    // that rounds above 0.0 fails.
                                    double diffLRunnTimeNow = Math.Round((DateTime.Now - lastRunDateUtc.ToLocalTime()).TotalDays, 1);

                                    if (diffLRunnTimeNow > maxDaysWithoutAJob)
                                    {
                                        result.State = ResultState.Error;
                                        ResultLog.AppendLine("------" + "ERROR: Last runtime is " + lastRunDateUtc.ToLocalTime() + " ( " + diffLRunnTimeNow + " days)");
                                        jobResultValue.addValue("lastRuntimeState", ResultState.Error);
                                        bRV = false;
                                    }
                                    else
                                    {
                                        ResultLog.AppendLine("------" + "OK: Last runtime is " + lastRunDateUtc.ToLocalTime() + " ( " + diffLRunnTimeNow + " days)");
                                        jobResultValue.addValue("lastRuntimeState", ResultState.Ok);
                                    }

                                    jobResultValue.addValue("name", jobName);
                                    // The raw LastRunDate text is stored here, while the log lines
                                    // above show the local-time conversion.
                                    jobResultValue.addValue("lastRunTime", lastRunDateUtc.ToString());
                                    jobResultValue.addValue("lrunTimeDaysAgo", diffLRunnTimeNow);
                                    jobResultValue.addValue("jobStateStr", jobState.ToString());

                                    if (bRV)
                                    {
                                        succCnt++;
                                    }

                                    jobResults.Add(jobResultValue);
                                }

                                // Raised when filtering left no job to check, for example a
                                // positive selection that matches no job or a server without any
                                // jobs.
                                if (jobResults.Count == 0)
                                {
                                    ResultLog.AppendLine("--" + "ERROR: No job has been checked, please review your job selection!");
                                    result.State = ResultState.Error;
                                    result.addValue("noJobSel", new ResultValue(ResultState.Error));
                                }

                                if (jobResults.Count > 0)
                                {
                                    ResultValue jobOOValue = null;

                                    StringBuilder ignoredJobsSB = new StringBuilder();

                                    // The aggregated value is Error as soon as one checked job
                                    // failed or, in positive mode, a selected job is missing. The
                                    // missing and ignored listings are only produced in that case.
                                    if (succCnt == jobResults.Count && !(jobMode == "positive" && selectedJobs.Count > 0 && jobResults.Count != selectedJobs.Count))
                                    {
                                        jobOOValue = new ResultValue(ResultState.Ok);
                                    }
                                    else
                                    {
                                        // Example: in positive mode with three selected jobs, of
                                        // which two exist and pass, succCnt is 2 and equals the
                                        // two checked jobs. But 2 differs from the 3 selected, so
                                        // the aggregated value is Error and the absent job is
                                        // listed.
                                        jobOOValue = new ResultValue(ResultState.Error);

                                        // A count mismatch in positive mode is treated as missing
                                        // jobs. Each selected name that is not in foundJobs is
                                        // added as a missJobInfo value and a log line.
                                        if (jobMode == "positive" && jobResults.Count != selectedJobs.Count)
                                        {
                                            result.State = ResultState.Error;
                                            ResultLog.AppendLine("");
                                            ResultLog.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");
                                            result.addValue("missJobHead", new ResultValue(ResultState.Error));

                                            foreach (var selItm in selectedJobs)
                                            {
                                                if (!foundJobs.Contains(selItm))
                                                {
                                                    ResultValue currMissJobRV = new ResultValue(ResultState.Error);
                                                    currMissJobRV.addValue("name", selItm);
                                                    result.addValue("missJobInfo", currMissJobRV);
                                                    ResultLog.AppendLine("-----------" + "Job: " + selItm);
                                                }
                                            }
                                        }

                                        // Lists the jobs the filter skipped, as ignJobInfo values
                                        // and as log lines that are printed after the job details.
                                        foreach (var fItm in foundJobs)
                                        {
                                            if ((!selectedJobs.Contains(fItm) && jobMode == "positive")
                                               || (selectedJobs.Contains(fItm) && jobMode != "positive"))
                                            {
                                                ResultValue currIgnJobRV = new ResultValue(ResultState.Informational);
                                                currIgnJobRV.addValue("name", fItm);
                                                result.addValue("ignJobInfo", currIgnJobRV);
                                                ignoredJobsSB.AppendLine("-----------" + "Job: " + fItm);
                                            }
                                        }
                                    }

                                    // Every checked job is attached under the repeated key items,
                                    // whatever its own outcome, together with the success count.
                                    jobOOValue.addValue("succCnt", succCnt);
                                    jobResults.ForEach((items) => jobOOValue.addValue("items", items));
                                    result.addValue("jobInfo", jobOOValue);

                                    if (!string.IsNullOrEmpty(ignoredJobsSB.ToString()))
                                    {
                                        ResultLog.AppendLine();
                                        ResultLog.AppendLine("--" + "Info: jobs that are ignored due to your selection");
                                        ResultLog.AppendLine(ignoredJobsSB.ToString());
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached when reading or grading a job throws. An inner
                        // ExecutionFailureException sets Error and gets permJobDenied when its
                        // message shows a denied permission or a failed login; otherwise it gets
                        // jobStatErr.
                        var clsAERR = sqlConnInf.GetType("Microsoft.SqlServer.Management.Common.ExecutionFailureException");
                        var clsSMERR = sqlConnInf.GetType("Microsoft.SqlServer.Management.Smo.UnsupportedFeatureException");
                        if (ex.InnerException != null)
                        {
                            log4.Debug("MSSqlTask, error during logic...,probably no rights", ex);
                            if (ex.InnerException.GetType() == clsAERR)
                            {
                                result.State = ResultState.Error;
                                if (ex.InnerException.Message.ToString().Contains("permission was denied") || ex.InnerException.Message.ToString().Contains("Fehler bei der Anmeldung"))
                                {
                                    result.addValue("permJobDenied", new ResultValue(ResultState.Error));
                                    ResultLog.AppendLine("Access denied while trying to read job status. Please use this sensor with the sa user or start the Sensorhub service as an domain administrator!");
                                }
                                else
                                {
                                    result.addValue("jobStatErr", new ResultValue(ResultState.Error));
                                    ResultLog.AppendLine("Could not read job status information");
                                }
                            }
                            if (ex.InnerException.GetType().Name == "System.Exception")
                            {
                                result.State = ResultState.Error;
                                if (ex.Message.ToString().Contains("permission was denied") || ex.Message.ToString().Contains("Fehler bei der Anmeldung"))
                                {
                                    result.addValue("permJobDenied", new ResultValue(ResultState.Error));
                                    ResultLog.AppendLine("Access denied while trying to read job status. Please use this sensor with the sa user or start the Sensorhub service as an domain administrator!");
                                }
                                else
                                {
                                    result.addValue("jobStatErr", new ResultValue(ResultState.Error));
                                    ResultLog.AppendLine("Could not read job status information");
                                }
                            }
                        }
                        else
                        {
                            // An exception without an inner one is only logged, and State stays at
                            // whatever the job loop had set.
                            log4.Error("MS SQL, job exception", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Last resort for anything thrown outside the inner handlers, such as the
                // selection parser. The Message set here is replaced by the log text below.
                log4.Debug("MS SQL Task sensor, unknown err", ex);
                result.Message = "An unknown error occured during the execution of our MS SQL Task Check!";
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            // The connection is closed whenever a connection context was created, even after
            // errors; a failing Disconnect is only logged.
            if (csn != null)
            {
                try
                {
                    csn.GetType().GetMethod("Disconnect", Type.EmptyTypes).Invoke(csn, null);
                }
                catch (Exception ex)
                {
                    log4.Debug("MSSqlTask disconnect", ex);
                }
            }

            result.Message = ResultLog.ToString();

            return result;
        }

        /// <summary>
        /// Copies an SMO collection property into a new array of collType, sized by the
        /// collection's Count, through its CopyTo method. A Jobs collection with 5 entries, for
        /// example, yields a Job array of length 5. The caller enumerates this fixed copy instead
        /// of the live collection.
        /// </summary>
        private IEnumerable getSMOCollectionFromType(Object baseObj, Type collType, string property)
        {
            var jobProp = baseObj.GetType().GetProperty(property).GetValue(baseObj, null);
            int count = (int)jobProp.GetType().GetProperty("Count").GetValue(jobProp, null);

            Object jobArray = Activator.CreateInstance(collType.MakeArrayType(), new object[] { count });

            var copyToJob = jobProp.GetType().GetMethod("CopyTo");
            copyToJob.Invoke(jobProp, new object[] { jobArray, 0 });
            log4.Debug("Collection count for " + property + " : " + count);
            return (IEnumerable)jobArray;
        }

        /// <summary>
        /// Tries to load the SMO assembly by strong name, newest version first, and returns the
        /// version string of the first one that loads. It returns an empty string when none loads.
        /// </summary>
        private string detectSMO()
        {
            string detectSql = string.Empty;
            try
            {
                Assembly AsSql = Assembly.Load("Microsoft.SqlServer.Smo, Version=13.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                detectSql = "13.0.0.0";
            }
            catch (Exception)
            {
                try
                {
                    Assembly AsSql = Assembly.Load("Microsoft.SqlServer.Smo, Version=12.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                    detectSql = "12.0.0.0";
                }
                catch (Exception)
                {
                    try
                    {
                        Assembly AsSql = Assembly.Load("Microsoft.SqlServer.Smo, Version=11.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                        detectSql = "11.0.0.0";
                    }
                    catch (Exception)
                    {
                        try
                        {
                            Assembly AsSql = Assembly.Load("Microsoft.SqlServer.Smo, Version=10.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                            detectSql = "10.0.0.0";
                        }
                        catch (Exception)
                        {
                            try
                            {
                                Assembly AsSql = Assembly.Load("Microsoft.SqlServer.Smo, Version=9.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                                detectSql = "9.0.0.0";
                            }
                            catch (Exception)
                            {
                                detectSql = string.Empty;
                            }
                        }
                    }
                }
            }

            return detectSql;
        }

        /// <summary>
        /// Returns job names mapped to the text of their LastRunDate, connecting the same way as
        /// getMsSqlTaskInfo. Unlike that method, it reports failures by throwing plain exceptions
        /// whose messages the caller shows as they are.
        /// </summary>
        public Dictionary<string, string> getJobs(string server, string username, string password, bool useWindowsAuth)
        {
            var jobDict = new Dictionary<string, string>();

            //load assemblies
            if (sqlConnInf == null)
            {
                // Same lazy assembly cache as in getMsSqlTaskInfo, so either method may run first.
                sqlConnInf = typeof(Microsoft.SqlServer.Management.Common.SqlConnectionInfo).Assembly;
            }
            if (sqlSdkSfc == null)
            {
                sqlSdkSfc = typeof(Microsoft.SqlServer.Management.Sdk.Sfc.SqlRequest).Assembly;
            }
            if (sqlSMO == null)
            {
                sqlSMO = typeof(Microsoft.SqlServer.Management.Smo.Server).Assembly;
            }
            if (sqlEnum == null)
            {
                sqlEnum = typeof(Microsoft.SqlServer.Management.Smo.DatabaseStatus).Assembly;
            }

            var serverObj = sqlSMO.GetType("Microsoft.SqlServer.Management.Smo.Server");
            object[] param = null;
            Object svr = null;
            Object csn = null;

            // Same choice of authentication as the check: integrated login without full
            // credentials, the given Windows account with them, otherwise a SQL login.
            if (useWindowsAuth)
            {
                param = new object[] { server };
                svr = Activator.CreateInstance(serverObj,
                                               param);
                csn = svr.GetType().GetProperty("ConnectionContext").GetValue(svr, null);
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    csn.GetType().GetProperty("LoginSecure").SetValue(csn, true, null);
                }
                else
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(username) && username.Contains("\\"))
                        {
                            var userData = username.Split(new string[] { "\\" }, StringSplitOptions.None);
                            username = userData[1] + "@" + userData[0];
                        }
                    }
                    catch (Exception)
                    {
                    }

                    csn.GetType().GetProperty("ConnectAsUser").SetValue(csn, true, null);
                    csn.GetType().GetProperty("ConnectAsUserName").SetValue(csn, username, null);
                    csn.GetType().GetProperty("ConnectAsUserPassword").SetValue(csn, password, null);
                }
            }
            else
            {
                param = new object[] { server, username, password };
                var svrcServerConnection = serverObj;
                var clsCon = sqlConnInf.GetType("Microsoft.SqlServer.Management.Common.ServerConnection");
                var connection = Activator.CreateInstance(clsCon, param);

                param = new object[] { connection };
                svr = Activator.CreateInstance(svrcServerConnection, param);
                csn = svr.GetType().GetProperty("ConnectionContext").GetValue(svr, null);
                csn.GetType().GetProperty("LoginSecure").SetValue(csn, false, null);
            }
            try
            {
                var Connect = svr.GetType().GetProperty("ConnectionContext").GetValue(svr, null).GetType().GetMethod("Connect");
                Connect.Invoke(csn, null);
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    log4.Error("MsSql Health funcs connect list", ex.InnerException);
                }

                // The underlying exception is only logged, and callers receive this fixed message.
                throw new Exception("Could not establish connection with the given instance and username/password combination");
            }
            var isOpen = (bool)svr.GetType().GetProperty("ConnectionContext").GetValue(svr, null).GetType().GetProperty("IsOpen").GetValue(csn, null);
            // If the connection is not open, an empty dictionary is returned, which getRemoteData
            // reports as no jobs found.
            if (isOpen)
            {
                try
                {
                    Object jobs = svr.GetType().GetProperty("JobServer").GetValue(svr, null);

                    Type job = sqlSMO.GetType("Microsoft.SqlServer.Management.Smo.Agent.Job");

                    var jobEnum = getSMOCollectionFromType(jobs, job, "Jobs");

                    foreach (var item in jobEnum)
                    {
                        string jobName = item.GetType().GetProperty("Name").GetValue(item, null).ToString();
                        DateTime lastRunDateUtc = (DateTime)item.GetType().GetProperty("LastRunDate").GetValue(item, null);

                        // For duplicate names, the first job's date is kept.
                        if (!jobDict.ContainsKey(jobName))
                        {
                            jobDict.Add(jobName, lastRunDateUtc.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An inner UnsupportedFeatureException means the edition has no job agent. Any
                    // other failure becomes the generic message below.
                    var clsSMERR = sqlConnInf.GetType("Microsoft.SqlServer.Management.Smo.UnsupportedFeatureException");
                    if (ex.InnerException != null && ex.InnerException.GetType().Name == "UnsupportedFeatureException")
                    {
                        throw new Exception("--ERROR: SQL Jobs are not supported in this server version! ( Are you using just an SQL Express server? )");
                    }
                    if (ex.InnerException != null)
                    {
                        log4.Error("MsSql Health funcs job list", ex.InnerException);
                    }
                    throw new Exception("Job Information not available");
                }
            }

            return jobDict;
        }
    }
}
