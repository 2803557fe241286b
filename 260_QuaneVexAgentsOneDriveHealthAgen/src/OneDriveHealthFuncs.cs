using System;
using System.Management;
using System.Security.Principal;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using Microsoft.Win32;
using System.Linq;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.OneDriveHealthAgent
{
    /// <summary>
    /// Builds one Result per run from process state, the account's sync log and recent error lines;
    /// all sections write into the same StringBuilder that becomes the Result message.
    /// </summary>
    class OneDriveHealthFuncs
    {
        /// <summary>
        /// Log4Net logger for the plugin
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(OneDriveHealthAgent));

        /// <summary>
        /// Generates a health state for the OneDrive with the given params
        /// </summary>
        /// <param name="chosenAccount">the target onedrive accout</param>
        /// <param name="testpath">folder to write the sync test file to</param>
        /// <param name="hours">display the errors from number of hours</param>
        /// <returns>A result ready to submit to the server</returns>
        public Result getOneDriveHealth(string chosenAccount, string testpath, int hours, Result result)
        {
            StringBuilder msg = new StringBuilder();
            msg.AppendLine("One Drive Health Overview");
            msg.AppendLine("------------------------------------");

            // Filled from the first process whose owner profile has a OneDrive logs folder; stays
            // empty when no process is found, so the account check below then fails.
            string processLogPath = string.Empty;

            try
            {
                msg.AppendLine("");
                msg.AppendLine("Process Overview");
                msg.AppendLine("-------------------------------------");

                // The process list is fetched again below, so a process can exit between the two
                // calls; per-process failures are caught inside the loop.
                if (Process.GetProcessesByName("OneDrive").Any())
                {
                    Process[] arrProcessestilstandard = Process.GetProcessesByName("OneDrive");

                    //We need to get the items from the absolutly first level, without add one directly.
                    //(Otherwise we the child items doesn't fit to our desillierend one item.
                    List<ResultValue> procList = new List<ResultValue>();

                    //Count for complete things
                    Int32 prcSucessCount = 0;

                    ResultValue prcOVVal = null;

                    // First pass only decides whether any instance is alive, so the second pass
                    // can downgrade dead instances to information instead of error.
                    bool oneRunning = false;
                    //If only one isnt running if is active, so it's ok.
                    foreach (Process prcInfo in arrProcessestilstandard)
                    {
                        // HasExited or Responding can throw for a process that has gone or is not
                        // accessible; that would reach the outer catch and mark the whole run as
                        // unknown error.
                        if (prcInfo.HasExited != true && prcInfo.Responding == true)
                            oneRunning = true;
                    }

                    foreach (Process prcInfo in arrProcessestilstandard)
                    {
                        try
                        {
                            ResultValue eVal = null;

                            if (prcInfo.HasExited != true && prcInfo.Responding == true)
                            {
                                // item is running and reacting
                                // add infos to the list
                                eVal = new ResultValue(ResultState.ok);
                                msg.AppendLine(string.Format("--OK: Process {0} ({1}) is running and responding", prcInfo.ProcessName, prcInfo.Id));
                                prcSucessCount++;
                            }
                            else if (oneRunning == true)
                            {
                                // item is not running or not reacting but at least, one is
                                eVal = new ResultValue(ResultState.information);
                                msg.AppendLine(string.Format("--INFORMATION: Process {0} ({1}) state is exited or not responding", prcInfo.ProcessName, prcInfo.Id));
                                // Counted as success so one healthy instance keeps the overview
                                // ok; e.g. 3 processes with 1 responding gives succCnt 3 and state
                                // ok.
                                prcSucessCount++;
                            }
                            else
                            {
                                // item is not running or not reacting
                                eVal = new ResultValue(ResultState.error);
                                msg.AppendLine(string.Format("--Error: Process {0} ({1}) state is exited or not responding", prcInfo.ProcessName, prcInfo.Id));
                                // Set on the shared result, so every later section that checks for
                                // ok is skipped.
                                result.State = ResultState.error;
                            }
                           
                            eVal.addValue("procName", prcInfo.ProcessName);
                            eVal.addValue("procId", prcInfo.Id);
                            // StartTime can throw for an exited process; the catch then drops this
                            // entry from procList, leaving the counts equal.
                            eVal.addValue("procStart", prcInfo.StartTime);
                            string sExit = (prcInfo.HasExited == false) ? sExit ="Running": sExit ="Exited";
                            eVal.addValue("procRunning", sExit);
                            string sReaction = (prcInfo.Responding == false) ? sReaction = "Not reacting" : sReaction = "Reacting";
                            eVal.addValue("procReacting", sReaction);
                            procList.Add(eVal);

                            //get the log path from the owner of the process
                            if (string.IsNullOrEmpty(processLogPath))
                            {
                                processLogPath = GetOneDriveLogsRootFromProcessOwner(prcInfo);
                            }
                        }
                        catch (Exception pex)
                        {
                            log4.Debug("Could not read process information", pex);
                        }
                    }

                    //Check if number of complete things are valid with the total count
                    if (prcSucessCount != procList.Count)
                    {
                        result.State = ResultState.error;
                        prcOVVal = new ResultValue(ResultState.error);
                    }
                    else
                    {
                        prcOVVal = new ResultValue(ResultState.ok);
                    }

                    prcOVVal.addValue("succCnt", prcSucessCount);
                    procList.ForEach(item =>
                    {
                        prcOVVal.addValue("items", item);
                    });
                    result.addValue("prcInfo", prcOVVal);
                }
                else
                {
                    result.addValue("noProcess", new ResultValue(ResultState.error));
                }

                //Get and accounts for the available onedrive
                if (GetAvailableAccounts(processLogPath).Length == 0)
                {
                    log4.Debug("No path to one drive accounts found");
                    result.addValue("noAccErr", new ResultValue(ResultState.error));
                    result.State = ResultState.error;
                }

                // The sync, test file and log sections run only if nothing has failed so far.
                if (result.State == ResultState.ok)
                {
                    msg.AppendLine("");
                    msg.AppendLine("Synchronization Status");
                    msg.AppendLine("-------------------------------------");

                    //Testpath means the user only wants to test a specific onedrive account
                    //because there are more than one onedrive accounts
                    if (!string.IsNullOrEmpty(testpath))
                    {
                        // A missing folder only adds information; the run continues with state
                        // possibly stale.
                        if (!Directory.Exists(testpath))
                        {
                            //If we can't find the path we create an info. Also we don't rewrite the sync file, we are done here.
                            log4.Debug("Folder " + testpath + " not found, won't rewrite stat file");
                            result.addValue("folderNotFound", new ResultValue(ResultState.information));
                            msg.AppendLine("--INFORMATION: Sync test file not written, could not find folder.  ");
                        }
                        else
                        {
                            //Create a dummy synctest.txt to start the state challenge
                            log4.Debug("Folder exists, will try to trigger syncronisation to " + testpath);
                            try
                            {
                                var stateTriggerFile = Path.Combine(testpath, "se-synctest.txt");
                                var nowTime = DateTime.Now;

                                //Touch the file, abandon the content if it exists
                                using (StreamWriter df = new StreamWriter(stateTriggerFile, false))
                                {
                                    // hh is the 12-hour clock with no AM/PM marker, so 09:00 and
                                    // 21:00 are written alike; this only matters as changed
                                    // content.
                                    df.WriteLine(nowTime.ToString("yyyy-MM-dd hh:mm:ss"));
                                }

                                //Give it 5 seconds do check for syncronisation state
                                Thread.Sleep(5000);

                                //Create the state value and inform the server
                                ResultValue syncWrittenVal = new ResultValue(ResultState.information);
                                syncWrittenVal.addValue("writeTime", nowTime.ToString("dd.MM.yyyy hh:mm"));
                                result.addValue("syncWritten", syncWrittenVal);
                                msg.AppendLine("--INFORMATION: Sync test file written. (" + nowTime.ToString("dd.MM.yyyy hh:mm") + ") ");
                            }
                            catch (Exception ex)
                            {
                                //If we can't write the state file we inform the server about that. Sync information could be outdated
                                log4.Error("Could not write sync file", ex);
                                msg.AppendLine("--INFORMATION: Sync test file not written.  ");
                                result.addValue("outdatedInfo", new ResultValue(ResultState.information));
                            }
                        }  
                    } 
                    else
                    {
                        result.addValue("outdatedInfo", new ResultValue(ResultState.information));
                        msg.AppendLine("--INFORMATION: No sync test file active, state might be incomplete");
                    }


                    //Unite the values from the configuration (chosenAccounts) and the basic log path to point to the configured onedrive folder
                    var accountDirFullPath = Path.Combine(processLogPath, chosenAccount);
                    log4.Debug("accountDirFullPath " + accountDirFullPath);

                    //Get the log for the selected account
                    string statePath = null;

                    // Throws DirectoryNotFoundException if the account folder does not exist,
                    // which lands in the outer catch as unknownErr.
                    var candidates = Directory.GetFiles(
                        accountDirFullPath,
                        "SyncDiagnostics.log",
                        SearchOption.TopDirectoryOnly);
                    if (candidates.Length > 0)
                    {
                        // Newest by write time, though with TopDirectoryOnly and an exact name
                        // there is at most one match.
                        statePath = candidates
                            .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                            .First();
                    }

                    OneDriveStatus oneDriveState = null;
                    try
                    {
                        // Returns null for a missing file or parse failure; the State access then
                        // throws and is reported as stateReadError by the catch below.
                        oneDriveState = ParseStateFromLog(statePath);

                        ResultValue syncStateVal = null;

                        // Paused counts as healthy; NotSyncing, Problems and Unknown all turn the
                        // run into error.
                        if (oneDriveState.State == SyncState.UpToDate || oneDriveState.State == SyncState.Paused)
                        {
                            syncStateVal = new ResultValue(ResultState.ok);
                            msg.AppendLine($"--OK: State is {oneDriveState.State} (Raw: {oneDriveState.RawCode})");
                        }
                        else
                        {
                            syncStateVal = new ResultValue(ResultState.error);
                            result.State = ResultState.error;
                            msg.AppendLine($"--ERROR: State is {oneDriveState.State} (Raw: {oneDriveState.RawCode})");
                        }

                        syncStateVal.addValue("syncState", oneDriveState.State.ToString());
                        syncStateVal.addValue("syncStateRaw", oneDriveState.RawCode);
                        syncStateVal.addValue("utcSync", oneDriveState.LastLogUtc);
                        result.addValue("syncState", syncStateVal);
                    } 
                    catch (Exception ex)
                    {
                        log4.Error("Error while checking SyncDiagnostics.log", ex);
                        msg.AppendLine("--ERROR: State is not available");
                        result.addValue("stateReadError", new ResultValue(ResultState.error));
                        result.State = ResultState.error;
                    }


                    //Check for application related errors

                    //Analyse the time fenster
                    var timeWindow = TimeSpan.FromHours(hours);

                    //Checking for caught application
                    var oneDriveErrors = GetRecentErrors(accountDirFullPath, timeWindow);

                    msg.AppendLine("");
                    msg.AppendLine($"Error messages in the last {hours} hours");
                    msg.AppendLine("-------------------------------------");

                    List<ResultValue> alertList = new List<ResultValue>();
                    //Set max number of last errors occurences
                    int maxC = 10;
                    int alertC = 0;

                    foreach (var err in oneDriveErrors)
                    {
                        // Only the first 10 matches, in file enumeration order rather than time
                        // order, are reported; the rest are only counted in the debug log.
                        if ((alertC) < maxC)
                        {
                            ResultValue eVal = new ResultValue(ResultState.error);

                            // Only the date is shown, the time of day is dropped.
                            eVal.addValue("alertTime", err.UtcTime.ToString("yyyy.MM.dd"));
                            eVal.addValue("alertFile",err.FilePath);
                            eVal.addValue("alertMessage", err.Message);
                            alertList.Add(eVal);

                            msg.AppendLine("--Error: Time: " + err.UtcTime.ToString("yyyy.MM.dd") + ", in file: " + err.FilePath + " logged");
                            msg.AppendLine("---------" + err.Message);
                            msg.AppendLine();

                            // Any logged line containing "error" in the window makes the whole
                            // result error.
                            result.State = ResultState.error;
                            alertC++;
                        }
                        else
                        {
                            log4.Debug($"There are {oneDriveErrors.Count} errors in total, we show the first {maxC}"); //only show top 10 error.
                            break;
                        }
                    }

                    // The overview value carries the count and the entries as repeated "items"
                    // children, matching the process overview's layout.
                    if (alertList.Count == 0)
                    {
                        msg.AppendLine("--OK: No errors found. ");
                        result.addValue("noErrors", new ResultValue(ResultState.ok));
                    } else
                    {
                        //we need to write a description value on level one
                        ResultValue alertOvVal = new ResultValue(ResultState.error);
                        alertOvVal.addValue("ErrorCnt", alertList.Count);
                        alertList.ForEach(item =>
                        {
                            alertOvVal.addValue("items", item);
                        });
                        result.addValue("errorEvents", alertOvVal);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("OneDrive Health, execute logic", ex);
                msg.AppendLine("An unknown error has occured during the gathering of the OneDrive information!");
                result.State = ResultState.error;
                result.addValue("unknownErr", new ResultValue(ResultState.error));
            }

            //Set the message
            result.Message = msg.ToString();
            return result;
        }

        /// <summary>
        /// Opens a log file named dedicated SyncDiagnostics.log and extracts the numeric value from a line of text containing a specified marker.
        /// </summary>
        /// <param name="path">The target log file</param>
        /// <returns>The value, for testing purpose (Reliability of onedrive)</returns>
        private OneDriveStatus ParseStateFromLog(string path)
        {
            var result = new OneDriveStatus();

            try
            {
                // Returns null rather than an Unknown status; the caller relies on the exception
                // this null causes.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return null;

                // Find line exact "SyncProgressState":<number> (e.g. '"SyncProgressState": 16777216,')
                string markerLine = null;
                //we need the last fall back line to check if the timestamp is up to date
                string stampLine = null;

                foreach (var line in File.ReadLines(path))
                {
                    // Substring match, so any line mentioning the marker counts, not only the
                    // key-value line.
                    if (line.IndexOf("SyncProgressState", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        markerLine = line;
                    }

                    if (line.IndexOf("UtcNow:", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        stampLine = line;
                    }
                }

                if (markerLine != null)
                {
                    // Match a number ependner if zero before or after
                    var m = Regex.Match(markerLine, @"(\d+)");
                    if (m.Success)
                    {
                        result.RawCode = m.Groups[1].Value;
                    }
                }

                //Parse state from raw code, determined manual, could be changed in future
                switch (result.RawCode )
                {
                    case "16777216":
                    case "0":
                        result.State = SyncState.UpToDate;
                        break;
                    case "65536":
                        result.State = SyncState.Paused;
                        break;
                    case "8194":
                        result.State = SyncState.NotSyncing;
                        break;
                    case "1854":
                        result.State = SyncState.Problems;
                        break;
                    default:
                        result.State = SyncState.Unknown;
                        break;
                }

                //Parse last updated timestamp
                if (stampLine != null)
                {
                    // Match date/time after ISO timestamp
                    var mh = Regex.Match(stampLine, @"UtcNow:\s*([0-9T:\-\.Z\+]+)");
                    // TryParse uses the local culture and may shift a Z-marked time into local
                    // time; a failed parse leaves LastLogUtc null.
                    if (mh.Success && DateTime.TryParse(mh.Groups[1].Value, out DateTime lastLogTime))
                    {
                        result.LastLogUtc = lastLogTime;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                log4.Debug($"Error parsing state file: ", ex);
            }
            
            return null;
        }

        /// <summary>
        /// Gets all files with the specific error in the given error window from the count.
        /// </summary>
        /// <param name="accountDirFullPath">The basic path for the accounts</param>
        /// <param name="errorWindow">The time frame we want to get the log errors</param>
        /// <returns></returns>
        private List<OneDriveError> GetRecentErrors(string accountDirFullPath, TimeSpan errorWindow)
        {
            // A missing folder returns an empty list, which the caller reports as no errors.
            var errors = new List<OneDriveError>();

            if (!Directory.Exists(accountDirFullPath))
                return errors;

            var endUtc = DateTime.UtcNow;
            var startUtc = endUtc.Subtract(errorWindow);

            // Recursive over all subfolders; a folder that cannot be read throws to the caller.
            var logFiles = Directory.GetFiles(accountDirFullPath, "*.log", SearchOption.AllDirectories);

            foreach (var file in logFiles)
            {
                //ignore this history file
                if (file.Contains("SyncDiagnostics.log"))
                {
                    continue; 
                }

                var lastWriteUtc = File.GetLastWriteTimeUtc(file);

                //Check what's the earliest value is, so if the last time the log was written is longer ago then the specific error window,
                //the file is skipped, otherwise it goes on to parse the logs for the error message line by line
                if (DateTime.UtcNow.Add(-errorWindow) > lastWriteUtc)
                {
                    continue;
                }

                foreach (var line in File.ReadLines(file))
                {
                    // Case-insensitive substring, so words that merely contain "error" are counted
                    // too.
                    if (line.IndexOf("error", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    var ts = TryParseTimestampFromLine(line);
                    if (ts.HasValue)
                    {
                        // Parsed timestamps without an offset are compared as if they were UTC.
                        if (ts.Value >= startUtc && ts.Value <= endUtc)
                        {
                            errors.Add(new OneDriveError
                            {
                                UtcTime = ts.Value,
                                FilePath = file,
                                Message = line.Length > 300 ? line.Substring(0, 300) + "..." : line
                            });
                        }
                    }
                    //Timestamp couldn't be fond in the log file. Ignore error.
                    else
                    {
                        log4.Debug($"Could not read log in {file}, ignoring");
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Tries to retrieve the timestamp from the log line. Checks if it can be read as yyyy-MM-dd, otherwise ignores the line.
        /// </summary>
        /// <param name="line"></param>
        /// <returns>the timestamp, or null if none could be read</returns>
        private DateTime? TryParseTimestampFromLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return null;

            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0)
            {
                // Parses with the current culture, so a leading token in another date format may
                // parse differently per machine.
                if (DateTime.TryParse(parts[0], out DateTime dt))
                    return dt;
            }

            var match = Regex.Match(line, @"(\d{4}-\d{2}-\d{2}[T\s]\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+\-]\d{2}:\d{2})?)");
            if (match.Success)
            {
                if (DateTime.TryParse(match.Groups[1].Value, out DateTime dt2))
                    return dt2;
            }

            return null;
        }


        /// <summary>
        /// Get's the available onedrive accounts from the given logpath
        /// </summary>
        /// <param name="logPathViaProcess"></param>
        /// <returns></returns>
        public static string[] GetAvailableAccounts(string logPathViaProcess)
        {
            log4.Debug("logPathViaProcess " + logPathViaProcess);

            if (!Directory.Exists(logPathViaProcess))
                return new string[] { };

            return Directory.GetDirectories(logPathViaProcess)
                .Select(Path.GetFileName)
                .Where(name => name.StartsWith("Business", StringComparison.OrdinalIgnoreCase)
                            || name.StartsWith("Personal", StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        /// <summary>
        /// Try's to get the SID from the associatetd sid process, agent
        /// Info: We cannot get the appdata of the user no file exists, this should help to find the location of the expected sid content locations
        /// </summary>
        /// <param name="processId"></param>
        /// <returns></returns>
        private string GetProcessOwnerSid(int processId)
        {
            var query = "SELECT * FROM Win32_Process WHERE ProcessId = " + processId;
            using (var searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    // The one-element array receives the out parameter of the WMI method.
                    object[] outParams = new object[] { "" };
                    int ret = Convert.ToInt32(obj.InvokeMethod("GetOwnerSid", outParams));

                    if (ret == 0 && outParams[0] != null)
                    {
                        return outParams[0].ToString(); // S-1-5-21-...
                    }
                    
                }
            }
            return null;
        }

        /// <summary>
        /// Tries to get the users profile path from the target sid
        /// </summary>
        /// <param name="sid"></param>
        /// <returns></returns>
        private string GetProfilePathFromSid(string sid)
        {
            string keyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid;
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                if (key == null) return null;
                object val = key.GetValue("ProfileImagePath");
                if (val == null) return null;

                string path = val.ToString(); // i.e. %SystemDrive%\Users\NAME
                // The registry value can hold environment variables such as %SystemDrive%, which
                // must be expanded before Directory.Exists.
                path = Environment.ExpandEnvironmentVariables(path);
                return Directory.Exists(path) ? path : null;
            }
        }

        /// <param name="process"></param>
        /// <returns>a useable logpath for the process</returns>
        private string GetOneDriveLogsRootFromProcessOwner(Process process)
        {
            if (process == null)
                return null;

            // 1) SID
            string sid = GetProcessOwnerSid(process.Id);

            if (string.IsNullOrEmpty(sid))
            {
                return null;
            }

            // 2) Users profile path
            string profilePath = GetProfilePathFromSid(sid);
            
            if (string.IsNullOrEmpty(profilePath))
                return null;

            // 3) default local OneDrive path for the user
            //    Info: C:\Users\<username>\AppData\Local\Microsoft\OneDrive\logs
            string logRoot = Path.Combine(profilePath, "AppData", "Local", "Microsoft", "OneDrive","logs");
            if (!Directory.Exists(logRoot))
            {
                return null;
            }

            return logRoot;
        }

    }

}
