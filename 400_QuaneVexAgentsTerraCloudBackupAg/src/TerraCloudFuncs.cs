/*
 * Checks a backup agent on the local machine and records what it finds in a Result, as states,
 * named values and a readable report. The entry point first reads the registry to see whether the
 * agent is installed. If it is not, the entry point probes the portal port and runs an install. If
 * it is, it reads Setup.log to spot a failed install, retries registration when the credentials
 * change, and compares the requested plugins with the plugin libraries the agent lists. Only while
 * the result is still Ok does it build the backup report: job status XML and logs, job age,
 * ransomware flags, services, and the user's job selection. Report text builds up in the shared
 * oldMessage buffer and becomes Result.Message at the end, while userPassComb carries over between
 * calls on the same instance.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System.Xml;
using System.Linq;
using QuaneVex.Agents.Helpers;
using log4net;
using System.IO;
using QuaneVex.Client.MAB.TerraCloud;
using static QuaneVex.Client.MAB.TerraCloud.ManagedTerraCloud;
using QuaneVex.Agents.Helpers.OCC;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Net;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;

namespace QuaneVex.Agents.TerraCloudBackupAgent
{
    /// <summary>
    /// Keeps two pieces of state between calls: the credential pair last seen and the report
    /// buffer. Reusing one instance is what lets a later call notice a credential change.
    /// </summary>
    public class TerraCloudFuncs
    {
        /// <summary>
        /// HKLM key read by getlogPath and getProductInfo. Its ClientDataDir value names the
        /// agent's data directory, which the rest of the class passes around as logPath.
        /// </summary>
        private const string EVAULT_REG = @"SOFTWARE\EVault\InfoStage\Agent";
        /// <summary>
        /// Remote XML that getSetupFile reads to find the newest agent version, hash and random
        /// value for each architecture.
        /// </summary>
        private const string LatestVersion = "https://backup.terracloud.de/agent_latest.xml";
        /// <summary>
        /// Log output goes to the logger named after the agent class, so these messages appear
        /// alongside that class's own logging.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraCloudBackupAgent));
        /// <summary>
        /// Username and password joined into one string, set on the first call and updated when a
        /// re-registration is attempted. Later calls compare against it to decide whether
        /// re-registration is worth trying.
        /// </summary>
        private string userPassComb = string.Empty;
        /// <summary>
        /// Report text built during a check. Both public checks reset it at their start, and its
        /// content is copied into Result.Message before returning.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Binary size steps used by convertToPrettySize. Each step is 1024 times the previous one,
        /// so OneTb is 1024^4 = 1,099,511,627,776 bytes.
        /// </summary>
        private const Int64 OneKb = 1024;
        private const Int64 OneMb = OneKb * 1024;
        private const Int64 OneGb = OneMb * 1024;
        private const Int64 OneTb = OneGb * 1024;

        /// <summary>
        /// Entry point for a full check. It updates the passed Result and returns it: install or
        /// registration problems first, then the backup report only if nothing set a warning. The
        /// plugin and credential arguments matter only for the install and re-registration paths;
        /// the job arguments are passed through to the report method.
        /// </summary>
        public Result checkForInstallStateAndGetTerraCloudBackupInfo(string webCC, string username, string password, string pluginsRAW, string defaultEncryptionPW, double maxDaysWithoutABackup, string selectedJobsRaw, string jobMode, bool ignoreWarnings, bool ignoreRansomware, Result result)
        {
            // Cleared so text from an earlier call on this instance does not leak into this
            // report.
            oldMessage = new StringBuilder();

            string logPath = getlogPath();
            // Requested plugin names. The install path passes them to the installer; the installed
            // path compares them with "exchange", "sql" and "image".
            List<string> plugs = OCCRemoteListParser.parseRemoteList(pluginsRAW);

            // Seeds the remembered credential pair on the first call only, so the first call is
            // never treated as a credential change.
            if (userPassComb == string.Empty)
            {
                userPassComb = username + password;
            }

            // An empty data directory means the registry holds no agent entry, which is treated as
            // "not installed" and leads to an install attempt.
            if (string.IsNullOrEmpty(logPath))
            {
                //Check is portalurl target is available in first place

                if (!checkPortalAvailability(webCC))
                {
                    result.State = ResultState.Warning;
                    result.addValue(@"portNotAvail", new ResultValue(ResultState.Warning));
                    this.oldMessage.AppendLine("---ERROR: " + webCC + ":8086 is not available  from this system!");
                }
                else
                {
                    log4.Debug("Do Install of Terra Agent");
                    // The install result, including any "installErr" value, goes back into result,
                    // and its State decides below whether the report runs.
                    result = validateInstallation(webCC, username, password, plugs, defaultEncryptionPW, result);

                }

            }
            else
            {
                // Check Setup.log to detect a failed installation
                string SetupLogFile = Path.Combine(logPath, "Setup.log");
                // Built fresh on each call and compared with the remembered pair; the remembered
                // pair changes only when a re-registration is attempted.
                string currUserPass = username + password;

                // A Setup.log still present in the data directory is taken as the sign of a failed
                // install; reregister deletes it after a successful registration.
                if (File.Exists(SetupLogFile))
                {
                    log4.Debug("Setup Log found , hint a failed installation");

                    bool isrerr = false;

                    // Re-registration is tried only when the credential pair differs from the
                    // remembered one. The remembered pair is updated before the attempt, so if it
                    // fails, the next call with the same credentials does not retry and reports an
                    // install error instead.
                    if (currUserPass != userPassComb)
                    {
                        userPassComb = currUserPass;
                        log4.Debug("username password combination changed so try reregister!");
                        var rresult = reregister(logPath, webCC, username, password);
                        if (!rresult)
                        {
                            isrerr = true;
                            log4.Debug("reregister failed");
                        }
                    }
                    else
                    {
                        isrerr = true;
                        log4.Debug("username password combination NOT changed");
                    }

                    // isrerr is true when credentials were unchanged or re-registration failed. In
                    // both cases the install is reported as failed, with the last line of
                    // Setup.log attached.
                    if (isrerr)
                    {
                        result.State = ResultState.Warning;
                        ResultValue iResVal = new ResultValue(ResultState.Warning);
                        String lastErrLogLine = FileTools.ReadAllLines(SetupLogFile).Last();
                        // This path has no installer exit code, so the error is recorded with code
                        // 0 under the same "installErr" name that validateInstallation uses.
                        this.oldMessage.AppendLine("--ERROR: installation failed with " + 0.ToString());
                        iResVal.addValue("code", 0);
                        if (!string.IsNullOrEmpty(lastErrLogLine))
                        {
                            iResVal.addValue("msg", lastErrLogLine);
                            this.oldMessage.AppendLine("----Last error message: " + lastErrLogLine);
                        }
                        result.addValue("installErr", iResVal);
                    }
                }

                // Havc check on already installed plugs
                string gloabl_file = Path.Combine(logPath, "Global.vv");
                // Global.vv names the agent's plugin binaries. Each line containing ".dll" yields
                // one entry with the "Binary = " prefix removed, for example "Binary = SQL.dll"
                // becomes "SQL.dll", and duplicates are dropped.
                if (File.Exists(gloabl_file))
                {
                    try
                    {
                        string line_read;
                        List<string> finddll = new List<string>();
                        string read_data = FileTools.ReadAllText(gloabl_file);
                        using (StringReader reader = new StringReader(read_data))
                        {
                            while ((line_read = reader.ReadLine()) != null)
                            {
                                if (line_read.Contains(".dll"))
                                {
                                    string data_clean = line_read.Replace("Binary = ", "").Trim();
                                    if (!finddll.Contains(data_clean))
                                    {
                                        finddll.Add(data_clean);
                                    }
                                }
                            }
                        }
                        // checkmissing refers to the same list object as plugs, so the removals
                        // below also change plugs.
                        List<string> checkmissing = plugs;
                        foreach (string lib in finddll)
                        {
                            string lib_path = Path.Combine(logPath, lib);
                            // A plugin counts as present only if its library file exists in the
                            // data directory. Matching is by substring of the path: a path
                            // containing "SQL" removes "sql", "Exchange2010" removes "exchange"
                            // and "VolumeImage" removes "image".
                            if (File.Exists(lib_path))
                            {
                                if (lib_path.Contains("Exchange2010")) { checkmissing.Remove("exchange"); }
                                if (lib_path.Contains("SQL")) { checkmissing.Remove("sql"); };
                                if (lib_path.Contains("VolumeImage")) { checkmissing.Remove("image"); };
                            }
                        }
                        // Whatever is left is reported, each name as its own "missingPlugs" value.
                        // This includes any requested name other than the three known ones, since
                        // nothing can remove it.
                        if (checkmissing.Count > 0)
                        {
                            result.State = ResultState.Warning;
                            this.oldMessage.AppendLine();
                            this.oldMessage.AppendLine("Missing Plugins");
                            this.oldMessage.AppendLine("---------------------------------------");

                            foreach (string missplug in checkmissing)
                            {
                                ResultValue plugVal = new ResultValue(ResultState.Warning);
                                plugVal.addValue("name", missplug);
                                this.oldMessage.AppendLine("----Name: " + missplug);
                                result.addValue("missingPlugs", plugVal);
                            }
                        }
                    }
                    catch (Exception exg)
                    {
                        // A failure reading or parsing Global.vv is only logged; no plugin warning
                        // is added and result keeps its state.
                        log4.Debug("Global VV analysis failed", exg);
                    }
                }
            }

            // The report runs only while the state is still Ok; otherwise the install messages
            // collected above become the message. The report method resets oldMessage, so on the
            // Ok path it starts from an empty report.
            if (result.State == ResultState.Ok)
            {
                result = getTerraCloudBackupInfo(maxDaysWithoutABackup, selectedJobsRaw, jobMode, ignoreWarnings, ignoreRansomware, result);
            }
            else
            {
                result.Message = this.oldMessage.ToString();
            }

            return result;

        }
        /// <summary>
        /// Runs the installer client's install call and turns its exit code into warnings. Codes 0,
        /// 3010 and 1310 are handled as finished installs, but a Setup.log left behind still makes
        /// them a warning with its last line attached. Any other code is a warning carrying that
        /// code.
        /// </summary>
        private Result validateInstallation(string webCC, string username, string password, List<string> plugins, string defaultEncryptionPW, Result result)
        {
            ManagedTerraCloud tbc = new ManagedTerraCloud();
            int InstResult = tbc.install(webCC, username, password, plugins, defaultEncryptionPW, false);
            ResultValue instVal = null;
            String lastErrLogLine = string.Empty;
            switch (InstResult)
            {
                case 0:
                case 3010:
                case 1310:
                    // The data directory is read again because a finished install should now have
                    // written the registry value. Without it, the Setup.log check is skipped and
                    // the install counts as clean.
                    string logPath = getlogPath();
                    if (!string.IsNullOrEmpty(logPath))
                    {
                        string SetupLogFile = Path.Combine(logPath, "Setup.log");
                        if (File.Exists(SetupLogFile))
                        {
                            result.State = ResultState.Warning;
                            instVal = new ResultValue(ResultState.Warning);
                            lastErrLogLine = FileTools.ReadAllLines(SetupLogFile).Last();
                        }
                    }

                    break;

                default:
                    result.State = ResultState.Warning;
                    instVal = new ResultValue(ResultState.Warning);
                    this.oldMessage.AppendLine("--ERROR: installation failed with " + InstResult.ToString());
                    break;
            }
            // instVal is non-null exactly when one of the branches above raised a warning. The
            // exit code and the last Setup.log line, if any, are stored under "installErr".
            if (instVal != null)
            {
                this.oldMessage.AppendLine("--ERROR: installation failed with " + InstResult.ToString());
                instVal.addValue("code", InstResult);
                if (!string.IsNullOrEmpty(lastErrLogLine))
                {
                    instVal.addValue("msg", lastErrLogLine);
                    this.oldMessage.AppendLine("----Last error message: " + lastErrLogLine);
                }
                result.addValue("installErr", instVal);
            }
            return result;
        }

        /// <summary>
        /// Re-registers the installed agent with new credentials by running buagent.exe from the
        /// data directory and waiting for it to exit. Only exit code 0 counts as success. After
        /// that, Setup.log is deleted and the services are restarted, and failures in either step
        /// are logged without changing the returned value. Any exception while starting or waiting
        /// on the process returns false.
        /// </summary>
        private bool reregister(string logPath, string webCC, string username, string password)
        {
            bool reregSuccess = false;
            try
            {
                String buagentPath = Path.Combine(logPath, "buagent.exe");

                // The portal port is fixed at 8086, the same port checkPortalAvailability probes.
                String argsFormat = "-cmdline --reregister --amplogin {0} --amppassword {1} --ampserver {2} --ampport 8086";
                // Each value goes through quoteArgument, so spaces, quotes or backslashes in the
                // credentials or host stay within a single argument.
                String args = String.Format(argsFormat, quoteArgument(username), quoteArgument(password), quoteArgument(webCC));

                ProcessStartInfo startinfo = new ProcessStartInfo(buagentPath, args);
                startinfo.UseShellExecute = false;
                startinfo.CreateNoWindow = true;
                // The working directory is the data directory, where the executable itself is
                // expected.
                startinfo.WorkingDirectory = logPath;

                // Starts at 1 so only an actual exit code of 0 can mark success.
                int proc_result = 1;
                using (Process process = new Process())
                {
                    process.StartInfo = startinfo;
                    process.Start();
                    process.WaitForExit();
                    proc_result = process.ExitCode;
                }
                log4.Debug("buagent reregister has exit code " + proc_result.ToString());
                if (proc_result == 0)
                {
                    reregSuccess = true;
                    try
                    {
                        // Removing Setup.log stops the next check from taking this install as
                        // failed.
                        File.Delete(Path.Combine(logPath, "Setup.log"));
                        log4.Debug("Deleted setup.log");
                    }
                    catch (Exception exDelLog) { log4.Debug("Setup.log could not be deleted", exDelLog); }

                    try
                    {
                        // Waits 15 s, then restarts the two agent services one after the other,
                        // with 5 s between stop and start and another 15 s between the services.
                        // The success path therefore blocks for at least 40 s of sleeps, plus the
                        // process run.
                        Thread.Sleep(15000);
                        using (ServiceController sc = new ServiceController("EVault InfoStage BUAgent"))
                        {
                            sc.Stop();
                            Thread.Sleep(5000);
                            sc.Start();
                        }
                        log4.Debug("restarted buagent");
                        Thread.Sleep(15000);
                        using (ServiceController sc = new ServiceController("EVault InfoStage Agent"))
                        {
                            sc.Stop();
                            Thread.Sleep(5000);
                            sc.Start();
                        }
                        log4.Debug("restarted agent");

                    }
                    catch (Exception exrest) { log4.Debug("Terra Agents could not be restarted", exrest); }
                }
            }
            catch (Exception exreg) { log4.Debug("TerraCloud reregister failed", exreg); }

            return reregSuccess;
        }

        /// <summary>
        /// Quotes one argument by the Windows command-line parsing rules, where backslashes are
        /// literal except directly before a quote or before the closing quote. This keeps arbitrary
        /// text as exactly one argument for the started process.
        /// </summary>
        private static string quoteArgument(string value)
        {
            // Null or empty becomes an empty quoted pair, so the argument keeps its position after
            // the option name.
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                // Backslashes are only counted until the next character shows whether they come
                // right before a quote.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Before a quote, each pending backslash is doubled and one more escapes the
                    // quote itself, so a\"b becomes "a\\\"b".
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    quoted.Append('\\', backslashes);
                }
                quoted.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped, so C:\dir\
            // becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Builds the backup report. It covers product and version data, a first pass over the
        /// selected jobs that reads their status XML, and a second pass that rates each job and
        /// scans failed jobs' logs. Ransomware, service and job-selection summaries follow. Every
        /// problem sets result.State to Warning and adds a named value, and the text report becomes
        /// result.Message.
        /// </summary>
        public Result getTerraCloudBackupInfo(double maxDaysWithoutABackup, string selectedJobsRaw, string jobMode, bool ignoreWarnings, bool ignoreDisabledAntiRansom, Result result)
        {
            this.oldMessage = new StringBuilder();

            this.oldMessage.AppendLine("Terra Cloud Backup Overview");
            this.oldMessage.AppendLine("---------------------------------------");
            string logPath = string.Empty;
            var ignoredJobsList = new StringBuilder();
            var currList = new List<string>();
            try
            {
                // An empty data directory ends the report early with "notInstalled"; the headers
                // written so far still become the message.
                logPath = getlogPath();

                if (string.IsNullOrEmpty(logPath))
                {
                    this.oldMessage.AppendLine("--Error: Product not found/installed!");
                    result.State = ResultState.Warning;
                    result.addValue("notInstalled", new ResultValue(ResultState.Warning));
                }
                else
                {
                    this.oldMessage.AppendLine();
                    // The ProductInfo fields come from the registry, Global.vvc and the remote
                    // version file. Errors inside getProductInfo are only logged, so some fields
                    // may keep their default values here.
                    ProductInfo pInfo = getProductInfo(logPath);
                    ResultValue prodVal = new ResultValue(ResultState.Info);
                    String nameOfProduct = pInfo.ProductName;
                    this.oldMessage.AppendLine("--Product: " + pInfo.ProductName);
                    this.oldMessage.AppendLine("--Version: " + pInfo.InstalledVersion);
                    if (pInfo.isUpdateAvailable())
                    {
                        this.oldMessage.AppendLine("----Update available to version " + pInfo.AvailableVersion);
                        prodVal.addValue("isUpdAvail", "1");
                        prodVal.addValue("availVers", pInfo.AvailableVersion.ToString());
                    }
                    prodVal.addValue("name", pInfo.ProductName);
                    prodVal.addValue("version", pInfo.InstalledVersion.ToString());
                    if (pInfo.UseJobEnc)
                    {
                        // useJobEnc is stored as 1 or 0 and reflects whether Global.vvc contains
                        // an encryption password entry.
                        prodVal.addValue("useJobEnc", 1);
                    }
                    else
                    {
                        prodVal.addValue("useJobEnc", 0);
                    }
                   
                    result.addValue("productInfo", prodVal);
                    this.oldMessage.AppendLine();
                    this.oldMessage.AppendLine("Backup Overview (last 24 hours)");
                    this.oldMessage.AppendLine("------------------------------------");

                    // List of jobs which are installed
                    List<string> jobList = getJobs();
                    // User valid selection of  jobs
                    currList = OCCRemoteListParser.parseRemoteList(selectedJobsRaw);
                    int jobCounter = 0;
                    // Holds every installed job, selected or not. It feeds the missing-job and
                    // ignored-job lists at the end.
                    List<string> jobNamesInOVerview = new List<string>();
                    List<EvaultJob> jobInfo = new List<EvaultJob>();
                    List<ResultValue> ransInfoList = new List<ResultValue>();
                    // Counts jobs whose ransomware state is not a problem. It is compared with the
                    // number of ransomware entries to rate the ransomware overview.
                    int rasNoIssueCnt = 0;



                    foreach (string job in jobList)
                    {
                        if (!jobNamesInOVerview.Contains(job))
                        {
                            jobNamesInOVerview.Add(job);
                        }
                        // Selection filter: an empty selection checks every job. In "positive"
                        // mode only listed jobs are checked; in any other mode listed jobs are
                        // skipped.
                        if (currList.Count > 0)
                        {
                            if (jobMode == "positive")
                            {
                                if (!currList.Contains(job))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (currList.Contains(job))
                                {
                                    continue;
                                }
                            }
                        }
                        // Counts every checked job, including jobs that have not run yet. It is
                        // compared with the selection size in the missing-job check.
                        jobCounter++;

                        EvaultJob valJob = new EvaultJob();
                        valJob.Name = job;
                        string jobLogsPath = Path.Combine(logPath, job + "\\BackupStatus.xml");
                        // A job without BackupStatus.xml is marked "not_run_yet" but is not added
                        // to jobInfo. It therefore has no entry in the job overview and no
                        // ransomware entry.
                        if (!File.Exists(jobLogsPath))
                        {
                            valJob.Status = "not_run_yet";
                        }
                        else
                        {
                            XmlDocument jobLogsDoc = new XmlDocument();
                            string logsXml = string.Empty;
                            // Opened with FileShare.ReadWrite so the file can be read while the
                            // agent still has it open for writing.
                            using (StreamReader sr = new StreamReader(File.Open(jobLogsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                            {
                                logsXml = sr.ReadToEnd();
                            }
                            jobLogsDoc.LoadXml(logsXml);
                            // Fields are copied from the child elements of each JobStatus element;
                            // if there are several, the last values win. A date or number that
                            // fails to parse escapes to the outer catch and ends the whole report
                            // with "unknownErr".
                            foreach (XmlNode node in jobLogsDoc.GetElementsByTagName("JobStatus"))
                            {
                                var nodeName = node.Name;
                                foreach (XmlNode childNode in node.ChildNodes)
                                {
                                    if (childNode.Name == "agentdata:result")
                                    {
                                        valJob.Status = childNode.InnerText;
                                        continue;
                                    }
                                    if (childNode.Name == "agentdata:dateTime")
                                    {
                                        valJob.LastRun = DateTime.Parse(childNode.InnerText);
                                        continue;
                                    }
                                    if (childNode.Name == "agentdata:errors")
                                    {
                                        valJob.ErrorCount = int.Parse(childNode.InnerText);
                                        continue;
                                    }
                                    if (childNode.Name == "agentdata:warnings")
                                    {
                                        valJob.WarningCount = int.Parse(childNode.InnerText);
                                        continue;
                                    }
                                    if (childNode.Name == "agentdata:originalSize")
                                    {
                                        valJob.OriginalSize = long.Parse(childNode.InnerText);
                                        continue;
                                    }
                                    if (childNode.Name == "agentdata:logFile")
                                    {
                                        valJob.LogFile = childNode.InnerText;
                                        try
                                        {
                                            string filePath = string.Empty;
                                            // A log path that exists as written is used as is;
                                            // otherwise it is taken as relative to the job's
                                            // folder under the data directory.
                                            if (File.Exists(valJob.LogFile))
                                            {
                                                filePath = valJob.LogFile;
                                                log4.Debug("Using legacy Logpath: " + filePath);
                                            }
                                            else
                                            {
                                                filePath = logPath + "\\" + job + "\\" + valJob.LogFile;
                                                log4.Debug("Using generated Logpath: " + filePath);
                                            }
                                            using (StreamReader sr = new StreamReader(File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                                            {
                                                string resLog = sr.ReadToEnd();
                                                // The compressed size is the text between the
                                                // marker's colon and the next "(", with thousands
                                                // dots removed, so ": 1.234.567 (" gives 1234567.
                                                if (resLog.Contains("Verarbeitete komprimierte Bytes:"))
                                                {
                                                    var data = resLog.Remove(0, resLog.IndexOf("Verarbeitete komprimierte Bytes:"));
                                                    data = data.Substring(data.IndexOf(":") + 1, data.IndexOf("(") - data.IndexOf(":") - 1).Trim();
                                                    data = data.Replace(".", "");
                                                    valJob.BackupSizeBytesCompressed = long.Parse(data);
                                                }

                                            }
                                        }
                                        catch (Exception exFileTerra3)
                                        {
                                            // Errors reading the log or parsing the size are only
                                            // logged and leave BackupSizeBytesCompressed at 0, so
                                            // no measurement is added for this job.
                                            log4.Debug("Terra Cloud, getting backup size failed", exFileTerra3);
                                        }

                                        continue;
                                    }
                                }
                            }

                            // The ransomware state comes from plain substring checks on the whole
                            // status XML, tested in the order not detected, detected, disabled. A
                            // job whose XML mentions RANSOMWARE but none of these values still
                            // gets an entry, without a summaryState. It is not counted as
                            // issue-free, so the ransomware overview turns into a warning.
                            if (logsXml.Contains("RANSOMWARE"))
                            {

                                ResultValue ranInfoVal = new ResultValue(ResultState.Info);
                                if (logsXml.Contains("RANSOMWARE_NOT_DETECTED"))
                                {
                                    ranInfoVal.addValue("summaryState", ResultState.Ok);
                                    ranInfoVal.addValue("resultStr", "RANSOMWARE_NOT_DETECTED");
                                    rasNoIssueCnt++;
                                }
                                else if (logsXml.Contains("RANSOMWARE_DETECTED"))
                                {
                                    ranInfoVal.addValue("summaryState", ResultState.Warning);
                                    ranInfoVal.addValue("resultStr", "RANSOMWARE_DETECTED");
                                    result.State = ResultState.Warning;
                                }
                                else if (logsXml.Contains("RANSOMWARE_DETECTION_DISABLED"))
                                {
                                    // With ignoreDisabledAntiRansom set, disabled detection counts
                                    // as issue-free at Info level; otherwise it is a warning.
                                    if (ignoreDisabledAntiRansom)
                                    {
                                        ranInfoVal.addValue("summaryState", ResultState.Info);
                                        rasNoIssueCnt++;
                                    }
                                    else
                                    {
                                        ranInfoVal.addValue("summaryState", ResultState.Warning);
                                        result.State = ResultState.Warning;
                                    }
                                    ranInfoVal.addValue("resultStr", "RANSOMWARE_DETECTION_DISABLED");
                                }
                                ranInfoVal.addValue("jobName", valJob.Name);
                                ransInfoList.Add(ranInfoVal);
                            }
                            jobInfo.Add(valJob);
                        }
                    }

                    this.oldMessage.AppendLine();
                    this.oldMessage.AppendLine();
                    this.oldMessage.AppendLine("Job Overview");
                    this.oldMessage.AppendLine("------------------------------------");

                    List<ResultValue> errObjVal = new List<ResultValue>();
                    List<ResultValue> results = new List<ResultValue>();

                    int succCount = 0;
                    bool hasErrInLoop = false;

                    // Rates each job that has a status file. hasErrInLoop marks jobs whose log is
                    // then scanned for error messages, and jobs without it add to succCount.
                    foreach (var job in jobInfo)
                    {
                        ResultValue jobVal = null;
                        hasErrInLoop = false;
                        this.oldMessage.AppendLine();
                        this.oldMessage.AppendLine("----Check on job " + job.Name);
                        // A job is Ok only with status "COMPLETED", zero errors, and either zero
                        // warnings or ignoreWarnings set. Any other status string, such as a
                        // failed run, is a warning.
                        if (job.Status == "COMPLETED" && job.ErrorCount == 0)
                        {
                            if (job.WarningCount == 0 || (job.WarningCount > 0 & ignoreWarnings))
                            {
                                this.oldMessage.AppendLine("--------OK: Status is " + job.Status + "( " + job.ErrorCount.ToString() + " errors, " + job.WarningCount.ToString() + " warnings )");
                                jobVal = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                hasErrInLoop = true;
                                result.State = ResultState.Warning;
                                jobVal = new ResultValue(ResultState.Warning);
                                this.oldMessage.AppendLine("--------Error: Status is " + job.Status + "( " + job.ErrorCount.ToString() + " errors, " + job.WarningCount.ToString() + " warnings )");
                            }
                        }
                        else
                        {
                            hasErrInLoop = true;
                            result.State = ResultState.Warning;
                            jobVal = new ResultValue(ResultState.Warning);
                            this.oldMessage.AppendLine("--------Error: Status is " + job.Status + "( " + job.ErrorCount.ToString() + " errors, " + job.WarningCount.ToString() + " warnings )");
                        }

                        string logPathFile = Path.Combine(logPath, job.Name + "\\" + job.LogFile);
                        this.oldMessage.AppendLine("-------------------Last run was on " + job.LastRun.ToString());
                        this.oldMessage.AppendLine("-------------------Logpath is " + logPathFile);

                        // Age in days, rounded to one decimal. A run 2.04 days ago gives 2.0 and
                        // passes a limit of 2, while 2.06 gives 2.1 and fails. A negative limit
                        // turns the age check off.
                        double diffDays = Math.Round((DateTime.Now - job.LastRun).TotalDays, 1);

                        if (maxDaysWithoutABackup >= 0)
                        {
                            if (diffDays > maxDaysWithoutABackup)
                            {
                                this.oldMessage.AppendLine("------ERROR: Last backup is older than " + maxDaysWithoutABackup + " days, was on " + job.LastRun.ToString());
                                jobVal.addValue("runTimeState", ResultState.Warning);
                                result.State = ResultState.Warning;
                                // A job that is too old also counts as failed, so it is left out
                                // of succCount and its log is scanned as well.
                                hasErrInLoop = true;
                            }
                            else
                            {
                                jobVal.addValue("runTimeState", ResultState.Ok);
                                this.oldMessage.AppendLine("------INFO: Last backup was on " + job.LastRun.ToString());
                            }

                        }
                        else
                        {
                            jobVal.addValue("runTimeState", ResultState.Ok);
                            this.oldMessage.AppendLine("------INFO: Last backup was on " + job.LastRun.ToString());
                        }

                        jobVal.addValue("name", job.Name);
                        jobVal.addValue("lastRun", job.LastRun.ToString());
                        jobVal.addValue("errors", job.ErrorCount);
                        jobVal.addValue("warnings", job.WarningCount);
                        // Sizes are shown in readable form by convertToPrettySize with one
                        // decimal, for example 1,610,612,736 bytes gives "1.5Gb".
                        jobVal.addValue("originalSize", convertToPrettySize(job.OriginalSize, 1));
                        jobVal.addValue("jobStateStr", job.Status);
                        jobVal.addValue("logs", logPathFile);
                        results.Add(jobVal);

                        #region LogAnalysis
                        // Only failed or outdated jobs get their log scanned; successful jobs just
                        // add to succCount.
                        if (!hasErrInLoop)
                        {
                            succCount++;
                        }
                        else
                        {
                            try
                            {
                                // Load File Contents into a string, using Shared ReadWrite
                                using (StreamReader sr = new StreamReader(File.Open(logPathFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF7))
                                {
                                    XmlDocument xResult = new XmlDocument();
                                    string xmlContent = "<root>" + sr.ReadToEnd() + "</root>";
                                    xResult.LoadXml(xmlContent);
                                    XmlNodeList xList = xResult.SelectNodes(@"//M[@C='VSS ' or @C='BKUP' or @C='RSYN' or @C='DISK'][@S='E']/PS/P[string-length(text()) > 5]/../..");
                                    for (int i = 0; i < xList.Count; i++)
                                    {
                                        XmlNode mainNode = xList.Item(i);
                                        ResultValue errInfoVal = new ResultValue(ResultState.Warning);
                                        String date = mainNode.Attributes.GetNamedItem("T").Value.ToString();
                                        // Entries more than four hours before the job's last run
                                        // are dropped. With LastRun at 10:00, an entry at 05:30 is
                                        // skipped and one at 06:30 is kept.
                                        if (DateTime.Parse(date) < job.LastRun.AddHours(-4))
                                        {
                                            //Ignore Older failures than 4 Hours
                                        }
                                        else
                                        {
                                            String msg = string.Empty;
                                            // The message is the first P under PS that is longer
                                            // than five characters, the same condition the query
                                            // used to select the entry.
                                            mainNode = mainNode.SelectNodes("./PS/P[string-length(text()) > 5]").Item(0);
                                            msg = mainNode.InnerText;
                                            errInfoVal.addValue("date", date);
                                            errInfoVal.addValue("msg", msg);
                                            errInfoVal.addValue("name", job.Name);
                                            errObjVal.Add(errInfoVal);
                                        }

                                    }
                                }
                            }
                            catch (Exception)
                            {
                                log4.Debug("Skipped " + logPathFile + ", due to file access / parsing problems");
                            }
                        }
                        #endregion
                        #region Measurements
                        try
                        {
                            // Only a nonzero compressed size becomes a measurement. The container
                            // is created on first use with the Bytes unit, and each job adds its
                            // own named value.
                            if (job.BackupSizeBytesCompressed != 0)
                            {
                                if (result.MeasurementValues == null)
                                {
                                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.Bytes);
                                }
                                result.MeasurementValues.setValue("Job " + job.Name + "(Bytes compresses)", job.BackupSizeBytesCompressed);
                            }
                        } catch (Exception ex) { }
                        #endregion
                    }

                    // The job overview is Ok only when every reported job succeeded; three results
                    // with two successes give a warning with succCnt 2. No results at all, whether
                    // from no jobs, all filtered out or none run yet, gives "noJobs".
                    if (results.Count > 0)
                    {
                        ResultValue jobOVVal = null;
                        if (succCount != results.Count)
                        {
                            result.State = ResultState.Warning;
                            jobOVVal = new ResultValue(ResultState.Warning);
                        }
                        else
                        {
                            jobOVVal = new ResultValue(ResultState.Ok);
                        }

                        jobOVVal.addValue("succCnt", succCount);
                        results.ForEach(item => jobOVVal.addValue("items", item));
                        result.addValue("jobList", jobOVVal);
                    }
                    else
                    {
                        this.oldMessage.AppendLine("--Error: No jobs found!");
                        result.State = ResultState.Warning;
                        result.addValue("noJobs", new ResultValue(ResultState.Warning));
                    }

                    log4.Debug("errobjlist count:" + errObjVal.Count.ToString());

                    if (errObjVal.Count > 0)
                    {
                        ResultValue errInfoObjVal = null;

                        errInfoObjVal = new ResultValue(ResultState.Warning);

                        int errInfoObjCount = 0;
                        // Only the first 15 error entries are attached. With 20 entries, errList
                        // holds 15 and tooManyErr carries the total of 20.
                        foreach (ResultValue item in errObjVal)
                        {
                            if (errInfoObjCount < 15)
                            {
                                errInfoObjVal.addValue("items", item);
                            }
                            errInfoObjCount++;
                        }
                        if (errObjVal.Count > 15)
                        {
                            ResultValue tooManyErrVal = new ResultValue(ResultState.Info);
                            tooManyErrVal.addValue("amount", errObjVal.Count);
                            result.addValue("tooManyErr", tooManyErrVal);
                        }
                        result.addValue("errList", errInfoObjVal);
                    }

                    this.oldMessage.AppendLine();
                    this.oldMessage.AppendLine("Ransomware Overview");
                    this.oldMessage.AppendLine("-----------------------------------");
                    ResultValue ransomWOOV = null;
                    // Ok when every ransomware entry was issue-free. With no entries at all, both
                    // counts are 0 and the overview is Ok.
                    if (rasNoIssueCnt == ransInfoList.Count)
                    {
                        ransomWOOV = new ResultValue(ResultState.Ok);
                    }
                    else
                    {
                        ransomWOOV = new ResultValue(ResultState.Warning);
                        result.State = ResultState.Warning;
                    }
                    ransomWOOV.addValue("succCnt", rasNoIssueCnt);
                    ransInfoList.ForEach(item => ransomWOOV.addValue("items", item));
                    result.addValue("ransomWare", ransomWOOV);

                    this.oldMessage.AppendLine();
                    this.oldMessage.AppendLine("Service Overview");
                    this.oldMessage.AppendLine("-----------------------------------");
                    List<ServiceController> evaultBULL;

                    // The checked services are those the helper returns for the given name filter.
                    // Any service not in the Running state makes both its own entry and the
                    // service overview a warning.
                    evaultBULL = QuaneVex.Agents.Helpers.ServiceInfo.Services.getAutomaticServices(new List<String>() { @"EVault" }, false);

                    //Output of the EVault Services and get a counter with the EVaults service that are running
                    List<ResultValue> svcInfoList = new List<ResultValue>();
                    int svcCounter = 0;

                    foreach (ServiceController sc in evaultBULL)

                    {
                        ResultValue svcVal = null;
                        if (sc.Status != ServiceControllerStatus.Running)
                        {
                            this.oldMessage.AppendLine("---ERROR: " + sc.DisplayName + " has a bad state: " + sc.Status.ToString());
                            result.State = ResultState.Warning;
                            svcVal = new ResultValue(ResultState.Warning);
                        }
                        else
                        {
                            svcCounter++;
                            this.oldMessage.AppendLine("---OK: " + sc.DisplayName + " is running");
                            svcVal = new ResultValue(ResultState.Ok);
                        }
                        svcVal.addValue("svcName", sc.ServiceName);
                        svcVal.addValue("dispName", sc.DisplayName);
                        svcVal.addValue("svcState", sc.Status.ToString());
                        svcInfoList.Add(svcVal);
                    }
                    ResultValue svcOVVal = null;
                    if (svcCounter != svcInfoList.Count)
                    {
                        result.State = ResultState.Warning;
                        svcOVVal = new ResultValue(ResultState.Warning);
                    }
                    else
                    {
                        svcOVVal = new ResultValue(ResultState.Ok);
                    }
                    svcOVVal.addValue("startCnt", svcCounter);
                    svcInfoList.ForEach(item => svcOVVal.addValue("items", item));
                    result.addValue("svcInfo", svcOVVal);

                    #region Missing Jobs Check
                    // Selection checks run only with a non-empty selection. In "positive" mode, a
                    // checked count that differs from the selection size means some selected names
                    // are not installed. Selecting A, B and C with only A and B installed gives 2
                    // ≠ 3 and lists C as missing.
                    if (currList.Count > 0)
                    {
                        if (jobMode == "positive" && jobCounter != currList.Count)
                        {
                            result.State = ResultState.Warning;
                            this.oldMessage.AppendLine("");
                            this.oldMessage.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing jobs found: ");
                            result.addValue("missJobHead", new ResultValue(ResultState.Warning));
                            foreach (string missJob in currList)
                            {
                                if (!jobNamesInOVerview.Contains(missJob))
                                {
                                    ResultValue missJobVal = new ResultValue(ResultState.Warning);
                                    missJobVal.addValue("name", missJob);
                                    result.addValue("missJobInfo", missJobVal);
                                    this.oldMessage.AppendLine("-----------Job: " + missJob);
                                }
                            }
                        }


                        // Ignored jobs are installed jobs excluded by the selection: unselected
                        // ones in "positive" mode and selected ones in any other mode. They are
                        // reported at Info level and do not change the state.
                        foreach (string currJob in jobNamesInOVerview)
                        {
                            if ((!currList.Contains(currJob) && jobMode == "positive") || currList.Contains(currJob) && jobMode != "positive")
                            {
                                ResultValue ignJobVal = new ResultValue(ResultState.Info);
                                ignJobVal.addValue("name", currJob);
                                result.addValue("ignJobInfo", ignJobVal);
                                ignoredJobsList.AppendLine("-----------Job: " + currJob);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(ignoredJobsList.ToString()))
                    {
                        this.oldMessage.AppendLine();
                        this.oldMessage.AppendLine("Info: jobs that are ignored due to your selection");
                        this.oldMessage.AppendLine("------------------------------------");
                        this.oldMessage.AppendLine(ignoredJobsList.ToString());

                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught closer marks the result with "unknownErr" and a
                // warning. This includes an XML, date or number parse error in a status file, or a
                // failing service query.
                log4.Error("Terra Cloud Backup unknownError", ex);
                result.Message = "Unknown error occured while executing the Terra Cloud Backup check!";
                result.State = ResultState.Warning;
                result.addValue("unknownErr", new ResultValue(ResultState.Warning));
            }


            // The accumulated report text replaces any message set earlier in this method,
            // including the one set in the catch above.
            result.Message = this.oldMessage.ToString();

            return result;
        }

        private Dictionary<string, string> getErrorLines(string filePath)
        {
            Dictionary<string, string> res = null;

            using (StringReader reader = new StringReader(filePath))
            {
                string line = string.Empty;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("RSYN-W") || line.Contains("BSTR-E"))
                    {
                        string[] tbc_errDetails = line.Split(new string[] { " " }, StringSplitOptions.None);
                        res.Add("date", tbc_errDetails[0] + " " + tbc_errDetails[1]);
                        res.Add("msg", line.Substring(line.IndexOf(tbc_errDetails[3])));
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Picks the largest binary unit whose rounded value is above 1, falling back to bytes.
        /// With one decimal, 1536 bytes gives kb 1.5 and "1.5Kb", while exactly 1024 bytes gives kb
        /// 1, which is not above 1, so the result is "1024B". string.Format uses the current
        /// culture for the decimal separator.
        /// </summary>
        private string convertToPrettySize(Int64 value, int decimalPlaces = 0)
        {
        
            double tb = Math.Round((value / (double)OneTb), decimalPlaces);
            double gb = Math.Round((value / (double)OneGb), decimalPlaces);
            double mb = Math.Round((value / (double)OneMb), decimalPlaces);
            double kb = Math.Round((value / (double)OneKb), decimalPlaces);

            if (tb > 1)
                return string.Format("{0}Tb", tb);

            if (gb > 1)
                return string.Format("{0}Gb", gb);

            if (mb > 1)
                return string.Format("{0}Mb", mb);

            if (kb > 1)
                return string.Format("{0}Kb", kb);

            return string.Format("{0}B", Math.Round((double)value, decimalPlaces));
        }


        /// <summary>
        /// Reads ClientDataDir from the agent's HKLM key and returns an empty string when the key
        /// or value is absent or reading fails. Every other method uses the result as the data
        /// directory, and an empty result means "not installed". The empty catch in finally absorbs
        /// any exception from closing, including when no key was opened.
        /// </summary>
        public string getlogPath()
        {
            string logPath = string.Empty;

            RegistryKey reg = null;
            try
            {
                reg = Registry.LocalMachine.OpenSubKey(EVAULT_REG);
                if (reg != null)
                {
                    logPath = reg.GetValue("ClientDataDir", "").ToString();
                }
            }
            catch (Exception exReg)
            {
                log4.Error("Terra Cloud Backup installation not found", exReg);
            }
            finally
            {
                try { reg.Close(); reg = null; } catch { }
            }

            return logPath;
        }

        /// <summary>
        /// Job names are the .vvc files in the data directory without their extension, skipping
        /// Global.vvc, so "Daily.vvc" gives "Daily". A missing or empty directory path gives an
        /// empty list.
        /// </summary>
        public List<string> getJobs()
        {
            List<string> results = new List<string>();
            string vvc_files_path = getlogPath();

            if (Directory.Exists(vvc_files_path))
            {
                DirectoryInfo d = new DirectoryInfo(vvc_files_path);
                FileInfo[] Files = d.GetFiles("*.vvc"); //Getting vvc files
                foreach (FileInfo file in Files)
                {
                    if (file.Name != "Global.vvc" && !results.Contains(Path.GetFileNameWithoutExtension(file.Name)))
                    {
                        results.Add(Path.GetFileNameWithoutExtension(file.Name));
                    }
                }
            }

            return results;

        }

        /// <summary>
        /// Loads the version XML from the remote address. If XmlDocument.Load fails, it tries once
        /// more by fetching the text with HttpWebRequest and parsing that. It then reads version,
        /// random and hash from agent/win_x64 when OSTools.getArchitecture() returns 64, and from
        /// agent/win_x86 otherwise. A second failure or a missing element throws to the caller,
        /// which is getProductInfo's catch.
        /// </summary>
        private SetupFile getSetupFile()
        {
            SetupFile res = null;

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(LatestVersion);
            }
            catch (Exception ete)
            {
                var moonhack = (HttpWebRequest)WebRequest.Create(LatestVersion);

                using (HttpWebResponse hwr = (HttpWebResponse)moonhack.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(hwr.GetResponseStream()))
                    {
                        string result = sr.ReadToEnd();
                        doc.LoadXml(result);
                    }
                }


            }

            if (OSTools.getArchitecture() == 64)
            {
                res = new SetupFile(doc["agent"]["win_x64"]["version"].InnerText, true);
                res.Random = doc["agent"]["win_x64"]["random"].InnerText;
                res.Hash = doc["agent"]["win_x64"]["hash"].InnerText;

            }
            else
            {
                res = new SetupFile(doc["agent"]["win_x86"]["version"].InnerText, false);
                res.Random = doc["agent"]["win_x86"]["random"].InnerText;
                res.Hash = doc["agent"]["win_x86"]["hash"].InnerText;
            }
            return res;
        }

        /// <summary>
        /// Fills a ProductInfo with the installed version and service name from the registry, the
        /// available version from getSetupFile, and UseJobEnc when Global.vvc contains
        /// "Enc_Password =". An exception at any step is logged and the partly filled object is
        /// returned; for example, an empty VVAgentVersion makes new Version("") throw. In that case
        /// the Global.vvc check is not reached.
        /// </summary>
        public ProductInfo getProductInfo(string logPath)
        {
            ProductInfo res = new ProductInfo();
            RegistryKey reg = null;
            try
            {
                using (reg = Registry.LocalMachine.OpenSubKey(EVAULT_REG))
                {
                    if (reg != null)
                    {
                        res.InstalledVersion = new Version(reg.GetValue("VVAgentVersion", "").ToString());
                        res.AvailableVersion = getSetupFile().VersionInfo;

                        // When AgentServiceName is absent, a fixed default name is used as the
                        // product name.
                        res.ProductName = reg.GetValue("AgentServiceName", "Terra Cloud Agent").ToString();
                    }
                }
                string global_vvc_path = Path.Combine(logPath, "Global.vvc");
                if (File.Exists(global_vvc_path))
                {
                    if (FileTools.ReadAllText(global_vvc_path).Contains("Enc_Password ="))
                    {
                        res.UseJobEnc = true;
                    }
                }
            }
            catch (Exception exReg)
            {
                log4.Error("Terra Cloud Backup installation not found", exReg);
            }
            finally
            {
                try { reg.Close(); reg = null; } catch { }
            }

            return res;
        }

        /// <summary>
        /// Tries a TCP connection to the host on port 8086, and on failure waits 15 seconds and
        /// tries once more. It returns true as soon as one connection succeeds, and disposing the
        /// client closes that connection straight away.
        /// </summary>
        private bool checkPortalAvailability(string webCC)
        {
            bool state = false;
            try
            {
                using (var tcpClient = new System.Net.Sockets.TcpClient())
                {
                    tcpClient.Connect(webCC, 8086);
                    state = true;
                }
            }
            catch (Exception)
            {
                System.Threading.Thread.Sleep(15000);
                try
                {
                    using (var tcpClient = new System.Net.Sockets.TcpClient())
                    {
                        tcpClient.Connect(webCC, 8086);
                        state = true;
                    }
                }
                catch (Exception) { }
            }
            return state;
        }

    }
}
