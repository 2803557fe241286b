/*
 * Checks recent Proxmox backup (vzdump) tasks over the Proxmox REST API with token authentication
 * and turns them into a Result for the monitoring agent. getProxmoxBackupInfo first calls
 * testLogin against the API root. It asks for tasks only if the result state is still OK
 * afterwards. getBackupTasks queries each node returned by getNodes for its vzdump tasks through
 * executeGETWebRequest and keeps one entry per node response. Each entry is filtered by the
 * selected job list and jobMode, judged on its status string and end time, and recorded both as a
 * ResultValue item and as a line of the message text. Network failures are logged and absorbed, so
 * callers see empty text, an empty dictionary or an AuthResult instead of an exception.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using Newtonsoft.Json;
using QuaneVex.Agents.Helpers.Windows;

namespace QuaneVex.Agents.ProxmoxBackupAgent
{
    /// <summary>
    /// Outcome of testLogin: Unauthorized only for an HTTP 401 response, OK for any successful
    /// response, and Unknown for every other failure, including an unreachable host.
    /// </summary>
    public enum AuthResult
    {
        Unauthorized = 1,
        OK = 2,
        Unknown = 999
    }
    /// <summary>
    /// Node record produced by getNodes; here only Name is used, to build the per-node tasks URL,
    /// and the dictionary key appears in log lines.
    /// </summary>
    public class BaseNode
    {
        public string ID { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string State { get; set; } = "Unknown";
    }
    /// <summary>
    /// Backup task summary compared later: Status must equal the literal "OK" to pass, so the
    /// default "Unknown" counts as a failed backup.
    /// </summary>
    public class BackupTask
    {
        public string Node { get; set; } = string.Empty;

        public DateTime EndTime { get; set; } = DateTime.MinValue;

        public string Status { get; set; } = "Unknown";
    }
    public partial class ProxMoxFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProxmoxBackupAgent));
        /// <summary>
        /// {0} takes the host and {1} the port; sub-paths such as "nodes/..." are appended directly
        /// because the template already ends in a slash.
        /// </summary>
        private string BASE_API_URL = "https://{0}:{1}/api2/json/";
        /// <summary>
        /// Runs the whole check and writes into the passed-in result, setting its State to Error on
        /// any problem and its Message to the text built in messageBuilder. jobMode "positive"
        /// treats selectedJobs as the jobs to check; any other value treats them as jobs to skip. A
        /// maxDaysSinceLastBackup of -1 turns the age check off.
        /// </summary>
        public Result getProxmoxBackupInfo(string ip, int port, string username, string tokenID, string apiToken, string selectedJobsRAW,string jobMode, double maxDaysSinceLastBackup, Result result)
        {
            StringBuilder messageBuilder = new StringBuilder();
            // An empty parsed list means no filtering: every task key is checked.
            List<string> selectedJobs = OCCRemoteListParser.parseRemoteList(selectedJobsRAW);
            //test login
            try
            {
                // Unauthorized and Unknown get different keys and messages, credentials versus
                // address, so the two failures can be told apart.
                var auth = testLogin(ip, port, username, tokenID, apiToken);
                if (auth == AuthResult.Unauthorized)
                {
                    result.addValue("credErr", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                    messageBuilder.AppendLine("--ERROR: The login to the Proxmox API has failed! Please make sure the username/realm/tokenID/token combination is correct!");
                }
                else if (auth == AuthResult.Unknown)
                {
                    result.addValue("apiErr", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                    messageBuilder.AppendLine("--ERROR: The login to the Proxmox API has failed! Please make sure the ip/port combination is correct!");
                }
            }
            catch (Exception ex)
            {
                log4.Error("Could not login into proxmox API", ex);
                messageBuilder.AppendLine("--ERROR: An unknown error occured during the initialisation of our ProxMox backup check!");
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }
            try
            {
                // Any login error above leaves State other than OK, and the method returns before
                // contacting the task endpoints.
                if (result.State != ResultState.OK)
                {
                    result.Message = messageBuilder.ToString();
                    return result;
                }
                List<string> backupJobs = new List<string>();
                StringBuilder successMessage = new StringBuilder();
                var allTasks = getBackupTasks(ip, port, username, tokenID, apiToken);
                int checkSum = 0;
                int successCnt = 0;
                int failCnt = 0;
                List<ResultValue> itemList = new List<ResultValue>();
                // The keys in allTasks come from getBackupTask and are unique, because they come
                // from a dictionary.
                foreach (var task in allTasks)
                {
                    bool failure = false;
                    // Every key is recorded here before filtering, so later reports can list jobs
                    // that were ignored or that are missing from the selection.
                    if (!backupJobs.Contains(task.Key))
                    {
                        backupJobs.Add(task.Key);
                    }
                    // Example: with selectedJobs ["a"], positive mode checks only "a", while any
                    // other mode checks everything except "a".
                    if (selectedJobs.Count > 0)
                    {
                        if (jobMode == "positive" && !selectedJobs.Contains(task.Key))
                        {
                            continue;
                        }
                        else if(jobMode != "positive" && selectedJobs.Contains(task.Key))
                        {
                            continue;
                        }
                    }
                    // checkSum counts only the tasks that pass the filter, and later both the "no
                    // jobs" branch and the selection-count check depend on it.
                    checkSum++;
                    ResultValue item = new ResultValue();
                    messageBuilder.AppendLine("--Check on node " + task.Key);
                    // Exact, case-sensitive string comparison: any status other than "OK" is an
                    // error.
                    if (task.Value.Status != "OK")
                    {
                        result.State = ResultState.Error;
                        failure = true;
                        item.addValue("backupState", ResultState.Error);
                        messageBuilder.AppendLine("---ERROR: Backup state is " + task.Value.Status);

                    }
                    else
                    {
                        item.addValue("backupState", ResultState.OK);
                        messageBuilder.AppendLine("---OK: Backup state is " + task.Value.Status);
                    }
                    item.addValue("backupStateStr", task.Value.Status);
                    item.addValue("node", task.Value.Node);
                    
                    // With the age check disabled, lastRunState is Warning instead of OK, so the
                    // item still records that no limit was applied.
                    if (maxDaysSinceLastBackup != -1)
                    {
                        if (!BackupDate.backupValidForTimeSpan(task.Value.EndTime, maxDaysSinceLastBackup))
                        {
                            failure = true;
                            result.State = ResultState.Error;
                            messageBuilder.AppendLine("------Error: ... is older than " + maxDaysSinceLastBackup.ToString() + " days!!");
                            item.addValue("lastRunState", ResultState.Error);
                        }
                        else
                        {
                            item.addValue("lastRunState", ResultState.OK);
                        }
                    }
                    else
                    {
                        item.addValue("lastRunState", ResultState.Warning);
                    }
                    item.addValue("lastRun", task.Value.EndTime.ToString());

                    // A task counts as failed if either its status or its age failed, and it is
                    // counted once even if both failed.
                    if (failure)
                    {
                        failCnt++;
                    }
                    else
                    {
                        successCnt++;
                    }
                    itemList.Add(item);
                }
                if(checkSum > 0)
                {
                    ResultValue jobOVVal = null;
                    // itemList holds one item per checked task, so the overview value is OK only
                    // when every checked task succeeded.
                    if(successCnt != itemList.Count)
                    {
                        result.State = ResultState.Error;
                        jobOVVal = new ResultValue(ResultState.Error);
                    }
                    else
                    {
                        jobOVVal = new ResultValue(ResultState.OK);
                    }
                    jobOVVal.addValue("succCnt", successCnt);
                    // All items are added under the same key "items", and the count of successes
                    // goes alongside them in "succCnt".
                    itemList.ForEach((ResultValue item) => {
                        jobOVVal.addValue("items", item);
                    });
                    result.addValue("jobList", jobOVVal);
                }
                else
                {
                    // Finding no tasks after filtering is treated as an error. This includes the
                    // case where getBackupTasks swallowed a failure and returned nothing.
                    result.State = ResultState.Error;
                    result.addValue("noJobs", new ResultValue(ResultState.Error));
                    messageBuilder.AppendLine("---ERROR: No ( selected ) jobs found!");
                }
                if (selectedJobs.Count > 0)
                {
                    // Example: selected ["a","b"] with task keys ["a","c"] gives checkSum 1, not
                    // 2, so "b" is listed as missing. In the loop below, "c" is listed as ignored.
                    if (jobMode == "positive" && checkSum != selectedJobs.Count)
                    {
                        result.State = ResultState.Error;
                        messageBuilder.AppendLine("");
                        messageBuilder.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");
                        result.addValue("missJobHead", new ResultValue(ResultState.Error));
                        foreach (string selected in selectedJobs)
                        {
                            if (!backupJobs.Contains(selected))
                            {
                                ResultValue item = new ResultValue(ResultState.Error);
                                item.addValue("name", selected);
                                result.addValue("missJobInfo", item);
                                messageBuilder.AppendLine("-----------Job: " + selected);
                            }
                        }

                    }
                    foreach (string job in backupJobs)
                    {
                        // && binds tighter than ||, so this selects keys filtered out by either
                        // mode, exactly the ones the main loop skipped.
                        if (jobMode == "positive" && !selectedJobs.Contains(job) || jobMode != "positive" && selectedJobs.Contains(job))
                        {
                            ResultValue item = new ResultValue(ResultState.Warning);
                            item.addValue("name", job);
                            result.addValue("ignJobInfo", item);
                            successMessage.AppendLine("-----------Job: " + job);
                        }
                    }

                    // The ignored-jobs section is appended only when at least one job was skipped.
                    if (!string.IsNullOrEmpty(successMessage.ToString()))
                    {
                        messageBuilder.AppendLine();
                        messageBuilder.AppendLine("--Info: jobs that are ignored due to your selection");
                        messageBuilder.AppendLine(successMessage.ToString());
                    }
                    
                }

            }
            catch (Exception ex)
            {
                log4.Error("Could not execute proxmox API logic", ex);
                messageBuilder.AppendLine("--ERROR: An unknown error occured during the execution of our ProxMox backup check!");
                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(result.State));
            }
            result.Message = messageBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Sends an authenticated GET to the API root and classifies the outcome. The body is never
        /// read on success; getting a response at all is enough for OK.
        /// </summary>
        public AuthResult testLogin(string host, int port, string username, string tokenID, string apiToken)
        {
            AuthResult result = AuthResult.Unknown;
            try
            {

                HttpWebRequest httpWebRequest = WebRequest.Create(string.Format(BASE_API_URL, host, port)) as HttpWebRequest;
                httpWebRequest.Method = "GET";
                // Proxmox API token header format: PVEAPIToken=user!tokenID=secret, where username
                // is expected to include the realm.
                httpWebRequest.Headers.Add("Authorization", "PVEAPIToken=" + username + "!" + tokenID + "=" + apiToken);
                using (HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                    {
                        result = AuthResult.OK;
                    }
                }
            }
            catch (WebException ex)
            {
                log4.Debug("WebException while logging in", ex);
                // A WebException without a Response, such as a DNS or connection failure, leaves
                // the result as Unknown.
                if (ex.Response != null)
                {
                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized)
                    {
                        result = AuthResult.Unauthorized;
                    }
                    // Any HTTP error body is read only for debug logging; it does not change the
                    // result.
                    using (StreamReader errorReader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        string errorBody = errorReader.ReadToEnd();
                        log4.Debug("Response from login error: " + errorBody);
                    }
                }
            }
            catch (Exception ex2)
            {
                log4.Debug("Exception while logging in", ex2);
            }
            return result;
        }
        /// <summary>
        /// Builds a map from task key to BackupTask, with at most one entry per node. A failure on
        /// one node is logged and that node is skipped. A failure listing the nodes yields an empty
        /// map.
        /// </summary>
        public Dictionary<string, BackupTask> getBackupTasks(string ip, int port, string username, string tokenID, string apiToken)
        {
            Dictionary<string, BackupTask> backupDict = new Dictionary<string, BackupTask>();
            try
            {
                Dictionary<string, BaseNode> allNodes = getNodes(ip, port, username, tokenID, apiToken);
                foreach (var node in allNodes)
                {
                    try
                    {
                        // typefilter=vzdump restricts the node's task list to backup tasks.
                        string raw_json = executeGETWebRequest(ip, port, username, tokenID, apiToken, "nodes/" + node.Value.Name + "/tasks?typefilter=vzdump");
                        if (!string.IsNullOrEmpty(raw_json))
                        {

                            KeyValuePair<string, BackupTask> task = getBackupTask(raw_json);
                            // Dictionary.Add throws on a key that is already present. The per-node
                            // catch then logs it, and that node's task is dropped.
                            backupDict.Add(task.Key, task.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("Failed on node " + node.Key, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("getBackupTasts remote data failed", ex);
            }
            return backupDict;
        }

        /// <summary>
        /// Returns the response body of a GET on the given API sub-path. An HTTP error returns the
        /// error body instead, and a failure with no response returns an empty string. Only
        /// WebException is caught here, so other exceptions reach the caller.
        /// </summary>
        private string executeGETWebRequest(string ip, int port, string user, string tID, string apiToken, string subURL)
        {
            string json = string.Empty;
            try
            {

                log4.Debug("FULL URL:" + string.Format(BASE_API_URL, ip, port) + subURL);
                HttpWebRequest httpWebRequest = WebRequest.Create(string.Format(BASE_API_URL, ip, port) + subURL) as HttpWebRequest;
                httpWebRequest.Method = "GET";
                httpWebRequest.Headers.Add("Authorization", "PVEAPIToken=" + user + "!" + tID + "=" + apiToken);
                using (HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                    {
                        json = streamReader.ReadToEnd();
                    }
                }
            }
            catch (WebException err)
            {
                log4.Debug("---ERROR while executing GET: " + err.ToString());
                // Error bodies are returned as if they were normal JSON, so callers that test only
                // for empty text will pass them on to parsing.
                if(err.Response != null)
                {
                    using (StreamReader sr = new StreamReader(err.Response.GetResponseStream()))
                    {
                        json = sr.ReadToEnd();
                        log4.Debug("JSON for " + subURL +": " + json);
                    }
                }
            }
            return json;
        }
    }
}
