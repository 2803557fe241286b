/*
 * Checks backup jobs on a Synology NAS through its web API and turns their state into a Result
 * with per-task values and a readable text report. Each public check method detects the auth API
 * version, logs in when no session id is held, fetches the task list for one or more backup
 * products, judges every task by its last result and by the age of its last backup, and then logs
 * out. Each task list comes from a discovery query that finds the product's CGI path, followed by
 * a list request to that path. The fields sid, version, authPath and the cookie container carry
 * state from detectVersion through login and the list calls to logout, so that order matters
 * within a call.
 */
using log4net;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace QuaneVex.Agents.SynologyNASBackupAgent
{
    /// <summary>
    /// Holds one NAS session per instance. The session id, cookies, detected auth version and auth
    /// path stored by one method are read by the next one, including across separate public calls
    /// on the same instance.
    /// </summary>
    public class SynologyNASBackupFuncs
    {
        /// <summary>
        /// The logger is named after the SynologyNASBackupAgent type, so these messages appear
        /// under the agent's logger; every message in this class is written at Debug level.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SynologyNASBackupAgent));
        private readonly string API_BASE_URL = "https://{0}/webapi";
        /// <summary>
        /// An empty value means no session is held. login fills it from data.sid on success, logout
        /// clears it, and the check methods only log in while it is empty, so a value left over
        /// from an earlier call skips login.
        /// </summary>
        private string sid = string.Empty;
        /// <summary>
        /// Shared by every request from this instance. Cookies the NAS sets in the login response
        /// are kept here and sent back on the list and logout requests that follow.
        /// </summary>
        private CookieContainer cookies = new CookieContainer();
        /// <summary>
        /// Starts at 4 and is overwritten by detectVersion at the start of each public method.
        /// login and logout choose their request form by testing whether it is at least 7.
        /// </summary>
        private int version = 4;
        /// <summary>
        /// Starts as auth.cgi and is replaced by the path the NAS reports for SYNO.API.Auth. Only
        /// the version 7 and above branches of login and logout use it; the older branch always
        /// posts to auth.cgi.
        /// </summary>
        private string authPath = "auth.cgi";
        /// <summary>
        /// login sets this when the login response contains code 498. Only getSynologyOldBackupInfo
        /// clears it before logging in and reads it afterwards to decide on a second attempt.
        /// </summary>
        private bool retryLogin = false;
        /// <summary>
        /// Method which gets the old an common backup information from a synology NAS
        /// </summary>
        /// <param name="host">the hostname of the nas</param>
        /// <param name="username">the username of nas login</param>
        /// <param name="password">the password of nas login</param>
        /// <param name="ignoreWarnings">ignore warnings true/false</param>
        /// <param name="maxDaysWithoutABackup">the integer to compare the last backup in</param>
        /// <returns></returns>
        public Result getSynologyOldBackupInfo(string host, string username, string password, bool ignoreWarnings, double maxDaysWithoutABackup, Result result)
        {
            // The report text is built here from start to finish and stored in result.Message on
            // both the normal path and the exception path, so callers always get a message.
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine("SynologyNAS Backup Overview");
            strBuilder.AppendLine("-----------------------------------------");
            try
            {
                // Runs on every call, so version and authPath reflect what the NAS reports at the
                // time of this check before login picks its request form.
                version = detectVersion(host);

                // If an earlier call threw after logging in, its logout was skipped and sid is
                // still set; in that case this call reuses the old session and makes no login
                // request.
                if (string.IsNullOrEmpty(sid))
                {
                    // Cleared before the first attempt so a 498 seen during an earlier call cannot
                    // trigger a retry here.
                    retryLogin = false;
                    login(host, username, password);
                    if (retryLogin)
                    {
                        // Waits 15000 ms, which is 15 seconds, on the calling thread and then
                        // makes one more attempt. A second 498 does not lead to a third attempt.
                        System.Threading.Thread.Sleep(15000);
                        login(host, username, password);
                    }

                    // login swallows its own exceptions, so a wrong password, an unreachable host,
                    // a rejected certificate or an unparsable reply all end here with sid still
                    // empty.
                    if (string.IsNullOrEmpty(sid))
                    {
                        // Setting Critical here makes the OK gate below skip every task query and
                        // the logout.
                        result.State = ResultState.Critical;
                        result.addValue("credErr", new ResultValue(ResultState.Critical));
                        strBuilder.AppendLine("--ERROR: The given host/username/password combination has failed. Please make sure that all the given data is correct!");
                    }
                }

                // only run tasks if there is no error in login
                if (result.State == ResultState.OK)
                {
                    // The gate reads the State of the Result the caller passed in, so a Result
                    // that arrives with a state other than OK also skips every task query and the
                    // logout, not only a failed login.
                    strBuilder.AppendLine();
                    strBuilder.AppendLine("Hyper Backup Overview");
                    strBuilder.AppendLine("---------------------------------");
                    // getHyperBackupTasks returns an empty list when any request or parse step
                    // fails, so an error here cannot be told apart from a NAS that has no Hyper
                    // Backup tasks.
                    List<HyperTask> hyperBkps = getHyperBackupTasks(host);
                    if (hyperBkps.Count == 0)
                    {
                        strBuilder.AppendLine("--INFO: No tasks found for Hyper Backup");
                        // Only a Critical value is recorded here; the overall state is left alone,
                        // because this method only fails on missing tasks when both products come
                        // back empty. For example, 0 Hyper tasks and 2 healthy Active tasks leave
                        // State OK with a noHyperTasks value.
                        result.addValue("noHyperTasks", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        List<ResultValue> taskOV = new List<ResultValue>();
                        int succesCnt = 0;
                        // Each task is judged on two checks, its last result and its backup age;
                        // hadError becomes true if either one fails, and that decides whether the
                        // task counts toward succesCnt.
                        foreach (HyperTask bTasks in hyperBkps)
                        {
                            strBuilder.AppendLine("--Check on hyper task " + bTasks.Name);
                            ResultValue taskOv = new ResultValue();
                            bool hadError = false;
                            // The accepted results are compared exactly and case-sensitively, so
                            // any other value, including an empty string or a different
                            // capitalisation, marks the task and the whole result Critical.
                            if (bTasks.LastResult != "done" && bTasks.LastResult != "backingup" && bTasks.LastResult != "success")
                            {
                                result.State = ResultState.Critical;
                                strBuilder.AppendLine("---ERROR: Last result is " + bTasks.LastResult);
                                hadError = true;
                                taskOv.addValue("lResState", ResultState.Critical);
                            }
                            else
                            {
                                taskOv.addValue("lResState", ResultState.OK);
                                strBuilder.AppendLine("---OK: Last result is " + bTasks.LastResult);
                            }

                            // A limit of -1 switches off the age check: dateState becomes Ignored
                            // and the task cannot fail on its date, only on its last result.
                            if (maxDaysWithoutABackup == -1)
                            {
                                taskOv.addValue("dateState", ResultState.Ignored);
                                strBuilder.AppendLine("---INFO: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                            }
                            else
                            {
                                // The age test is delegated to BackupDate.backupValidForTimeSpan
                                // with the task's end time and the day limit; a false return marks
                                // both the task and the overall result Critical.
                                if (!BackupDate.backupValidForTimeSpan(bTasks.LastBackupEndTime, maxDaysWithoutABackup) && maxDaysWithoutABackup != -1)
                                {
                                    result.State = ResultState.Critical;
                                    strBuilder.AppendLine("---ERROR: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                                    hadError = true;
                                    taskOv.addValue("dateState", ResultState.Critical);
                                }
                                else
                                {
                                    taskOv.addValue("dateState", ResultState.OK);
                                    strBuilder.AppendLine("---OK: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                                }
                            }
                            // These values are recorded for every task whatever its outcome, so
                            // each task appears in the result with its name, raw last result and
                            // end time formatted as text in the current culture.
                            taskOv.addValue("name", bTasks.Name);
                            taskOv.addValue("lResult", bTasks.LastResult);
                            taskOv.addValue("date", bTasks.LastBackupEndTime.ToString());

                            // Ignored states do not set hadError, so a task whose date check was
                            // switched off still counts as a success when its last result is
                            // accepted.
                            if (!hadError)
                            {
                                succesCnt++;
                            }

                            // stateStr holds the raw status string the NAS reported for the task,
                            // separate from the last result that was judged above.
                            taskOv.addValue("stateStr", bTasks.State);
                            taskOV.Add(taskOv);
                        }

                        if (taskOV.Count > 0)
                        {
                            ResultValue taskOVVal = new ResultValue();
                            // The aggregate is OK only when every listed task passed both checks.
                            // For example, with 3 tasks of which one has a stale date, succCnt is
                            // 2, the aggregate is Critical and the overall state becomes Critical.
                            if (succesCnt == taskOV.Count)
                            {
                                taskOVVal = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                taskOVVal = new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                            }
                            taskOVVal.addValue("succCnt", succesCnt);
                            // Each per-task value is added to the aggregate under the same key,
                            // items, once per task and in the order the NAS listed the tasks.
                            taskOV.ForEach(items =>
                            {
                                taskOVVal.addValue("items", items);
                            });
                            result.addValue("hyperBackup", taskOVVal);
                        }
                    }

                    strBuilder.AppendLine();
                    strBuilder.AppendLine("Active Backup Overview");
                    strBuilder.AppendLine("---------------------------------");
                    // getActiveBackups has the same failure handling as the Hyper Backup list, so
                    // an empty list may also mean a failed request.
                    List<ActiveBkpTask> activeBkps = getActiveBackups(host);
                    if (activeBkps.Count == 0)
                    {
                        strBuilder.AppendLine("--INFO: No tasks found for Active Backup");
                        // As with Hyper Backup, an empty Active Backup list only adds a Critical
                        // value here; the overall state changes only if both products are empty.
                        result.addValue("noActBkupTasks", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        List<ResultValue> taskOV = new List<ResultValue>();
                        int succesCnt = 0;
                        foreach (ActiveBkpTask bTasks in activeBkps)
                        {
                            strBuilder.AppendLine("--Check on active backup task " + bTasks.Name);
                            ResultValue taskOv = new ResultValue();
                            bool hadError = false;
                            // Any status other than Successful fails unless the warning rule below
                            // applies. getActiveBackups sets Status to Error when it could not
                            // read the last result, so such a task always fails here.
                            if (bTasks.Status != ActiveBackupStatus.Successful)
                                {
                                    // With ignoreWarnings set, only the Warning status is
                                    // downgraded to Ignored; hadError stays false, so the task
                                    // still counts as a success.
                                    if (bTasks.Status == ActiveBackupStatus.Warning && ignoreWarnings)
                                    {
                                        taskOv.addValue("lResState", ResultState.Ignored);
                                        strBuilder.AppendLine("---INFO: Last result is " + bTasks.Status.ToString());
                                    }
                                    else
                                    {
                                        result.State = ResultState.Critical;
                                        strBuilder.AppendLine("---ERROR: Last result is " + bTasks.Status.ToString());
                                        hadError = true;
                                        taskOv.addValue("lResState", ResultState.Critical);
                                    }

                                }
                                else
                                {
                                    taskOv.addValue("lResState", ResultState.OK);
                                    strBuilder.AppendLine("---OK: Last result is " + bTasks.Status.ToString());
                                }

                                // Both counts are -1 when getActiveBackups could not read the
                                // task's last result, and they are printed as they are.
                                strBuilder.AppendLine("------Warning count: " + bTasks.WarningCnt.ToString());
                                strBuilder.AppendLine("------Error count: " + bTasks.ErrorCnt.ToString());

                                // The same -1 rule as for Hyper Backup switches off the age check
                                // for Active Backup tasks.
                                if (maxDaysWithoutABackup == -1)
                                {
                                taskOv.addValue("dateState", ResultState.Ignored);
                                    strBuilder.AppendLine("---INFO: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                                }
                                else
                                {
                                    if (!BackupDate.backupValidForTimeSpan(bTasks.LastBackupEndTime, maxDaysWithoutABackup) && maxDaysWithoutABackup != -1)
                                    {
                                        result.State = ResultState.Critical;
                                        strBuilder.AppendLine("---ERROR: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                                        hadError = true;
                                        taskOv.addValue("dateState", ResultState.Critical);
                                    }
                                    else
                                    {
                                        taskOv.addValue("dateState", ResultState.OK);
                                        strBuilder.AppendLine("---OK: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                                    }
                                }
                                taskOv.addValue("name", bTasks.Name);
                                taskOv.addValue("lResult", bTasks.Status.ToString());
                                taskOv.addValue("date", bTasks.LastBackupEndTime.ToString());
                                // The raw error and warning counts are stored per task, so a value
                                // of -1 reaches the result whenever the last result could not be
                                // read.
                                taskOv.addValue("errCnt", bTasks.ErrorCnt);
                                taskOv.addValue("warnCnt", bTasks.WarningCnt);

                                if (!hadError)
                                {
                                    succesCnt++;
                                }

                            taskOV.Add(taskOv);
                        }

                        if (taskOV.Count > 0)
                        {
                            ResultValue taskOVVal = new ResultValue();
                            if (succesCnt == taskOV.Count)
                            {
                                taskOVVal = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                taskOVVal = new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                            }
                            taskOVVal.addValue("succCnt", succesCnt);
                            taskOV.ForEach(items =>
                            {
                                taskOVVal.addValue("items", items);
                            });
                            result.addValue("activeBackup", taskOVVal);
                        }
                    }

                    // Only the case where both lists are empty fails the whole check. For example,
                    // 0 Hyper tasks and 0 Active tasks give Critical with a noBkupFnd value, while
                    // 0 and 1 leave the state to the single task's outcome.
                    if (hyperBkps.Count == 0 && activeBkps.Count == 0)
                    {
                        result.State = ResultState.Critical;
                        result.addValue("noBkupFnd", new ResultValue(ResultState.Critical));
                        strBuilder.AppendLine("--ERROR: No backup jobs found at all!!");
                    }

                    // Logout sits inside the OK gate and after all task queries; if any step
                    // throws, the catch below runs instead and the session stays open with sid
                    // still set.
                    logout(host, username, password);
                }
            }
            catch (Exception e)
            {
                // Catches anything thrown by the steps above. The report keeps what was built
                // before the exception, gains one generic error line, and the exception itself
                // goes only to the debug log.
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                strBuilder.AppendLine("--Error: An unknown error has occured during the execution of our Synology NAS backup check!");
                log4.Debug("Synlogy unknown error!", e);
            }
            
            // The Result passed in is changed in place and returned, so the caller's object and
            // the returned object are the same one.
            result.Message = strBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Method which gets the active backup information from a synology NAS
        /// </summary>
        /// <param name="host">the hostname of the nas</param>
        /// <param name="username">the username of nas login</param>
        /// <param name="password">the password of nas login</param>
        /// <param name="ignoreWarnings">ignore warnings true/false</param>
        /// <param name="maxDaysWithoutABackup">the integer to compare the last backup in</param>
        /// <returns></returns>
        public Result getSynologyActiveBackupInfo(string host, string username, string password, bool ignoreWarnings, double maxDaysWithoutABackup, string selectedJobsRaw, string jobMode, Result result)
        {
            // Same login and gate flow as getSynologyOldBackupInfo, limited to Active Backup and
            // filtered by a job selection. An empty task list fails the whole check here, and
            // after the loop the selection is compared with what the NAS reported.
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine("SynologyNAS Active Backup Overview");
            strBuilder.AppendLine("-----------------------------------------");
            try
            {
                // The version and auth path are detected before login, as in the other check
                // methods.
                version = detectVersion(host);

                if (string.IsNullOrEmpty(sid))
                {
                    // Only one login attempt is made here, with no wait and no second try.
                    login(host, username, password);

                    if (string.IsNullOrEmpty(sid))
                    {
                        result.State = ResultState.Critical;
                        result.addValue("credErr", new ResultValue(ResultState.Critical));
                        strBuilder.AppendLine("--ERROR: The given host/username/password combination has failed. Please make sure that all the given data is correct!");
                    }
                }

                // only run tasks if there is no error in login
                if (result.State == ResultState.OK)
                {
                    // parse given JobList to make the check
                    List<string> selectedJobs = OCCRemoteListParser.parseRemoteList(selectedJobsRaw);
                    StringBuilder ignoredJobInfos = new StringBuilder();
                    // Collects the distinct names of every task the NAS listed, including tasks
                    // the filter skips; the missing-job and ignored-job reports after the loop
                    // rely on it.
                    List<string> allJobsFound = new List<string>();
                    // Counts tasks that pass the selection filter, one per task rather than per
                    // distinct name, so two tasks sharing a selected name count twice.
                    int checkedJobs = 0;

                    strBuilder.AppendLine();
                    strBuilder.AppendLine("Active Backup Overview");
                    strBuilder.AppendLine("---------------------------------");
                    List<ActiveBkpTask> activeBkps = getActiveBackups(host);
                    if (activeBkps.Count == 0)
                    {
                        // Unlike the combined check, an empty Active Backup list sets the overall
                        // state to Critical here.
                        result.State = ResultState.Critical;
                        strBuilder.AppendLine("--ERROR: No tasks found for Active Backup");
                        result.addValue("noActBkupTasks", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        List<ResultValue> taskOV = new List<ResultValue>();
                        int succesCnt = 0;
                        foreach (ActiveBkpTask bTasks in activeBkps)
                        {
                            // add to overall list 
                            if (!allJobsFound.Contains(bTasks.Name))
                                allJobsFound.Add(bTasks.Name);

                            // check if job should be skipped because it is not selected
                            if (selectedJobs.Count > 0)
                            {
                                // The mode must equal "positive" exactly to act as an include
                                // list; any other value, including null or empty, treats the
                                // selection as an exclude list. With an empty selection every task
                                // is checked whatever the mode.
                                if (jobMode == "positive")
                                {
                                    if (!selectedJobs.Contains(bTasks.Name)) continue;
                                }
                                else
                                {
                                    if (selectedJobs.Contains(bTasks.Name)) continue;
                                }
                            }

                            checkedJobs++; // count jobs that will be checked
                            
                            strBuilder.AppendLine("--Check on active backup task " + bTasks.Name);
                            ResultValue taskOv = new ResultValue();
                            bool hadError = false;
                                // The status rules match those of the combined check: only
                                // Successful passes, and Warning is downgraded to Ignored when
                                // ignoreWarnings is set.
                                if (bTasks.Status != ActiveBackupStatus.Successful)
                                {
                                    if (bTasks.Status == ActiveBackupStatus.Warning && ignoreWarnings)
                                    {
                                        taskOv.addValue("lResState", ResultState.Ignored);
                                        strBuilder.AppendLine("---INFO: Last result is " + bTasks.Status.ToString());
                                    }
                                    else
                                    {
                                        result.State = ResultState.Critical;
                                        strBuilder.AppendLine("---ERROR: Last result is " + bTasks.Status.ToString());
                                        hadError = true;
                                        taskOv.addValue("lResState", ResultState.Critical);
                                    }

                                }
                                else
                                {
                                    taskOv.addValue("lResState", ResultState.OK);
                                    strBuilder.AppendLine("---OK: Last result is " + bTasks.Status.ToString());
                                }

                                strBuilder.AppendLine("------Warning count: " + bTasks.WarningCnt.ToString());
                                strBuilder.AppendLine("------Error count: " + bTasks.ErrorCnt.ToString());

                                // A limit of -1 switches off the age check, as in the other check
                                // methods.
                                if (maxDaysWithoutABackup == -1)
                                {
                                    taskOv.addValue("dateState", ResultState.Ignored);
                                    strBuilder.AppendLine("---INFO: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                                }
                                else
                                {
                                    if (!BackupDate.backupValidForTimeSpan(bTasks.LastBackupEndTime, maxDaysWithoutABackup) && maxDaysWithoutABackup != -1)
                                    {
                                        result.State = ResultState.Critical;
                                        strBuilder.AppendLine("---ERROR: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                                        hadError = true;
                                        taskOv.addValue("dateState", ResultState.Critical);
                                    }
                                    else
                                    {
                                        taskOv.addValue("dateState", ResultState.OK);
                                        strBuilder.AppendLine("---OK: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                                    }
                                }
                                taskOv.addValue("name", bTasks.Name);
                                taskOv.addValue("lResult", bTasks.Status.ToString());
                                taskOv.addValue("date", bTasks.LastBackupEndTime.ToString());
                                taskOv.addValue("errCnt", bTasks.ErrorCnt);
                                taskOv.addValue("warnCnt", bTasks.WarningCnt);

                                if (!hadError)
                                {
                                    succesCnt++;
                                }

                            taskOV.Add(taskOv);
                        }

                        // If the filter skipped every task, no per-task values exist, no
                        // activeBackup value is added and this block leaves the state unchanged.
                        // For example, in exclude mode with every job listed, nothing is checked
                        // and the state can stay OK.
                        if (taskOV.Count > 0)
                        {
                            ResultValue taskOVVal = new ResultValue();
                            if (succesCnt == taskOV.Count)
                            {
                                taskOVVal = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                taskOVVal = new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                            }
                            taskOVVal.addValue("succCnt", succesCnt);
                            taskOV.ForEach(items =>
                            {
                                taskOVVal.addValue("items", items);
                            });
                            result.addValue("activeBackup", taskOVVal);
                        }
                    }

                    // make last check at the end to see if an expected job hasnt been found or an ignored job has been found

                    if (selectedJobs.Count > 0) 
                    {
                        // Logs both counts so a mismatch flagged below can be traced in the debug
                        // log.
                        log4.Debug("checkedJobs " + checkedJobs.ToString() + " selectedJobs: " + selectedJobs.Count.ToString());
                        // In include mode the number of checked tasks must equal the number of
                        // selected names. For example, a selection of A, B, C on a NAS listing A,
                        // B, D checks 2 tasks, 2 differs from 3, the result turns Critical and C
                        // is reported as missing.
                        if (jobMode == "positive" && checkedJobs != selectedJobs.Count)
                        {
                            result.State = ResultState.Critical;
                            strBuilder.AppendLine("");
                            strBuilder.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");

                            // One header value marks the mismatch, then one missJobInfo value is
                            // added for each selected name that is missing.
                            result.addValue("missJobHead", new ResultValue(ResultState.Critical));

                            // Only selected names absent from every listed task are reported, so
                            // when the counts differ because of duplicate task names the header
                            // can appear with no names after it.
                            foreach (string usedJob in selectedJobs)
                            {
                                if (!allJobsFound.Contains(usedJob))
                                {
                                    ResultValue notJobs = new ResultValue(ResultState.Critical);
                                    notJobs.addValue("name", usedJob);
                                    result.addValue("missJobInfo", notJobs);
                                    strBuilder.AppendLine("-----------Job: " + usedJob);
                                }
                            }
                        }


                        // Reports the names the filter skipped as Ignored without changing the
                        // overall state: in include mode the names not selected, in exclude mode
                        // the names that were selected. In the A, B, C against A, B, D example, D
                        // is reported.
                        foreach (string usedJob in allJobsFound)
                        {
                            if ((!selectedJobs.Contains(usedJob) && jobMode == "positive") || (selectedJobs.Contains(usedJob) && jobMode != "positive"))
                            {
                                ResultValue notJobs = new ResultValue(ResultState.Ignored);
                                notJobs.addValue("name", usedJob);
                                result.addValue("ignJobInfo", notJobs);
                                ignoredJobInfos.AppendLine("-----------Job: " + usedJob);
                            }
                        }
                    }

                    // logout if logged in
                    logout(host, username, password);
                }
            }
            catch (Exception e)
            {
                // Any exception, including one thrown while parsing the selection, lands here and
                // marks the result Critical with a generic line in the report.
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                strBuilder.AppendLine("--Error: An unknown error has occured during the execution of our Synology NAS backup check!");
                log4.Debug("Synlogy unknown error!", e);
            }

            result.Message = strBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Method which gets the hyper backup information from a synology NAS
        /// </summary>
        /// <param name="host">the hostname of the nas</param>
        /// <param name="username">the username of nas login</param>
        /// <param name="password">the password of nas login</param>
        /// <param name="ignoreWarnings">ignore warnings true/false</param>
        /// <param name="maxDaysWithoutABackup">the integer to compare the last backup in</param>
        /// <returns></returns>
        public Result getSynologyHyperBackupInfo(string host, string username, string password, bool ignoreWarnings, double maxDaysWithoutABackup, string selectedJobsRaw, string jobMode, Result result)
        {
            // Same flow as getSynologyActiveBackupInfo, but for Hyper Backup tasks, whose last
            // result is a string judged against a list of accepted values rather than a status
            // enum.
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine("SynologyNAS Hyper Backup Overview");
            strBuilder.AppendLine("-----------------------------------------");
            try
            {
                // The version and auth path are detected before the single login attempt.
                version = detectVersion(host);
                if (string.IsNullOrEmpty(sid))
                {
                    login(host, username, password);

                    if (string.IsNullOrEmpty(sid))
                    {
                        result.State = ResultState.Critical;
                        result.addValue("credErr", new ResultValue(ResultState.Critical));
                        strBuilder.AppendLine("--ERROR: The given host/username/password combination has failed. Please make sure that all the given data is correct!");
                    }
                }

                // only run tasks if there is no error in login
                if (result.State == ResultState.OK)
                {

                    // parse given JobList to make the check
                    List<string> selectedJobs = OCCRemoteListParser.parseRemoteList(selectedJobsRaw);
                    StringBuilder ignoredJobInfos = new StringBuilder();
                    List<string> allJobsFound = new List<string>();
                    // Counts filtered-in tasks one by one, and after the loop it is compared with
                    // the number of selected names.
                    int checkedJobs = 0;
                    strBuilder.AppendLine();
                    strBuilder.AppendLine("Hyper Backup Overview");
                    strBuilder.AppendLine("---------------------------------");
                    // An empty Hyper Backup list fails the whole check here, because this method
                    // covers only that product.
                    List<HyperTask> hyperBkps = getHyperBackupTasks(host);
                    if (hyperBkps.Count == 0)
                    {
                        result.State = ResultState.Critical;
                        strBuilder.AppendLine("--ERROR: No tasks found for Hyper Backup");
                        result.addValue("noHyperTasks", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        List<ResultValue> taskOV = new List<ResultValue>();
                        int succesCnt = 0;
                        foreach (HyperTask bTasks in hyperBkps)
                        {
                            // add to overall list 
                            if (!allJobsFound.Contains(bTasks.Name))
                                allJobsFound.Add(bTasks.Name);

                            // check if job should be skipped because it is not selected
                            if (selectedJobs.Count > 0)
                            {
                                // The include and exclude rules are the same as for Active Backup:
                                // "positive" keeps only the selected names, and any other mode
                                // drops them.
                                if (jobMode == "positive")
                                {
                                    if (!selectedJobs.Contains(bTasks.Name)) continue;
                                }
                                else
                                {
                                    if (selectedJobs.Contains(bTasks.Name)) continue;
                                }
                            }

                            checkedJobs++; // count jobs that will be checked

                            strBuilder.AppendLine("--Check on hyper task " + bTasks.Name);
                            ResultValue taskOv = new ResultValue();
                            bool hadError = false;
                            // This check also accepts version_deleting, compared after lowercasing
                            // so any capitalisation passes, while done, backingup and success must
                            // still match exactly.
                            if (bTasks.LastResult != "done" && bTasks.LastResult != "backingup" && bTasks.LastResult != "success" && bTasks.LastResult.ToLower()!="version_deleting")
                            {
                                result.State = ResultState.Critical;
                                strBuilder.AppendLine("---ERROR: Last result is " + bTasks.LastResult);
                                hadError = true;
                                taskOv.addValue("lResState", ResultState.Critical);
                            }
                            else
                            {
                                taskOv.addValue("lResState", ResultState.OK);
                                strBuilder.AppendLine("---OK: Last result is " + bTasks.LastResult);
                            }

                            // A limit of -1 switches off the age check, as in the other check
                            // methods.
                            if (maxDaysWithoutABackup == -1)
                            {
                                taskOv.addValue("dateState", ResultState.Ignored);
                                strBuilder.AppendLine("---INFO: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                            }
                            else
                            {

                                // A task whose end time could not be parsed keeps the default
                                // value set by HyperTask, and that value is what the age test
                                // receives.
                                if (!BackupDate.backupValidForTimeSpan(bTasks.LastBackupEndTime, maxDaysWithoutABackup) && maxDaysWithoutABackup != -1)
                                {
                                    result.State = ResultState.Critical;
                                    strBuilder.AppendLine("---ERROR: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                                    hadError = true;
                                    taskOv.addValue("dateState", ResultState.Critical);
                                }
                                else
                                {
                                    taskOv.addValue("dateState", ResultState.OK);
                                    strBuilder.AppendLine("---OK: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                                }
                            }
                            taskOv.addValue("name", bTasks.Name);
                            taskOv.addValue("lResult", bTasks.LastResult);
                            taskOv.addValue("date", bTasks.LastBackupEndTime.ToString());


                            if (!hadError)
                            {
                                succesCnt++;
                            }

                            // The raw NAS status string is stored next to the judged last result,
                            // as in the combined check.
                            taskOv.addValue("stateStr", bTasks.State);
                            taskOV.Add(taskOv);
                        }

                        // The aggregate is built only when at least one task passed the filter;
                        // its OK or Critical state follows the all-tasks-succeeded rule.
                        if (taskOV.Count > 0)
                        {
                            ResultValue taskOVVal = new ResultValue();
                            if (succesCnt == taskOV.Count)
                            {
                                taskOVVal = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                taskOVVal = new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                            }
                            taskOVVal.addValue("succCnt", succesCnt);
                            taskOV.ForEach(items =>
                            {
                                taskOVVal.addValue("items", items);
                            });
                            result.addValue("hyperBackup", taskOVVal);
                        }
                    }

                   
                    // make last check at the end to see if an expected job hasnt been found or an ignored job has been found
                    if (selectedJobs.Count > 0)
                    {
                        // Include mode compares the count of checked tasks with the number of
                        // selected names, as in the Active Backup method; a difference marks the
                        // result Critical.
                        if (jobMode == "positive" && checkedJobs != selectedJobs.Count)
                        {
                            result.State = ResultState.Critical;
                            strBuilder.AppendLine("");
                            strBuilder.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");

                            result.addValue("missJobHead", new ResultValue(ResultState.Critical));

                            foreach (string usedJob in selectedJobs)
                            {
                                if (!allJobsFound.Contains(usedJob))
                                {
                                    ResultValue notJobs = new ResultValue(ResultState.Critical);
                                    notJobs.addValue("name", usedJob);
                                    result.addValue("missJobInfo", notJobs);
                                    strBuilder.AppendLine("-----------Job: " + usedJob);
                                }
                            }
                        }

                        // Names skipped by the filter are reported as Ignored values without
                        // changing the overall state.
                        foreach (string usedJob in allJobsFound)
                        {
                            if ((!selectedJobs.Contains(usedJob) && jobMode == "positive") || (selectedJobs.Contains(usedJob) && jobMode != "positive"))
                            {
                                ResultValue notJobs = new ResultValue(ResultState.Ignored);
                                notJobs.addValue("name", usedJob);
                                result.addValue("ignJobInfo", notJobs);
                                ignoredJobInfos.AppendLine("-----------Job: " + usedJob);
                            }
                        }
                    }

                    // logout if logged in
                    logout(host, username, password);
                }


            }
            catch (Exception e)
            {
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                strBuilder.AppendLine("--Error: An unknown error has occured during the execution of our Synology NAS backup check!");
                log4.Debug("Synlogy unknown error!", e);
            }

            result.Message = strBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Method which gets the active365 backup information from a synology NAS
        /// </summary>
        /// <param name="host">the hostname of the nas</param>
        /// <param name="username">the username of nas login</param>
        /// <param name="password">the password of nas login</param>
        /// <param name="ignoreWarnings">ignore warnings true/false</param>
        /// <param name="maxDaysWithoutABackup">the integer to compare the last backup in</param>
        /// <returns></returns>
        public Result getSynologyActiveBackup365Info(string host, string username, string password, bool ignoreWarnings, double maxDaysWithoutABackup, string selectedJobsRaw, string jobMode, Result result)
        {
            // Same flow as the other filtered checks, for Active Backup for Office 365 tasks; it
            // differs in which statuses can be ignored and in recording a per-task success count
            // instead of an error count.
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine("SynologyNAS Active Backup for 365 Overview");
            strBuilder.AppendLine("-----------------------------------------");
            try
            {
                // The version and auth path are detected before the single login attempt.
                version = detectVersion(host);
                if (string.IsNullOrEmpty(sid))
                {
                    login(host, username, password);

                    if (string.IsNullOrEmpty(sid))
                    {
                        result.State = ResultState.Critical;
                        result.addValue("credErr", new ResultValue(ResultState.Critical));
                        strBuilder.AppendLine("--ERROR: The given host/username/password combination has failed. Please make sure that all the given data is correct!");
                    }
                }

                // only run tasks if there is no error in login
                if (result.State == ResultState.OK)
                {
                    // parse given JobList to make the check
                    List<string> selectedJobs = OCCRemoteListParser.parseRemoteList(selectedJobsRaw);
                    StringBuilder ignoredJobInfos = new StringBuilder();
                    List<string> allJobsFound = new List<string>();
                    int checkedJobs = 0;

                    // The empty list is replaced right away by the result of
                    // getActiveBackup365Tasks, which also returns an empty list on failure.
                    List<ActiveBkp365Task> active365Bkps = new List<ActiveBkp365Task>();
                    strBuilder.AppendLine();
                    strBuilder.AppendLine("Active Backup Office365 Overview");
                    strBuilder.AppendLine("---------------------------------");
                    active365Bkps = getActiveBackup365Tasks(host);
                    if (active365Bkps.Count == 0)
                    {
                        // An empty task list fails this product's check outright.
                        result.State = ResultState.Critical;
                        strBuilder.AppendLine("--ERROR: No tasks found for Active Backup for Office365");
                        result.addValue("noActBkup365Tasks", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        List<ResultValue> taskOV = new List<ResultValue>();
                        int succesCnt = 0;
                        foreach (ActiveBkp365Task bTasks in active365Bkps)
                        {
                            // add to overall list 
                            if (!allJobsFound.Contains(bTasks.Name))
                                allJobsFound.Add(bTasks.Name);

                            // check if job should be skipped because it is not selected
                            if (selectedJobs.Count > 0)
                            {
                                // The selection filter works as in the other filtered checks, with
                                // "positive" as the only include-mode value.
                                if (jobMode == "positive")
                                {
                                    if (!selectedJobs.Contains(bTasks.Name)) continue;
                                }
                                else
                                {
                                    if (selectedJobs.Contains(bTasks.Name)) continue;
                                }
                            }

                            checkedJobs++; // count jobs that will be checked

                            strBuilder.AppendLine("--Check on active backup 365 task " + bTasks.Name);
                            ResultValue taskOv = new ResultValue();
                            bool hadError = false;
                            // Any status other than Successful fails unless one of the two
                            // warning-like statuses is ignored below.
                            if (bTasks.Status != ActiveBackup365Status.Successful)
                            {
                                // With ignoreWarnings set, both Warning and
                                // Successful_With_Exceptions are downgraded to Ignored and the
                                // task still counts as a success; every other status is Critical.
                                if ((bTasks.Status == ActiveBackup365Status.Warning || (bTasks.Status == ActiveBackup365Status.Successful_With_Exceptions)) && ignoreWarnings)
                                {
                                    taskOv.addValue("lResState", ResultState.Ignored);
                                    strBuilder.AppendLine("---INFO: Last result is " + bTasks.Status.ToString());
                                }
                                else
                                {
                                    result.State = ResultState.Critical;
                                    strBuilder.AppendLine("---ERROR: Last result is " + bTasks.Status.ToString());
                                    hadError = true;
                                    taskOv.addValue("lResState", ResultState.Critical);
                                }

                            }
                            else
                            {
                                taskOv.addValue("lResState", ResultState.OK);
                                strBuilder.AppendLine("---OK: Last result is " + bTasks.Status.ToString());
                            }

                            strBuilder.AppendLine("------Warning count: " + bTasks.WarningCnt.ToString());
                            // For these tasks the report shows the NAS's success count instead of
                            // an error count; both counts are 0 when either one could not be read.
                            strBuilder.AppendLine("------Success count: " + bTasks.SuccessCnt.ToString());

                            // A limit of -1 switches off the age check, as in the other check
                            // methods.
                            if (maxDaysWithoutABackup == -1)
                            {
                                taskOv.addValue("dateState", ResultState.Ignored);
                                strBuilder.AppendLine("---INFO: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                            }
                            else
                            {
                                if (!BackupDate.backupValidForTimeSpan(bTasks.LastBackupEndTime, maxDaysWithoutABackup) && maxDaysWithoutABackup != -1)
                                {
                                    result.State = ResultState.Critical;
                                    strBuilder.AppendLine("---ERROR: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                                    hadError = true;
                                    taskOv.addValue("dateState", ResultState.Critical);
                                }
                                else
                                {
                                    taskOv.addValue("dateState", ResultState.OK);
                                    strBuilder.AppendLine("---OK: Last backup is from " + bTasks.LastBackupEndTime.ToString());
                                }
                            }
                            taskOv.addValue("name", bTasks.Name);
                            taskOv.addValue("lResult", bTasks.Status.ToString());
                            taskOv.addValue("date", bTasks.LastBackupEndTime.ToString());
                            // This per-task succCnt holds the NAS's own success count and differs
                            // from the aggregate succCnt below, which counts tasks that passed
                            // both checks.
                            taskOv.addValue("succCnt", bTasks.SuccessCnt);
                            taskOv.addValue("warnCnt", bTasks.WarningCnt);

                            if (!hadError)
                            {
                                succesCnt++;
                            }

                            taskOV.Add(taskOv);
                        }

                        if (taskOV.Count > 0)
                        {
                            ResultValue taskOVVal = new ResultValue();
                            if (succesCnt == taskOV.Count)
                            {
                                taskOVVal = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                taskOVVal = new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                            }
                            taskOVVal.addValue("succCnt", succesCnt);
                            taskOV.ForEach(items =>
                            {
                                taskOVVal.addValue("items", items);
                            });
                            // The aggregate is stored under activeBackup365, separate from the
                            // Active Backup key.
                            result.addValue("activeBackup365", taskOVVal);
                        }
                    }

                    // make last check at the end to see if an expected job hasnt been found or an ignored job has been found
                    if (selectedJobs.Count > 0)
                    {
                        // Include mode compares the count of checked tasks with the number of
                        // selected names here too; a difference marks the result Critical and
                        // lists the missing names.
                        if (jobMode == "positive" && checkedJobs != selectedJobs.Count)
                        {
                            result.State = ResultState.Critical;
                            strBuilder.AppendLine("");
                            strBuilder.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");

                            result.addValue("missJobHead", new ResultValue(ResultState.Critical));

                            foreach (string usedJob in selectedJobs)
                            {
                                if (!allJobsFound.Contains(usedJob))
                                {
                                    ResultValue notJobs = new ResultValue(ResultState.Critical);
                                    notJobs.addValue("name", usedJob);
                                    result.addValue("missJobInfo", notJobs);
                                    strBuilder.AppendLine("-----------Job: " + usedJob);
                                }
                            }
                        }

                        // Filtered-out names are reported as Ignored values, as in the other
                        // filtered checks.
                        foreach (string usedJob in allJobsFound)
                        {
                            if ((!selectedJobs.Contains(usedJob) && jobMode == "positive") || (selectedJobs.Contains(usedJob) && jobMode != "positive"))
                            {
                                ResultValue notJobs = new ResultValue(ResultState.Ignored);
                                notJobs.addValue("name", usedJob);
                                result.addValue("ignJobInfo", notJobs);
                                ignoredJobInfos.AppendLine("-----------Job: " + usedJob);
                            }
                        }
                    }

                    // logout if logged in
                    logout(host, username, password);
                }
            }
            catch (Exception e)
            {
                // Any exception marks the result Critical with a generic report line and logs the
                // exception at debug level.
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                strBuilder.AppendLine("--Error: An unknown error has occured during the execution of our Synology NAS backup check!");
                log4.Debug("Synlogy unknown error!", e);
            }

            result.Message = strBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Logs in into the synology nas software via trested check and web api
        /// </summary>
        /// <param name="host">the host which is the nas</param>
        /// <param name="username">the username for logon</param>
        /// <param name="password">the password of the given user</param>
        private void login(string host, string username, string password)
        {
            // Stays empty if the request throws before returning, so the catch below then logs an
            // empty response.
            string jsonContent = string.Empty;
            try
            {
                // A detected version of 7 or more sends version 6 with method login to the
                // discovered authPath; anything lower, including the default 4, sends version 2
                // with method Login to auth.cgi. For example, a maxVersion of 7 takes the first
                // branch and a maxVersion of 6 takes the second.
                if (version >= 7)
                {
                    // The password is URL-encoded so characters such as & or + cannot split or
                    // change the form fields of the request body.
                    jsonContent = executeAPIRequest(host, username, password, authPath, "SYNO.API.Auth", "&version=6&method=login&account=" + username + "&passwd=" + HttpUtility.UrlEncode(password) + "&session=QuaneVex&format=cookie", false);
                }
                else
                {
                    jsonContent = executeAPIRequest(host, username, password, "auth.cgi", "SYNO.API.Auth", "&version=2&method=Login&account=" + username + "&passwd=" + HttpUtility.UrlEncode(password) + "&session=QuaneVex&format=cookie", false);
                }
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // The reply is read as a dictionary through dynamic, so the nested lookups below
                // are resolved at run time, and a missing key or an empty reply throws into the
                // catch.
                dynamic item = ser.Deserialize<Dictionary<string, object>>(jsonContent);


                // Only a success flag of true stores a session id; any other reply leaves sid
                // unchanged.
                if (item["success"] == true)
                {
                    sid = item["data"]["sid"];
                }
                else if (jsonContent.Contains("\"code\":498"))
                {
                    log4.Debug("Found 498, retry login once!");
                    retryLogin = true;
                }
            }
            catch (Exception e)
            {
                // Every failure is swallowed and logged with the raw reply; callers detect a
                // failed login only by finding sid still empty.
                log4.Debug("Login error: " + jsonContent, e);
            }
        }

        /// <summary>
        /// Gets informations about active365 backup jobs
        /// </summary>
        /// <param name="host">the hostname</param>
        /// <returns></returns>
        private List<ActiveBkp365Task> getActiveBackup365Tasks(string host)
        {
            // Starts empty and is returned as far as it was filled, so any failure yields an empty
            // or partial list instead of an exception.
            List<ActiveBkp365Task> taskList = new List<ActiveBkp365Task>();
            string jsonString = string.Empty;
            try
            {
                // The first step asks the discovery API where the Office 365 backup API lives; no
                // login is needed for this query.
                jsonString = executeAPIRequest(host, string.Empty, string.Empty, "query.cgi", "SYNO.API.Info", "&method=Query&version=1&query=SYNO.ActiveBackupOffice365", true);
                string apiPath = string.Empty;
                JavaScriptSerializer ser = new JavaScriptSerializer();
                dynamic item = ser.Deserialize<Dictionary<string, object>>(jsonString);
                if (item["success"] == true)
                {
                    // The CGI path the NAS reports for the API is used directly as the target of
                    // the list request.
                    apiPath = item["data"]["SYNO.ActiveBackupOffice365"]["path"];
                }
                // An empty path means discovery failed or gave no entry, so the method returns an
                // empty list without a second request.
                if (!String.IsNullOrEmpty(apiPath))
                {
                    jsonString = executeAPIRequest(host, string.Empty, string.Empty, apiPath, "SYNO.ActiveBackupOffice365", "&version=1&method=list_tasks", true);
                    item = ser.Deserialize<Dictionary<string, object>>(jsonString);
                    if (item["success"] == true)
                    {
                        // Each element of the tasks array is itself a dictionary, read through
                        // dynamic lookups.
                        var task = item["data"]["tasks"];
                        foreach (var task1 in task)
                        {
                            ActiveBkp365Task bt = new ActiveBkp365Task();
                            bt.Name = task1["task_name"].ToString();
                            // The status integer is cast to the enum even when it has no named
                            // member. A missing or non-numeric status is not caught here, so it
                            // ends the whole loop; the outer catch logs it and the tasks already
                            // added are returned.
                            bt.Status = (ActiveBackup365Status)Int32.Parse(task1["status"].ToString());

                            try
                            {
                                // A missing or unparsable timestamp is ignored, leaving
                                // LastBackupEndTime at whatever default ActiveBkp365Task gives it.
                                bt.LastBackupEndTime = DateTools.UnixTimeStampToDateTime(Int64.Parse(task1["last_execution_time"].ToString()));
                            }
                            catch (Exception)
                            {
                            }
                            // Both counts are read in one try, so if the success count parses but
                            // the attention count does not, both are reset to 0.
                            try
                            {
                                bt.SuccessCnt = Int32.Parse(task1["success_count"].ToString());
                                bt.WarningCnt = Int32.Parse(task1["attention_count"].ToString());
                            }
                            catch (Exception)
                            {
                                bt.SuccessCnt = 0;
                                bt.WarningCnt = 0;
                            }
                            taskList.Add(bt);

                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the last JSON received, which is either the discovery reply or the task
                // list, depending on where the failure happened.
                log4.Debug("ActiveBackup365 tasks: " + jsonString, e);
            }

            return taskList;
        }

        /// <summary>
        /// Gets informations about hyper backup jobs
        /// </summary>
        /// <param name="host">the hostname</param>
        /// <returns></returns>
        private List<HyperTask> getHyperBackupTasks(string host)
        {
            // Starts empty and is returned as far as it was filled; request and parse failures are
            // logged, not thrown.
            List<HyperTask> taskList = new List<HyperTask>();

            string jsonString = string.Empty;
            try
            {
                // The first step asks the discovery API for the path of the Hyper Backup task API.
                jsonString = executeAPIRequest(host, string.Empty, string.Empty, "query.cgi", "SYNO.API.Info", "&method=Query&version=1&query=SYNO.Backup.Task", true);
                string apiPath = string.Empty;
                JavaScriptSerializer ser = new JavaScriptSerializer();
                dynamic item = ser.Deserialize<Dictionary<string, object>>(jsonString);
                if (item["success"] == true)
                {
                    // The reported path becomes the target of the list request below.
                    apiPath = item["data"]["SYNO.Backup.Task"]["path"];
                }

                if (!String.IsNullOrEmpty(apiPath))
                {
                    // The arguments are already percent-encoded, so they go into the form body as
                    // they stand; they ask for sorting by name and for extra per-task fields.
                    jsonString = executeAPIRequest(host, string.Empty, string.Empty, apiPath, "SYNO.Backup.Task", "sort_by=%22name%22&additional=%5B%22last_bkp_time%22%2C%22last_bkp_result%22%2C%22get_source%22%2C%22is_modified%22%2C%22progress_title_type%22%5D&node=%22module_root%22&api=SYNO.Backup.Task&method=list&version=1", true);
                    item = ser.Deserialize<Dictionary<string, object>>(jsonString);
                    if (item["success"] == true)
                    {
                        // Every element of task_list becomes one HyperTask; the keys read below
                        // must be present.
                        var dataItem = item["data"]["task_list"];

                        foreach (var task in dataItem)
                        {
                            HyperTask bt = new HyperTask();
                            // These keys are read without a guard, so a missing key ends the loop
                            // and the outer catch returns only the tasks added so far.
                            bt.Id = task["task_id"].ToString();
                            bt.Name = task["name"].ToString();
                            bt.LastResult = task["last_bkp_result"].ToString();

                            bt.State = task["status"].ToString();
                            try
                            {
                                // DateTime.Parse uses the current culture. A missing or unparsable
                                // value leaves the default end time, which then goes into the age
                                // check.
                                bt.LastBackupEndTime = DateTime.Parse(task["last_bkp_end_time"].ToString());
                            }
                            catch (Exception)
                            {
                            }

                            // Tasks are added in the order the NAS returned them, and the check
                            // methods report them in that order.
                            taskList.Add(bt);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("HyperBackup tasks: " + jsonString, e);
            }

                return taskList;
        }

        /// <summary>
        /// Gets informations about active backup jobs
        /// </summary>
        /// <param name="host">the hostname</param>
        /// <returns></returns>
        private List<ActiveBkpTask> getActiveBackups(string host)
        {
            // Starts empty and is returned as far as it was filled, so callers see failures as an
            // empty or shorter list.
            List<ActiveBkpTask> taskList = new List<ActiveBkpTask>();
            string jsonString = string.Empty;

            try
            {
                // The first step asks the discovery API for the path of the Active Backup task
                // API.
                jsonString = executeAPIRequest(host, string.Empty, string.Empty, "query.cgi", "SYNO.API.Info", "&method=Query&version=1&query=SYNO.ActiveBackup.Task", true);
                string apiPath = string.Empty;
                JavaScriptSerializer ser = new JavaScriptSerializer();
                dynamic item = ser.Deserialize<Dictionary<string, object>>(jsonString);
                if (item["success"] == true)
                {
                    apiPath = item["data"]["SYNO.ActiveBackup.Task"]["path"];
                }

                if (!String.IsNullOrEmpty(apiPath))
                {
                    // The list request asks the NAS to include each task's status and last result,
                    // which the loop below reads.
                    jsonString = executeAPIRequest(host, string.Empty, string.Empty, apiPath, "SYNO.ActiveBackup.Task", "&version=1&method=list&load_status=true&load_result=true", true);
                    item = ser.Deserialize<Dictionary<string, object>>(jsonString);
                    if (item["success"] == true)
                    {
                        var task = item["data"]["tasks"];
                        foreach (var task1 in task)
                        {
                            ActiveBkpTask bt = new ActiveBkpTask();
                            bt.Name = task1["task_name"].ToString();
                            try
                            {
                                // The end time sits under the task's last_result object; if it is
                                // missing, the default end time is kept.
                                bt.LastBackupEndTime = DateTools.UnixTimeStampToDateTime(Int64.Parse(task1["last_result"]["time_end"].ToString()));
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                // The status and both counts are read in one try, so any missing
                                // value, even after the status has parsed, sets Status to Error
                                // and both counts to -1. A task with no last result therefore
                                // always fails in the check methods.
                                bt.Status = (ActiveBackupStatus)Int32.Parse(task1["last_result"]["status"].ToString());
                                bt.ErrorCnt = Int32.Parse(task1["last_result"]["error_count"].ToString());
                                bt.WarningCnt = Int32.Parse(task1["last_result"]["warning_count"].ToString());
                            }
                            catch (Exception)
                            {
                                // Logs the task name so a task without a readable last result can
                                // be found in the debug log.
                                log4.Debug("no last result found in " + bt.Name);
                                bt.Status = ActiveBackupStatus.Error;
                                bt.ErrorCnt = -1;
                                bt.WarningCnt = -1;
                            }
                            // The task is added even when its last result was missing, so it still
                            // appears in the report and in the selection counts.
                            taskList.Add(bt);

                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("ActiveBackups tasks: " + jsonString, e);
            }

            // Returns the list even when the outer catch ran, holding whatever was parsed before
            // the failure.
            return taskList;

        }

        /// <summary>
        /// Logs out the open session on synology backup service
        /// </summary>
        /// <param name="host">the host which is the nas</param>
        /// <param name="username">the username for logon</param>
        /// <param name="password">the password of the given user</param>
        private void logout(string host, string username, string password)
        {
            // Stays empty if the request throws, so the catch below then logs an empty response.
            string jsonContent = string.Empty;
            try
            {
                // Uses the same version split as login: version 6 with method logout on authPath
                // for 7 and above, otherwise version 2 with method Logout on auth.cgi.
                if (version >= 7)
                {
                    jsonContent = executeAPIRequest(host, username, password, authPath, "SYNO.API.Auth", "&version=6&method=logout&account=" + username + "&passwd=" + password + "&session=QuaneVex", true);
                }
                else
                {
                    jsonContent = executeAPIRequest(host, username, password, "auth.cgi", "SYNO.API.Auth", "&version=2&method=Logout&account=" + username + "&passwd=" + password + "&session=QuaneVex", true);
                }
                JavaScriptSerializer ser = new JavaScriptSerializer();
                dynamic item = ser.Deserialize<Dictionary<string, object>>(jsonContent);
                // A successful reply changes nothing; logout's effect on this instance comes only
                // from clearing sid below.
                if (item["success"] == true)
                {
                    //json thats fine
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; no exception leaves this method.
                log4.Debug("Login error: " + jsonContent, e);
            }

            // Cleared whatever the reply, so the next check on this instance always logs in again,
            // even if the NAS did not end the session.
            sid = string.Empty;
        }

        /// <summary>
        /// detects version to get the right authentification path
        /// </summary>
        /// <param name="host">the hostname</param>
        /// <returns></returns>
        private int detectVersion(string host)
        {
            // The default 4 selects the older auth.cgi login branch when discovery fails or gives
            // no usable version.
            int result = 4;
            try
            {
                // Asks the discovery API about SYNO.API.Auth before any login, so no session is
                // needed.
                string jsonString = executeAPIRequest(host, string.Empty, string.Empty, "query.cgi", "SYNO.API.Info", "&method=Query&version=1&query=SYNO.API.Auth", false);
                // The raw discovery reply is logged in full here, unlike auth replies, which
                // executeAPIRequest hides.
                log4.Debug("API INFO Auth: " + jsonString);
                JavaScriptSerializer ser = new JavaScriptSerializer();
                dynamic itemstr = ser.Deserialize<Dictionary<string, object>>(jsonString);
                if (itemstr["success"] == true)
                {
                    // The cast expects maxVersion as an integer; if it fails, the outer catch
                    // keeps the default 4 and authPath is left unchanged.
                    result = (int)itemstr["data"]["SYNO.API.Auth"]["maxVersion"];
                    // A missing path keeps the authPath already stored, which is auth.cgi or the
                    // path from an earlier call.
                    try
                    {
                        authPath = itemstr["data"]["SYNO.API.Auth"]["path"];
                    } catch (Exception)
                    {
                    }


                }
            }
            catch (Exception e)
            {
                // Any failure is logged and the default version is returned, so login falls back
                // to the older request form.
                log4.Debug("DETECT LOGIN VERSION", e);
            }

            
            return result;
        }

        /// <summary>
        /// Executes an API request to the Synology NAS
        /// </summary>
        /// <param name="host">the host</param>
        /// <param name="username">the username for access</param>
        /// <param name="password">the password for access</param>
        /// <param name="apiPath">the hard coded api path</param>
        /// <param name="api">the type of api</param>
        /// <param name="arguments">the arguments in addition</param>
        /// <param name="includeSID">include sid or cookie based auth</param>
        /// <returns>returns the json result</returns>
        private string executeAPIRequest(string host, string username, string password, string apiPath, string api, string arguments, bool includeSID)
        {
            // Stays empty if anything below throws, and that empty string is what callers receive
            // on failure.
            string jsonContent = string.Empty;
            try
            {
                if (host.ToLower().Contains("https://") || host.ToLower().Contains("http://"))
                {
                    host = host.Remove(0, host.IndexOf("//") + 2);
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(String.Format(API_BASE_URL, host) + "/" + apiPath);
                //allow 100 http continue messages
                ServicePointManager.Expect100Continue = true;
                // These ServicePointManager settings apply to the whole process, so they also
                // change the allowed TLS versions for every other request it makes.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The certificate is accepted only when there are no SSL policy errors; a
                // self-signed or mismatched certificate makes the request throw, and the method
                // returns an empty string.
                request.ServerCertificateValidationCallback = delegate (System.Object sender, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                };
                // Every call, including discovery and logout, is sent as a form-encoded POST.
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // The system proxy settings are used, so the NAS is reached the same way other
                // system traffic is.
                request.Proxy = System.Net.WebRequest.GetSystemWebProxy();
                // Attaching the shared container sends the cookies from earlier replies and stores
                // new ones, which is how the session reaches the list and logout calls.
                request.CookieContainer = cookies;


                // The body is api=<name> followed by the arguments as they are, so arguments
                // normally start with &. For example, SYNO.API.Info with
                // &method=Query&version=1&query=SYNO.API.Auth gives
                // api=SYNO.API.Info&method=Query&version=1&query=SYNO.API.Auth.
                string postData = "api=" + api;
                if (!String.IsNullOrEmpty(arguments))
                {
                    postData += arguments;
                }

                // ContentLength must match the UTF-8 byte count, not the character count, or the
                // NAS reads a wrong body length.
                byte[] bytes = Encoding.UTF8.GetBytes(postData);

                request.ContentLength = bytes.Length;
                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bytes, 0, bytes.Length);
                    reqStream.Close();
                } //get json
                // GetResponse throws for connection failures and HTTP error statuses, which sends
                // control to the catch and leaves an empty result.
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            jsonContent = reader.ReadToEnd();
                            // Replies from the auth API are logged as (hidden), so the session id
                            // in a login reply is not written to the log.
                            log4.Debug("JSON of " + api + ":" + (api == "SYNO.API.Auth" ? "(hidden)" : jsonContent));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Auth calls are logged without their arguments because those carry the account
                // and password; the inner catch keeps a logging failure from escaping.
                try
                {
                    if (apiPath.Contains("auth.cgi") || api == "SYNO.API.Auth")
                    {
                        log4.Debug("executeAPI request failed --> " + apiPath + "," + api, e);
                    }
                    else
                    {
                        log4.Debug("executeAPI request failed --> " + apiPath + "," + api + "," + arguments, e);
                    }
                }
                catch (Exception) { }
            }

            // An empty string on failure makes the caller's deserialization fail, so each caller's
            // own catch handles the error.
            return jsonContent;
        }


        /// <summary>
        /// Method to fetch raw job data via WebAPI instead of POSH
        /// </summary>
        /// <param name="host">the hostname of the synology</param>
        /// <param name="username">the username of the user who is allowed to query the synology</param>
        /// <param name="password">the password for the user</param>
        /// <returns>returns the dictionary with jobname and job status</returns>
        public Dictionary<string, string> getJobsForRemoteData(string host, string username, string password, string product)
        {

            // Records whether this call opened the session, so only a session started here is
            // closed at the end.
            bool usedLogin = false;
            Dictionary<string, string> resJobs = new Dictionary<string, string>();
            try
            {
                // The version and auth path are detected before any login, as in the check
                // methods.
                version = detectVersion(host);

                // The login outcome is not checked. If it failed, the list calls still run, and
                // any reply without a success flag of true gives an empty list.
                if (string.IsNullOrEmpty(sid))
                {
                    login(host, username, password);
                    usedLogin = true;
                }

                // Accepts hyperBkup, activeBkup365 and activeBkup; any other value adds nothing
                // and an empty dictionary is returned.
                switch (product)
                {
                    case "hyperBkup":
                        foreach(HyperTask ht in getHyperBackupTasks(host))
                        {
                            // When several tasks share a name, only the first listed one is kept.
                            if (!resJobs.ContainsKey(ht.Name))
                            {
                                // Hyper Backup values are the raw last-result strings, while the
                                // two Active Backup products give the enum name of the status; a
                                // status number with no named member becomes its digits.
                                resJobs.Add(ht.Name, ht.LastResult);
                            }
                        }
                        break;
                    case "activeBkup365":
                        foreach (ActiveBkp365Task ht in getActiveBackup365Tasks(host))
                        {
                            if (!resJobs.ContainsKey(ht.Name))
                            {
                                resJobs.Add(ht.Name, ht.Status.ToString());
                            }
                        }
                        break;
                    case "activeBkup":
                        foreach (ActiveBkpTask ht in getActiveBackups(host))
                        {
                            if (!resJobs.ContainsKey(ht.Name))
                            {
                                resJobs.Add(ht.Name, ht.Status.ToString());
                            }
                        }

                        break;

                }


                // just logout if login was here because frontends need logins to load objects too
                if (usedLogin)
                {
                    // Runs whenever this call went through login, even if that login failed, and
                    // clears sid as every logout does.
                    logout(host, username, password);
                }
            }
            catch(Exception e)
            {
                // Any exception is logged and the dictionary is returned with whatever entries
                // were added before it.
                log4.Debug("SynoNasBackup, in getJobs", e);
            }


            return resJobs;
        }

    }
}
