/*
 * Decides at startup whether a smart-update run should show its full-screen splash, prepares the
 * machine, and then hands control to the Splash form. Main exits early for a second instance, for
 * an unforced run on a server, or when CCService cannot be brought up. Force mode comes from a
 * "force" argument or, failing that, from signal files in the data folder. evaluateSignalFile
 * weighs a timestamp in suSplashRequired.signal and, on servers, falls back to the scheduled
 * RestartShutdown task. The helpers read the registry, the service control manager and the task
 * scheduler, catching and logging their own errors and returning a fixed fallback result instead
 * of throwing.
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Forms;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using QuaneVex.Utilities;

namespace QuaneVex.SmartUpdates.UpdateSplash
{
    /// <summary>
    /// Holds only static members, and the log4 logger is shared by Main and every helper, so all
    /// start-up decisions are logged under this class's logger name.
    /// </summary>
    static class Program
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Program));

        [STAThread]
        static void Main(string[] args)
        {
            // Logging is configured before anything else so the decisions below are recorded; the
            // parameterless XmlConfigurator.Configure reads the log4net section of the
            // application's configuration file.
            XmlConfigurator.Configure();
            log4.Info("Update Splash started");
            log4.DebugFormat("Command line arguments: {0}", args != null ? string.Join(" ", args) : "(none)");

            // Prevent multiple instances from running simultaneously
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                // GetProcessesByName also returns this process itself, so a count above one means
                // another copy with the same process name is already running.
                log4.Info("Another instance already running, exiting");
                return;
            }

            // forceUpdateOnReboot is what the splash receives, while directLaunchForce separately
            // records that force came from the command line, which also triggers the registry
            // cleanup further down.
            bool forceUpdateOnReboot = false;
            bool directLaunchForce = false;

            // Direct launch with force argument
            // supports "force" or "update" with subsequent "force"
            if (args != null && args.Length > 0)
            {
                // Because && binds tighter than ?:, args[1] is compared only when "update" is
                // followed by a second argument, and args[0] otherwise: "force" and "update force"
                // set force, while "update" alone compares "update" and falls to the else branch.
                if ((args[0].Equals("update", StringComparison.OrdinalIgnoreCase) &&
                    args.Length > 1 ? args[1] : args[0]).Equals("force", StringComparison.OrdinalIgnoreCase))
                {
                    directLaunchForce = true;
                }
                else
                {
                    // An unrecognized argument does not stop the run; it is treated like a launch
                    // without arguments, and the signal files decide.
                    log4.DebugFormat("Unrecognized launch argument '{0}', applying standard signal checks", args[0]);
                }
            }

            if (directLaunchForce)
            {
                forceUpdateOnReboot = true;
                log4.Info("Direct launch with force argument, force mode: True");
            }
            else
            {
                // GPO launch — read signal files
                string signalAlways = PathTools.getDataFolder("suForceAlways.signal");
                string signalRequired = PathTools.getDataFolder("suSplashRequired.signal");

                // suForceAlways.signal wins outright and its content is never read;
                // suSplashRequired.signal is evaluated only when it is absent, and with neither
                // file present force stays false.
                if (File.Exists(signalAlways))
                {
                    forceUpdateOnReboot = true;
                }
                else if (File.Exists(signalRequired))
                {
                    forceUpdateOnReboot = evaluateSignalFile(signalRequired);
                }

                log4.InfoFormat("GPO direct launch, force mode: {0}", forceUpdateOnReboot);
            }

            // Servers only run updates on explicit force signal
            if (!forceUpdateOnReboot && IsWindowsServer())
            {
                // Because of the short-circuit, IsWindowsServer is only consulted when force is
                // off, and a failed registry lookup counts as a workstation, so the run continues.
                log4.Info("System is a server, skipping Smart Updates");
                return;
            }

            if (directLaunchForce)
            {
                // Runs only on a command-line force, after the server check, which a forced run
                // always passes. Parameters holds the arguments the Group Policy shutdown script
                // is launched with, so blanking it makes a later launch through that script arrive
                // without "force" and go through the signal-file checks.
                ClearShutdownScriptParameters();
            }

            // CCService dependency
            if (!EnsureCCServiceRunning())
            {
                // A missing or unstartable CCService ends the run before any window is shown.
                log4.Error("CCService is not running and could not be started");
                return;
            }

            // SE3Recovery must not interfere
            StopService("SE3Recovery");

            // Reached whether or not SE3Recovery actually stopped, because StopService swallows
            // its errors.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Application.Run blocks until the Splash form closes; the UpdateRunner is handed to
            // the form, which attaches itself to the runner as its UI.
            Application.Run(new Splash(new UpdateRunner(), forceUpdateOnReboot));
        }

        /// <summary>
        /// Clears the Parameters values in the local Group Policy shutdown script registry entries
        /// that belong to this UpdateSplash executable. Called only in directLaunchForce mode.
        /// The value is set to an empty string rather than deleted.
        /// </summary>
        private static void ClearShutdownScriptParameters()
        {
            // Both the State copy and the policy copy of the shutdown-script set stored under
            // index 0 are scanned, and each subkey beneath them describes one script.
            string[] shutdownScriptKeys = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\State\Machine\Scripts\Shutdown\0",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\Scripts\Shutdown\0"
            };

            foreach (string parentKeyPath in shutdownScriptKeys)
            {
                try
                {
                    // The parent is opened read-only, and only the subkeys are opened for writing.
                    // A missing parent is skipped, and an exception on one parent is logged before
                    // the next path is tried.
                    using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(parentKeyPath, false))
                    {
                        if (parentKey == null) continue;
                        foreach (string subKeyName in parentKey.GetSubKeyNames())
                        {
                            try
                            {
                                // Each subkey has its own try block, so one failing entry does not
                                // stop the remaining ones.
                                using (RegistryKey subKey = parentKey.OpenSubKey(subKeyName, writable: true))
                                {
                                    if (subKey == null) continue;
                                    // Only touch entries that belong to this executable
                                    string scriptPath = subKey.GetValue("Script", string.Empty).ToString();
                                    // Matching is a case-insensitive substring test on the Script
                                    // value, so a full path ending in the executable name
                                    // qualifies; an entry without a Script value reads as empty
                                    // and is skipped.
                                    if (scriptPath.IndexOf("QuaneVex.SmartUpdates.UpdateSplash.exe",
                                        StringComparison.OrdinalIgnoreCase) < 0) continue;
                                    // Only an existing Parameters value is overwritten, and none
                                    // is created where it is absent.
                                    if (subKey.GetValue("Parameters") != null)
                                    {
                                        subKey.SetValue("Parameters", string.Empty, RegistryValueKind.String);
                                        log4.DebugFormat("Cleared Parameters in {0}\\{1}", parentKeyPath, subKeyName);
                                    }
                                }
                            }
                            catch (Exception exKey)
                            {
                                log4.WarnFormat("Failed to clear Parameters in {0}\\{1}: {2}", parentKeyPath, subKeyName, exKey.Message);
                            }
                        }
                    }
                }
                catch (Exception exParent)
                {
                    log4.WarnFormat("Failed to open shutdown script registry key {0}: {1}", parentKeyPath, exParent.Message);
                }
            }
        }

        /// <summary>
        /// Reads InstallationType and reports a server for any value containing "Server" in any
        /// case; a missing key or value, or a registry error, returns false.
        /// </summary>
        private static bool IsWindowsServer()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        object installationType = key.GetValue("InstallationType");
                        if (installationType != null)
                        {
                            string type = installationType.ToString();
                            log4.DebugFormat("InstallationType: {0}", type);
                            return type.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Failed to check InstallationType", ex);
            }
            return false;
        }

        /// <summary>
        /// Both conditions must hold: the server check and a build number of at least 26100 from
        /// Environment.OSVersion. A workstation with a high build does not qualify.
        /// </summary>
        private static bool IsWindowsServer2025OrHigher()
        {
            return IsWindowsServer() && Environment.OSVersion.Version.Build >= 26100;
        }

        /// <summary>
        /// Returns true when CCService is Running or StopPending, or once a start request reaches
        /// Running within 20 seconds. A timeout, a missing service or any other error returns
        /// false, except on a host without a service control manager, as handled below.
        /// </summary>
        private static bool EnsureCCServiceRunning()
        {
            try
            {
                using (ServiceController ccService = new ServiceController("CCService"))
                {
                    if (ccService.Status == ServiceControllerStatus.Running)
                    {
                        log4.Debug("CCService is running");
                        return true;
                    }

                    // StopPending: preshutdown in progress, treat the service as running
                    if (ccService.Status == ServiceControllerStatus.StopPending)
                    {
                        log4.Debug("CCService is StopPending (preshutdown in progress) - treating as running");
                        return true;
                    }

                    log4.Info("CCService not running, attempting to start...");
                    // Start is issued for any other state, such as Stopped; WaitForStatus throws
                    // when the 20 seconds pass, which lands in the general catch and yields false.
                    ccService.Start();
                    ccService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    log4.Info("CCService started successfully");
                    return true;
                }
            }
            catch (NotImplementedException ex)
            {
                // Mono off Windows has no service control manager: CCService cannot be checked
                // here, so the splash goes on and UpdateRunner finds no client to drive.
                log4.Warn("No service control manager on this host, CCService not checked: " + ex.Message);
                return true;
            }
            catch (Exception ex)
            {
                log4.Error("Failed to check/start CCService", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns true if the RestartShutdown task was last run within
        /// <paramref name="window"/>.
        /// </summary>
        private static bool hasRestartShutdownTaskRunWithin(TimeSpan window)
        {
            try
            {
                // A task's script is looked up by the task's name in the data folder's tasks
                // directory, which is how a scheduled task is tied to its .ps1 file.
                string tasksDir = PathTools.getDataFolder("tasks");
                using (TaskService ts = new TaskService())
                {
                    TaskFolder folder = null;
                    // Only direct children of the scheduler root are searched for the "QuaneVex
                    // Tasks" folder, and without it the answer is false.
                    foreach (TaskFolder tf in ts.RootFolder.SubFolders)
                    {
                        if (tf.Name.Equals("QuaneVex Tasks", StringComparison.OrdinalIgnoreCase))
                        {
                            folder = tf;
                            break;
                        }
                    }
                    if (folder == null) return false;

                    foreach (Microsoft.Win32.TaskScheduler.Task task in folder.Tasks)
                    {
                        string ps1 = Path.Combine(tasksDir, task.Name + ".ps1");
                        if (!File.Exists(ps1)) continue;

                        // identify the RestartShutdown task by its log-file marker
                        string ps1Content = File.ReadAllText(ps1);
                        if (ps1Content.IndexOf("QuaneVex.Task.RestartShutdown.log", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        DateTime lastRun = task.LastRunTime;
                        // DateTime.MinValue is treated as never run, so that task is skipped
                        // rather than counted.
                        if (lastRun == DateTime.MinValue)
                        {
                            log4.DebugFormat("hasRestartShutdownTaskRunWithin: task '{0}' has no last run time", task.Name);
                            continue;
                        }

                        // Example with a 3-minute window: a run 2 minutes ago gives 00:02:00 and
                        // returns true at once, while a run 10 minutes ago is outside the window
                        // and the loop moves on to the next task.
                        TimeSpan elapsed = DateTime.Now - lastRun;
                        log4.DebugFormat("hasRestartShutdownTaskRunWithin: task '{0}' last ran at {1} ({2:g} ago)", task.Name, lastRun.ToString("yyyy-MM-ddTHH:mm:ss"), elapsed);

                        // LastRunTime is in the past; elapsed should be positive and within window
                        if (elapsed >= TimeSpan.Zero && elapsed <= window)
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any scheduler or file error is logged as a warning and counts as not run.
                log4.Warn("hasRestartShutdownTaskRunWithin failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Signal file evaluation.
        /// - Windows Server 2025 or higher: the signal is always accepted.
        /// - Otherwise the content is parsed as a timestamp and accepted only if it lies
        ///   between 5 minutes ahead and 3 minutes behind the current time.
        /// - If the content is no timestamp, a server accepts the signal when the
        ///   RestartShutdown task ran within the last 3 minutes.
        /// </summary>
        private static bool evaluateSignalFile(string signalPath)
        {
            // WS2025 and higher: always force, no task-scheduler needed
            if (IsWindowsServer2025OrHigher())
            {
                log4.Debug("evaluateSignalFile: WS2025 or higher, accepting signal unconditionally");
                return true;
            }

            try
            {
                // The content is trimmed so that a trailing newline does not spoil the parse.
                // DateTime.TryParse uses the current culture, so the text must be in a format this
                // machine's culture accepts.
                string content = File.ReadAllText(signalPath).Trim();

                // parse the timestamp in the signal file
                DateTime scheduled;
                if (!DateTime.TryParse(content, out scheduled))
                {
                    log4.DebugFormat("evaluateSignalFile: signal content not a timestamp ('{0}'), falling back to task scheduler check", content);
                    // On a workstation this fallback is always false, so unparseable content never
                    // forces there; IsWindowsServer comes first, so the task scheduler is queried
                    // only on servers.
                    bool taskFound = IsWindowsServer() && hasRestartShutdownTaskRunWithin(TimeSpan.FromMinutes(3));
                    log4.DebugFormat("evaluateSignalFile: task scheduler fallback result: {0}", taskFound);
                    return taskFound;
                }

                // delta is positive once the scheduled time has passed. Example at 10:00:
                // scheduled 10:02 gives −2 min and is accepted; 09:58 gives +2 min and is
                // accepted; 09:56 gives +4 min, is rejected and the file is deleted; 10:06 gives
                // −6 min and is rejected but kept, so it can still be accepted later.
                TimeSpan delta = DateTime.Now - scheduled;
                bool withinWindow = delta >= TimeSpan.FromMinutes(-5) &&
                                    delta <= TimeSpan.FromMinutes(3);

                log4.InfoFormat(
                    "evaluateSignalFile: scheduled={0}, delta={1:g}, accepted={2}",
                    scheduled.ToString("yyyy-MM-ddTHH:mm:ss"), delta, withinWindow);

                // Cleanup: signal too old
                if (!withinWindow && delta > TimeSpan.FromMinutes(3))
                {
                    try
                    {
                        File.Delete(signalPath);
                        log4.Info("evaluateSignalFile: deleted stale signal file");
                    }
                    catch (Exception exDel)
                    {
                        log4.Debug("evaluateSignalFile: could not delete stale signal file: " + exDel.Message);
                    }
                }

                return withinWindow;
            }
            catch (Exception ex)
            {
                // A read error gives false, which leaves force off.
                log4.Warn("evaluateSignalFile failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Requests a stop unless the service is already Stopped, then waits up to 10 seconds. A
        /// missing service, a refused stop or a timeout is only logged at debug level and never
        /// reaches the caller.
        /// </summary>
        private static void StopService(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        log4.DebugFormat("Stopping {0}", serviceName);
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                }
            }
            catch (Exception ex)
            {
                log4.DebugFormat("Could not stop {0}: {1}", serviceName, ex.Message);
            }
        }
    }

}
