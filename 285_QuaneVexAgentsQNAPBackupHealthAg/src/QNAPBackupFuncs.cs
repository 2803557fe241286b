/*
 * Logs into a QNAP NAS web interface, pages through its HBS3 jobs and turns them into a sensor
 * Result or into a name-to-status list. Both public methods follow the same order: doLogin for a
 * session id, getHBS3Jobs for the jobs, filtering, then doLogout. getHBS3Jobs also replaces the
 * status of running jobs from their history and attaches the latest log message to jobs that did
 * not finish. All HTTP helpers share this instance's cookie container, so the login on an instance
 * must come before its other requests. The session id is sent as a header on GET requests and as a
 * query parameter on POST requests.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml;

namespace QuaneVex.Agents.QNAPBackupHealthAgent
{
    public class QNAPBackupFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(QNAPBackupHealthAgent));

        /// <summary>
        /// Filled by the login response and sent again with every later job, history, log and
        /// logout request made by this instance.
        /// </summary>
        private CookieContainer cookies = new CookieContainer();
        /// <summary>
        /// Queries a QNAP NAS for all HBS3 jobs. If a job is listed as running the protocol for it will be queried and processed accordingly.
        /// </summary>
        /// <param name="host">IP/DNS of the NAS</param>
        /// <param name="username">Username of a user with administrative permissions</param>
        /// <param name="password">Plain text password of given user</param>
        /// <param name="maxDaysWithoutABackup">Maximum number of days in which no backup had to be executed before the check goes to an error</param>
        /// <param name="selectedJobsRaw">Jobs selected by the sensor-admin</param>
        /// <param name="jobMode">Either 'positive' or 'negative'. Positive means that only the given jobs will be checked, while negative will ignore the given jobs.</param>
        /// <param name="ignoreInbound">Ignore inbound jobs</param>
        /// <param name="port">QNAP Webinterface port</param>
        /// <param name="useHTTPS">Toggle HTTPS on/off (on = true, off = false)</param>
        /// <param name="result">Result value of the sensor</param>
        /// <returns>Result value with job informations or error</returns>
        public QuaneVex.DataTypes.Agents.Result getQNAPBackupHealth(String host, String username, String password, double maxDaysWithoutABackup, String selectedJobsRaw, String jobMode,
            bool ignoreInbound, int port, bool useHTTPS, QuaneVex.DataTypes.Agents.Result result)
        {
            // Collects the readable report; it becomes result.Message at the end on every path,
            // including login failure.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("QNAP Backup Overview");
            sb.AppendLine("-----------------------------------------");
            String sid = String.Empty;

            // An empty list means no selection, and then jobMode is never consulted.
            List<String> selectedJobs = OCCRemoteListParser.parseRemoteList(selectedJobsRaw);

            // Counters start fresh on each call; they are set only once the job check completes
            // without an exception.
            result.MeasurementValues = new DataTypes.Agents.MeasurementValues(MeasurementUnit.Count);

            try
            {
                //try to login
                try
                {
                    // Only a thrown exception gets one retry after 15 seconds; a second throw goes
                    // to the outer catch, and an empty sid from rejected credentials is not
                    // retried.
                    sid = doLogin(host, username, password, useHTTPS, port);
                }
                catch (Exception ex)
                {
                    log4.Debug("QNAP login failure, retry");
                    System.Threading.Thread.Sleep(15000);
                    sid = doLogin(host, username, password, useHTTPS, port);
                }

                // An empty sid means the NAS answered but did not report authPassed as 1.
                if (String.IsNullOrEmpty(sid))
                {
                    result.State = DataTypes.Agents.ResultState.Critical;
                    result.addValue("credErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Critical));
                    sb.AppendLine("--ERROR: The given host/username/password combination has failed. Please make sure that all the given data is correct!");
                }
            }
            catch (Exception ex)
            {
                log4.Debug("QNAP Login failed", ex);
                result.State = DataTypes.Agents.ResultState.Critical;
                result.addValue("credErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Critical));
                sb.AppendLine("--ERROR: The given host/username/password combination has failed. Please make sure that all the given data is correct!");
            }

            // Job checks run only while the state is still Ok, which both login failure branches
            // prevent; a result passed in with any other state also skips the checks and the
            // logout.
            if (result.State == DataTypes.Agents.ResultState.Ok)
            {
                try
                {
                    List<QNAPBackup> hbs3Jobs = getHBS3Jobs(host, sid, port, useHTTPS);

                    //sometimes when the backup is running there's a timebelt on the QNAP. in this case, we wait 15 seconds and then try again

                    if (hbs3Jobs.Count == 0)
                    {
                        // getHBS3Jobs swallows its own errors, so an empty list covers both no
                        // jobs and a failed fetch; the second attempt is used as it is, even if it
                        // is empty too.
                        System.Threading.Thread.Sleep(15000);
                        hbs3Jobs = getHBS3Jobs(host, sid, port, useHTTPS);
                    }

                    // Counts jobs that pass every filter and get checked; zero triggers the
                    // noHbs3Backups error, and in positive mode it is compared with the number of
                    // selected names.
                    int ignoredChecks = 0;

                    StringBuilder ignored = new StringBuilder();

                    // Records distinct names after the inbound and manual skips but before the
                    // selection filter, so it holds both checked and deselected jobs.
                    List<String> foundJobs = new List<System.String>();

                    // Counts checked jobs without an error, kept apart for normal and inbound jobs
                    // so each list can get its own verdict below.
                    int succNormal = 0;

                    int succInb = 0;

                    // Per-job values are split by type so normal and inbound jobs are reported
                    // under separate keys.
                    List<DataTypes.Agents.ResultValue> jobList = new List<DataTypes.Agents.ResultValue>();
                    List<DataTypes.Agents.ResultValue> jobInbList = new List<DataTypes.Agents.ResultValue>();

                    foreach (QNAPBackup backup in hbs3Jobs)
                    {
                        if (ignoreInbound && backup.Type == "inbound_job")
                        {
                            continue;
                        }

                        // Jobs without a schedule are left out entirely, not even listed as found
                        // or ignored.
                        if (backup.Schedule == "manually")
                        {
                            continue;
                        }

                        if (!foundJobs.Contains(backup.Name))
                        {
                            foundJobs.Add(backup.Name);
                        }

                        // Positive mode keeps only selected names; any other jobMode value behaves
                        // as negative and drops selected names.
                        if (selectedJobs.Count > 0)
                        {
                            //if selection mode is "positive" then only the selected jobs will be checked
                            if (jobMode == "positive")
                            {
                                if (!selectedJobs.Contains(backup.Name))
                                {
                                    continue;
                                }
                            }
                            else
                            {//negative mode -> only the not selected jobs will be processed

                                if (selectedJobs.Contains(backup.Name))
                                {
                                    continue;
                                }
                            }
                        }

                        //the job has not been explicit ignored. check it
                        ignoredChecks++;

                        // Every job that reaches this point is checked and appears in exactly one
                        // of the two lists below.
                        sb.AppendLine("--Check on HBS3 backup " + backup.Name);

                        DataTypes.Agents.ResultValue jobValue = new DataTypes.Agents.ResultValue();

                        // Set by a failed status check or a failed date check, and decides whether
                        // the job counts as a success.
                        bool isError = false;

                        //check if last result was ok
                        if (backup.LatestStatus != "Finished" && backup.LatestStatus != "Running")
                        {
                            // Any status other than Finished or Running, including the default
                            // Unknown when statistics were missing, makes the whole result
                            // Critical.
                            result.State = DataTypes.Agents.ResultState.Critical;
                            sb.AppendLine("---ERROR: Last result is " + backup.LatestStatus);
                            isError = true;
                            jobValue.addValue("lResState", DataTypes.Agents.ResultState.Critical);

                            // Protocols is null when the log lookup in getHBS3Jobs failed or was
                            // never made, so no message is added.
                            if (null != backup.Protocols)
                            {
                                sb.AppendLine("------Message: " + backup.Protocols.Message);
                                jobValue.addValue("lResMsg", backup.Protocols.Message);
                            }
                        }
                        else
                        {
                            jobValue.addValue("lResState", DataTypes.Agents.ResultState.Ok);
                            sb.AppendLine("---OK: Last result is " + backup.LatestStatus);
                        }

                        log4.Debug(" job name " + backup.Name);
                        log4.Debug("backup type " + backup.Type);
                        log4.Debug("job type " + backup.JobType);

                        //check the last backup date
                        if (maxDaysWithoutABackup == -1 || (backup.JobType == "sync" && backup.Type != "inbound_job" && backup.Type != "nas"))
                        {
                            // This branch only reports the date as Warning without setting
                            // isError: it is taken when maxDaysWithoutABackup is -1, or for sync
                            // jobs whose type is neither inbound_job nor nas.
                            jobValue.addValue("dateState", DataTypes.Agents.ResultState.Warning);
                            sb.AppendLine("---INFO: Last backup is from " + backup.LastBackup.ToString());
                        }
                        else if (backup.LatestStatus == "Running")
                        {
                            // A job still Running after the history lookup gets the same
                            // informational Warning instead of a pass or fail on its date.
                            jobValue.addValue("dateState", DataTypes.Agents.ResultState.Warning);
                            sb.AppendLine("---INFO: Last backup is from " + backup.LastBackup.ToString());
                        }
                        else
                        {
                            // Only this branch can fail a job on its age, based on what
                            // BackupDate.backupValidForTimeSpan reports for LastBackup and the
                            // allowed number of days.
                            if (!BackupDate.backupValidForTimeSpan(backup.LastBackup, maxDaysWithoutABackup))
                            {
                                result.State = DataTypes.Agents.ResultState.Critical;
                                sb.AppendLine("---ERROR: Last backup is from " + backup.LastBackup.ToString());
                                isError = true;
                                jobValue.addValue("dateState", DataTypes.Agents.ResultState.Critical);
                            }
                            else
                            {
                                jobValue.addValue("dateState", DataTypes.Agents.ResultState.Ok);
                                sb.AppendLine("---OK: Last backup is from " + backup.LastBackup.ToString());
                            }
                        }

                        jobValue.addValue("name", backup.Name);

                        // Sync jobs that are not inbound show status with substatus, e.g.
                        // "Finished(Unknown)" when no substatus was read, and get a date only when
                        // one was read.
                        if (backup.JobType == "sync" && backup.Type != "inbound_job")
                        {
                            jobValue.addValue("lResult", backup.LatestStatus + "(" + backup.LatestSubStatus + ")");

                            if (backup.LastBackup != DateTime.MinValue)
                            {
                                jobValue.addValue("date", backup.LastBackup.ToString());
                            }
                        }
                        else
                        {
                            // Other jobs always get a date, which prints DateTime.MinValue when no
                            // stop time was found.
                            jobValue.addValue("lResult", backup.LatestStatus);
                            jobValue.addValue("date", backup.LastBackup.ToString());
                        }


                        // Success is counted by the job's type, matching the list it is added to
                        // next.
                        if (!isError)
                        {
                            if (backup.Type == "inbound_job")
                            {
                                succInb += 1;
                            } else
                            {
                                succNormal += 1;
                            }
                        }

                        if (backup.Type == "inbound_job")
                        {
                            jobInbList.Add(jobValue);
                        } else
                        {
                            jobList.Add(jobValue);
                        }
                    }

                    log4.Debug("Success Inbound: " + succInb.ToString() + " total inbound: " + jobInbList.Count.ToString());
                    log4.Debug("Success normal: " + succNormal.ToString() + " total normal: " + jobList.Count.ToString());

                    // Both counts cover the two lists together, e.g. three normal jobs with two
                    // successes plus one successful inbound job give 3 successful out of 4 total.
                    result.MeasurementValues.setValue("Successfull jobs", (succNormal + succInb));
                    result.MeasurementValues.setValue("Total jobs", (jobList.Count + jobInbList.Count));

                    // A list's overview value is Ok only when every job in it succeeded; otherwise
                    // it and the whole result become Critical, e.g. 2 of 3 is Critical.
                    if(jobList.Count > 0)
                    {
                        DataTypes.Agents.ResultValue hbs3OVVal = new DataTypes.Agents.ResultValue();
                        if(succNormal == jobList.Count)
                        {
                            hbs3OVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Ok);
                        } else
                        {
                            hbs3OVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Critical);
                            result.State = DataTypes.Agents.ResultState.Critical;
                        }

                        hbs3OVVal.addValue("succCnt", succNormal);
                        jobList.ForEach(items =>
                        {
                            // Each job value is added under the same key "items", once per job.
                            hbs3OVVal.addValue("items", items);
                        });

                        result.addValue("hbs3Backup", hbs3OVVal);
                    }

                    // Same verdict as for normal jobs, applied to the inbound list and reported
                    // under its own key.
                    if (jobInbList.Count > 0)
                    {
                        DataTypes.Agents.ResultValue hbs3OVVal = new DataTypes.Agents.ResultValue();
                        if (succInb == jobInbList.Count)
                        {
                            hbs3OVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Ok);
                        }
                        else
                        {
                            hbs3OVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Critical);
                            result.State = DataTypes.Agents.ResultState.Critical;
                        }

                        hbs3OVVal.addValue("succCnt", succInb);
                        jobInbList.ForEach(items =>
                        {
                            hbs3OVVal.addValue("items", items);
                        });

                        result.addValue("hbs3InbBackup", hbs3OVVal);
                    }


                    // Also reached when jobs exist but every one was skipped as inbound, manual or
                    // by the selection.
                    if (ignoredChecks == 0)
                    {
                        //mark sensor as critical if there's no backup set configured in HBS3
                        result.State = DataTypes.Agents.ResultState.Critical;
                        result.addValue("noHbs3Backups", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Critical));
                        sb.AppendLine("---ERROR: No HBS3 jobs found! (based on your selection)");
                    }


                    //show all skipped jobs
                    if (selectedJobs.Count > 0)
                    {
                        //show if any selected filter value is invalid in positive mode
                        if (jobMode == "positive" && ignoredChecks != selectedJobs.Count)
                        {
                            // Example: selected A, B and C, but only A and B were checked, so
                            // ignoredChecks is 2 instead of 3; the result turns Critical and names
                            // missing from foundJobs are listed.
                            result.State = DataTypes.Agents.ResultState.Critical;
                            sb.AppendLine("");
                            sb.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");

                            result.addValue("missJobHead", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Critical));

                            foreach (String job in selectedJobs)
                            {
                                //if the selected job has not been found in the list of jobs as we expect, mark the sensor as critical
                                if (!foundJobs.Contains(job))
                                {
                                    DataTypes.Agents.ResultValue missJobVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Critical);
                                    missJobVal.addValue("name", job);

                                    result.addValue("missJobInfo", missJobVal);

                                    sb.AppendLine("-----------Job: " + job);
                                }
                            }
                        }

                        // Each found job that the selection left out is reported as a Warning, and
                        // its line goes to the ignored builder, not to the report.
                        foreach (String job in foundJobs)
                        {
                            //in positive mode all found jobs that are not selected have been ignored
                            //in negative mode all found jobs that are selected have been ignored

                            if (!selectedJobs.Contains(job) && jobMode == "positive" || (selectedJobs.Contains(job) && jobMode != "positive"))
                            {
                                DataTypes.Agents.ResultValue ignJob = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Warning);
                                ignJob.addValue("name", job);

                                result.addValue("ignJobInfo", ignJob);

                                ignored.AppendLine("-----------Job: " + job);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while checking marks the result Critical; logout still runs
                    // afterwards, since it sits outside this try.
                    result.addValue("unknownErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Critical));
                    result.State = DataTypes.Agents.ResultState.Critical;
                    sb.AppendLine("--Error: An unknown error has occured during the execution of our QNAP NAS backup check!");
                    log4.Debug("QNAP NAS Backup unknown error!", ex);
                }

                // Runs after a completed or failed check, but not after a failed login.
                doLogout(host, sid, port, useHTTPS);
            }

            result.Message = sb.ToString();

            return result;
        }
        /// <summary>
        /// Fetches every job page by page, enriching each job as it is built, and returns whatever
        /// was collected before any error.
        /// </summary>
        private List<QNAPBackup> getHBS3Jobs(String host, String sid, int port, bool useHTTPS)
        {
            List<QNAPBackup> ackups = new List<QNAPBackup>();
            try
            {
                bool hasMore = false;
                int offset = 0;
                do
                {
                    // has_more from the previous page moves the window, so the offsets run 0, 50,
                    // 100 and so on.
                    if (hasMore)
                    {
                        offset = offset + 50; // only query  50 jobs at a time
                    }

                    // Each request carries the current Unix time as dc, together with the page
                    // offset and a page size of 50.
                    JObject obj = JObject.Parse(this.executeBasicGETRequest(host, sid, "cc3/v1/users/system/jobs",
                    "dc=" + ((long)DateTools.DateTimeToUnixTimestamp(DateTime.Now)).ToString()
                    + "&offset=" + offset.ToString()
                    + "&max_count=50", port, useHTTPS));

                    // A missing or non-boolean has_more throws here and ends the whole fetch with
                    // the pages gathered so far.
                    hasMore = (bool)(((JValue)obj["has_more"]).Value);

                    foreach (JToken jobs in (JArray)obj["jobs"])
                    {
                        QNAPBackup backup = new QNAPBackup((JObject)jobs);

                        // For a running non-inbound job, its status and date are replaced by a
                        // history entry, so the check judges a recorded run instead of "Running".
                        if (backup.LatestStatus == "Running" && backup.Type != "inbound_job")
                        {
                            //get last result from history
                            String historyJSON = string.Empty;

                            try
                            {
                                historyJSON = this.executeBasicGETRequest(host, sid, "cc3/v1/users/system/jobs/" + backup.JobId + "/history", "dc="
                                + ((long)DateTools.DateTimeToUnixTimestamp(DateTime.Now)).ToString()
                                + "&offset=0&max_count=2", port, useHTTPS);

                                log4.Debug("history JSON for job " + backup.Name + ":" + historyJSON);

                                JObject historyObj = JObject.Parse(historyJSON);

                                JObject latestHistory = null;

                                /* sync jobs: take the first history entry
                                 * incremental and full backups: take the last history entry
                                 * */
                                if (backup.JobType == "sync")
                                {
                                    // At most two history entries are requested; sync jobs use the
                                    // first of them and all other job types use the last.
                                    latestHistory = (JObject)((JArray)historyObj["history"]).First;
                                }
                                else
                                {
                                    latestHistory = (JObject)((JArray)historyObj["history"]).Last;
                                }

                                // Throws on an empty history (null entry) or on a missing
                                // stop_time, which the catch below turns into a log line.
                                QNAPBackupHistory histEntry = new QNAPBackupHistory(latestHistory);

                                backup.LastBackup = histEntry.LastBackup;
                                backup.LatestStatus = histEntry.LastStatus;

                            }
                            catch (Exception ex)
                            {
                                // On failure the job keeps the values from its statistics, so it
                                // still reports Running.
                                log4.Debug("Getting history for job " + backup.Name + " failed", ex);
                                log4.Debug("historyJSON: " + historyJSON);
                            }
                        }

                        //get last message
                        if (backup.LatestStatus != "Finished" && backup.LatestStatus != "Running")
                        {
                            // Uses the status after the history replacement, so a running job
                            // whose last history entry failed also gets its message fetched here.
                            try
                            {
                                String protocolJSON = this.executeBasicGETRequest(host, sid, "cc3/v1/users/system/logs", "_dc="
                                    + ((long)DateTools.DateTimeToUnixTimestamp(DateTime.Now)).ToString()
                                    + "&job_id=" + backup.JobId + "&offset=0&max_count=1&query=", port, useHTTPS);

                                log4.Debug("protocol JSON for job " + backup.Name + ":" + protocolJSON);

                                // Only one log entry is requested; an empty logs array gives null,
                                // the constructor throws, and Protocols stays null.
                                JObject protinfo = (JObject)((JArray)JObject.Parse(protocolJSON)["logs"]).First;

                                QNAPBackupProtocol backProt = new QNAPBackupProtocol(protinfo);

                                backup.Protocols = backProt;
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("Getting last message for job " + backup.Name + " failed", ex);
                            }
                        }

                        // The job is added even when its history or log lookup failed.
                        ackups.Add(backup);
                    }
                } while (hasMore == true);
            }
            catch (Exception ex)
            {
                // An error in paging or in building a QNAPBackup ends the loop, so later pages are
                // lost and a partial or empty list is returned.
                log4.Debug("Error getting jobs from qnap!", ex);
            }

            return ackups;
        }

        /// <summary>
        /// Returns job name to latest status, using the same inbound and manual skips as the health
        /// check but no selection; used to offer jobs to choose from.
        /// </summary>
        public Dictionary<String, String> getJobsForRemoteData(String host, String username, String password, bool ignoreInbound, int port, bool useHTTPS)
        {
            // Every failure is only logged, so the caller gets an empty or partial dictionary and
            // never an exception.
            Dictionary<String, String> ret = new Dictionary<string, string>();
            try
            {
                //try to login
                string sid = doLogin(host, username, password, useHTTPS, port);

                if (!String.IsNullOrEmpty(sid))
                {
                    // Unlike the health check, neither the login nor an empty job fetch is retried
                    // here.
                    List<QNAPBackup> backups = getHBS3Jobs(host, sid, port, useHTTPS);

                    foreach (QNAPBackup job in backups)
                    {
                        if (ignoreInbound && job.Type == "inbound_job")
                        {
                            continue;
                        }
                        if (job.Schedule == "manually")
                        {
                            continue;
                        }

                        // When names repeat, the first job read wins and later ones are dropped.
                        if (!ret.ContainsKey(job.Name))
                        {
                            ret.Add(job.Name, job.LatestStatus);
                        }
                    }

                    // Logout only happens after a successful login and fetch; an exception thrown
                    // before this line skips it.
                    doLogout(host, sid, port, useHTTPS);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("QNAPNasBackup, in getJobs", ex);
            }

            return ret;
        }


        /// <summary>
        /// Checks QNAP credentials and returns session ID
        /// </summary>
        /// <param name="host">IP/DNS of the QNAP NAS</param>
        /// <param name="username">Username of a user with administrative permissions</param>
        /// <param name="password">Plain text password of given user</param>
        /// <param name="useHTTPS">Toggle HTTPS on/off (on = true, off = false)</param>
        /// <param name="port">QNAP Webinterface port</param>
        /// <returns>Returns the SID if the credentials are correct or an empty string if they aren't</returns>
        private String doLogin(String host, String username, String password, bool useHTTPS, int port)
        {
            // Stays empty unless the response reports authPassed as 1.
            String sid = String.Empty;

            String protocol = "http://";

            if (useHTTPS)
            {
                protocol = "https://";
            }

            // Login posts to authLogin.cgi on the given port and scheme; the host is put into the
            // URL without any change.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(protocol + host + ":" + port + "/cgi-bin/authLogin.cgi");

            ServicePointManager.Expect100Continue = true;
            // These ServicePointManager settings apply to the whole process, not only to this
            // request, and each helper sets them again.
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            httpWebRequest.ServerCertificateValidationCallback = delegate { return true; };

            httpWebRequest.Proxy = WebRequest.GetSystemWebProxy();
            // The shared container keeps any cookie the login returns for the requests that
            // follow.
            httpWebRequest.CookieContainer = cookies;
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            // The password is Base64-encoded, then URL-encoded so characters like '+' and '='
            // survive the form body; the username is inserted without encoding.
            var loginData = "user=" + username + "&pwd=" + HttpUtility.UrlEncode(StringTools.Base64Encode(password)) + "&remme=1&serviceKey=1";

            Byte[] byteArray = Encoding.UTF8.GetBytes(loginData);
            httpWebRequest.ContentLength = byteArray.Length;

            if (useHTTPS)
            {
                httpWebRequest.ServerCertificateValidationCallback += delegate (object sender,
                  X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain,
                  System.Net.Security.SslPolicyErrors sslPolicyErrors) { return true; };
            }

            // The body has to be written before GetResponse sends the request; ContentLength above
            // must equal the number of bytes written.
            using (var stream = httpWebRequest.GetRequestStream())
            {
                stream.Write(byteArray, 0, byteArray.Length);
                stream.Close();
            }

            using (var response = httpWebRequest.GetResponse())
            {
                using (var stream = response.GetResponseStream())
                {
                    //convert the stream to string
                    using (var reader = new System.IO.StreamReader(stream))
                    {

                        var loginResponse = reader.ReadToEnd();

                        /*<QDocRoot version="1.0">
                            <authPassed>1</authPassed>
                            <authSid>ssf5fjb3</authSid>
                            <isAdmin>1</isAdmin>
                            <username>admin</username>
                            <groups>administrators</groups>
                            <displayname></displayname>
                         </QDocRoot>*/

                        XmlDocument loginXML = new XmlDocument();
                        // A response that is not valid XML throws to the caller, which the health
                        // check treats as a login failure.
                        loginXML.LoadXml(loginResponse);

                        XmlNode responseNode = loginXML["QDocRoot"];

                        // A missing authPassed node or a non-numeric value throws; any number
                        // other than 1 logs the raw response and returns the empty sid.
                        if (Int32.Parse(responseNode["authPassed"].InnerText) == 1)
                        {
                            sid = responseNode["authSid"].InnerText;
                        }
                        else
                        {
                            log4.Debug("Login failed: " + loginResponse);
                        }
                    }
                }
            }

            return sid;
        }


        /// <summary>
        /// Logs out of QNAPs system for the given session
        /// Wont throw any exception if the logout fails
        /// </summary>
        /// <param name="host">IP/DNS of the QNAP NAS</param>
        /// <param name="sid">Session ID</param>
        /// <param name="port">QNAP Webinterface port</param>
        /// <param name="useHTTPS">Toggle HTTPS on/off (on = true, off = false)</param>
        private void doLogout(String host, String sid, int port, bool useHTTPS)
        {
            try
            {
                // A failed logout is only logged and never changes the result of a check.
                executeBasicPOSTRequest(host, sid, "cgi-bin/authLogout.cgi", "logout=1", port, useHTTPS);
            }
            catch (Exception ex)
            {
                log4.Debug("Logout failed", ex);
                //do not react if the logout fails. there's a garbage collection that invalidates the sids if a session hasnt been used for some time
            }
        }

        /// <summary>
        /// Executes a POST request agains the given resource with the given payload
        /// </summary>
        /// <param name="host">IP/DNS of the NAS</param>
        /// <param name="sid">Session ID</param>
        /// <param name="resource">The API resource address</param>
        /// <param name="postData">POST payload</param>
        /// <param name="port">QNAP Webinterface port</param>
        /// <param name="useHTTPS">Toggle HTTPS on/off (on = true, off = false)</param>
        /// <returns>Response of the API</returns>
        private String executeBasicPOSTRequest(String host, String sid, String resource, String postData, int port, bool useHTTPS)
        {
            String response = String.Empty;

            String protocol = "http://";

            if (useHTTPS)
            {
                protocol = "https://";
            }

            // The session id goes into the query string here, while GET requests send it as a
            // header.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(protocol + host + ":" + port + "/" + resource + "?sid=" + sid);

            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            httpWebRequest.ServerCertificateValidationCallback = delegate { return true; };

            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.Proxy = WebRequest.GetSystemWebProxy();
            httpWebRequest.CookieContainer = cookies;

            // The form body is sent in UTF-8, and its byte length sets ContentLength.
            Byte[] byteArray = Encoding.UTF8.GetBytes(postData);
            httpWebRequest.ContentLength = byteArray.Length;

            if (useHTTPS)
            {
                httpWebRequest.ServerCertificateValidationCallback += delegate (object sender,
                  X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain,
                  System.Net.Security.SslPolicyErrors sslPolicyErrors) { return true; };
            }

            using (var stream = httpWebRequest.GetRequestStream())
            {
                stream.Write(byteArray, 0, byteArray.Length);
                stream.Close();
            }

            using (var webResponse = httpWebRequest.GetResponse())
            {
                using (var streamResp = webResponse.GetResponseStream())
                {
                    //convert the stream to string
                    using (var reader = new System.IO.StreamReader(streamResp))
                    {
                        // The whole body is read as text; a failing HTTP status throws from
                        // GetResponse before this point.
                        response = reader.ReadToEnd();
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Sends a basic HTTPRequest with the given options to the given address and returns its response
        /// </summary>
        /// <param name="host">IP or DNS of the set system</param>
        /// <param name="sid">Session ID</param>
        /// <param name="resource">Address of the service or HTML path</param>
        /// <param name="arguments">The parameters for the request example date=something&amp;something=something1</param>
        /// <param name="port">QNAP Webinterface port</param>
        /// <param name="useHTTPS">Toggle HTTPS on/off (on = true, off = false)</param>
        /// <returns>the response of the HTTPRequest</returns>
        private String executeBasicGETRequest(String host, String sid, String resource, String arguments, int port, bool useHTTPS)
        {
            String response = String.Empty;

            String protocol = "http://";

            if (useHTTPS)
            {
                protocol = "https://";
            }

            // The arguments are appended without encoding, so callers must pass them as a ready
            // query string such as "dc=…&offset=0".
            HttpWebRequest HttpWInfo = (HttpWebRequest)WebRequest.Create(protocol + host + ":" + port + "/" + resource + "?" + arguments);

            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            HttpWInfo.ServerCertificateValidationCallback = delegate { return true; };

            HttpWInfo.Proxy = WebRequest.GetSystemWebProxy();
            HttpWInfo.CookieContainer = cookies;
            HttpWInfo.Method = "GET";
            HttpWInfo.ContentType = "application/json";
            // The session travels as X-QNAP-SID on every GET, together with the shared cookies.
            HttpWInfo.Headers.Add("X-QNAP-SID", sid);
            HttpWInfo.Headers.Add("X-Requested-With", "XMLHttpRequest");

            if (useHTTPS)
            {
                HttpWInfo.ServerCertificateValidationCallback += delegate (object sender,
                  X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain,
                  System.Net.Security.SslPolicyErrors sslPolicyErrors) { return true; };
            }

            using (var webResponse = HttpWInfo.GetResponse())
            {
                using (var streamResp = webResponse.GetResponseStream())
                {
                    //convert the stream to string
                    using (var reader = new System.IO.StreamReader(streamResp))
                    {
                        // Callers parse the returned text as JSON; this method does not check its
                        // content.
                        response = reader.ReadToEnd();
                    }
                }
            }
            return response;
        }
    }
}
