/*
 * Checks the health of locally installed software, whose folders are found through registry keys,
 * and fills a caller-supplied Result with states, values and a text report. getDatevHealth drives
 * the whole check. getDatevDirectories finds the service tool and SQL log folders. An optional SQL
 * check combines a check_erg.xml file with the last result of a scheduled task whose name contains
 * STDMSCHECK. The service tool is then started, directly or through a registered Windows scheduled
 * task, when its newest TXT log is missing or stale, and that log is parsed into module states.
 * The report text builds up in the shared oldMessage field. Two more fields carry the once-per-day
 * run state between calls, so reusing one instance keeps that state.
 */
using log4net;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace QuaneVex.Agents.DatevHealthAgent
{
    /// <summary>
    /// Holds per-instance state between calls: the report buffer and the daily-run bookkeeping.
    /// Calls on one instance should therefore not overlap.
    /// </summary>
    public class DatevHealthFuncs
    {
        /// <summary>
        /// Report text for the current check. It is replaced at the start of each getDatevHealth
        /// call, appended to by every helper, and copied into result.Message at the end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Logger registered under the DatevHealthAgent type, so this class's entries show up under
        /// that logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DatevHealthAgent));

        /// <summary>
        /// Set once the service tool has run after the configured daily time. It is cleared only
        /// when a later call sees that lastCheck falls on a different day of the month.
        /// </summary>
        private bool toolExecutedForToday;
        /// <summary>
        /// Time of the last service tool run started by this instance. DateTime.MinValue means no
        /// run yet, which skips the daily reset check.
        /// </summary>
        private DateTime lastCheck = DateTime.MinValue;


        /// <summary>
        /// Forwards to the full overload with ignoreWarnings set to false, so modules in state
        /// Warnung still count as critical unless their name is in ignoredCategories.
        /// </summary>
        [Obsolete("Please use new call instead! (With the parameter ignoreWarnings)")]
        public Result getDatevHealth(List<string> ignoredCategories, bool doSqlCheck, string time, string username, string password, string domain, Result result)
        {
            return this.getDatevHealth(ignoredCategories, doSqlCheck, time, username, password, domain, false, result);
         }

        /// <summary>
        /// Runs the full check in a fixed order: directory discovery, then the optional SQL log
        /// check, then the service tool run and evaluation. A later stage runs only while
        /// result.State is still ok after discovery. Both stage blocks catch their own exceptions
        /// and turn them into critical values, so a failing stage marks the result instead of
        /// throwing. The result passed in is changed in place and also returned.
        /// </summary>
        public Result getDatevHealth(List<string> ignoredCategories, bool doSqlCheck, string time, string username, string password, string domain, bool ignoreWarnings, Result result)
        {
            // Starts a fresh report, so text from an earlier call never leaks into this one.
            this.oldMessage = new StringBuilder();
            oldMessage.AppendLine("Datev Health Overview");
            oldMessage.AppendLine("------------------------------------");
            Task datevSTDM = null;
            Dictionary<string, string> folderDict = new Dictionary<string, string>();

            try
            {
                // Makes sure the data folder scanned by getLatestServiceToolLog exists before any
                // run writes there. Failures are swallowed inside.
                this.initDatevDataDir();
                folderDict = this.getDatevDirectories();
                try
                {
                    log4.Debug("Using following folders: ");
                    foreach (KeyValuePair<string, string> item in folderDict)
                    {
                        log4.Debug(string.Format("-> {0}: {1}", item.Key, item.Value));
                    }
                }catch { }

                // An empty dictionary means the SystemDir registry value was not found. SRVToolExe
                // is added whenever it is, so a non-empty dictionary always has that key.
                if (folderDict.Count == 0)
                {
                    result.State = ResultState.critical;
                    oldMessage.AppendLine("Could not locate any Datev directory. Is Datev installed on this system?");
                    result.addValue("dirErr", new ResultValue(ResultState.critical));
                }
                else if (doSqlCheck)
                {
                    // The task is looked up only for the SQL check. It stays null otherwise, and
                    // getResultsFromSQLOnlineTasks then adds taskErr.
                    datevSTDM = this.getScheduledTasks("STDMSCHECK");
                }

            }
            catch (Exception ex)
            {
                log4.Error("Datev Health, getTask", ex);
                result.State = ResultState.critical;
                result.addValue("taskErr", new ResultValue(ResultState.critical));
                oldMessage.AppendLine("No scheduled Task for Datev backup found. Please create a task that starts the Datev SQL Tool/Manager.");
            }
            // Skips both later stages if discovery failed, or if the caller passed in a result
            // that was already not ok.
            if (result.State == ResultState.ok)
            {
                try
                {
                    if (doSqlCheck)
                    {
                        string logpath = string.Empty;
                        string setPath = string.Empty;
                        try
                        {
                           // SQLLogs is optional in the dictionary, so a missing key is swallowed
                           // and the fallback paths below are used instead.
                           setPath = folderDict["SQLLogs"];
                        }catch (Exception) { }
                        if(!string.IsNullOrEmpty(setPath) && Directory.Exists(setPath))
                        {
                            log4.Debug("Using " + folderDict["SQLLogs"]);
                            logpath = this.getDatevSqlManagerLogPath(folderDict["SQLLogs"]);
                        }
                        else
                        {
                            // Tries the C:, D: and E: drives in turn. The E: path is used even
                            // when it does not exist. Directory.GetFiles then throws, and the
                            // outer catch records sqlLogErr.
                            string logPath2 = @"C:\ProgramData\Datev\LOG\DBMSTOOL";
                            log4.Debug("Using hardcoded fallback 2 ");
                            if (!Directory.Exists(logPath2))
                            {
                                logPath2 = @"D:\ProgramData\Datev\LOG\DBMSTOOL";
                            }
                            if (!Directory.Exists(logPath2))
                            {
                                logPath2 = @"E:\ProgramData\Datev\LOG\DBMSTOOL";
                            }
                            logpath = this.getDatevSqlManagerLogPath(logPath2);
                        }

                        // An empty path means the folder has no file whose name contains
                        // check_erg.xml.
                        if (logpath == string.Empty)
                        {
                            result.State = ResultState.critical;
                            oldMessage.AppendLine("No log file from the scheduled task found. Please check the configuration of your task");
                            result.addValue("schedLogNotFound", new ResultValue(ResultState.critical));
                        }
                        else
                        {
                            // Reassigns result, although the same object is returned, so later
                            // stages keep working on it.
                            result = this.getResultsFromSQLOnlineTasks(logpath, datevSTDM, result);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("DatevHealth STDMSCHECK log info construct", ex);
                    result.State = ResultState.critical;
                    oldMessage.AppendLine("Could not analyze log information from STDMSCHECK");
                    result.addValue("sqlLogErr", new ResultValue(ResultState.critical));
                }
                try
                {
                    // Newest TXT log in the data folder, or an empty string when there is none. It
                    // decides below whether the tool must run first.
                    string tempResult = this.getLatestServiceToolLog("");

                    bool doExec = false;
                    // The run decision has three cases. With no log at all, the tool always runs.
                    // With no daily time configured, it runs when the log is more than one day
                    // old. With a time such as "06:00", which DateTime.Parse reads as today at
                    // 06:00, it runs once the current time is past that point and no run has
                    // happened yet for the day, or when the log is more than one day old.
                    if (tempResult == string.Empty)
                    {
                        doExec = true;
                    }
                    else if (time == string.Empty)
                    {
                        FileInfo fi = new FileInfo(tempResult);
                        DateTime date1 = DateTime.Now;
                        DateTime date2 = fi.LastWriteTime;
                        if (date1 > date2.AddDays(1))
                        {
                            doExec = true;
                        }
                    }
                    else
                    {
                        try
                        {
                            DateTime date1 = DateTime.Now;
                            // A time string that cannot be parsed is swallowed, so in this case
                            // doExec stays false and the existing log is evaluated as it is.
                            DateTime date2 = DateTime.Parse(time);

                            FileInfo fi = new FileInfo(tempResult);
                            if ((date1 > date2 && !this.toolExecutedForToday) || fi.LastWriteTime < DateTime.Now.AddDays(-1))
                            {
                                doExec = true;
                            }
                        }
                        catch (Exception) { }
                    }

                    if (doExec)
                    {
                        string tool = string.Empty;

                        // When the configured folder is missing, tool stays empty and Path.Combine
                        // later yields just "srvtool.exe" as the program path.
                        if (Directory.Exists(folderDict["SRVToolExe"]))
                        {
                            tool = folderDict["SRVToolExe"];
                        }
                        // Ends any srvtool, srvtvis64 or srvtvis32 processes still running before
                        // a new run is started.
                        this.killServiceToolProcs();
                        // Without a full set of credentials, the tool is started directly under
                        // the agent's own account and a credInfo warning is added. With
                        // credentials, it runs through a scheduled task under that account.
                        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(domain))
                        {
                            result.addValue("credInfo", new ResultValue(ResultState.warning));
                            this.startDatevServiceTool(tool);
                        }
                        else
                        {
                            try
                            {
                                // The validation result is only logged. The task below is created
                                // and run whether the check passes, fails or throws.
                                bool credOk = SecurityTools.validateCredentials(domain, username, password);
                                log4.Debug("Validate credentials: " + credOk.ToString());
                            }
                            catch (Exception) { }
                            createScheduledTaskDatev(tool, username, password, domain);
                            // Waits 10 seconds between registration and the run request before
                            // runScheduledTaskDatev looks up the task.
                            Thread.Sleep(10000);
                            this.runScheduledTaskDatev();
                        }
                        // Re-reads the newest log, so the evaluation below uses the output of the
                        // run just finished, if one was written.
                        tempResult = this.getLatestServiceToolLog("");
                        // The daily flag matters only in the configured-time mode, so it is set
                        // only there.
                        if(time != string.Empty)
                        {
                            log4.Debug("Executed at  " + DateTime.Now.ToString());
                            toolExecutedForToday = true;
                        }
                        lastCheck = DateTime.Now;
                    }

                    oldMessage.AppendLine("");
                    oldMessage.AppendLine("Service Tool Check");

                    // An empty log path is passed on as well. The resulting file access error is
                    // caught below and recorded as srvToolErr.
                    result = this.getResultsFromServerToolTask(tempResult, ignoredCategories, ignoreWarnings, result);
                }
                catch (Exception ex)
                {
                    log4.Error("Datev Health, getTaskPath,service", ex);
                    oldMessage.AppendLine("Could not read Datev directory from servicetool.");
                    result.State = ResultState.critical;
                    result.addValue("srvToolErr", new ResultValue(ResultState.critical));
                }
            }
            // The message is set here, after both stages, so text from every stage that ran ends
            // up in it.
            result.Message = oldMessage.ToString();


            // Runs after this call's run decision. Example: a run on the 5th at 06:10 sets the
            // flag. A call on the 6th at 07:00 still sees the flag set, so it does not run the
            // tool unless the log is stale. It then clears the flag here, so the next call can
            // run. Only the day-of-month is compared, not month or year.
            if (lastCheck != DateTime.MinValue)
            {
                try
                {
                    if (lastCheck.Day != DateTime.Now.Day)
                    {
                        this.toolExecutedForToday = false;
                    }
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Each process name has its own try block, so a failure with one name does not stop the
        /// other two. A Kill that throws still skips the remaining processes of the same name.
        /// </summary>
        private void killServiceToolProcs()
        {
            try
            {
                Process[] proceses = Process.GetProcessesByName("srvtool");
                foreach (Process proc in proceses)
                {
                    proc.Kill();
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Killed srvtool.exe failed!", ex);
            }
            try
            {
                Process[] proceses = Process.GetProcessesByName("srvtvis64");
                foreach (Process proc in proceses)
                {
                    proc.Kill();
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Killed srvtvis64.exe failed!", ex);
            }
            try
            {
                Process[] proceses = Process.GetProcessesByName("srvtvis32");
                foreach (Process proc in proceses)
                {
                    proc.Kill();
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Killed srvtvis32.exe failed!", ex);
            }
        }

        /// <summary>
        /// Starts srvtool.exe from svcToolPath with fixed switches, passing a path in the agent's
        /// data folder through the -N switch, and blocks until the process exits. Any start failure
        /// is only logged at debug level.
        /// </summary>
        private void startDatevServiceTool(string svcToolPath)
        {
            log4.Debug("Do check with : " + svcToolPath);

            try
            {
                // Same folder that getLatestServiceToolLog scans for TXT logs. A failed folder
                // creation is ignored, and the start may then fail on its own.
                string tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\Datev");
                if (!Directory.Exists(tempPath))
                {
                    try
                    {
                        Directory.CreateDirectory(tempPath);
                    }
                    catch (Exception) { }
                }
                tempPath = Path.Combine(tempPath, "QuaneVex_DATEVCHECK");
                // UseShellExecute false together with CreateNoWindow starts the tool without a
                // visible window.
                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(svcToolPath, "srvtool.exe"), "-T -E -P\"Standard\" -Q -NOSPLASH -N\"" + tempPath + "\"");
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.UseShellExecute = false;
                Process serviceExec = new Process();
                serviceExec.StartInfo = startInfo;
                serviceExec.Start();
                // Waits without a timeout, so a tool that hangs also blocks this check.
                serviceExec.WaitForExit();

            }
            catch (Exception ex)
            {
                log4.Debug("Datev srv tool execution", ex);
            }
        }

        private void createScheduledTaskDatev(string svcToolPath, string username, string password, string domain)
        {
            using (TaskService taskService = new TaskService())
            {
                // Passing true searches every task folder, not only the root folder.
                Task task = taskService.FindTask("SE Datev ServiceTool Run", true);
                bool bNewTaskNeeded = false;
                if(task == null)
                {
                    bNewTaskNeeded = true;
                }
                else
                {
                    if(task.Definition.Principal.UserId != domain + @"\" + username)
                    {
                        bNewTaskNeeded = true;
                    }
                }
                if (bNewTaskNeeded)
                {
                    string tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\Datev");
                    if (!Directory.Exists(tempPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(tempPath);
                        }
                        catch (Exception) { }
                    }
                    tempPath = Path.Combine(tempPath, "QuaneVex_DATEVCHECK");
                    TaskDefinition taskDefinition = taskService.NewTask();
                    // The task XML comes from a resource template. Placeholder {0} receives the
                    // full srvtool.exe path, {1} the output path in the data folder and {2} the
                    // user name.
                    taskDefinition.XmlText = string.Format(QuaneVex.Agents.DatevHealthAgent.Properties.Resources.TaskDefinition, Path.Combine(svcToolPath, "srvtool.exe"), tempPath, username);
                    // CreateOrUpdate with TaskLogonType.Password stores the password with the
                    // task, so it can run whether or not that user is logged on.
                    taskService.RootFolder.RegisterTaskDefinition("SE Datev ServiceTool Run", taskDefinition, TaskCreation.CreateOrUpdate, domain + @"\" + username, password, TaskLogonType.Password);
                }
            }
        }

        /// <summary>
        /// Runs the registered task and blocks until it finishes. Because it reads the task through
        /// the root folder's Tasks indexer, the task must live in the root folder, which is where
        /// createScheduledTaskDatev registers it.
        /// </summary>
        private void runScheduledTaskDatev()
        {
            using (TaskService taskService = new TaskService())
            {
                Task task = taskService.RootFolder.Tasks["SE Datev ServiceTool Run"];
                // A task that is not Ready, for example already running or disabled, is not
                // started again. Only its state is logged, and the caller goes on with the log
                // that already exists.
                if (task.State == TaskState.Ready)
                {
                    RunningTask rTask = task.Run();
                    // Gives the run 5 seconds to start before the first state check.
                    Thread.Sleep(5000);
                    Stopwatch sW = new Stopwatch();
                    sW.Start();
                    // Polls every 10 seconds until the run reports Ready or Unknown, or until the
                    // Minutes component of the elapsed time reaches 30. A failed Refresh is
                    // ignored, and the last known state is checked again.
                    while ((rTask.State != TaskState.Ready) && (rTask.State != TaskState.Unknown) && (sW.Elapsed.Minutes < 30))
                    {
                        Thread.Sleep(10000);
                        log4.Debug("state: " + rTask.State.ToString() + ",Elapsed: " + sW.Elapsed.Minutes.ToString());
                        try
                        {
                            rTask.Refresh();
                        }
                        catch (Exception) { }
                    }
                    sW.Stop();
                    log4.Debug("Finished DATEV Task");
                }
                else
                {
                    log4.Debug("Task-State: " + task.State.ToString());
                }
            }
        }

        /// <summary>
        /// Returns the first file in datevPath whose lower-cased full path contains
        /// "check_erg.xml", or an empty string when there is none. Directory.GetFiles throws when
        /// the folder is missing, and the caller catches that.
        /// </summary>
        private string getDatevSqlManagerLogPath(string datevPath)
        {
            string[] files = Directory.GetFiles(datevPath);

            for (int i = 0; i < files.Length; i++)
            {
                // The test works on the full path, not only the file name, and GetFiles does not
                // guarantee any order. With several matching files, whichever is listed first
                // wins.
                if (files[i].ToLower().Contains("check_erg.xml"))
                {
                    return files[i];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Blocks the calling thread, checking IsActive every 5 seconds, for as long as the running
        /// task reports itself as active.
        /// </summary>
        private void waitTillTaskIsFinished(RunningTask rTask)
        {
            while (rTask.IsActive)
            {
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Creates the agent's data folder under CommonApplicationData. Any error is swallowed, and
        /// later file access in that folder fails on its own.
        /// </summary>
        private void initDatevDataDir()
        {
            try
            {
                string tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\Datev\");  //C:\ProgramData\QuaneVex3\Datev\
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Scans only the top level of the data folder for *.TXT files and returns the full path of
        /// the one with the latest LastWriteTime. It returns an empty string when there is none.
        /// DirectoryInfo.GetFiles throws if the folder is missing.
        /// </summary>
        private string getLatestServiceToolLog(string serviceToolPath)
        {
            DirectoryInfo di = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\Datev\"));  //C:\ProgramData\QuaneVex3\Datev\
            FileInfo lastFile = null;
            foreach (FileInfo fileDescriptor in di.GetFiles("*.TXT", SearchOption.TopDirectoryOnly))
            {

                if (lastFile == null)
                {
                    log4.Debug("Last file was null, is now: " + fileDescriptor);
                    lastFile = fileDescriptor;
                }
                else
                {
                    log4.Debug("Lastfile already set, checking " + lastFile + " (" + lastFile.LastWriteTime.ToString() + ") against " + fileDescriptor + " (" + fileDescriptor.LastWriteTime.ToString() + ")");
                    // Only a strictly newer time replaces the current pick, so with equal
                    // timestamps the file listed first is kept.
                    if (lastFile.LastWriteTime < fileDescriptor.LastWriteTime)
                    {
                        log4.Debug("file is younger, will be lastfile");
                        lastFile = fileDescriptor;
                    }
                }
            }
            if (lastFile != null)
            {
                log4.Debug("lastfile is not null, will be " + lastFile + "()");
                return lastFile.FullName;
            }
            else
            {
                log4.Debug("lastfile is null, will send string.empty");
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns a scheduled task whose name contains the given text, or null. The root folder is
        /// searched first. Only if nothing matches there are the direct subfolders searched, one
        /// level deep. Within a folder the scan stops at the first match, but a match in a later
        /// subfolder replaces one found in an earlier subfolder.
        /// </summary>
        private Task getScheduledTasks(string name)
        {
            TaskService ts = new TaskService();
            TaskFolder tfold = ts.RootFolder;
            Task resultTask = null;
            // Contains is case-sensitive, so "STDMSCHECK" only matches names with that exact
            // capitalisation.
            foreach (Task task in tfold.Tasks)
            {
                if (task.Name.Contains(name))
                {
                    resultTask = task;
                    break;
                }
            }
            if (resultTask == null)
            {
                foreach (TaskFolder subtfold in ts.RootFolder.SubFolders)
                {
                    foreach (Task task in subtfold.Tasks)
                    {
                        if (task.Name.Contains(name))
                        {
                            resultTask = task;
                            break;
                        }
                    }
                }
            }
            return resultTask;
        }

        /// <summary>
        /// Builds a map from module name to state from the newest service tool log, using the same
        /// line format as getResultsFromServerToolTask. Every error is logged and swallowed, so
        /// callers get an empty or partly filled map instead of an exception.
        /// </summary>
        public Dictionary<string, string> getModuleNamesFromServerTool()
        {
            Dictionary<string, string> modNames = new Dictionary<string, string>();
            try
            {
                Dictionary<string, string> dirs = this.getDatevDirectories();
                // Throwing here jumps straight to the catch below, so the method returns an empty
                // map.
                if (dirs.Count == 0)
                {
                    throw new Exception("Could not locate any Datev directory. Is Datev installed on this system?");
                }

                string servertoolPath = this.getLatestServiceToolLog("");

                if (servertoolPath == string.Empty)
                {
                    throw new Exception("Could not find log file from service tool scheduled tasks. Could not check status");
                }
                else
                {

                    string resultContent = string.Empty;
                    // FileShare.ReadWrite lets the file be read while the tool still has it open.
                    // The text is decoded as ISO-8859-2.
                    using (StreamReader sr = new StreamReader(new FileStream(servertoolPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), System.Text.Encoding.GetEncoding("iso-8859-2")))
                    {
                        resultContent = sr.ReadToEnd();
                    }

                    // Drops everything before the "[DATEV Plattform]" marker except the one
                    // character just in front of it, then trims. Example: with the marker at index
                    // 40, Remove(0, 39) keeps text from index 39. If the marker is missing or sits
                    // at index 0, the count is negative and Remove throws, which ends in the catch
                    // below.
                    using (StringReader reader = new StringReader(resultContent.Remove(0, resultContent.IndexOf("[DATEV Plattform]") - 1).Trim()))
                    {
                        string lineContent = string.Empty;
                        while ((lineContent = reader.ReadLine()) != null)
                        {
                            // Only lines with both parentheses are module lines, in the form "Name
                            // (State)".
                            if ((lineContent.Contains("(")) && (lineContent.Contains(")")))
                            {

                                // "ModuleA (Fehler)" splits into "ModuleA " and "Fehler)", giving
                                // the name "ModuleA" and the state "Fehler" once the ")" is
                                // removed and the text trimmed.
                                string[] lineArray = lineContent.Split(new string[] { "(" }, StringSplitOptions.None);
                                string moduleName = lineArray[0].Trim();
                                string moduleState = lineArray[1].Replace(")", "").Trim();

                                // A repeated module name keeps the state of its first occurrence.
                                if (!modNames.ContainsKey(moduleName))
                                {
                                    modNames.Add(moduleName, moduleState);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                log4.Error("DatevHealth getServiceToolListEntries", ex);
            }
            return modNames;
        }

        /// <summary>
        /// Evaluates a service tool log in three steps: its age, then the module lines after the
        /// "[DATEV Plattform]" marker, then a summary value. It adds ignored modules under
        /// ignoreList and one svcToolInfo value. Bad module states and a stale log set result.State
        /// to critical. A missing file or a missing marker throws, and the caller records that as
        /// srvToolErr.
        /// </summary>
        private Result getResultsFromServerToolTask(string servertoolPath, List<string> ignoreCategories, bool ignoreWarnings, Result result)
        {
            bool error = false;
            // File.GetLastWriteTime does not throw for a missing file. The StreamReader below
            // does, so the age test runs before the file is opened.
            DateTime lastWT = File.GetLastWriteTime(servertoolPath);
            ResultValue lastSrvToolVal = null;
            // The log counts as stale when it is more than 1.5 days, or 36 hours, old. A tool run
            // once per day therefore has 12 hours of slack.
            if (lastWT.CompareTo(DateTime.Now.AddDays(-1.5)) < 0)
            {
                result.State = ResultState.critical;
                lastSrvToolVal = new ResultValue(ResultState.critical);
                error = true;
                oldMessage.AppendLine("--ERROR: Last service tool result is from " + lastWT.ToString());
                oldMessage.AppendLine("------Please make sure that the DATEV Service Tool is correctly executed and no processes are hanging (due rights issues). You can use the Dom-Admin settings to properply execute the service tool!");
            }
            else
            {
                lastSrvToolVal = new ResultValue(ResultState.ok);
                oldMessage.AppendLine("--OK: Last service tool result is from " + lastWT.ToString());
            }
            lastSrvToolVal.addValue("changeDate", lastWT.ToString());

            // The same shared, ISO-8859-2 read as in getModuleNamesFromServerTool.
            using (StreamReader sr = new StreamReader(new FileStream(servertoolPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), System.Text.Encoding.GetEncoding("iso-8859-2")))
            {
                string line = string.Empty;
                string resultContent = sr.ReadToEnd();
                DateTime datevGenDate = DateTime.MinValue;
                sr.BaseStream.Seek(0, SeekOrigin.Begin);
                log4.Debug("whole file: " + resultContent);
                while ((line = sr.ReadLine()) != null)
                {
                    // Looks for the creation-date line, "Erstellungsdatum..:", and takes the text
                    // after "..:". It tries the current culture first, then the exact "dd.MM.yyyy
                    // HH:mm:ss" pattern. If both parses fail, the exception leaves the method.
                    if (line.Contains("Erstellungsdatum..:"))
                    {
                        try
                        {
                            datevGenDate = DateTime.Parse(line.Split(new string[] { "..:" }, StringSplitOptions.None)[1].Trim());
                            break;
                        }
                        catch (Exception)
                        {
                            log4.Debug("Could not parse date, trying ParseExact: " + line);
                            CultureInfo deCulture = CultureInfo.InvariantCulture;
                            datevGenDate = DateTime.ParseExact(line.Split(new string[] { "..:" }, StringSplitOptions.None)[1].Trim(), "dd.MM.yyyy HH:mm:ss", deCulture);
                            break;
                        }
                    }
                }

                // The same marker cut as in getModuleNamesFromServerTool, applied to the text
                // already read, so a missing marker throws here too.
                string resultData = resultContent.Remove(0, resultContent.IndexOf("[DATEV Plattform]") - 1).Trim();
                StringBuilder messages = new StringBuilder();
                // successCount counts modules that are not in a bad state. allModules counts every
                // module that is not ignored, so it includes both good and critical ones.
                int successCount = 0;
                List<ResultValue> failedModules = new List<ResultValue>();
                List<ResultValue> modules = new List<ResultValue>();
                int allModules = 0;
                using (StringReader reader = new StringReader(resultData))
                {
                    string lineContent = string.Empty;
                    while ((lineContent = reader.ReadLine()) != null)
                    {
                        if ((lineContent.Contains("(")) && (lineContent.Contains(")")))
                        {

                            string[] lineArray = lineContent.Split(new string[] { "(" }, StringSplitOptions.None);
                            string moduleName = lineArray[0].Trim();
                            string moduleState = lineArray[1].Replace(")", "").Trim();

                            ResultValue value = null;
                            bool isMajorError = false;
                            bool ignoreThis = false;

                            // Only the states "Fehler" and "Warnung" are bad. Any other text in
                            // the parentheses counts as a success.
                            if (moduleState == "Fehler" || moduleState == "Warnung")
                            {
                                // A bad module is ignored when its name is in ignoreCategories, or
                                // when it only has Warnung and ignoreWarnings is set. It is then
                                // listed in ignoreList and the "Ignored messages" section, and it
                                // is left out of every count.
                                if (ignoreCategories.Contains(moduleName) || (moduleState == "Warnung" && ignoreWarnings))
                                {
                                    ResultValue ignoreVal = new ResultValue(ResultState.warning);
                                    ignoreVal.addValue("name", moduleName);
                                    ignoreVal.addValue("modulestat", moduleState);
                                    result.addValue("ignoreList", ignoreVal);

                                    messages.AppendLine("Module '" + moduleName + "' has a bad state: " + moduleState);

                                    ignoreThis = true;
                                }
                                else
                                {
                                    isMajorError = true;

                                    oldMessage.AppendLine("Module '" + moduleName + "' has a bad state: " + moduleState);
                                    result.State = ResultState.critical;
                                    error = true;
                                }
                            }

                            // Every module that is not ignored is counted in allModules. Good
                            // modules beyond the fifteenth are counted but not listed. Critical
                            // modules are always listed.
                            if (!ignoreThis)
                            {
                                allModules += 1;

                                bool critClass = false;
                                if (isMajorError)
                                {
                                    value = new ResultValue(ResultState.critical);
                                    critClass = true;
                                }
                                else
                                {
                                    successCount += 1;
                                    // Example: 20 good and 2 critical modules give allModules 22
                                    // and successCount 20. The items list then holds 17 entries:
                                    // the 2 critical ones followed by the first 15 good ones.
                                    if (successCount > 15)
                                    {
                                        continue;
                                    }
                                    value = new ResultValue(ResultState.ok);
                                }
                                value.addValue("name", moduleName);
                                value.addValue("modulestat", moduleState);

                                if (critClass)
                                {
                                    failedModules.Add(value);
                                }
                                else
                                {
                                    modules.Add(value);
                                }
                            }
                        }
                    }
                }

                // Puts the critical modules first in the final list, ahead of the good ones, each
                // group in log order.
                failedModules.AddRange(modules);
                modules = new List<ResultValue>();
                modules = failedModules;

                // error is also set by a stale log, so an old log without bad modules still gives
                // a critical summaryState.
                if (!error)
                {
                    oldMessage.AppendLine("Service Tool check finished without errors!");
                    lastSrvToolVal.addValue("summaryState", ResultState.ok);
                }
                else
                {
                    lastSrvToolVal.addValue("summaryState", ResultState.critical);
                }

                // Adds the counts and then each module as a separate "items" value on the
                // svcToolInfo value.
                lastSrvToolVal.addValue("succCnt", successCount);
                lastSrvToolVal.addValue("totalModules", allModules);
                modules.ForEach(item => {
                    lastSrvToolVal.addValue("items", item);
                });

                // Ignored modules go into a separate report section, so they stay visible without
                // affecting the state.
                if (messages.ToString() != string.Empty)
                {
                    oldMessage.AppendLine("Ignored messages:");
                    oldMessage.AppendLine(messages.ToString());
                }
            }

            // svcToolInfo is added in every case that reaches this line, whatever the outcome.
            result.addValue("svcToolInfo", lastSrvToolVal);

            return result;
        }

        /// <summary>
        /// Evaluates the SQL check by combining the last result of the STDMSCHECK task with the
        /// newest TestRun in the check_erg.xml file. The XML is used for error details only when
        /// the task's last result is not 0. Any parse or load error becomes sqlLogErr with a
        /// critical state.
        /// </summary>
        private Result getResultsFromSQLOnlineTasks(string logpath, Task datevSTDM, Result result)
        {
            // Without the task, only taskErr is added. result.State is left unchanged and no
            // sqlCheckInfo is written.
            if (datevSTDM != null)
            {
                bool error = false;
                DateTime latestCheckTime = DateTime.MinValue;
                try
                {
                    log4.Debug("DatevSTDM.LastTaskResult -> " + datevSTDM.LastTaskResult.ToString());
                }
                catch (Exception ex)
                {
                    log4.Debug("Could not determine DatevSTDM.LastTaskResult. " + ex.Message);
                }
                try
                {
                    log4.Debug("LogPath for SQL: " + logpath);
                    XmlDocument sqlResult = new XmlDocument();
                    // A null XmlResolver keeps Load from fetching any external resources that the
                    // file refers to.
                    sqlResult.XmlResolver = null;
                    sqlResult.Load(logpath);
                    XmlNamespaceManager nsm = new XmlNamespaceManager(sqlResult.NameTable);
                    nsm.AddNamespace("PCDB", "x-schema:#DATEV:E414:PCDB_Namespace");
                    // The file's elements are in a namespace, so the query must use the PCDB
                    // prefix registered above. Without it, SelectNodes would find nothing.
                    XmlNodeList list = sqlResult.SelectNodes("PCDB:E414CheckData/PCDB:MSCheck/PCDB:TestRun", nsm);

                    // Selects the TestRun whose Name attribute, read as a date and time, is the
                    // latest. The first node is taken as the starting point even if it has no
                    // Name. A later node replaces it only with a strictly later time. A Name that
                    // cannot be parsed throws and ends in the catch below.
                    XmlNode maxNode = null;
                    foreach (XmlNode nod in list)
                    {
                        if (maxNode == null)
                        {
                            maxNode = nod;

                            if (maxNode.Attributes != null)
                            {
                                foreach (XmlAttribute att in maxNode.Attributes)
                                {
                                    if (att.Name == "Name")
                                    {
                                        latestCheckTime = DateTime.Parse(att.Value);
                                        break;
                                    }
                                }
                            }

                        }
                        else
                        {
                            if (nod.Attributes != null)
                            {
                                foreach (XmlAttribute att in nod.Attributes)
                                {
                                    if (att.Name == "Name")
                                    {
                                        DateTime tTime = DateTime.Parse(att.Value);
                                        if (tTime > latestCheckTime)
                                        {
                                            maxNode = nod;
                                            latestCheckTime = tTime;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (maxNode != null)
                    {
                        // A task result of 0 counts as success whatever the XML says. Only
                        // messages are written in that case, and sqlCheckInfo stays ok.
                        if (datevSTDM.LastTaskResult != 0)
                        {
                            error = true;
                            // The age threshold here is 1.2 days, about 28.8 hours. The success
                            // branch below uses exactly 1 day.
                            if (latestCheckTime < DateTime.Now.AddDays(-1.2))
                            {
                                oldMessage.AppendLine("Last SQL status check is older than 24 hours. LastCheck at " + latestCheckTime.ToString());
                            }
                            else
                            {
                                oldMessage.AppendLine("Last SQL status check is from: " + latestCheckTime.ToString());
                            }
                            result.State = ResultState.critical;

                            foreach (XmlAttribute att in maxNode.Attributes)
                            {
                                // Error details are read only when the run's AnyErrors attribute
                                // is anything other than "NO". The nesting walked below is
                                // computer, then SQL server, then database, then action.
                                if ((att.Name == "AnyErrors") && (att.Value != "NO"))
                                {
                                    foreach (XmlNode client in maxNode.ChildNodes)
                                    {
                                        string compName = string.Empty;
                                        if (client.Attributes != null)
                                        {
                                            foreach (XmlAttribute att2 in client.Attributes)
                                            {
                                                if (att2.Name == "Name")
                                                {
                                                    compName = att2.Value;
                                                }
                                            }
                                        }
                                        foreach (XmlNode srv in client.ChildNodes)
                                        {
                                            string srvName = string.Empty;
                                            if (srv.Attributes != null)
                                            {
                                                foreach (XmlAttribute att2 in srv.Attributes)
                                                {
                                                    if (att2.Name == "Name")
                                                    {
                                                        srvName = att2.Value;
                                                    }
                                                }
                                            }
                                            foreach (XmlNode dbs in srv.ChildNodes)
                                            {

                                                string dbsName = string.Empty;
                                                string level = string.Empty;
                                                // An attribute missing here leaves its value empty.
                                                // A database without an ErrorLevel attribute
                                                // therefore fails the "0" test below and is reported
                                                // as an error.
                                                if (dbs.Attributes != null)
                                                {
                                                    foreach (XmlAttribute att2 in dbs.Attributes)
                                                    {
                                                        if (att2.Name == "ErrorLevel")
                                                        {
                                                            level = att2.Value;
                                                        }
                                                        if (att2.Name == "Name")
                                                        {
                                                            dbsName = att2.Value;
                                                        }
                                                    }
                                                }
                                                // Each failing database becomes one sqlCompErr
                                                // value. Its failing actions, those whose ErrorLevel
                                                // is not "0", are nested inside it as sqlTestErrInfo
                                                // values.
                                                if (level != "0")
                                                {
                                                    ResultValue val = new ResultValue(ResultState.critical);
                                                    val.addValue("name", compName);
                                                    val.addValue("sql", srvName);
                                                    val.addValue("database", dbsName);
                                                    oldMessage.AppendLine("Error found on computer " + compName + " at sql server " + srvName + " in database " + dbsName);
                                                    result.State = ResultState.critical;
                                                    foreach (XmlNode action in dbs.ChildNodes)
                                                    {

                                                        string aName = string.Empty;
                                                        string aErrorLevel = string.Empty;
                                                        string aErrInfo = string.Empty;

                                                        foreach (XmlAttribute att2 in action.Attributes)
                                                        {
                                                            if (att2.Name == "Name")
                                                            {
                                                                aName = att2.Value;
                                                            }
                                                            if (att2.Name == "ErrorLevel")
                                                            {
                                                                aErrorLevel = att2.Value;
                                                            }
                                                            if (att2.Name == "ErrorInfo")
                                                            {
                                                                aErrInfo = att2.Value;
                                                            }
                                                        }
                                                        if (aErrorLevel != "0")
                                                        {
                                                            ResultValue valS = new ResultValue(ResultState.critical);
                                                            valS.addValue("database", dbsName);
                                                            valS.addValue("action", aName);
                                                            valS.addValue("errorInfo", aErrInfo);
                                                            val.addValue("sqlTestErrInfo", valS);
                                                            oldMessage.AppendLine("Database " + dbsName + " has a bad state on action " + aName + ", ErrorInfo is " + aErrInfo);

                                                        }
                                                    }
                                                    result.addValue("sqlCompErr", val);
                                                }
                                            }
                                        }
                                    }
                                    // Stops scanning the run's attributes once AnyErrors has been
                                    // handled, so the tree is walked at most once.
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // When no TestRun was found, latestCheckTime is still MinValue, and
                            // this branch is never reached because maxNode is null.
                            if (latestCheckTime < DateTime.Now.AddDays(-1))
                            {
                                oldMessage.AppendLine("Last SQL status check is older than 24 hours (" + latestCheckTime.ToString() + "), but finished successfully");
                            }
                            else
                            {
                                oldMessage.AppendLine("Last SQL status check from " + latestCheckTime.ToString() + " finished successfully");
                            }
                        }
                    }


                    // sqlCheckInfo follows only the error flag, which is set only by a non-zero
                    // task result, not by the XML contents themselves.
                    ResultValue sqlCheckItem = null;
                    if (error)
                    {
                        sqlCheckItem = new ResultValue(ResultState.critical);
                    }
                    else
                    {
                        oldMessage.AppendLine("No errors found in the SQL log file");
                        sqlCheckItem = new ResultValue(ResultState.ok);
                    }
                    // With no TestRun found, lastCheck holds the text of DateTime.MinValue.
                    sqlCheckItem.addValue("lastCheck", latestCheckTime.ToString());
                    result.addValue("sqlCheckInfo", sqlCheckItem);

                }
                catch (Exception ex)
                {
                    log4.Error("DatevHealth STDMSCHECK log info", ex);
                    result.State = ResultState.critical;
                    oldMessage.AppendLine("Could not analyze log information from STDMSCHECK");
                    result.addValue("sqlLogErr", new ResultValue(ResultState.critical));
                    log4.Debug("Logout XML: " + FileTools.ReadAllText(logpath));
                }
            }
            else
            {
                // The state is left as it is here. Only the taskErr value marks the missing task.
                log4.Error("DatevHealth STDMSCHECK Task not found! ");
                result.addValue("taskErr", new ResultValue(ResultState.critical));
            }
            return result;
        }

        /// <summary>
        /// Finds folders through registry values and returns a map with "SRVToolExe" and, if found,
        /// "SQLLogs". The map is empty when SystemDir cannot be read. Any later error is logged,
        /// and whatever was added up to that point is returned.
        /// </summary>
        private Dictionary<string, string> getDatevDirectories()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string sysDir = string.Empty;
            // Defaults to 64, so if OSTools.getArchitecture throws, the WOW6432Node registry paths
            // are used.
            int architecture = 64;
            try
            {
                architecture = OSTools.getArchitecture();
            }
            catch (Exception ex)
            {
                log4.Debug("Could not check os version ", ex);
            }
            try
            {
                // On 64-bit systems the values are read under WOW6432Node. A key without SystemDir
                // throws on ToString, and the inner catch leaves sysDir empty.
                if (architecture == 64)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\DATEVeG\ProtectedDirectories"))
                    {
                        if (key != null)
                        {
                            try
                            {
                                sysDir = key.GetValue("SystemDir").ToString();
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DATEVeG\ProtectedDirectories"))
                    {
                        if (key != null)
                        {
                            try
                            {
                                sysDir = key.GetValue("SystemDir").ToString();
                            }
                            catch { }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(sysDir))
                {
                    DirectoryInfo di = new DirectoryInfo(sysDir);
                    DirectoryInfo parentDi = di.Parent;
                    // The tool folder sits beside SystemDir. Example: a SystemDir of X:\A\SYSTEM
                    // gives the parent X:\A and the path X:\A\PROGRAMM\SRVTOOL. Its existence is
                    // not checked here.
                    result.Add("SRVToolExe", Path.Combine(parentDi.FullName, @"PROGRAMM\SRVTOOL"));


                    // First SQL log candidate: ProgramData\LOG\DBMSTool on the drive root of that
                    // parent folder.
                    string testPath = Path.Combine(parentDi.Root.FullName, @"ProgramData\LOG\DBMSTool");
                    if (Directory.Exists(testPath))
                    {
                        result.Add("SQLLogs", testPath);
                    }
                    else
                    {
                        // Second candidate: the default value of a registry LogDir key. GetValue
                        // with "" as its default returns an empty string when the value is
                        // missing.
                        string regLogPath = @"SOFTWARE\WOW6432Node\DATEVeG\Components\B0001315\Versions\1.0\LogDir";
                        if (architecture != 64)
                        {
                            regLogPath = @"SOFTWARE\DATEVeG\Components\B0001315\Versions\1.0\LogDir";
                        }
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regLogPath))
                        {
                            if (key != null)
                            {
                                // If the key is missing, testPath keeps the first candidate, which
                                // already failed Directory.Exists. The code then moves on to the
                                // third source.
                                testPath = key.GetValue("", "").ToString();
                            }
                        }
                        if (!string.IsNullOrEmpty(testPath))
                        {
                            if (Directory.Exists(testPath))
                            {
                                result.Add("SQLLogs", testPath);
                            }
                            else
                            {
                                regLogPath = @"SOFTWARE\WOW6432Node\DATEVeG\AdditionalInfos\MSSQL\DBMSTOOL";
                                if (architecture != 64)
                                {
                                    regLogPath = @"SOFTWARE\DATEVeG\AdditionalInfos\MSSQL\DBMSTOOL";
                                }
                                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regLogPath))
                                {
                                    if (key != null)
                                    {
                                        testPath = key.GetValue("DVPIPDataPath", "").ToString();
                                    }
                                }
                                if (!string.IsNullOrEmpty(testPath) && Directory.Exists(testPath))
                                {
                                    DirectoryInfo dataDir = new DirectoryInfo(testPath);
                                    // Third candidate: five levels above DVPIPDataPath, plus
                                    // LOG\DBMSTOOL. Example: X:\a\b\c\d\e\f gives
                                    // X:\a\LOG\DBMSTOOL. A path with fewer levels makes Parent
                                    // return null, and the NullReferenceException is caught below,
                                    // leaving SQLLogs out.
                                    DirectoryInfo parentDis = dataDir.Parent.Parent.Parent.Parent.Parent;
                                    result.Add("SQLLogs", Path.Combine(parentDis.FullName, @"LOG\DBMSTOOL"));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged but not passed on. An incomplete map makes getDatevHealth fall
                // back to the fixed log paths.
                log4.Error("Datev dirs, ", ex);
            }
            return result;
        }
    }
}
