/*
 * Reports the state of winget-based software distribution on a Windows machine and returns the
 * findings as values and a text summary in a Result. getSoftwareDistrubtionStatus checks
 * prerequisites: the VC++ runtime in the registry, the MD executable's file version against an
 * online version and date, and the OS build. It then compares the local winget version with a
 * release read from the registry or the GitHub releases API, and can schedule a logon task that
 * runs an embedded repair script. getSoftwareDistributionResults runs winget, either directly or
 * through an extracted wrapper started in a logged-on user's session, and parses its table output
 * into package entries. The db field is set only by the status check and read by the
 * task-throttling helpers, so those helpers see a database only after a status call.
 */
using Cassia;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.Agents;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using SimpleImpersonation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace QuaneVex.Agents.SoftwareDistributionAgent
{

    /// <summary>
    /// Keeps little state: a lock-file path and the sensor database handed in by the status check.
    /// The remaining members are helpers that call winget, PowerShell, the registry, Task Scheduler
    /// or the network, and most of them catch and log their own exceptions.
    /// </summary>
    public class SoftwareDistributionFuncs
    {
        /// <summary>
        /// The shown code uses only the directory of this path. The status check creates that SD
        /// folder under ProgramData, and the repair script is later written into the same folder
        /// (Windows paths ignore case), so creating it first matters.
        /// </summary>
        private string lockFile = @"C:\ProgramData\QuaneVex3\SD\sd.lock";
        /// <summary>
        /// Assigned at the start of getSoftwareDistrubtionStatus and read by
        /// ShouldWinGetUpdateTaskBeExecuted and CreateWingetUpdateTask. While it is null, the
        /// throttle check returns false and no creation time is stored.
        /// </summary>
        private SensorDB db;

        /// <summary>
        /// Runs the requirement check and then the winget check, each in its own try, so one
        /// failing still lets the other report. updateWinget allows scheduling or removing the
        /// repair task, and alertOutDatedWinGetInDays chooses the wording for an old online
        /// release. The method only ever sets result.State to Critical and never lowers it, so the
        /// caller's starting state stands when every check passes.
        /// </summary>
        public Result getSoftwareDistrubtionStatus( bool updateWinget, int alertOutDatedWinGetInDays, SensorDB db, int interval, Result result)
        {
            // Collects one line per finding. It is assigned to result.Message at the very end,
            // whatever happened in between.
            StringBuilder resMsg = new StringBuilder();
            resMsg.AppendLine("Managed Deploy Overview");
            resMsg.AppendLine("--------------------------------------------------------");
            try
            {
                // The database handle is stored before anything else so the task helpers called
                // later in this method can use it. A failure to create the folder is swallowed and
                // does not stop the checks.
                this.db = db;
                var dir =Path.GetDirectoryName(lockFile);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }catch(Exception )
            {

            }

            #region winget
            try
            {
                // Resolved once and reused below. A null or empty value means winget was not
                // found. An exception here, for example when the WindowsApps folder cannot be
                // listed, skips both checks and lands in the outer catch.
                var wingetPath = getWinGetPath(string.Empty);

                #region requirementCheck
                try
                {
                    // Gathers the requirement values. It is attached to the result as "reqInfo"
                    // only if the whole block finishes; otherwise "noReqCheck" is recorded
                    // instead.
                    ResultValue rreq = new ResultValue();
                    bool isRequirementFailed = false;

                    // Backed by TryCheckRegistryForInstalledVersion, which looks for a 14.0
                    // runtime entry with Installed = 1 and a version string in either registry
                    // view.
                    if (IsVcRedistInstalled())
                    {
                        resMsg.AppendLine("---OK: VC Redistributable is installed!");
                        rreq.addValue("vcRedState", ResultState.OK);
                        rreq.addValue("vcRedIsInstalled", 1);
                    }
                    else
                    {
                        isRequirementFailed = true;
                        resMsg.AppendLine("---ERROR: VC Redistributable is NOT installed!");
                        rreq.addValue("vcRedState", ResultState.Critical);
                        result.State = ResultState.Critical;
                    }

                    // The executable sits in the folder returned for the MD service. If the file
                    // is absent, this requirement fails and its version is reported as "N/A".
                    var exePath = Path.Combine(PathTools.getServicePath("quanevex.ManagedDeploy"), "quanevex.ManagedDeploy.exe");
                    if (File.Exists(exePath))
                    {

                        var exeVers = FileVersionInfo.GetVersionInfo(exePath).FileVersion;
                        // The Version constructor throws on a FileVersion that is not purely
                        // numeric. That sends control to the requirement catch, which records
                        // noReqCheck as Critical.
                        Version vers = new Version(exeVers);
                        // When the online version cannot be fetched, getOnlineMDVersion returns
                        // null, and a null left side makes this comparison false. The local exe is
                        // then reported as up to date.
                        if (getOnlineMDVersion() > vers)
                        {
                            var mdDateTime = getOnlineMDDate();

                            // Gives a newer online build a grace period of seven days. An online
                            // build published 3 days ago yields only an INFO line. One published
                            // 10 days ago fails the requirement. If the date cannot be fetched,
                            // DateTime.MinValue is returned, so the difference always exceeds 7
                            // and the requirement fails.
                            if ((DateTime.Now - mdDateTime).TotalDays > 7)
                            {
                                isRequirementFailed = true;
                                result.State = ResultState.Critical;
                                rreq.addValue("mdExeState", ResultState.Critical);
                                resMsg.AppendLine("---ERROR: MD exe version is not up to date: " + exeVers);
                            }
                            else
                            {
                                rreq.addValue("mdExeState", ResultState.Critical);
                                resMsg.AppendLine("---INFO: MD exe version is not up to date: " + exeVers);
                            }
                        }
                        else
                        {
                            rreq.addValue("mdExeState", ResultState.OK);
                            resMsg.AppendLine("---OK: MD exe version is up to date: " + exeVers);
                        }

                        rreq.addValue("mdExeVers", exeVers);
                    }
                    else
                    {
                        isRequirementFailed = true;
                        result.State = ResultState.Critical;
                        rreq.addValue("mdExeState", ResultState.Critical);
                        rreq.addValue("mdExeVers", "N/A");
                        resMsg.AppendLine("---ERROR: MD exe version is not available!");
                    }

                        // OS version check

                        try
                    {
                        // The OS check has its own try, so a failure here is only logged and does
                        // not affect isRequirementFailed or the summary state.
                        string ver = OsInformation.Instance.OsVersion;

                        // TryParse needs at least two numeric parts. For "10.0.19045" on a client,
                        // Build is 19045, which is not below 17763, so no warning is added.
                        // osVersion and osIsServer are still recorded.
                        if (!string.IsNullOrEmpty(ver) && Version.TryParse(ver, out Version vo))
                        {
                            // An outdated OS only adds osState = Warning and a message line. It
                            // does not set isRequirementFailed, so it never makes the summary
                            // Critical. When the OS is current, osState is not added at all.
                            if (OsInformation.Instance.IsServer)
                            {
                                // Outdated if older than 2025 (build 26100)
                                if (vo.Build < 26100)
                                {                                    rreq.addValue("osState", ResultState.Warning);
                                    resMsg.AppendLine($"---ERROR: Outdated Server OS detected: {ver} (older than Windows Server 2025, build 26100)");
                                    rreq.addValue("srvBuild", 26100);
                                }
                            }
                            else
                            {
                                // Outdated if older than Win10 1809 (build 17763)
                                if (vo.Build < 17763)
                                {
                                    rreq.addValue("osState", ResultState.Warning);
                                    rreq.addValue("clBuild", 17763);
                                    resMsg.AppendLine($"---ERROR: Outdated Windows installation detected: {ver} (older than Windows 10 1809, build 17763)");
                                }
                            }

                            rreq.addValue("osVersion", ver);
                            rreq.addValue("osIsServer", OsInformation.Instance.IsServer ? 1 : 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("OS check failed", ex);
                    }

                    // The summary is Critical if the VC runtime is missing, the MD exe is missing,
                    // or the exe has been outdated for more than seven days.
                    if (isRequirementFailed)
                    {
                        result.State = ResultState.Critical;
                        rreq.addValue("summaryState", ResultState.Critical);
                    }
                    else
                    {
                        rreq.addValue("summaryState", ResultState.OK);
                    }
                    result.addValue("reqInfo", rreq);
                }
                catch (Exception exp)
                {
                    // Any throw inside the requirement block, such as a bad exe version string,
                    // lands here. Everything rreq had gathered is dropped.
                    log4.Debug("ManagedDeploy, requirement check failed", exp);
                    result.addValue("noReqCheck", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
                #endregion

                #region winGetCheck
                try
                {
                    // The registry copy is tried first. The GitHub API is queried only when the
                    // registry key is absent and this returns null.
                    var winrelease = getWingetOnlineVersionByRegistry();
                    if (winrelease == null)
                    {
                        //fallback if not possible
                        winrelease = getOnlineWingetVersion();
                    }
                    else
                    {
                        log4.Debug("Detected version by registry: "+winrelease.Version?.ToString() + " , "+winrelease.ReleaseDate.ToString());
                    }

                    if (!string.IsNullOrEmpty(wingetPath))
                    {
                        // Runs the winget.exe found above with --version. A failure to start it or
                        // to parse its output throws into the winget-check catch.
                        var localversion = getCurrentWingetVersion(wingetPath);
                        ResultValue rv = new ResultValue();

                        if(winrelease == null)
                        {
                            log4.Debug("winrelease == null");
                        }

                        if(winrelease.Version == null)
                        {
                            log4.Debug("winrelease version == null");
                            winrelease.Version = new Version("0.0.0.0");
                        }

                        if (localversion == null)
                        {
                            log4.Debug("localversion == null");
                        }

                        // Version compares each part as a number. Online 1.9.25200 against local
                        // 1.8.1911 counts as an update, even though a text comparison of "1.10"
                        // and "1.9" would order them the other way.
                        if (winrelease.Version > localversion)
                        {
                            // Also throttled by ShouldWinGetUpdateTaskBeExecuted, so the script is
                            // extracted and the logon task recreated at most about once a day, and
                            // never while db is null.
                            if (updateWinget == true && ShouldWinGetUpdateTaskBeExecuted() == true)
                            {
                                // extract script
                                var scriptPath = updateWingetScriptToFileSystem();
                                // create scheduled task for update
                                CreateWingetUpdateTask(scriptPath);
                            }

                            // With alertOutDatedWinGetInDays = 14 and a release 20 days old, the
                            // release date is before Now minus 14 days and the Warning line is
                            // used. A release 5 days old gives the Information line. A release
                            // date that was never set stays at DateTime.MinValue and always takes
                            // the first branch.
                            if(winrelease.ReleaseDate < DateTime.Now.AddDays(-alertOutDatedWinGetInDays))
                            {
                                rv.addValue("updState", ResultState.Warning);
                                resMsg.AppendLine("---Warning: Winget update available! Local: " + localversion.ToString() + " Online: " + winrelease.Version.ToString());
                            }
                            else
                            {
                                rv.addValue("updState", ResultState.Warning);
                                resMsg.AppendLine("---Information: Winget update available! Local: " + localversion.ToString() + " Online: " + winrelease.Version.ToString());
                            }
                        }
                        else
                        {
                            rv.addValue("updState", ResultState.OK);
                            resMsg.AppendLine("---OK: Winget up to date! Local: " + localversion.ToString() + " Online: " + winrelease.Version.ToString());
                            //delete winget task when previous was not able to finish
                            try
                            {
                                // Once winget is current, a leftover repair task is removed, but
                                // only when updates are enabled.
                                if (updateWinget == true)
                                {
                                    deleteWingetUpdateTask();
                                }
                            }
                            catch (Exception )
                            {
                               
                            }
                        }
                        
                        if(winrelease.Version.ToString() == "0.0.0.0")
                        {
                            rv.addValue("onlineVers", "N/A");
                        }
                        else
                        {
                            rv.addValue("onlineVers", winrelease.Version.ToString());
                        }

                        if (localversion.ToString() == "0.0.0")
                        {
                            rv.addValue("localVers", "N/A");
                        }
                        else
                        {
                            rv.addValue("localVers", localversion.ToString());
                        }

                        result.addValue("winget", rv);
                    }
                    else
                    {
                        // A missing winget is Critical. When updates are enabled, the repair task
                        // is scheduled without the once-a-day throttle that the update branch
                        // uses.
                        resMsg.AppendLine("---ERROR: Winget is not found on this system!");
                        result.addValue("noWinget", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                        if (updateWinget == true)
                        {
                            // extract script
                            var scriptPath = updateWingetScriptToFileSystem();
                            // create scheduled task for update
                            CreateWingetUpdateTask(scriptPath);
                        }
                    }
                }
                catch (Exception exp)
                {
                    log4.Debug("ManagedDeploy, winget check failed", exp);
                    result.addValue("noWingetCheck", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
                #endregion
            }
            catch (Exception exp)
            {
                // Reached only by throws outside the inner try blocks, such as in getWinGetPath.
                // The Message assigned here is replaced below, but unknownErr and the Critical
                // state remain.
                log4.Error("ManagedDeploy , in funcs, main", exp);
                result.Message = "Error: Unknown error occured during the execution of our Software distrubtion check !";
                var unknownErr = new ResultValue(ResultState.Critical);
                result.State = ResultState.Critical;
                result.addValue("unknownErr", unknownErr);
            }
            #endregion

            //attach result messages
            result.Message = resMsg.ToString();

            return result;
        }
        /// <summary>
        ///  Reads the Winget release information from the registry.
        /// </summary>
        private WingetRelease getWingetOnlineVersionByRegistry()
        {
            // Stays null when the key is absent, which tells the caller to fall back to the online
            // query.
            WingetRelease result = null;
            try
            {
                // The agent's own registry key under HKLM\SOFTWARE is expected to hold
                // wingetVersion and wingetDate.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\QuaneVex\\Managed Deploy"))
                {
                    if (key != null)
                    {
                        result = new WingetRelease();
                        // If a value is missing or cannot be parsed, the exception comes after
                        // result was created. The partly filled object is then returned instead of
                        // null, so the caller skips the online fallback and later treats the null
                        // Version as 0.0.0.0.
                        result.Version = Version.Parse(key.GetValue("wingetVersion").ToString());
                        // wingetDate holds seconds since the Unix epoch. .DateTime keeps the UTC
                        // clock time with an unspecified kind, and the caller compares it with the
                        // local DateTime.Now.
                        result.ReleaseDate = DateTimeOffset.FromUnixTimeSeconds(long.Parse(key.GetValue("wingetDate").ToString())).DateTime;
                    }
                }
            }catch(Exception exp)
            {
                log4.Debug("Failed to get winget information from registry",exp);
            }
            return result;
        }
        /// <summary>
        /// extracts the winget repair script to C:\ProgramData\quanevex3\SD
        /// </summary>
        /// <returns></returns>
        private string updateWingetScriptToFileSystem()
        {
            // Written into the SD folder that the status check creates. FileMode.Create replaces
            // any existing copy, so each call puts down the script embedded in this assembly.
            var targetPath = @"C:\ProgramData\quanevex3\SD\Repair-Winget.ps1";
            byte[] data = convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.SoftwareDistributionAgent.RepairWinget.ps1"));
            using (var fs = new FileStream(targetPath, FileMode.Create, FileAccess.ReadWrite))
            {
                fs.Write(data, 0, data.Length);
            }


            return targetPath;
        }

        /// <summary>
        /// Returns false both when no matching registry entry exists and when the lookup throws.
        /// </summary>
        private bool IsVcRedistInstalled()
        {
            bool result = false;
            try
            {
                // Each architecture has its own subkey under the Runtimes key. An entry under any
                // one of them is enough.
                string[] subkeyPaths = { "x86", "x64", "arm64" };
                string keyPath = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\";

                // Only the bool is used here. The version string in Item2 is logged by the helper
                // but discarded.
                result = TryCheckRegistryForInstalledVersion(keyPath, subkeyPaths).Item1;
            }
            catch (Exception ex)
            {
                log4.Debug("Detection of VC Redis failed", ex);
            }
            return result;
        }

        /// <summary>
        /// Returns (true, version) for the first subkey with Installed = 1 and a non-empty Version,
        /// and (false, "") when none is found or an exception occurs.
        /// </summary>
        private Tuple<bool, string> TryCheckRegistryForInstalledVersion(string basePath, string[] subkeys)
        {
            Tuple<bool, string> result = Tuple.Create(false, string.Empty);

            try
            {
                // Both the 32-bit and the 64-bit registry view are read, because the runtime's
                // keys may be written under either one depending on the installer.
                foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    {
                        // A view that cannot be opened, or a view without the base path, is
                        // skipped instead of ending the search.
                        if (baseKey == null) continue;

                        using (var runtimesKey = baseKey.OpenSubKey(basePath))
                        {
                            if (runtimesKey == null) continue;

                            foreach (var subkey in subkeys)
                            {
                                using (var vc = runtimesKey.OpenSubKey(subkey))
                                {
                                    if (vc != null)
                                    {
                                        // A DWORD value comes back as a boxed int, which converts
                                        // to int?. A missing value or a value of another type
                                        // gives null and fails the == 1 test.
                                        var installed = vc.GetValue("Installed") as int?;
                                        var version = vc.GetValue("Version") as string;

                                        if (installed == 1 && !string.IsNullOrEmpty(version))
                                        {
                                            log4.Info($"{basePath}: Installed={installed}, Version={version}");
                                            result = Tuple.Create(true, version); // true !
                                            // break leaves only the subkey loop. The 64-bit view
                                            // is still read afterwards, and a hit there replaces
                                            // the tuple, so Item2 holds the last match found.
                                            break;
                                        }
                                        else
                                        {
                                            log4.Info($"{basePath}: Installed={installed}, Version={version}");
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Could not check registry for installed Visual C++ Redistributable version.", ex);
            }

            return result;
        }

        /// <summary>
        /// Lets the repair task be created at most once per day, using the "lastTaskCreation" value
        /// that CreateWingetUpdateTask stores. It returns false when db is null or the stored text
        /// cannot be parsed.
        /// </summary>
        private bool ShouldWinGetUpdateTaskBeExecuted()
        {
            var result = false;
            #region last executiontime
            try
            {
                if (db != null)
                {
                    var lastTaskCreation = db.readFromDB("lastTaskCreation");
                    if (!string.IsNullOrEmpty(lastTaskCreation))
                    {
                        // If the task was created yesterday at 08:00 and it is now 10:00, lastDay
                        // is yesterday 10:00. The stored time is earlier, so the task is due
                        // again. A stamp from today at 09:00 is later and blocks recreation.
                        DateTime lastDay = DateTime.Now.AddDays(-1);

                        if (DateTime.Compare(DateTime.Parse(lastTaskCreation), lastDay) < 0)
                        {
                            result = true;
                        }
                    }
                    else
                    {
                        // No stored time means the task was never created through this database,
                        // so creation is allowed.
                        result = true;
                    }
                }
            }
            catch (Exception exp)
            {
                log4.Debug("Winget UpdateTask, last execution error", exp);
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Replaces any existing "UpdateWinget" task with one that runs the given script through
        /// PowerShell at user logon. Only after the registration succeeds is the time stored that
        /// ShouldWinGetUpdateTaskBeExecuted reads.
        /// </summary>
        private void CreateWingetUpdateTask(string scriptPath)
        {
            string taskName = "UpdateWinget";

            using (var ts = new TaskService())
            {
                //remove Existing...
                Task existingTask = ts.FindTask(taskName, true);
                // The old task is removed first so the new definition and settings take full
                // effect instead of clashing with an existing registration of the same name.
                if (existingTask != null)
                {
                    ts.RootFolder.DeleteTask(taskName);
                }

                // Neue Aufgabe definieren
                var td = ts.NewTask();
                td.RegistrationInfo.Description = "Update Winget using Add-AppxPackage";
                // The logon trigger sets no user, so it fires when any user logs on, and the zero
                // delay starts the script at once.
                var timeTrigger = new LogonTrigger()
                {
                    Delay = TimeSpan.Zero,
                };
                td.Triggers.Add(timeTrigger);
                // The script path is quoted so a path with spaces reaches -File as one argument.
                // Bypass and NoProfile keep the local execution policy and profile scripts from
                // affecting the run.
                td.Actions.Add(new ExecAction(
                    "powershell.exe",
                    $"-ExecutionPolicy Bypass -NoProfile -WindowStyle Hidden -File \"{scriptPath}\"",
                    null));

                // because winget updates are written to user profiles using SYSTEM users would install for system users and not the right active user ...
                td.Principal.GroupId = "S-1-5-32-545";
                // With the group logon type, the task runs as whichever member of the group is
                // logging on, not under a stored account. Highest asks for that user's elevated
                // token.
                td.Principal.LogonType = TaskLogonType.Group;
                td.Principal.RunLevel = TaskRunLevel.Highest;

                // Optional: diverse Einstellungen
                td.Settings.ExecutionTimeLimit = TimeSpan.FromMinutes(30);
                td.Settings.StopIfGoingOnBatteries = false;
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.StartWhenAvailable = true;
                td.Settings.AllowDemandStart = true;
                td.Settings.Hidden = true;

                // Task speichern
                ts.RootFolder.RegisterTaskDefinition(taskName, td);

                log4.Debug("finished registering winget update path");

            }
            #region storeLastExec
            // Stored in local time via ToString() and read back with DateTime.Parse under the same
            // culture. If registration throws, this step is never reached, so no time is stored
            // and the next check is allowed to try again.
            try
            {
                if (db != null)
                {
                    db.saveInDB("lastTaskCreation", DateTime.Now.ToString());
                }
            }
            catch (Exception )
            {
                
            }
            #endregion
        }

        private string getActiveUser()
        {
            string result = string.Empty;
            try
            {
                using (var server = ((ITerminalServicesManager)new TerminalServicesManager()).GetLocalServer())
                {
                    server.Open();

                    IList<ITerminalServicesSession> sessions = null;
                    //getting sessions went wrong at boot phase
                    try
                    {
                        sessions = server.GetSessions();
                    }
                    catch (Exception )
                    {
                        // Retries once after 20 seconds. A second failure goes to the outer catch,
                        // which logs it, and the empty result is returned.
                        System.Threading.Thread.Sleep(20 * 1000);
                        sessions = server.GetSessions();
                    }
                    
                    foreach (ITerminalServicesSession session in sessions)
                    {
                        
                        // Sessions with no domain name, such as ones with no user logged on, are
                        // skipped.
                        if(!string.IsNullOrEmpty(session.DomainName))
                        {
                            result = session.DomainName + "\\" + session.UserName;
                            break;
                        }
                        
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Could not determine active user session", e);
            }
            return result;
        }

        /// <summary>
        /// Removes the repair task if it is registered. Exceptions propagate, and the caller in the
        /// status check swallows them.
        /// </summary>
        private void deleteWingetUpdateTask()
        {
            string taskName = "UpdateWinget";

            using (var ts = new TaskService())
            {
                //remove Existing...
                Task existingTask = ts.FindTask(taskName, true);
                if (existingTask != null)
                {
                    ts.RootFolder.DeleteTask(taskName);
                }
            }
        }

        /// <summary>
        /// Downloads the MD executable when the published version is newer than the local file's,
        /// or when no local file exists. Every failure is only logged.
        /// </summary>
        private  void updateManagedDeployExe()
        {
            try
            {
                string managedDeployCheckUrl = "https://occ.vendor.example/download/manageddeploy/currentVersion.txt";
                WebClient cMd = new WebClient();
                Version mdOnline = Version.Parse(cMd.DownloadString(managedDeployCheckUrl));
                string exePath = Path.Combine(PathTools.getServicePath("quanevex.ManagedDeploy"), "quanevex.ManagedDeploy.exe");

                bool updateRequired = false;
                if (File.Exists(exePath))
                {
                    // Version.Parse throws on a FileVersion with non-numeric parts. That ends the
                    // update attempt through the catch below.
                    var exeVersion = Version.Parse(FileVersionInfo.GetVersionInfo(exePath).FileVersion);
                   
                    if (mdOnline > exeVersion)
                    {
                        updateRequired = true;
                    }
                }
                else
                {
                    log4.Debug("No ManagedDeploy version found, so init!!");
                    // When no local copy exists, the target folder is created so the later copy
                    // has somewhere to go.
                    updateRequired = true;

                    try
                    {
                        var dir = Path.GetDirectoryName(exePath);
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                    }catch(Exception )
                    {

                    }
                }

                if (updateRequired)
                {
                    log4.Debug("Detected new ManagedDeploy version...Download!!");
                    string downloadURL = "https://occ.vendor.example/download/manageddeploy/quanevex.ManagedDeploy.exe";
                    // The download goes to a temp file first, so a failed download leaves the
                    // current executable untouched.
                    string temporaryFile = Path.GetTempFileName();
                    cMd.DownloadFile(downloadURL, temporaryFile);

                    log4.Debug("ManagedDeploy finished, update .exe!");

                    // Only the first process found under each name is killed. The copy below needs
                    // the running image closed, because Windows keeps a running exe's file locked.
                    var smartExe = Process.GetProcessesByName("quanevex.SmartDeploy").FirstOrDefault();
                    if (smartExe != null && smartExe.HasExited == false)
                    {
                        log4.Debug("Kill smartdeploy exe");
                        smartExe.Kill();
                    }

                    var processes = Process.GetProcessesByName("quanevex.ManagedDeploy").FirstOrDefault();
                    if (processes != null && processes.HasExited == false)
                    {
                        log4.Debug("Kill manageddeploy exe");
                        processes.Kill();
                    }

                    // The final true overwrites the existing executable, and the temp copy is
                    // removed afterwards.
                    File.Copy(temporaryFile, exePath, true);
                    File.Delete(temporaryFile);

                }


            }
            catch (Exception exp)
            {
                log4.Debug("Failed to update managed deploy",exp);
            }


        }

        /// <summary>
        /// Returns null on any failure. The caller's version comparison then treats the local exe
        /// as current.
        /// </summary>
        private Version getOnlineMDVersion()
        {
            Version result = null;
            try
            {
                string managedDeployCheckUrl = "https://occ.vendor.example/download/manageddeploy/currentVersion.txt";
                WebClient cMd = new WebClient();
                result = Version.Parse(cMd.DownloadString(managedDeployCheckUrl));
            }
            catch (Exception )
            {
                log4.Debug("Failed to detect MD online vers");
            }

            return result;
        }

        /// <summary>
        /// Returns DateTime.MinValue on failure, which the caller reads as more than seven days
        /// old.
        /// </summary>
        private DateTime getOnlineMDDate()
        {
            DateTime result = DateTime.MinValue;
            try
            {
                string managedDeployDateUrl = "https://occ.vendor.example/download/manageddeploy/versionAvailableSince.txt";
                WebClient cMd = new WebClient();
                // The text file holds seconds since the Unix epoch. The result is UTC clock time
                // but is compared against local time by the caller.
                result = DateTimeOffset.FromUnixTimeSeconds(long.Parse(cMd.DownloadString(managedDeployDateUrl))).DateTime;
            }
            catch (Exception )
            {
                log4.Debug("Failed to detect MD online date");
            }

            return result;
        }

        /// <summary>
        /// Downloads to a fixed file in the downloads folder under ProgramData and overwrites any
        /// earlier copy. Exceptions, including one for a missing folder, reach the caller.
        /// </summary>
        private string downloadMsixBundle(string msixUrl)
        {
            string resultPath = @"C:\ProgramData\QuaneVex3\downloads\Microsoft.DesktopAppInstaller_8wekyb3d8bbwe.msixbundle";
            log4.Debug("Download winget to path: " + resultPath);
            using (var client = new WebClient())
            {
                client.DownloadFile(msixUrl, resultPath);
                log4.Debug("Download successful");
            }
            return resultPath;
        }

        /// <summary>
        /// Works like downloadMsixBundle, with its own fixed target file name.
        /// </summary>
        private string downloadVCLibs(string vcUrl)
        {
            string resultPath = @"C:\ProgramData\QuaneVex3\downloads\Microsoft.VCLibs.x64.14.00.Desktop.appx";
            log4.Debug("Download VCLIbs to path: " + resultPath);
            using (var client = new WebClient())
            {
                client.DownloadFile(vcUrl, resultPath);
                log4.Debug("Download successful");
            }
            return resultPath;
        }

        /// <summary>
        /// Works like the other download helpers, with its own fixed target file name.
        /// </summary>
        private string downloadXMLUI(string xmlUrl)
        {
            string resultPath = @"C:\ProgramData\QuaneVex3\downloads\Microsoft.UI.Xaml.2.8.x64.appx";
            log4.Debug("Download XMLUI to path: " + resultPath);
            using (var client = new WebClient())
            {
                client.DownloadFile(xmlUrl, resultPath);
                log4.Debug("Download successful");
            }
            return resultPath;
        }

        /// <summary>
        /// Downloads the package to a fresh temp file and installs it with Add-AppxPackage in a
        /// hidden PowerShell process. Only the exit code is logged, so a failed install does not
        /// throw.
        /// </summary>
        private void installMsixBundle(string msixUrl)
        {
            var localPath = Path.GetTempFileName();
            using (var client = new WebClient()){
                client.DownloadFile(msixUrl, localPath);
                var proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "powershell",
                        Arguments = $"-Command \"Add-AppxPackage -Path '{localPath.Replace("'", "''")}'\"",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };
                proc.Start();
                // Waits with no time limit for the install to finish before logging the exit code.
                proc.WaitForExit();
                log4.Debug("WingetInstall ExitCode: "+proc.ExitCode);
            }
        }

        /// <summary>
        /// Fills a WingetRelease from the latest winget-cli release on GitHub. When the request is
        /// unsuccessful, the object is returned with a null Version, which the caller maps to
        /// 0.0.0.0.
        /// </summary>
        private WingetRelease getOnlineWingetVersion()
        {
            WingetRelease result = new WingetRelease();
            using (var client = new HttpClient())
            {
                // Setze einen User-Agent (wichtig für GitHub)
                client.DefaultRequestHeaders.UserAgent.ParseAdd("CSharpApp");

                var response = client.GetAsync($"https://api.github.com/repos/microsoft/winget-cli/releases/latest");
                // Blocks on the async calls so the method stays synchronous. Network failures
                // surface as an AggregateException to the caller's catch.
                response.Wait();
                if (response.Result.IsSuccessStatusCode)
                {
                    var response2 = response.Result.Content.ReadAsStringAsync();
                    response2.Wait();
                    var json = JObject.Parse(response2.Result);
                    // A tag such as "v1.9.25200" becomes Version 1.9.25200. A tag with text after
                    // the numbers makes Parse throw.
                    var version = Version.Parse(((JValue)json["tag_name"]).Value.ToString().TrimStart(new char[] { 'v'}));
                    result.Version = version;
                    // Assets are scanned in order, and the last asset ending in .msixbundle sets
                    // the download URL.
                    foreach (var asset in (JArray)json["assets"])
                    {
                        var assestObj = (JObject)asset;
                        var assetname = ((JValue)assestObj["name"]).Value.ToString();
                        if (assetname.EndsWith(".msixbundle"))
                        {
                            result.DownloadURL_MSXIBundle = ((JValue)assestObj["browser_download_url"]).Value.ToString();
                        }
                        if (assetname.EndsWith(@"DesktopAppInstaller_Dependencies.zip"))
                        {
                            // does not contain the vc libs in newest release so we need at this time.
                            result.DownloadURL_Dependencies = ((JValue)assestObj["browser_download_url"]).Value.ToString();
                            try
                            {
                                // The release date comes only from the dependencies asset. When
                                // that asset is missing or its date will not parse, ReleaseDate
                                // keeps its default.
                                if (assestObj.ContainsKey("created_at"))
                                {
                                    result.ReleaseDate = DateTime.Parse(((JValue)assestObj["created_at"]).Value.ToString());
                                }
                            }catch(Exception exp)
                            {
                                log4.Debug("Could not parse Release date of latest winget release",exp);
                            }
                        }
                    }
                }
                else
                {
                    log4.Debug("Winget online catch failed: "+response.Result.StatusCode.ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Relies on "winget" being found through the process's PATH. Any start failure counts as
        /// not installed, and output that does not begin with "v" counts the same way.
        /// </summary>
        private bool IsWingetInstalled()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "winget",
                    Arguments = "--version",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };

                using (var process = Process.Start(psi))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    log4.Debug("output winget: " + output);

                    // Erwartetes Format: "v1.6.3622-preview"
                    return output.StartsWith("v", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch(Exception exp)
            {
                log4.Debug("Exception with output", exp);
                return false;
            }
        }

        /// <summary>
        /// Returns the version printed by "winget --version", or 0.0.0 when the first output line
        /// is empty. Only the first line is read before waiting for exit.
        /// </summary>
        private Version getCurrentWingetVersion(string path)
        {
            
            Version result = new Version(0,0,0);
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(path,"--version")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            process.Start();
            string output = process.StandardOutput.ReadLine();
            if (!string.IsNullOrEmpty(output))
            {
                // "v1.8.1911" becomes 1.8.1911. Output with a suffix such as "-preview" makes
                // Parse throw, and the caller's catch handles it.
                result = Version.Parse(output.TrimStart(new char[] { 'v' }));
            }
            else
            {
                result = new Version(0, 0, 0);
            }
            process.WaitForExit();

            return result;
        }

        /// <summary>
        /// Named after the SoftwareDistributionAgent type, so entries from these functions appear
        /// under that agent's logger.
        /// </summary>
        private static readonly log4net.ILog
            log4 = log4net.LogManager.GetLogger(typeof(SoftwareDistributionAgent));

        #region ManagedPackageAPI
        /// <summary>
        /// Runs in up to three phases: an optional winget command, then the upgrade list, then
        /// (only when no command was given) the full installed list. Each phase runs in the given
        /// user's session through the wrapper, or directly as the current process when username is
        /// empty.
        /// </summary>
        public Result getSoftwareDistributionResults(string username, string password, string domain, string command, Result result)
        {
            StringBuilder resMsg = new StringBuilder();
            resMsg.AppendLine("Software Distribution Overview");
            resMsg.AppendLine("--------------------------------------------------------");
            // Marks the result as having no unit, since it carries package lists rather than a
            // measurement.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.None);

            try
            {
                var wingetPath = getWinGetPath(username);
                log4.Debug("Detected wingetPath: " + wingetPath);

                // The wrapper is rewritten on every call, even when only the direct winget path
                // will be used.
                var wrapperPath = extractWrapper();
                string output = string.Empty;
                List<WingetEntry> items;

                #region command execution
                // The command's output only goes to the log. It is not parsed or added to the
                // result.
                if (!string.IsNullOrEmpty(command))
                {
                    #region specificUserSession
                    if (!string.IsNullOrEmpty(username))
                    {
                        string userPrinc = domain + "\\" + username;
                        userPrinc = userPrinc.ToLower();
                        var listCallingTest = UserList.getListOfActiveUsers();

                        if (listCallingTest.ContainsKey(userPrinc))
                        {
                            // The wrapper writes winget's output to wingetout.txt in its folder.
                            // The file is read right after Launch returns.
                            ProcessAsUser.Launch(wrapperPath, command, listCallingTest.Where(p => p.Key == userPrinc).SingleOrDefault());

                            if (File.Exists(@"C:\ProgramData\QuaneVex3\WingetTest\wingetout.txt"))
                            {
                                string consoleoutput = File.ReadAllText(@"C:\ProgramData\QuaneVex3\WingetTest\wingetout.txt");
                                log4.Debug("Winget command: " + command + " output");
                                // Deleting the file keeps a later phase from reading this
                                // command's output as its own.
                                File.Delete(@"C:\ProgramData\QuaneVex3\WingetTest\wingetout.txt");
                            }
                            else
                            {
                                log4.Debug("out file does not exist!");
                            }
                        }
                        else
                        {
                            log4.Debug("user " + username + " not logged in atm!");
                        }
                    }
                    #endregion
                    #region no specific user
                    else
                    {
                        log4.Debug("Executing command:" + command);
                        Process p = new Process();
                        // The command string is passed unchanged as winget's argument list, and
                        // winget is started from its own folder.
                        p.StartInfo = new ProcessStartInfo(wingetPath, command);
                        p.StartInfo.WorkingDirectory = Path.GetDirectoryName(wingetPath);
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;
                        p.Start();
                        log4.Debug("winget started, proc id is " + p.Id);
                        log4.Debug("now waiting for exit");
                        // ReadToEnd returns only once winget closes its output, so the two-minute
                        // wait after it mostly covers process shutdown.
                        string consoleoutput = p.StandardOutput.ReadToEnd();
                        p.WaitForExit(120000);
                        log4.Debug("winget output: " + consoleoutput);
                        log4.Debug("exited");
                    }
                    #endregion
                }
                #endregion

                #region getInstalledPackages
                // Cleared so the upgrade phase starts empty. If the user branch finds no output
                // file, the parser gets an empty string and finds no packages.
                output = string.Empty;
                #region specificUserSession
                if (!string.IsNullOrEmpty(username))
                {
                    string userPrinc = domain + "\\" + username;
                    userPrinc = userPrinc.ToLower();
                    var listCallingTest = UserList.getListOfActiveUsers();

                    if (listCallingTest.ContainsKey(userPrinc))
                    {
                        // In the user session only "upgrade" is passed, while the direct call
                        // below adds the source and agreement options.
                        ProcessAsUser.Launch(wrapperPath, "upgrade", listCallingTest.Where(p => p.Key == userPrinc).SingleOrDefault());
                        if (File.Exists(@"C:\ProgramData\QuaneVex3\WingetTest\wingetout.txt"))
                        {
                            output = File.ReadAllText(@"C:\ProgramData\QuaneVex3\WingetTest\wingetout.txt");
                            File.Delete(@"C:\ProgramData\QuaneVex3\WingetTest\wingetout.txt");
                        }
                        else
                        {
                            log4.Debug("out file does not exist!");
                        }
                    }
                    else
                    {
                        log4.Debug("user " + username + " not logged in atm!");
                    }
                }
                #endregion
                #region normalWinget
                else
                {
                    Process p = new Process();
                    // Limits the listing to the winget source and accepts source agreements so no
                    // prompt can block the redirected process.
                    p.StartInfo = new ProcessStartInfo(wingetPath, "upgrade --source winget --accept-source-agreements");
                    p.StartInfo.WorkingDirectory = Path.GetDirectoryName(wingetPath);
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    // Decodes the output as code page 850 (the DOS Western European OEM page) so
                    // accented package names survive the redirect.
                    p.StartInfo.StandardOutputEncoding = System.Text.Encoding.GetEncoding(850);
                    p.Start();
                    log4.Debug("winget started, proc id is " + p.Id);
                    log4.Debug("now waiting for exit");
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(60000);
                    log4.Debug("winget output: " + output);
                    log4.Debug("exited");
                }
                #endregion

                // Every upgradable package becomes one "packages" value with id, name, installed
                // version and available version.
                items = parseWinGetOutput(output);
                resMsg.AppendLine("--Detected " + items.Count + " programs installed!");

                foreach (var pack in items)
                {
                    ResultValue rv = new ResultValue();
                    rv.addValue("id", pack.ID);
                    rv.addValue("name", pack.Name);
                    rv.addValue("version", pack.Version);
                    rv.addValue("available", pack.Available);
                    result.addValue("packages", rv);
                }

                // The full installed list is gathered only when no command was run, so a command
                // call returns just the upgrade list.
                if (string.IsNullOrEmpty(command))
                {
                    if (!string.IsNullOrEmpty(username))
                    {
                        string userPrinc = domain + "\\" + username;
                        userPrinc = userPrinc.ToLower();
                        var listCallingTest = UserList.getListOfActiveUsers();

                        if (listCallingTest.ContainsKey(userPrinc))
                        {
                            ProcessAsUser.Launch(wrapperPath, "list", listCallingTest.Where(p=> p.Key == userPrinc).SingleOrDefault());
                            if (File.Exists(@"C:\ProgramData\QuaneVex3\WingetTest\wingetout.txt"))
                            {
                                output = File.ReadAllText(@"C:\ProgramData\QuaneVex3\WingetTest\wingetout.txt");
                                File.Delete(@"C:\ProgramData\QuaneVex3\WingetTest\wingetout.txt");
                            }
                            else
                            {
                                log4.Debug("out file does not exist!");
                            }
                        }
                        else
                        {
                            log4.Debug("user " + username + " not logged in atm!");
                        }
                    }
                    else
                    {
                        Process p = new Process();
                        p.StartInfo = new ProcessStartInfo(wingetPath, "list --source winget --accept-source-agreements");
                        p.StartInfo.WorkingDirectory = Path.GetDirectoryName(wingetPath);
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.StandardOutputEncoding = System.Text.Encoding.GetEncoding(850);
                        p.Start();
                        log4.Debug("winget started, proc id is " + p.Id);
                        log4.Debug("now waiting for exit");
                        output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit(60000);
                        log4.Debug("winget output: " + output);
                        log4.Debug("exited");
                    }

                    // The items list is rebuilt from the list output. These entries go under
                    // "allPackages" without the available column, and a second "Detected" line is
                    // added to the message.
                    items = parseWinGetOutput(output);
                    resMsg.AppendLine("--Detected " + items.Count + " programs installed!");

                    foreach (var pack in items)
                    {
                        ResultValue rv = new ResultValue();
                        rv.addValue("id", pack.ID);
                        rv.addValue("name", pack.Name);
                        rv.addValue("version", pack.Version);
                        result.addValue("allPackages", rv);
                    }
                }
                #endregion
            }
            catch (Exception exp)
            {
                // Any throw here ends the remaining phases. Packages added before the throw stay
                // in the result, and the Message set here is replaced by the accumulated lines
                // below.
                log4.Error("Softwaredistrubtion , in funcs, main", exp);
                result.Message = "Error: Unknown error occured during the execution of our Software distrubtion check !";
                var unknownErr = new ResultValue(ResultState.Critical);
                result.State = ResultState.Critical;
                result.addValue("unknownErr", unknownErr);
            }

            //attach result messages
            result.Message = resMsg.ToString();

            return result;
        }

        /// <summary>
        /// Finds winget.exe. When running as LocalSystem, it searches the installed App Installer
        /// package folders; otherwise it uses the current user's WindowsApps alias folder.
        /// winget.exe is appended only when the chosen folder exists.
        /// </summary>
        private string getWinGetPath(string username)
        {
            var result = string.Empty;

            // S-1-5-18 is the well-known LocalSystem SID. Under that account there is no user
            // alias folder to use, so the package folder is searched directly.
            if (WindowsIdentity.GetCurrent().User.Value == "S-1-5-18")
            {
                #region detectInRegardToUser
                // ProgramW6432 points at the 64-bit Program Files folder even when this process
                // runs as 32-bit.
                var exeFolderBase = Environment.GetEnvironmentVariable("ProgramW6432");
                exeFolderBase = Path.Combine(exeFolderBase, "WindowsApps");

                // x64 version
                string basePattern = @"Microsoft.DesktopAppInstaller_*_x64__8wekyb3d8bbwe";
                string[] dirs = Directory.GetDirectories(exeFolderBase, basePattern);

                // Only folder names with a four-part numeric version match. Any other folder found
                // by the wildcard is dropped before sorting.
                var versionRegex = new Regex(@"Microsoft\.DesktopAppInstaller_(\d+\.\d+\.\d+\.\d+)_x64__8wekyb3d8bbwe", RegexOptions.IgnoreCase);
                // Sorts by parsed Version and not by name, so a 1.10.x folder beats a 1.9.x
                // folder. The result is null when nothing matches.
                result = dirs
                    .Select(dir => new { Path = dir, Match = versionRegex.Match(Path.GetFileName(dir)) })
                    .Where(x => x.Match.Success)
                    .Select(x => new { x.Path, Version = Version.Parse(x.Match.Groups[1].Value) })
                    .OrderByDescending(x => x.Version)
                    .Select(x => x.Path)
                    .FirstOrDefault();

                //arm64 version
                if (string.IsNullOrEmpty(result))
                {
                    // The arm64 package folders are searched only when no x64 folder was found.
                    basePattern = @"Microsoft.DesktopAppInstaller_*_arm64__8wekyb3d8bbwe";
                    dirs = Directory.GetDirectories(exeFolderBase, basePattern);

                    versionRegex = new Regex(@"Microsoft\.DesktopAppInstaller_(\d+\.\d+\.\d+\.\d+)_arm64__8wekyb3d8bbwe", RegexOptions.IgnoreCase);
                    result = dirs
                        .Select(dir => new { Path = dir, Match = versionRegex.Match(Path.GetFileName(dir)) })
                        .Where(x => x.Match.Success)
                        .Select(x => new { x.Path, Version = Version.Parse(x.Match.Groups[1].Value) })
                        .OrderByDescending(x => x.Version)
                        .Select(x => x.Path)
                        .FirstOrDefault();
                }
                #endregion
            }
            else
            {
                // For an ordinary user, the per-user WindowsApps folder holds the winget.exe
                // alias.
                result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps");
            }

            // When the folder is missing, the value is returned unchanged: null from the SYSTEM
            // search, or the bare folder path in the user branch.
            if (Directory.Exists(result))
            {
                result = Path.Combine(result, @"winget.exe");
            }

            return result;
        }

        /// <summary>
        /// Turns winget's table text into entries, one per data row. Text with no line starting
        /// with "Name" gives an empty list.
        /// </summary>
        public List<WingetEntry> parseWinGetOutput(string output)
        {
            var results = new List<WingetEntry>();

            // Splitting on both \r and \n also separates progress text that winget overwrites with
            // a bare carriage return, and empty lines are dropped.
            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Ignoriere Kopfzeilen, wir springen direkt zur ersten Datenzeile
            int startIndex = Array.FindIndex(lines, line => line.StartsWith("Name", StringComparison.OrdinalIgnoreCase));
            // Everything before the header, such as progress output, is ignored.
            if (startIndex == -1)
                return results;

            for (int i = startIndex + 2; i < lines.Length; i++) // +2 um Trennlinie zu überspringen
            {
                string line = lines[i];
                // Columns are separated by two or more spaces, so names with single spaces stay
                // whole. "Git  Git.Git  2.40.0  2.43.0" gives name Git, id Git.Git, version 2.40.0
                // and available 2.43.0. Footer lines without such gaps do not match.
                var match = Regex.Match(line, @"^(?<name>.*?)\s{2,}(?<id>\S+)\s{2,}(?<version>\S+)(?:\s{2,}(?<available>.*?))?\s*$");
                if (match.Success)
                {
                    // The available value is empty when the row has only three columns, as in the
                    // full list.
                    results.Add(new WingetEntry
                    {
                        Name = match.Groups["name"].Value.Trim(),
                        ID = match.Groups["id"].Value.Trim(),
                        Version = match.Groups["version"].Value.Trim(),
                        Available = match.Groups["available"].Value.Trim()
                    });
                }
            }

            return results;
        }
        /// <summary>
        /// extracts the wrapper to C:\ProgramData\QuaneVex3\WingetTest
        /// </summary>
        /// <returns></returns>
        private string extractWrapper()
        {
            var targetPath = @"C:\ProgramData\QuaneVex3\WingetTest";
            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
            }
            string jsonfilePath = Path.Combine(targetPath, "CSData.json");
            string wrapperPath = Path.Combine(targetPath, "WinGetPOCWrapper.exe");
            byte[] data = convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.SoftwareDistributionAgent.WinGetPOCWrapper.exe"));
            // FileMode.Create overwrites the existing file, so the wrapper always matches the copy
            // embedded in this assembly.
            using (var fs = new FileStream(wrapperPath, FileMode.Create, FileAccess.ReadWrite))
            {
                fs.Write(data, 0, data.Length);
            }
            return wrapperPath;
        }

        #endregion

        /// <summary>
        /// Returns every byte from the stream's current position to its end, or null for a null
        /// stream. The stream must support Length and Position.
        /// </summary>
        public static byte[] convertStreamToByteArray(Stream stream)
        {
            if (stream == null)
                return null;
            // Sized from the remaining length, so a stream already read halfway returns only its
            // tail.
            byte[] byteArray = new byte[stream.Length - stream.Position];
            int offset = 0;
            int read;
            // Read may return fewer bytes than requested, so the loop keeps reading until the
            // array is full or Read returns 0.
            while (offset < byteArray.Length && (read = stream.Read(byteArray, offset, byteArray.Length - offset)) > 0)
                offset += read;
            return byteArray;
        }
    }
}
