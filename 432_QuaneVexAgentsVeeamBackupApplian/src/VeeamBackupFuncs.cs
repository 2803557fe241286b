/*
 * Queries a backup server's REST API over HTTPS and turns its jobs, sessions, malware detections,
 * managed-server update states and license dates into a Result. The Result gets a tree of
 * ResultValue entries plus a plain-text report. getVeeamBackupApplianceStatus drives the whole
 * check: it first calls refreshLoginToken, which stores a bearer token and its expiry in the token
 * field, then calls the get* helpers in a fixed order. Every helper goes through
 * executeGETRequest, which reads that token, so login must come first. executeGETRequest returns
 * an empty string on failure, and the helpers treat that as no data. The existentJobs field is
 * never cleared, so job names gathered by one call stay on the instance for later calls.
 */
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;

namespace QuaneVex.Agents.VeeamBackupApplianceAgent
{

    /// <summary>
    /// Class that implements the logic to get all important backup information, such as jobs, licenses ... from a veeam remote machine.
    /// </summary>
    public class VeeamBackupFuncs
    {
        /// <summary>
        /// The API version which we are on working on
        /// </summary>
        private string usedAPIVersion = "1.3-rev2";

        /// <summary>
        /// Filled into the {1} slot of BASE_URL, so every GET route sits under /api/v1 on the
        /// server.
        /// </summary>
        private string usedURLVersion = "1";

        /// <summary>
        /// The base-url that is used to communicate with server.
        /// </summary>
		private string BASE_URL = "https://{0}:{2}/api/v{1}";

        /// <summary>
        /// The login URL that is used to communicate with server.
        /// </summary>
        private string LOGIN_URL = "https://{0}:{1}/api";

        /// <summary>
        /// The token obejct that is obtained after logging in
        /// </summary>
        LoginToken token;

        /// <summary>
        /// A list of existent jobs (to do syntax checking for the input
        /// </summary>
        List<String> existentJobs = new List<String>();

        /// <summary>
        /// The cookie container that is required for login process
        /// </summary>
        CookieContainer cookieCont;

        /// <summary>
        /// The logger of this class
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(VeeamBackupApplianceAgent));

        /// <summary>
        /// The default constructor of this class.
        /// </summary>
        public VeeamBackupFuncs()
        {
            //no super constructor to call
        }

        /// <summary>
        /// This function gets all necessary information from the veeam REST API
        /// </summary>
        /// <param name="config">The (command-line-configuration</param>
        /// <param name="result">Here we are gonna store our results of this agent execution</param>
        /// <returns>A result object which will hold our results (jobs etc.)</returns>
		public Result getVeeamBackupApplianceStatus(VeeamConfig config, Result result)
        {
            // Collects the human-readable report section by section. It is assigned to
            // result.Message after all checks have run, so every check appends its lines here
            // rather than writing the message itself.
            StringBuilder stringBu = new StringBuilder();
            stringBu.AppendLine("Veeam Backup Appliance Overview");
            stringBu.AppendLine("---------------------------------------");

            //1. Create list of selected jobs
            List<String> selectedJobsList = OCCRemoteListParser.parseRemoteList(config.SelectedJobsRAW);

            //2. Try to login to provide us our access token;
            try
            {
                // refreshLoginToken catches its own exceptions and leaves token null, so the null
                // check below is the usual failure signal. The inner catch covers anything that
                // still escapes the login. The outer catch covers anything thrown while that
                // failure is being reported.
                try
                {
                    // Reuses the stored token while it has not expired; otherwise it posts the
                    // credentials again and replaces the token field.
                    refreshLoginToken(config.Host, config.Port, config.Username, config.Password);

                    // A null token means the login produced no usable response. Marking the result
                    // Critical also skips every later check, because they run only while the state
                    // is still OK.
                    if (token == null)
                    {
                        result.State = ResultState.Critical;
                        result.addValue("credErr", new ResultValue(ResultState.Critical));
                        log4.Debug("Login error occured");
                        stringBu.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                    }
                }
                catch (Exception e)
                {
                    // Reported the same way as a null token, so the user sees one login message
                    // whichever way the login failed.
                    log4.Debug("Login error occured" , e);
                    stringBu.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");

                    result.State = ResultState.Critical;
                    result.addValue("credErr", new ResultValue(ResultState.Critical));
                }
            }
            catch (Exception e)
            {
                // Reached only if the login error handling itself throws. It gets a separate
                // result key so the two failure kinds can be told apart.
                result.State = ResultState.Critical;
                log4.Error("VeeamAppliance init failure", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));

                // The report then holds only the header and this line, because the OK gate below
                // is closed.
                stringBu.AppendLine("--An unknown error occured during the initialisation of our Veeam Backup appliance check");
            }

            //3. If we are able to login, we can continue
            if (result.State == ResultState.OK)
            {
                //3.1. Get veeam version
                VeeamVersion veeamVersionInst = getVeeamVersion(config.Host, config.Port);

                // getVeeamVersion leaves VersionString empty or unset when the serverInfo call
                // fails. The version entry is therefore only added when a build number actually
                // came back.
                if(!String.IsNullOrEmpty(veeamVersionInst.VersionString))
                {
                    stringBu.AppendLine("Version: " + veeamVersionInst.VersionString);
                    ResultValue resultVers = new ResultValue(ResultState.Info);
                    resultVers.addValue("vers", veeamVersionInst.VersionString);
                    result.addValue("versionInfo", resultVers);
                }

                //3.2. Prepare jobs
                int succJobCnt = 0;
                // Counts evaluated jobs with a status or age error. succJobCnt counts the rest, so
                // the two always add up to the number of evaluated jobs.
                int totErrCnt = 0;

                // Text list of jobs outside the selection. It is appended to the end of the report
                // only when it is non-empty.
                StringBuilder ignoredJobs = new StringBuilder();
                // Holds job ids, not names, of jobs skipped by the selection filter or lacking
                // backup health check. The Contains checks below keep each id in it only once.
                List<String> ignoredJobList = new List<String>();

                try
                {
                    //Get backup jobs and iterate them
                    List<VeeamJob> vJobs = getVeeamJobs(config.Host, config.Port, true, config.IncludeSpecialJobs);
                    
                    // Counts jobs that passed both the disabled check and the selection filter. In
                    // positive mode it is compared with the number of selected names after the
                    // loop.
                    int allowedJobCnt = 0;

                    // Disabled jobs are collected here instead of being evaluated. They get their
                    // own section and their own alert setting.
                    List<ResultValue> disabledJobList = new List<ResultValue>();
                    List<ResultValue> specialJobList = new List<ResultValue>();

                    StringBuilder specialJobSbLongText = new StringBuilder();

                    foreach (VeeamJob vJob in vJobs)
                    {
                        // Every name is recorded before any filtering, disabled jobs included.
                        // This lets the missing-job and ignored-job reports below compare the
                        // selection against everything the server returned.
                        if (!existentJobs.Contains(vJob.Name))
                        {
                            existentJobs.Add(vJob.Name);
                        }

                        // Disabled jobs bypass the selection filter and all status and age checks.
                        // Only their name is kept, for the Disabled Job Overview.
                        if (vJob.IsDisabled)
                        {
                            ResultValue disabledJobVal = new ResultValue(ResultState.Info);
                            stringBu.AppendLine("---JOB:" + vJob.Name);
                            disabledJobVal.addValue("jobname", vJob.Name);
                            disabledJobList.Add(disabledJobVal);
                            continue;
                        }

                        //Check for job mode and filter the jobs
                        if (selectedJobsList.Count > 0)
                        {
                            // Selection matches on job name. In positive mode only the listed
                            // names are checked; any other JobMode value treats the list as
                            // exclusions. Example: with the list {A} and jobs A and B, positive
                            // mode checks A and skips B, while any other mode checks B and skips
                            // A.
                            if (config.JobMode == "positive")
                            {
                                if (!selectedJobsList.Contains(vJob.Name))
                                {
                                    if (!ignoredJobList.Contains(vJob.Id.ToString()))
                                    {
                                        ignoredJobList.Add(vJob.Id.ToString());
                                    }
                                    continue;
                                }
                            }
                            else
                            {
                                if (selectedJobsList.Contains(vJob.Name))
                                {
                                    if (!ignoredJobList.Contains(vJob.Id.ToString()))
                                    {
                                        ignoredJobList.Add(vJob.Id.ToString());
                                    }
                                    continue;
                                }
                            }
                        }

                        // From here on the job counts as evaluated and ends in exactly one of
                        // succJobCnt or totErrCnt.
                        allowedJobCnt++;
                        bool hasError = false;

                        // A job without backup health check is still evaluated below. Its id is
                        // only recorded in ignoredJobList.
                        if (!vJob.HealthCheckEnabled)
                        {
                            if (!ignoredJobList.Contains(vJob.Id.ToString()))
                            {
                                ignoredJobList.Add(vJob.Id.ToString());
                            }
                        }

                        // Each branch below may replace this with a fresh Info or Critical value.
                        // For that reason the shared keys are added only after the branch has run.
                        ResultValue jobResVal = new ResultValue(ResultState.OK);

                        stringBu.AppendLine("---Job: " + vJob.Name);

                        // A BackupCopy job whose last result is None has no finished run yet. It
                        // is reported as Info instead of failing.
                        if (vJob.LastResult == "None" && vJob.Type == VeeamJobType.BackupCopy.ToString())
                        {
                            stringBu.AppendLine("------INFO: BackupCopy job is currently running, no completed result available");
                            // Info does not set hasError, so this job still counts toward
                            // succJobCnt.
                            jobResVal = new ResultValue(ResultState.Info);
                        }
                        else if (vJob.LastResult != "Success")
                        {
                            // With IgnoreWarnings set, a Warning keeps jobResVal OK and hasError
                            // false. Any other non-Success result makes both the job and the whole
                            // result Critical, including None for job types other than BackupCopy.
                            if (config.IgnoreWarnings && vJob.LastResult == "Warning")
                            {
                                stringBu.AppendLine("------OK: Last status is " + vJob.LastResult + " (ignored)");
                            }
                            else
                            {
                                jobResVal = new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                                hasError = true;
                                stringBu.AppendLine("------ERROR: Last status is " + vJob.LastResult);
                                stringBu.AppendLine("------ERROR: Last message is " + vJob.LastMessage);
                                // The session message is attached only to failing jobs.
                                jobResVal.addValue("msg", vJob.LastMessage);
                            }
                        }
                        else
                            stringBu.AppendLine("------OK: Last status is " + vJob.LastResult);

                        jobResVal.addValue("stateStr", vJob.LastResult.ToString());
                        jobResVal.addValue("name", vJob.Name);

                        //Refresh job state if backup job (not config backup because of retention policy)
                        
                        if ((vJob.LastResult != "None" || vJob.Type != VeeamJobType.BackupCopy.ToString()) && vJob.Type != VeeamJobType.ConfigurationBackup.ToString())
                        {
                            try
                            {
                                // Runs for every job except a BackupCopy that has no result yet
                                // and the configuration backup job, whose LastRun already comes
                                // from its own endpoint. A found date overwrites LastRun, so the
                                // age check below measures the last successful run rather than the
                                // last run with any outcome.
                                DateTime lastTime = getLastSuccessfullBackupDateForJob(config.Host, config.Port, vJob.Id);

                                // MinValue means no successful session was found or the query
                                // failed. In that case the LastRun taken from the session data is
                                // kept.
                                if (lastTime != DateTime.MinValue)
                                {
                                    vJob.LastRun = lastTime;
                                }
                            }
                            catch (Exception e)
                            {
                                // A failed lookup only loses the refinement. The job keeps its
                                // earlier LastRun and is still checked.
                                log4.Debug("Error while updating last runtime", e);
                            }
                        }

                        // DateTime.MinValue is the no-date marker throughout this class and is
                        // shown as N/A.
                        string lastRun = vJob.LastRun != DateTime.MinValue ? vJob.LastRun.ToString() : "N/A";

                        stringBu.AppendLine("------INFO: Last run was " + lastRun);
                        jobResVal.addValue("lastRunStr", lastRun);

                        //3.4 Check date time of last successfull job
                        //Skip date check when: BackupCopy job is currently running (no completed result)
                        if (config.MaxDaysSinceNoBackup != -1)
                        {
                            // Uses the same condition as the running-BackupCopy branch above, so
                            // such a job gets Info for its age as well as its status.
                            bool skipDateCheck = (vJob.LastResult == "None" && vJob.Type == VeeamJobType.BackupCopy.ToString());

                            if (skipDateCheck)
                            {
                                stringBu.AppendLine("------INFO: Last run date check skipped (BackupCopy running, no completed result)");
                                jobResVal.addValue("lastRunState", ResultState.Info.ToString());
                            }
                            else if (!BackupDate.backupValidForTimeSpan(vJob.LastRun, config.MaxDaysSinceNoBackup))
                            {
                                // BackupDate.backupValidForTimeSpan decides whether LastRun lies
                                // within MaxDaysSinceNoBackup days. A false answer counts the job
                                // as failed even when its last status was Success.
                                hasError = true;

                                //Unpositiv result because it's too long ago
                                result.State = ResultState.Critical;
                                // The report line gives only the threshold, not the actual
                                // last-run date; that date was printed just above.
                                stringBu.AppendLine("------Error: ... is older than " + config.MaxDaysSinceNoBackup + " days!!");
                                jobResVal.addValue("lastRunState", ResultState.Critical.ToString());
                            }
                            else
                            {
                                // A MaxDaysSinceNoBackup of -1 instead sends every job to the Info
                                // branch below, so the age check is off.
                                jobResVal.addValue("lastRunState", ResultState.OK.ToString());
                            }
                        } else
                            jobResVal.addValue("lastRunState", ResultState.Info.ToString());

                        //4. Check for 0B size backup if enabled
                        if (config.AlertZeroSizeBackup && vJob.HasZeroSizeLastSession)
                        {
                            // HasZeroSizeLastSession is set only from a session that reported 100
                            // percent progress with 0 transferred bytes. This check makes the
                            // result Critical but does not set hasError, so the job can still
                            // count as successful in succCnt.
                            result.State = ResultState.Critical;
                            stringBu.AppendLine("------ERROR: Backup size is 0!");

                            ResultValue zeroSizeBackupValue = new ResultValue(ResultState.Critical);
                            zeroSizeBackupValue.addValue("jobName", vJob.Name);

                            // sizeInfo is added once for each zero-size job, always under the same
                            // key.
                            result.addValue("sizeInfo", zeroSizeBackupValue);
                        }

                        // Status and age errors both land here, and each evaluated job is counted
                        // once whichever check failed.
                        if (hasError)
                            totErrCnt++;
                        else
                            succJobCnt++;

                        // Collects the ResultValue of every job that got through the filters,
                        // whatever its state.
                        specialJobList.Add(jobResVal);
                    }//4. End foreach

                    ResultValue jobOVVal = null;

                    // Any evaluated job with an error makes the overview Critical. With no
                    // evaluated jobs both counts are zero and the overview is OK, but it is then
                    // not added to the result.
                    if(succJobCnt != specialJobList.Count)
                    {
                        result.State = ResultState.Critical;

                        jobOVVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        jobOVVal = new ResultValue(ResultState.OK);
                    }

                    if (specialJobList.Count > 0)
                    {
                        jobOVVal.addValue("succCnt", succJobCnt);
                        // Each evaluated job's value is added under the repeated items key, in the
                        // order the jobs were returned.
                        specialJobList.ForEach(item => jobOVVal.addValue("items", item));

                        // The job list is published only when at least one job was evaluated.
                        result.addValue("jobList", jobOVVal);
                    }

                    if (selectedJobsList.Count > 0)
                    {
                        if (config.JobMode == "positive")
                        {
                            // In positive mode every listed name is expected to be evaluated.
                            // Example: three names selected but only two matching enabled jobs
                            // gives 2 != 3 and an error. A selected job that exists but is
                            // disabled lowers the count too, yet it is not listed below because
                            // its name is in existentJobs.
                            if(allowedJobCnt != selectedJobsList.Count)
                            {
                                result.State = ResultState.Critical;

                                stringBu.AppendLine("");
                                stringBu.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " 
                                    + Environment.NewLine + " --------Missing jobs found: ");

                                // The header entry is added once; one missJobInfo entry per
                                // missing name follows.
                                result.addValue("missJobHead", new ResultValue(ResultState.Critical));

                                foreach ( String selectedJob in selectedJobsList)
                                {
                                    // Only names the server never returned are listed as missing.
                                    if(!existentJobs.Contains(selectedJob))
                                    {

                                        ResultValue valueNotFound = new ResultValue(ResultState.Critical);
                                        valueNotFound.addValue("name", selectedJob);
                                        result.addValue("missJobInfo", valueNotFound);

                                        stringBu.AppendLine("-----------Job: " + selectedJob);
                                    }
                                }
                                
                            }
                        }

                        // Writes the jobs outside the selection, by name, into ignoredJobs for the
                        // end of the report. Disabled jobs appear here too because existentJobs
                        // holds them.
                        foreach (String existentJob in existentJobs)
                        {
                            if ((!selectedJobsList.Contains(existentJob) && config.JobMode == "positive") ||
                                (selectedJobsList.Contains(existentJob) && config.JobMode != "positive"))
                            {
                                ResultValue disabledJobVal = new ResultValue(ResultState.Info);
                                disabledJobVal.addValue("name", existentJob);
                                result.addValue("ignJobInfo", disabledJobVal);

                                // Goes into ignoredJobs rather than stringBu, so these lines are
                                // printed after the license section.
                                ignoredJobs.AppendLine("-----------Job: " + existentJob);
                            }
                        }

                        
                    }

                    //Check for disabled veeam jobs alerting
                    if (disabledJobList.Count > 0)
                    {
                        stringBu.AppendLine("");
                        stringBu.AppendLine("Disabled Job Overview");
                        stringBu.AppendLine("---------------------------");
                        stringBu.AppendLine(specialJobSbLongText.ToString());

                        ResultValue disabledJobState = null;

                        // AlertDisabledJobs decides whether disabled jobs fail the whole check or
                        // are only listed as Info.
                        if(config.AlertDisabledJobs)
                        {
                            result.State = ResultState.Critical;
                            disabledJobState = new ResultValue(ResultState.Critical);
                        } else
                        {
                            disabledJobState = new ResultValue(ResultState.Info);
                        }

                        // Each disabled job's name entry is added under the repeated items key.
                        disabledJobList.ForEach(items => disabledJobState.addValue("items", items));

                        result.addValue("disablJobs", disabledJobState);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from job retrieval or evaluation ends the job section at that
                    // point. The ransomware, update and license checks below still run.
                    result.State = ResultState.Critical;
                    log4.Error("VeeamAppliance exec failure" , e);
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));

                    stringBu.AppendLine("--An unknown error occured during the execution of our Veeam Backup appliance check");
                }

                //6. Check for malware events
                if (config.AlertRansomwareDetections)
                {
                    try
                    {
                        // Written straight after the job section, with no blank line before the
                        // header.
                        stringBu.AppendLine("Ransomware Detections");
                        stringBu.AppendLine("-----------------------------------------");

                        // getVeeamMalwareEvents already drops false positives and clean or
                        // informative events, so every event returned here can raise an alert.
                        List<VeeamMalwareEvent> malwareEvents = getVeeamMalwareEvents(config.Host, config.Port);

                        int alertCnt = 0;
                        // alertCnt is incremented before the comparison, so at most 9 events get a
                        // ResultValue entry (counts 1 to 9). Every counted event is still written
                        // to the text report.
                        int maxEventDetails = 10;

                        foreach (VeeamMalwareEvent malwareEvent in malwareEvents)
                        {

                            // With RansomwareLevel Infected, Suspicious events are ignored. Any
                            // other level alerts on every event that is left.
                            if (malwareEvent.Severity == "Suspicious" && config.RansomwareLevel == "Infected")
                                continue;

                            alertCnt++;

                            stringBu.AppendLine("---ERROR: Detected malware event for " + malwareEvent.MachineName + " at " + malwareEvent.DetectionTime.ToLocalTime());
                            stringBu.AppendLine("-----Type: " + malwareEvent.Type);
                            stringBu.AppendLine("-----Details: " + malwareEvent.Details);
                            stringBu.AppendLine("-----Sev:" + malwareEvent.Severity);

                            // A single counted event is enough to make the whole result Critical.
                            result.State = ResultState.Critical;

                            if (alertCnt < maxEventDetails)
                            {
                                ResultValue malwareEventVal = new ResultValue(ResultState.Critical);
                                malwareEventVal.addValue("name", malwareEvent.MachineName);
                                malwareEventVal.addValue("date", malwareEvent.DetectionTime.ToLocalTime().ToString());
                                malwareEventVal.addValue("sev", malwareEvent.Severity);
                                malwareEventVal.addValue("details", malwareEvent.Details);
                                result.addValue("malwareEvents", malwareEventVal);
                            }

                        }

                        // Skipped events do not count, so a server with only Suspicious events
                        // under the Infected level reports no detections.
                        if (alertCnt == 0)
                        {
                            result.addValue("noMalwareEvents", new ResultValue(ResultState.OK));
                            stringBu.AppendLine("---OK: No detections found");
                        }
                    }
                    catch (Exception e)
                    {
                        // Uses the same unknownErr key as the job-section failure.
                        result.State = ResultState.Critical;
                        log4.Error("VeeamAppliance exec ransomware failure", e);
                        result.addValue("unknownErr", new ResultValue(ResultState.Critical));

                        stringBu.AppendLine("--An unknown error occured during the analzying of ransomware detections");
                    }
                }

                //7. Check for update availability
                if (config.CheckForUpdates != "NONE")
                {
                    // Any CheckForUpdates value other than NONE turns this section on.
                    stringBu.AppendLine("");
                    stringBu.AppendLine("Update Overview");
                    stringBu.AppendLine("-------------------------------------");

                    List<VeeamUpdate> veeamUpdates = getVeeamUpdates(config.Host, config.Port);

                    // getVeeamUpdates keeps only servers whose update state is not in progress,
                    // installing or not available. An empty list therefore means nothing needs
                    // attention.
                    if(veeamUpdates.Count == 0)
                    {
                        stringBu.AppendLine("---OK: No updates required");
                        result.addValue("noUpd", new ResultValue(ResultState.OK));
                    } else
                    {
                        // Every remaining server is treated as needing an update, and one is
                        // enough to make the result Critical.
                        result.State = ResultState.Critical;
                        foreach (VeeamUpdate veeamUpdate in veeamUpdates)
                        {
                            stringBu.AppendLine("---ERROR: " + veeamUpdate.Name + " update state is: " + veeamUpdate.UpdateState);
                            stringBu.AppendLine("------Type: " + veeamUpdate.Type);

                            ResultValue updateValue = new ResultValue(ResultState.Critical);

                            if (veeamUpdate.IsVBRLinuxAppliance)
                            {
                                stringBu.AppendLine("---IsAppliance");
                                // The isAppl key is present only for entries flagged as a Linux
                                // appliance.
                                updateValue.addValue("isAppl", 1);
                            }
                            updateValue.addValue("name", veeamUpdate.Name);
                            updateValue.addValue("updState", veeamUpdate.UpdateState);
                            updateValue.addValue("type", veeamUpdate.Type);

                            result.addValue("updates", updateValue);
                        }
                    }
                }

                //8. Check license
                if (config.MaxDaysWithoutALicense != -1 || config.MaxDaysWithoutASupport != -1)
                {
                    // The license section runs when either threshold is set. A threshold of -1
                    // only reports its date as Info, with no alert.
                    try
                    {
                        stringBu.AppendLine("");
                        stringBu.AppendLine("License Overview");
                        stringBu.AppendLine("-------------------------------------");

                        VeeamLicense license = getVeeamLicenseInformation(config.Host, config.Port);

                        // The overall value stays Info; the individual outcomes are stored as
                        // keys, and summaryState carries the combined verdict.
                        ResultValue licResVal = new ResultValue(ResultState.Info);

                        bool hadErr = false;

                        // Any status text other than Valid fails, including the Invalid default
                        // used when the status property is missing.
                        if (license.Status != "Valid")
                        {
                            result.State = ResultState.Critical;

                            stringBu.AppendLine("---ERROR: License status is " + license.Status);
                            licResVal.addValue("licState", ResultState.Critical);

                            hadErr = true;
                        }
                        else
                        {
                            licResVal.addValue("licState", ResultState.OK);
                            stringBu.AppendLine("---OK: License status is " + license.Status);
                        }
                        licResVal.addValue("licStateStr", license.Status);

                        // The cast truncates toward zero: an expiry 10.9 days away gives 10, and
                        // one half a day past gives 0. For a MinValue date the difference is
                        // hugely negative, but that value is only printed or compared in branches
                        // where a date exists.
                        int daysLeft = (int)(license.ExpirationDate - DateTime.Now).TotalDays;
                        // licDate is stored in every branch; daysLeft only in the thresholded one.
                        string licDate = license.ExpirationDate != DateTime.MinValue ? license.ExpirationDate.ToString() : "N/A";

                        // With the threshold off, a missing date is only noted. With it on, a
                        // missing date is itself an error.
                        if (config.MaxDaysWithoutALicense == -1)
                        {
                            licResVal.addValue("expState", ResultState.Info);

                            if (license.ExpirationDate == DateTime.MinValue)
                                stringBu.AppendLine("---INFO: No license expiration date available!");
                            else
                                stringBu.AppendLine("---INFO: Expiration date is " + license.ExpirationDate.ToString() + " ( " + daysLeft + " days left )");
                        } else if (license.ExpirationDate == DateTime.MinValue)
                        {
                            result.State = ResultState.Critical;

                            licResVal.addValue("expState", ResultState.Critical);

                            hadErr = true;

                            stringBu.AppendLine("---ERROR: No license expiration date available!");
                        }
                        else
                        {
                            // Example: a threshold of 30 with 30 days left is already Critical
                            // because the comparison is <=, while 31 days left is OK.
                            if (daysLeft <= config.MaxDaysWithoutALicense)
                            {
                                result.State = ResultState.Critical;

                                hadErr = true;

                                //error if licensedate is to low
                                licResVal.addValue("expState", ResultState.Critical);
                                stringBu.AppendLine("---ERROR: Expiration date is " + license.ExpirationDate.ToString() + " ( " + daysLeft + " days left )");
                            }
                            else
                            {
                                licResVal.addValue("expState", ResultState.OK);

                                stringBu.AppendLine("---OK: Expiration date is " + license.ExpirationDate.ToString() + " ( " + daysLeft + " days left )");
                            }

                            // daysLeft is stored only when a threshold was applied and a date
                            // exists.
                            licResVal.addValue("daysLeft", daysLeft);
                        }
                        licResVal.addValue("expDateStr", licDate);

                        // Computed the same way as daysLeft, with the same truncation toward zero.
                        int daysLeftSupport = (int)(license.SupportExpDate - DateTime.Now).TotalDays;
                        string supportDate = license.SupportExpDate != DateTime.MinValue ? license.SupportExpDate.ToString() : "N/A";

                        // Follows the same three-way rule as the license expiry: threshold off,
                        // date missing, or date compared with the threshold.
                        if (config.MaxDaysWithoutASupport == -1)
                        {
                            licResVal.addValue("suppExpState", ResultState.Info);

                            if (license.SupportExpDate == DateTime.MinValue)
                                stringBu.AppendLine("---INFO: No support license expiration date available!");
                            else
                            {
                                // Unlike the license branch, the Info case here also stores the
                                // day count.
                                licResVal.addValue("daysLeftSupport", daysLeftSupport);
                                stringBu.AppendLine("---INFO: Support expiration date is " + license.SupportExpDate.ToString() + " ( " + daysLeftSupport + " days left )");
                            }

                        }
                        else if (license.SupportExpDate == DateTime.MinValue)
                        {

                            result.State = ResultState.Critical;

                            hadErr = true;

                            licResVal.addValue("suppExpState", ResultState.Critical);
                            stringBu.AppendLine("---ERROR: No support license expiration date available!");
                        }
                        else
                        {
                            // Uses the same <= rule as the license date, so the threshold day
                            // itself already alerts.
                            if (daysLeftSupport <= config.MaxDaysWithoutASupport)
                            {
                                result.State = ResultState.Critical;

                                hadErr = true;

                                //error if licensedate is to low
                                licResVal.addValue("suppExpState", ResultState.Critical);
                                stringBu.AppendLine("---ERROR: Support expiration date is " + license.SupportExpDate.ToString()
                                    + " ( " + daysLeftSupport + " days left )");
                            }
                            else
                            {
                                licResVal.addValue("suppExpState", ResultState.OK);

                                stringBu.AppendLine("---OK: Support expiration date is " + license.SupportExpDate.ToString()
                                    + " ( " + daysLeftSupport + " days left )");
                            }

                            licResVal.addValue("daysLeftSupport", daysLeftSupport);
                        }
                        licResVal.addValue("suppExpDateStr", supportDate);

                        // hadErr summarises the status, expiry and support checks. The result
                        // state was already set in each failing branch, so this only decides the
                        // summary entry.
                        if(hadErr)
                        {
                            result.State = ResultState.Critical;
                            licResVal.addValue("summaryState", ResultState.Critical);
                        } else
                        {
                            licResVal.addValue("summaryState", ResultState.OK);
                        }

                        result.addValue("licenseInfo", licResVal);
                    } catch(Exception e)
                    {
                        // The catch itself does not change the result state. A license lookup that
                        // throws is shown as Info rather than as a failure.
                        log4.Debug("VeeamAppliance Following exception in licence check: ", e);
                        stringBu.AppendLine("--INFO: No license information available");

                        result.addValue("noLicInfo", new ResultValue(ResultState.Info));
                    }
                }

                // Ignored jobs are listed last, after every other section.
                if (!string.IsNullOrEmpty(ignoredJobs.ToString()))
                {
                    stringBu.AppendLine();
                    stringBu.AppendLine("--Info: jobs that are ignored due to your selection");
                    stringBu.AppendLine(ignoredJobs.ToString());
                }
            }

            // Reached on every path that does not throw, including a failed login, where the
            // report holds only the header and the error line.
            result.Message = stringBu.ToString();

            return result;
        }

        /// <summary>
        /// This function is used to refresh / obtain a valid login token
        /// </summary>
        /// <param name="host">The host to connect to</param>
        /// <param name="port">The port to pass</param>
        /// <param name="username">The username to connect with</param>
        /// <param name="password">The password to use</param>
        public void refreshLoginToken(string host, int port, string username, string password)
        {
            // A new login happens when no token is stored or when the current time is past
            // ExpiryDate. Otherwise the stored token is reused and no request is sent.
            bool doLogin = false;

            if (token != null)
            {
                if (DateTime.Now.CompareTo(token.ExpiryDate) > 0)
                {
                    doLogin = true;
                }
            }
            else doLogin = true;

            if (doLogin)
            {
                // Clearing the token first means any failure below leaves it null, which callers
                // treat as a failed login.
                token = null;

                try
                {

                    // LOGIN_URL has only host and port slots, so the token endpoint is
                    // /api/oauth2/token, outside the versioned base used by executeGETRequest.
                    HttpWebRequest waReq = (HttpWebRequest)WebRequest.Create(String.Format(LOGIN_URL, host, port) + "/oauth2/token");

                    // Builds an OAuth2 password-grant body in form encoding, URL-encoding the
                    // password value.
                    String postData = "grant_type=password";
                    postData += "&username=" + username;
                    postData += "&password=" + HttpUtility.UrlEncode(password);

                    // The logged body contains the grant type and username but not the password.
                    log4.Debug("POST: grant_type=password&username=" + username);

                    // ContentLength must match the ASCII byte count of the body, so it is taken
                    // from the encoded array.
                    var data = Encoding.ASCII.GetBytes(postData);

                    waReq.Method = "POST";
                    waReq.ContentType = "application/x-www-form-urlencoded";
                    waReq.ContentLength = data.Length;
                    // The same API version header is sent on login and on every GET request.
                    waReq.Headers.Add("x-api-version", usedAPIVersion);

                    // Each login starts with an empty cookie container, which is kept in
                    // cookieCont afterwards.
                    waReq.CookieContainer = new CookieContainer();

                    using (var stream = waReq.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }

                    String json = String.Empty;

                    using (HttpWebResponse response = (HttpWebResponse)waReq.GetResponse())
                    using (StreamReader jsonRead = new StreamReader(response.GetResponseStream()))
                    {
                        json = jsonRead.ReadToEnd();
                    }

                    // An empty body leaves token null, as does any failed login.
                    if (!string.IsNullOrEmpty(json))
                    {
                        JObject jsonObj = JObject.Parse(json);

                        // Both values are read through hard JValue casts. A missing property
                        // throws, lands in the general catch and leaves token null.
                        string accessToken = ((JValue)jsonObj["access_token"]).Value.ToString();
                        // The value read into refreshToken is expires_in, a lifetime in seconds.
                        string refreshToken = ((JValue)jsonObj["expires_in"]).Value.ToString();

                        token = new LoginToken();
                        token.AccessToken = accessToken;
                        // Example: expires_in 900 gives an expiry 15 minutes after this line runs,
                        // after which the next call to this method logs in again.
                        token.ExpiryDate = DateTime.Now.AddSeconds(Int32.Parse(refreshToken));
                    }
                    else // Error cass: we shouldnt get a response if we fail
                    {
                        // An empty body logs an empty string here; the token stays null.
                        log4.Debug("LoginJson:" + json);
                    }

                    cookieCont = waReq.CookieContainer;
                }
                catch (WebException we)
                {
                    // HttpWebRequest throws WebException for HTTP error statuses as well as
                    // connection failures. The response body, when there is one, is logged for
                    // diagnosis.
                    log4.Debug("Veeam, Backup login ", we);

                    try
                    {
                        // we.Response is null for connection-level failures; the empty catch
                        // absorbs that case and any read error.
                        using (HttpWebResponse errResp = (HttpWebResponse)we.Response)
                        using (StreamReader sRead = new StreamReader(errResp.GetResponseStream()))
                        {
                            string errText = sRead.ReadToEnd();
                            log4.Debug("LoginErrorJSON: " + errText);
                        }
                    }
                    catch (Exception) { }
                }
                catch (Exception e)
                {
                    log4.Debug("Veeam, Backup Jobs login ", e);
                }
            }
        }

        /// <summary>
        /// This function gets all veeam jobs from the remote veeam version
        /// </summary>
        /// <param name="host">The host to connect to</param>
        /// <param name="port">The port to pass</param>
        /// <param name="inDetail">flag, if detail information, such as the last date or the last results should be get</param>
        /// <returns>A list of veeam jobs</returns>
        public List<VeeamJob> getVeeamJobs(string host, int port, bool inDetail, bool includeSpecialJobs)
        {
            // Without a token nothing is queried and an empty list is returned.
            List<VeeamJob> jobs = new List<VeeamJob>();

            if (token != null)
            {
                // Create request

                string apiRoute = "/jobs/states";
                // Reads one page of at most 200 job states, sorted by name; no further pages are
                // requested.
                string url = executeGETRequest(host, port, apiRoute, "skip=0&limit=200&orderColumn=Name&orderAsc=true");

                //Try to parse json and get result
                if (!string.IsNullOrEmpty(url))
                {
                    var jsonData = JObject.Parse(url);
                    var dataPart = (JArray)jsonData["data"];

                    foreach (var result in dataPart)
                    {
                        VeeamJob job = new VeeamJob();

                        // The ?. calls leave a field null when its property is missing instead of
                        // throwing.
                        job.Id = result["id"]?.ToString();
                        job.Name = result["name"]?.ToString();
                        job.State = result["status"]?.ToString();
                        try
                        {
                            // A missing or unparsable lastRun leaves LastRun unset. The empty
                            // catch keeps one bad date from dropping the job.
                            job.LastRun = DateTime.Parse(result["lastRun"]?.ToString());
                        }
                        catch (Exception) { }
                        job.LastResult = result["lastResult"]?.ToString();
                        job.Type = result["type"]?.ToString();

                        //22.11: for veeam 12.2 we added a list of job types that are actually correctly functional with backup health check
                        if (job.Type == VeeamJobType.VSphereBackup.ToString()
                         || job.Type == VeeamJobType.HyperVBackup.ToString()
                         || job.Type == VeeamJobType.VSphereReplica.ToString()
                         || job.Type == VeeamJobType.CloudDirectorBackup.ToString()
                         || job.Type == VeeamJobType.EntraIDTenantBackup.ToString()
                         || job.Type == VeeamJobType.EntraIDAuditLogBackup.ToString()
                         || job.Type == VeeamJobType.WindowsAgentBackup.ToString()
                         || job.Type == VeeamJobType.LinuxAgentBackup.ToString()
                         || job.Type == VeeamJobType.FileBackup.ToString()
                         || job.Type == VeeamJobType.ObjectStorageBackup.ToString()
                         || job.Type == VeeamJobType.CloudBackupAzure.ToString()
                         || job.Type == VeeamJobType.CloudBackupAWS.ToString()
                         || job.Type == VeeamJobType.CloudBackupGoogle.ToString()
                         || job.Type == VeeamJobType.BackupCopy.ToString()
                         || job.Type == VeeamJobType.Unknown.ToString()
                         || job.Type == VeeamJobType.ProxmoxBackupJob.ToString())
                        {
                            //check if veeam backup health check in advanced settings is enabled
                            var backHealthCheckToken = result["storage"]?["advancedSettings"]?["backupHealth"]?["isEnabled"];
                            // Only jobs whose type is in the list above reach this point; any
                            // other type is never added. The ?[] chain yields null when any level
                            // is missing, which counts as health check disabled.
                            job.HealthCheckEnabled = backHealthCheckToken != null ? (bool)backHealthCheckToken : false;

                            var jobEnableToken = result["isDisabled"];
                            // A missing isDisabled property counts as enabled.
                            job.IsDisabled = jobEnableToken != null ? (bool)jobEnableToken : false;

                            if (inDetail)
                            {
                                try
                                {
                                    //get latest session for job to get additional sub-information
                                    VeeamSession latestSessionForJob = getLatestSessionForJob(host, port, job.Id);

                                    // Session data replaces the listing's values only when the
                                    // session has an end time. Otherwise the job-states values
                                    // stay in place.
                                    if (latestSessionForJob != null)
                                    {
                                        if (latestSessionForJob.EndTime != DateTime.MinValue)
                                        {
                                            // Result, message, session id, run time and the
                                            // zero-size flag all come from the same session, so
                                            // they stay consistent with each other.
                                            job.LastResult = latestSessionForJob.Result;
                                            job.LastMessage = latestSessionForJob.ResultMessage;
                                            job.SessionID = latestSessionForJob.Id;
                                            job.LastRun = latestSessionForJob.EndTime;
                                            job.HasZeroSizeLastSession = latestSessionForJob.IsZeroSize;
                                        }
                                        else
                                        {
                                            log4.Debug("Skipping session for job " + job.Name + " - no endTime (session still running?)");
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failed session lookup keeps the job with its listing
                                    // values rather than dropping it.
                                    log4.Debug("Failed to get latest session data", e);
                                }
                            }

                            jobs.Add(job);
                        }
                    }
                }

                //02/2024: 5.0: Users can optionally get special jobs (SureBackup + Restore (replication) jobs
                //If enabled the agent loads latest sessions and creates a fakeJob of those sessions
                if (includeSpecialJobs)
                {
                    try
                    {
                        apiRoute = "/sessions";
                        // Fetches the 100 most recently ended SureBackup and ReplicaJob sessions,
                        // newest first. Each one becomes a job-shaped entry.
                        url = executeGETRequest(host, port, apiRoute, "limit=100&typeFilter=SureBackup&typeFilter=ReplicaJob&orderColumn=EndTime&orderAsc=false");

                        if (!string.IsNullOrEmpty(url))
                        {
                            var jsonData = JObject.Parse(url);
                            var dataPart = (JArray)jsonData["data"];

                            foreach (var result in dataPart)
                            {
                                var session = new VeeamSession();
                                session.Id = result["id"]?.ToString();
                                session.Name = result["name"]?.ToString();
                                // A session without a result object, or with an unparsable endTime
                                // below, throws here. The surrounding catch then stops adding any
                                // further special jobs.
                                session.Result = result["result"]["result"]?.ToString();
                                session.ResultMessage = result["result"]["message"]?.ToString();
                                session.EndTime = DateTime.Parse(result["endTime"]?.ToString());

                                VeeamJob job = new VeeamJob();
                                job.Id = result["jobId"]?.ToString();
                                job.LastRun = session.EndTime;
                                job.Name = session.Name;
                                job.Type = result["sessionType"]?.ToString();
                                job.LastResult = session.Result;
                                job.LastMessage = session.ResultMessage;
                                job.SessionID = session.Id;

                                // Sessions arrive newest first, so the first session seen for a
                                // job id wins and older sessions of the same job are skipped. A
                                // job already returned by the job-states listing is not added
                                // again.
                                if (!jobs.Any(j => j.Id == job.Id))
                                {
                                    if (inDetail)
                                    {
                                        try
                                        {
                                            //Get configuration of those jobs if additional information is detail
                                            string configResult = executeGETRequest(host, port, "/jobs/" + job.Id, string.Empty);

                                            if (!string.IsNullOrEmpty(configResult)) 
                                            {
                                                var configObject = JObject.Parse(configResult);

                                                //check if veeam backup health check in advanced settings is enabled
                                                var backHealthCheckToken = configObject["storage"]?["advancedSettings"]?["backupHealth"]?["isEnabled"];
                                                // Same rule as for regular jobs: a missing value
                                                // means health check disabled and job enabled.
                                                job.HealthCheckEnabled = backHealthCheckToken != null ? (bool)backHealthCheckToken : false;

                                                var jobEnableToken = configObject["isDisabled"];
                                                job.IsDisabled = jobEnableToken != null ? (bool)jobEnableToken : false;
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            log4.Debug("Failed to get latest config data", e);
                                        }
                                    }

                                    // The entry is added even if its configuration lookup failed,
                                    // with the flags left at their defaults.
                                    jobs.Add(job);
                                }
                            }
                        }
                    } catch (Exception e)
                    {
                        log4.Debug("Getting special jobs failed", e);
                    }
                }

                try
                {
                    // The configuration backup is not in the job-states listing and is assembled
                    // separately.
                    VeeamJob configBackupJob = getConfigBackupJob(host, port, inDetail);

                    // Added only if no job already matches its id, its name ignoring case, or
                    // carries the ConfigurationBackup type. This avoids listing the same job twice
                    // when the session queries already returned it.
                    if (configBackupJob != null &&
                        !jobs.Any(j =>
                            (!string.IsNullOrEmpty(configBackupJob.Id) && j.Id == configBackupJob.Id) ||
                            string.Equals(j.Name, configBackupJob.Name, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(j.Type, VeeamJobType.ConfigurationBackup.ToString(), StringComparison.OrdinalIgnoreCase)))
                    {
                        jobs.Add(configBackupJob);
                    }
                }
                catch (Exception e)
                {
                    // A failure here only omits the configuration backup entry; the jobs gathered
                    // so far are still returned.
                    log4.Debug("Getting configuration backup job failed", e);
                }
            }

			return jobs;
		}

		/// <summary>
		/// Builds a job-shaped entry for the configuration backup from /configBackup, then refines
		/// it from the newest ConfigurationBackup session. Returns null when the endpoint gives no
		/// data or when a step outside the inner session lookup throws.
		/// </summary>
		private VeeamJob getConfigBackupJob(string host, int port, bool inDetail)
		{
			VeeamJob job = null;

			try
			{
				string configResult = executeGETRequest(host, port, "/configBackup", string.Empty);

				if (string.IsNullOrEmpty(configResult))
					return null;

				var configObject = JObject.Parse(configResult);

				job = new VeeamJob();
				// This fixed name is used unless the newest session supplies one.
				job.Name = "Backup Configuration Job";
				job.Type = VeeamJobType.ConfigurationBackup.ToString();
				job.HealthCheckEnabled = false;

				var jobEnabledToken = configObject["isEnabled"];
				// A missing or JSON-null isEnabled counts as disabled, the opposite default to the
				// isDisabled flag read for regular jobs.
				bool isEnabled = jobEnabledToken != null && jobEnabledToken.Type != JTokenType.Null && (bool)jobEnabledToken;
				job.IsDisabled = !isEnabled;

				// lastSuccessfulBackup.lastSuccessfulTime seeds LastRun before any session data is
				// applied.
				var lastSuccessfulBackupObj = configObject["lastSuccessfulBackup"];
				var lastSuccessfulTimeToken = lastSuccessfulBackupObj?["lastSuccessfulTime"];

				if (lastSuccessfulTimeToken != null && lastSuccessfulTimeToken.Type != JTokenType.Null)
				{
					string lastSuccessfulTime = lastSuccessfulTimeToken.ToString();
					if (!string.IsNullOrEmpty(lastSuccessfulTime))
					{
						try
						{
							job.LastRun = DateTime.Parse(lastSuccessfulTime);
						}
						catch (Exception) { }
					}
				}

				var sessionIdToken = lastSuccessfulBackupObj?["sessionId"];

				if (sessionIdToken != null && sessionIdToken.Type != JTokenType.Null)
				{
					job.SessionID = sessionIdToken.ToString();
				}

				// Try to enrich information with latest session details
				try
				{
					// Asks only for the single newest ConfigurationBackup session by creation
					// time.
					string sessionResult = executeGETRequest(host, port, "/sessions",
						"typeFilter=ConfigurationBackup&orderColumn=CreationTime&orderAsc=false&limit=1");

					if (!string.IsNullOrEmpty(sessionResult))
					{
						var sessionsArray = (JArray)JObject.Parse(sessionResult)["data"];
						// FirstOrDefault gives null for an empty or missing array, which skips the
						// enrichment.
						var latestSession = sessionsArray?.FirstOrDefault();

						if (latestSession != null)
						{
							// Each session field overrides the configuration value only when it is
							// non-empty.
							string sessionName = latestSession["name"]?.ToString();
							if (!string.IsNullOrEmpty(sessionName))
							{
								job.Name = sessionName;
							}

							string jobId = latestSession["jobId"]?.ToString();
							if (!string.IsNullOrEmpty(jobId))
							{
								job.Id = jobId;
							}

							string sessionId = latestSession["id"]?.ToString();
							if (!string.IsNullOrEmpty(sessionId))
							{
								job.SessionID = sessionId;
							}

							var resultToken = latestSession["result"];
							// A missing result object or value becomes None, and a missing message
							// becomes an empty string.
							job.LastResult = resultToken?["result"]?.ToString() ?? VeeamJobResult.None.ToString();
							job.LastMessage = resultToken?["message"]?.ToString() ?? string.Empty;

							string sessionEndTime = latestSession["endTime"]?.ToString();
							if (!string.IsNullOrEmpty(sessionEndTime))
							{
								try
								{
									DateTime parsedSessionTime = DateTime.Parse(sessionEndTime);
									// LastRun only moves forward. A session end time later than
									// the last successful time replaces it; an earlier one is
									// ignored.
									if (parsedSessionTime > job.LastRun)
									{
										job.LastRun = parsedSessionTime;
									}
								}
								catch (Exception) { }
							}

							// A session that is not Stopped and reports None, while a run date is
							// known, is taken as Success rather than as an unfinished run.
							if (!string.Equals(latestSession["state"]?.ToString(), VeeamSessionState.Stopped.ToString(), StringComparison.OrdinalIgnoreCase) &&
								job.LastResult == VeeamJobResult.None.ToString() &&
								job.LastRun != DateTime.MinValue)
							{
								job.LastResult = VeeamJobResult.Success.ToString();
								job.LastMessage = VeeamJobResult.Success.ToString();
							}
						}
					}
				}
				catch (Exception e)
				{
					// A failed session lookup keeps the values taken from /configBackup.
					log4.Debug("Failed to get latest configuration backup session", e);
				}

				// Fallback for when the session lookup failed or found nothing. With a known run
				// date an empty or None result becomes Success; without a date the result is left
				// as it is.
				if (string.IsNullOrEmpty(job.LastResult) || job.LastResult == VeeamJobResult.None.ToString())
				{
					if (job.LastRun != DateTime.MinValue)
					{
						job.LastResult = VeeamJobResult.Success.ToString();
						job.LastMessage = VeeamJobResult.Success.ToString();
					}
					//else leave it as whatever veeam reported instead of defaulting to "None"
				}

				if (string.IsNullOrEmpty(job.Id))
				{
					// Gives the entry a non-empty id for the duplicate check in getVeeamJobs.
					job.Id = "configuration-backup";
				}
			}
			catch (Exception e)
			{
				// Any failure while reading /configBackup drops the configuration backup entry
				// entirely.
				log4.Debug("Veeam, error getting configuration backup job", e);
				return null;
			}

			return job;
		}


		/// <summary>
		/// This function gets the latest session for a specific job - done to get some additional information which are not available via the api/jobs route
		/// </summary>
		/// <param name="host">The host to connect to</param>
		/// <param name="port">The port to pass</param>
		/// <param name="jobID">The id of the job to filter</param>
		/// <returns>Null, if no session was found or some exception occured. A session object if the query succeeded</returns>
        private VeeamSession getLatestSessionForJob(string host, int port, string jobID)
        {
            VeeamSession session = null;

            try
            {
                // Create request

                string apiRoute = "/sessions";
                // Requests up to 10 stopped sessions of this job, newest end time first; jobID is
                // placed straight into the query string.
                string url = executeGETRequest(host, port, apiRoute, "limit=10&jobIdFilter=" + jobID + "&stateFilter=Stopped&orderColumn=EndTime&orderAsc=false");

                //Try to parse json and get result
                if (!string.IsNullOrEmpty(url))
                {
                    var jsonData = JObject.Parse(url);
                    var dataPart = (JArray)jsonData["data"];

                    // Picks the first session that is Stopped, has a result other than None and
                    // has an end time. The filter is repeated on the client, so only finished
                    // sessions with an outcome are used.
                    var result = dataPart.FirstOrDefault(s => s["state"]?.ToString() == VeeamSessionState.Stopped.ToString()
                        && s["result"]?["result"]?.ToString() != VeeamJobResult.None.ToString() && !string.IsNullOrEmpty(s["endTime"]?.ToString()));

                    if (result != null)
                    {
                        string resultJobId = result["jobId"]?.ToString();
                        // The session must belong to the requested job. A mismatch returns null so
                        // no other job's result is attached to this one.
                        if (resultJobId != jobID)
                        {
                            log4.Debug("Session returned for wrong job. Expected " + jobID + ", got " + resultJobId);
                            return null;
                        }

                        session = new VeeamSession();
                        session.Id = result["id"]?.ToString();
                        session.Name = result["name"]?.ToString();
                        session.Result = result["result"]?["result"]?.ToString();
                        session.ResultMessage = result["result"]?["message"]?.ToString();

                        string endTime = result["endTime"]?.ToString();
                        if (!string.IsNullOrEmpty(endTime))
                        {
                            // An unparsable endTime throws into the outer catch, and the method
                            // then returns null.
                            session.EndTime = DateTime.Parse(endTime);
                        }

                        //Try to get zero size info
                        try
                        {
                            var tempDetail = result["progress"];

                            if (tempDetail != null)
                            {
                                string processedStr = tempDetail["transferredSize"]?.ToString();
                                string processedProg = tempDetail["progress"]?.ToString();

                                // Zero size means the session finished at 100 percent but
                                // transferred 0 bytes. Example: transferredSize 0 with progress
                                // 100 sets IsZeroSize; progress 95, or any non-zero byte count,
                                // does not.
                                if (!string.IsNullOrEmpty(processedStr) && !string.IsNullOrEmpty(processedProg))
                                {
                                    long bytes = Int64.Parse(processedStr);
                                    int percent = Int32.Parse(processedProg);

                                    if (bytes == 0 && percent == 100)
                                    {
                                        session.IsZeroSize = true;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A size parse failure keeps the session; it only leaves IsZeroSize
                            // unset.
                            log4.Debug("Detecting size of backup failed for " + session.Name, e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a bad response body, returns null, and the caller then
                // keeps the listing's values.
                log4.Debug("Veeam, error getting latest session", e);
            }

            return session;
        }

        /// <summary>
        /// This function gets the date of the latest successfull backup run for the provided job
        /// </summary>
        /// <param name="host">The host to connect to</param>
        /// <param name="port">The port to pass</param>
        /// <param name="jobID">The id of the job to filter</param>
        /// <returns>DateTime.MinValue, if no session was found or some exception occured. The creation time of the latest successfull session otherwise</returns>
        private DateTime getLastSuccessfullBackupDateForJob(string host, int port, string jobID)
        {
            // MinValue is returned unchanged when no matching session exists or any step fails.
            DateTime latestSuccessDate = DateTime.MinValue;

            try
            {
                // Create request

                string apiRoute = "/sessions";
                // Requests the single newest Success session of the job by creation time.
                string url = executeGETRequest(host, port, apiRoute, "limit=1&jobIdFilter=" + jobID + "&resultFilter=Success&orderColumn=creationTime&orderAsc=false");

                //Try to parse json and get result
                if (!string.IsNullOrEmpty(url))
                {
                    var jsonData = JObject.Parse(url);
                    var dataPart = (JArray)jsonData["data"];

                    // The client-side check also requires Stopped state and an end time. If the
                    // one returned session fails it, no date is returned.
                    var result = dataPart.FirstOrDefault(s => s["state"]?.ToString() == VeeamSessionState.Stopped.ToString()
                        && s["result"]?["result"]?.ToString() == VeeamJobResult.Success.ToString() && !string.IsNullOrEmpty(s["endTime"]?.ToString()));

                    if (result != null)
                    {
                        // creationTime rather than endTime is returned as the date of the
                        // successful run.
                        latestSuccessDate = DateTime.Parse(result["creationTime"]?.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Veeam, error getting latest successfull backup", e);
            }

            return latestSuccessDate;
        }


        /// <summary>
        /// This function gets the license information from the remote veeam version
        /// </summary>
        /// <param name="host">The host to connect to</param>
        /// <param name="port">The port to pass</param>
        /// <returns>A Veeamlicense object with all information</returns>
        private VeeamLicense getVeeamLicenseInformation(string host, int port)
        {
            // When the call returns nothing, the object keeps its default field values.
            VeeamLicense license = new VeeamLicense();

            string apiRoute = "/license";
            string url = executeGETRequest(host, port, apiRoute, string.Empty);

            //Try to parse json and get result
            if (!string.IsNullOrEmpty(url))
            {
                JObject licenseInfo = JObject.Parse(url);

                var licStateToken = licenseInfo["status"];
                // A missing status becomes Invalid, which the caller reports as a license error.
                license.Status = licStateToken != null ? licStateToken.ToString() : VeeamLicenseState.Invalid.ToString();

                // Both dates go through parseLicenseDate and come back in local time, or as
                // MinValue when absent.
                license.ExpirationDate = parseLicenseDate(licenseInfo, "expirationDate");
                license.SupportExpDate = parseLicenseDate(licenseInfo, "supportExpirationDate");
            }

            return license;
        }

        /// <summary>
        /// Looks for the property at the top level first, then under instanceLicenseSummary.
        /// Returns MinValue when it is missing, null, empty or unparsable.
        /// </summary>
        private DateTime parseLicenseDate(JObject licObj, string propertyName)
        {
            var expToken = licObj[propertyName] ?? (JToken)licObj["instanceLicenseSummary"]?[propertyName];

            if (expToken == null || expToken.Type == JTokenType.Null || string.IsNullOrEmpty(expToken.ToString()))
                return DateTime.MinValue;

            // Json.NET may already have turned an ISO date string into a Date token; its value is
            // converted to local time directly.
            if (expToken.Type == JTokenType.Date)
                return expToken.Value<DateTime>().ToLocalTime();

            DateTime parsed;
            // A text date without an offset is read as UTC, normalised to UTC and then converted
            // to local time, so it compares correctly with DateTime.Now. Example: a time of 00:00
            // with no offset becomes 01:00 local on a UTC+1 machine.
            if (DateTime.TryParse(expToken.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
                return parsed.ToLocalTime();

            log4.Debug("Veeam, could not parse license date " + propertyName + ": " + expToken.ToString());
            return DateTime.MinValue;
        }

        /// <summary>
        /// This function gets the malware events if they are enabled and supported on the remote veeam appliance
        /// </summary>
        /// <param name="host">The host to connect to</param>
        /// <param name="port">The port to pass</param>
        /// <returns>A list of malware events</returns>
        private List<VeeamMalwareEvent> getVeeamMalwareEvents(string host, int port)
        {
            // When the call returns nothing, an empty list comes back and the caller reports no
            // detections.
            List<VeeamMalwareEvent> events = new List<VeeamMalwareEvent>();

            string apiRoute = "/malwareDetection/events";
            string url = executeGETRequest(host, port, apiRoute, string.Empty);

            //Try to parse json and get result
            if (!string.IsNullOrEmpty(url))
            {
                var jsonData = JObject.Parse(url);
                var dataPart = (JArray)jsonData["data"];

                foreach (var data in dataPart)
                {
                    VeeamMalwareEvent malwEvent = new VeeamMalwareEvent();

                    var tempDetail = data["state"];
                    // A missing state defaults to Created, and a missing severity to Informative,
                    // which the filter below then skips.
                    malwEvent.State = tempDetail != null ? tempDetail.ToString() : VeeamMalwareState.Created.ToString();

                    tempDetail = data["severity"];
                    malwEvent.Severity = tempDetail != null ? tempDetail.ToString() : VeeamMalwareSeverity.Informative.ToString();

                    // False positives and clean or informative events are dropped before any other
                    // field is read.
                    if (malwEvent.State == VeeamMalwareState.FalsePositive.ToString()
                        || malwEvent.Severity == VeeamMalwareSeverity.Clean.ToString()
                        || malwEvent.Severity == VeeamMalwareSeverity.Informative.ToString())
                        continue;

                    tempDetail = data["detectionTimeUtc"];
                    // A missing detectionTimeUtc becomes MinValue; a present but unparsable one
                    // throws to the caller.
                    malwEvent.DetectionTime = tempDetail != null ? DateTime.Parse(tempDetail.ToString()) : DateTime.MinValue;

                    tempDetail = data["details"];
                    malwEvent.Details = tempDetail != null ? tempDetail.ToString() : string.Empty;

                    tempDetail = data["machine"];

                    // Without a machine object MachineName stays unset. A machine without
                    // displayName gets N/A.
                    if (tempDetail != null)
                    {
                        var machineDetail = tempDetail["displayName"];
                        malwEvent.MachineName = machineDetail != null ? machineDetail.ToString() : "N/A";
                    }

                    events.Add(malwEvent);
                }
            }

            return events;
        }

        /// <summary>
        /// This function gets all available veeam updates (if updates are enabled and possible on this veeam system
        /// </summary>
        /// <param name="host">The host to connect to</param>
        /// <param name="port">The port to pass</param>
        /// <returns>A list of veeam updates</returns>
        public List<VeeamUpdate> getVeeamUpdates(string host, int port)
        {
            List<VeeamUpdate> updates = new List<VeeamUpdate>();

            // Update state is read per managed server, so each entry describes a server rather
            // than an update package.
            string apiRoute = "/backupInfrastructure/managedServers";
            string url = executeGETRequest(host, port, apiRoute, string.Empty);

            //Try to parse json and get result
            if (!string.IsNullOrEmpty(url))
            {
                var jsonData = JObject.Parse(url);
                var dataPart = (JArray)jsonData["data"];

                foreach (var data in dataPart)
                {
                    VeeamUpdate update = new VeeamUpdate();

                    var tempDet = data["updatesState"];
                    // A missing updatesState counts as NotAvailable and is skipped below.
                    update.UpdateState = tempDet != null ? tempDet.ToString() : VeeamUpdateState.NotAvailable.ToString();

                    // Servers still checking, installing or without update data are not reported.
                    // Every other state is kept.
                    if (update.UpdateState == VeeamUpdateState.CheckInProgress.ToString() ||
                        update.UpdateState == VeeamUpdateState.Installing.ToString() ||
                        update.UpdateState == VeeamUpdateState.NotAvailable.ToString())
                        continue;

                    tempDet = data["name"];
                    update.Name = tempDet != null ? tempDet.ToString() : "N/A";

                    tempDet = data["type"];
                    update.Type = tempDet != null ? tempDet.ToString() : VeeamServerType.Unknown.ToString();

                    tempDet = data["isVBRLinuxAppliance"];
                    // Json.NET renders a boolean token as True or False, which Boolean.Parse
                    // accepts.
                    update.IsVBRLinuxAppliance = tempDet != null ? Boolean.Parse(tempDet.ToString()) : false;

                    updates.Add(update);
                }
            }

            return updates;
        }

        /// <summary>
        /// This function gets all version of veeam by invoking a rest api call targeting the services root
        /// </summary>
        /// <param name="host">The host to connect to</param>
        /// <param name="port">The port to pass</param>
        /// <returns>The string representation of Veeams services root</returns>
        public VeeamVersion getVeeamVersion(string host, int port)
        {
            // executeGETRequest returns an empty string on failure. Parsing that throws and is
            // caught here, leaving VersionString unset.
            VeeamVersion version = new VeeamVersion();

            try
            {
                string apiRoute = "/serverInfo";
                string url = executeGETRequest(host, port, apiRoute, string.Empty);

                var jsonData = JObject.Parse(url);
                // Only buildVersion is read from the server info.
                var tempDet = jsonData["buildVersion"];
                version.VersionString = tempDet != null ? tempDet.ToString() : string.Empty;
            }
            catch (Exception e)
            {
                log4.Debug("Veeam, error getting version", e);
            }

            return version;
        }

        /// <summary>
        /// This function is used to execute a 'get'-request any all necessary headers to the veeam backup appliance rest API
        /// </summary>
        /// <param name="host">the host to connect to</param>
        /// <param name="port">the port to connect to</param>
        /// <param name="apiRoute">the route to contact</param>
        /// <param name="urlString">additional url parameters</param>
        /// <returns>a string which will contain the response of the url request, which is probably in json</returns>
        private string executeGETRequest(string host, int port, string apiRoute, string urlString)
        {
            // Stays empty on any failure, including HTTP error statuses, and every caller treats
            // an empty string as no data.
            string result = string.Empty;

            try
            {
                string url = string.Format(BASE_URL, host, usedURLVersion, port) + apiRoute;
                        
                if (!string.IsNullOrEmpty(urlString))
                {
                    // The query text is appended exactly as the caller built it.
                    url += "?" + urlString;
                }

                HttpWebRequest waReq = (HttpWebRequest)WebRequest.Create(url);
                log4.Debug("URL: " + url);
                waReq.Method = "GET";

                // With no token this throws, and the general catch below turns it into an empty
                // result.
                waReq.Headers.Add("Authorization", "Bearer " + token.AccessToken);
                waReq.Headers.Add("x-api-version", usedAPIVersion);

                waReq.Accept = "application/json";

                using (HttpWebResponse response = (HttpWebResponse)waReq.GetResponse())
                using (StreamReader jsonRead = new StreamReader(response.GetResponseStream()))
                {
                    result = jsonRead.ReadToEnd();
                    // The full response body is written to the debug log for every route.
                    log4.Debug("json from " + apiRoute + ": " + result);
                }
            }
            catch (WebException we)
            {
                // HTTP error statuses arrive here. The error body is logged when the response has
                // one.
                log4.Debug("API Result failed for route: " + apiRoute, we);

                try
                {
                    // we.Response is null for connection-level failures. The empty catch below
                    // absorbs that and any read error, so the method still returns an empty
                    // string.
                    using (HttpWebResponse errResp = (HttpWebResponse)we.Response)
                    using (StreamReader sRead = new StreamReader(errResp.GetResponseStream()))
                    {
                        string errText = sRead.ReadToEnd();
                        log4.Debug("GET ErrorJSON: " + errText);
                    }
                }
                catch (Exception) { }
            }
            catch (Exception e)
            {
                log4.Debug("API Result failed for route: " + apiRoute, e);
            }

            return result;
        }
    }
}
