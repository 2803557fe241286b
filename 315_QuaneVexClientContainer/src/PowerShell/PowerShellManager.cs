/*
 * Runs PowerShell scripts for agents, either one-off through a fresh powershell.exe or by queueing
 * them on long-running daemon processes. Each daemon has its own shell type and init args. The
 * private constructor prepares folders under the common application data folder, ends leftover
 * daemon processes and extracts the embedded daemon scripts before it starts deamonTask.
 * addScriptToQueue finds or starts a matching daemon (initDeamon), writes the script and argument
 * files into that daemon's queue folder and hands a PSQueueItem to the DeamonInfo.
 * checkDeamons_Elapsed later drops dead or aged daemons and moves their pending items to
 * replacements. The running-daemon list is shared by all of these under the static _lockDummy.
 */
using log4net;
using Newtonsoft.Json;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.Database;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace QuaneVex.Client.Container.PowerShell
{
    /// <summary>
    /// Only one instance exists, built lazily by the Nested class. Methods that touch
    /// deamonsRunning take _lockDummy, and a C# lock is re-entrant, so checkDeamons_Elapsed can
    /// call addScriptToQueue while already holding it.
    /// </summary>
    public sealed class PowerShellManager
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PowerShellManager));
        /// <summary>
        /// Static lock shared by killDeamon, addScriptToQueue and checkDeamons_Elapsed, so the list
        /// of daemons and their queues change one caller at a time.
        /// </summary>
        private static object _lockDummy = new Object();

        #region singleton

        /// <summary>
        /// Started as the very last step of the constructor, after folders, scripts and database
        /// exist.
        /// </summary>
        private PowerShellTask deamonTask = new PowerShellTask();
        /// <summary>
        /// Overwritten by detectPowerShellProcessPath when it finds a launchable path; keeps
        /// "Powershell.exe" if both probes fail.
        /// </summary>
        private String powerShellPath = "Powershell.exe";
        private PowerShellDatabaseHandler powershellDb = new PowerShellDatabaseHandler();

        /// <summary>
        /// Holds every daemon started by initDeamon that checkDeamons_Elapsed has not yet removed;
        /// lookups by shell type and init args go through getEqualShellRunning.
        /// </summary>
        private SynchronizedCollection<DeamonInfo> deamonsRunning = new SynchronizedCollection<DeamonInfo>();

        /// <summary>
        /// Root folder under the common application data folder (ProgramData on usual installs);
        /// the daemon folder and the queue folder both sit below it.
        /// </summary>
        private String POWERSHELL_MAIN = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3\\PowerShell");
        private String DEAMON_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3\\PowerShell\\Deamon");

        /// <summary>
        /// Target of the extracted DeamonV3.ps1; initDeamon passes this path to powershell.exe via
        /// -file.
        /// </summary>
        private String DEAMON_FILEPATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3\\PowerShell\\Deamon\\Deamon.ps1");

        /// <summary>
        /// Parent of the per-daemon queue folders that PSInitArgs.createQueueFolder creates in
        /// initDeamon.
        /// </summary>
        private readonly String MAIN_PATH_QUEUES = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3\\PowerShell\\Queues");
        /// <summary>
        /// Created unsignalled; waitEqualShellCheck is the only place in this class that sets it.
        /// </summary>
        private ManualResetEvent manualReset = new ManualResetEvent(initialState: false);

        /// <summary>
        /// The first read triggers Nested's static constructor, so the whole constructor (folder
        /// setup, process killing, database) runs at that moment on the reading thread.
        /// </summary>
        public static PowerShellManager Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        /// <summary>
        /// If an unguarded step throws, for example a missing embedded resource, all later steps
        /// including deamonTask.start are skipped and the error is only logged by the outer catch.
        /// </summary>
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        private PowerShellManager()
        {
            try
            {
                if (!Directory.Exists(POWERSHELL_MAIN))
                {
                    Directory.CreateDirectory(POWERSHELL_MAIN);
                }

                if (!Directory.Exists(DEAMON_PATH))
                {
                    Directory.CreateDirectory(DEAMON_PATH);
                }

                //kill deamons
                try
                {
                    // Finds every running powershell.exe through WMI so daemons left over from an
                    // earlier run of the client can be ended before new ones start.
                    using (var searcher = new System.Management.ManagementObjectSearcher(String.Format("select * from Win32_Process where Name='powershell.exe'")))
                    {
                        var results = searcher.Get();
                        foreach (System.Management.ManagementObject mo in results)
                        {
                            String deamonPath = String.Empty;
                            try
                            {
                                // CommandLine can be absent for processes the current account may
                                // not inspect; ToString then throws and the process is skipped.
                                deamonPath = mo["CommandLine"].ToString();
                            }
                            catch (Exception)
                            {
                                log4.Debug("CommandLine is null");
                                continue;
                            }

                            // Only processes whose command line contains the daemon folder path
                            // are killed; other PowerShell sessions on the machine are left alone.
                            if (deamonPath.Contains("QuaneVex3\\PowerShell\\Deamon"))
                            {
                                Int32 id = Int32.Parse(mo["ProcessId"].ToString());
                                log4.Debug("found process by id: " + id);
                                Process proc = Process.GetProcessById(id);
                                try
                                {
                                    try
                                    {
                                        proc.Kill();
                                        log4.Debug("killed");
                                    }
                                    catch (Exception) { }
                                }
                                finally
                                {
                                    try { proc = null; }
                                    catch (Exception) { }
                                }
                            }

                            // Each ManagementObject is disposed after use; objects reached through
                            // continue are not.
                            mo.Dispose();
                        }
                        results.Dispose();
                        searcher.Dispose();
                    }
                }
                catch (Exception ei) { log4.Error("in Process killing", ei); }

                //recreate Queues Folder
                if (!Directory.Exists(this.MAIN_PATH_QUEUES))
                {
                    Directory.CreateDirectory(this.MAIN_PATH_QUEUES);
                }
                else
                {
                    log4.Debug("Deleted " + MAIN_PATH_QUEUES);
                    if (Directory.Exists(this.MAIN_PATH_QUEUES))
                    {
                        log4.Debug("Delete failed");
                    }
                    Directory.CreateDirectory(this.MAIN_PATH_QUEUES);
                }

                //write Deamon to Folder
                WriteResourceToFile("QuaneVex.Client.Container.PowerShell.DeamonV3.ps1", DEAMON_FILEPATH);

                //write Init & End Scripts to Folder
                WriteResourceToFile("QuaneVex.Client.Container.PowerShell.InitExchange.ps1", Path.Combine(DEAMON_PATH, "InitExchange.ps1"));
                // FileMode.Create in WriteResourceToFile overwrites these scripts on every start,
                // so the copies on disk always match the embedded resources.
                WriteResourceToFile("QuaneVex.Client.Container.PowerShell.InitVmWare.ps1", Path.Combine(DEAMON_PATH, "InitVmWare.ps1"));
                WriteResourceToFile("QuaneVex.Client.Container.PowerShell.InitNormal.ps1", Path.Combine(DEAMON_PATH, "InitNormal.ps1"));
                WriteResourceToFile("QuaneVex.Client.Container.PowerShell.DisposeVmWare.ps1", Path.Combine(DEAMON_PATH, "DisposeVmWare.ps1"));
                WriteResourceToFile("QuaneVex.Client.Container.PowerShell.DisposeExchange.ps1", Path.Combine(DEAMON_PATH, "DisposeExchange.ps1"));
                WriteResourceToFile("QuaneVex.Client.Container.PowerShell.DisposeNormal.ps1", Path.Combine(DEAMON_PATH, "DisposeNormal.ps1"));
                WriteResourceToFile("QuaneVex.Client.Container.PowerShell.InitOffice365.ps1", Path.Combine(DEAMON_PATH, "InitOffice365.ps1"));
                WriteResourceToFile("QuaneVex.Client.Container.PowerShell.DisposeOffice365.ps1", Path.Combine(DEAMON_PATH, "DisposeOffice365.ps1"));

                //Detect powershell.exe Process Path
                try
                {
                    // Failures here are ignored; powerShellPath then keeps its default.
                    detectPowerShellProcessPath();
                }
                catch (Exception)
                {
                }
                //call db handler to create db if not exist
                try
                {
                    log4.Debug("Before create database");
                    // Errors are swallowed; every later database call in this class is wrapped in
                    // its own try, so the manager keeps working without a database.
                    powershellDb.createDatabase();
                    log4.Debug("after create database");
                }
                catch (Exception)
                {
                }

                //start Deamon Checker, only after all test are done, at the last operation since it is multi-threaded
                deamonTask.start();
            }
            catch (Exception ee)
            {
                // Catches failures from every unguarded step above.
                log4.Error("PowerShell Deamon create directory in program dir failed", ee);
            }
        }

        /// <summary>
        /// Probes whether powershell.exe can be started by name; the probe process is killed at
        /// once. If starting fails, it tries the full path under %windir% instead.
        /// </summary>
        private void detectPowerShellProcessPath()
        {
            try
            {
                Process pr = Process.Start(new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true });
                pr.Kill();
                this.powerShellPath = "Powershell.exe";
            }
            catch (Exception)
            {
                string p = System.Environment.ExpandEnvironmentVariables("%windir%");

                // When OSTools.getArchitecture does not report 64 the syswow64 folder is tried,
                // otherwise system32.
                if (OSTools.getArchitecture() != 64)
                {
                    p = Path.Combine(p, "syswow64\\windowspowershell\\v1.0\\powershell.exe");
                }
                else
                {
                    p = Path.Combine(p, "system32\\windowspowershell\\v1.0\\powershell.exe");
                }

                try
                {
                    Process pr = Process.Start(new ProcessStartInfo(p) { UseShellExecute = false, CreateNoWindow = true });
                    pr.Kill();
                    // Set only after a successful start, so a failing full path leaves the
                    // previous value.
                    this.powerShellPath = p;
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion singleton

        #region public methods

        /// <summary>
        /// Kills the running daemon that matches type and initArgs, and returns true only when its
        /// process has actually exited afterwards. The entry stays in deamonsRunning;
        /// checkDeamons_Elapsed removes it once it sees HasExited.
        /// </summary>
        public Boolean killDeamon(PSInitArgs initArgs, ShellType type)
        {
            Boolean killed = false;
            lock (_lockDummy)
            {
                DeamonInfo deamonToKill = getEqualShellRunning(type, initArgs);
                if (deamonToKill != null)
                {
                    try
                    {
                        // A daemon still marked Untouched is not killed and the method returns
                        // false.
                        if (!deamonToKill.Untouched)
                        {
                            try
                            {
                                log4.Debug("killing deamon from");
                                deamonToKill.Proc.Kill();
                            }
                            catch (Exception e) { log4.Debug("PowerShellManager, Deamon killing failed ", e); }
                            // A Kill that threw is only logged, so HasExited decides the result,
                            // not the Kill call.
                            if (deamonToKill.Proc.HasExited)
                            {
                                killed = true;

                                if (type == ShellType.EXCHANGE_LOCAL_SHELL || type == ShellType.EXCHANGE_REMOTE_SHELL)
                                {
                                    // Exchange shells also run DisposeExchange.ps1 as a one-off
                                    // script, under the agent id "Kill Task", so its temporary
                                    // file is named "Kill Task.ps1".
                                    executeScriptDirectly("Kill Task", File.ReadAllBytes(Path.Combine(DEAMON_PATH, "DisposeExchange.ps1")), new Dictionary<string, Object>(), new PSResult());
                                }
                            }
                        }
                        else
                        {
                            log4.Debug("deamon yet untouched..killing is unecessary yet!");
                        }
                    }
                    catch (Exception e) { log4.Debug("PowerShellManager, kill Deamon", e); }
                }
            }
            return killed;
        }

        //individual for Agent
        public PSResult addScriptToQueue(String agentID, byte[] scriptFile, Dictionary<String, Object> scriptArgs, PSInitArgs initArgs, ShellType type, PSResult result)
        {
            // The whole enqueue runs under the shared lock, so the duplicate check, the daemon
            // lookup or creation, and the add cannot interleave with the checker.
            lock (_lockDummy)
            {
                // An agent may have only one script in any daemon at a time; a second request gets
                // AGENT_IS_ALREADY_REGISTERED and nothing is written.
                if (isAgentRunningAScriptAlready(agentID))
                {
                    result.CurrentState = QueueStatus.AGENT_IS_ALREADY_REGISTERED;
                    return result;
                }

                //fetch Deamon Running, if not create NEW!
                DeamonInfo deamon = getEqualShellRunning(type, initArgs);
                if (deamon == null)
                {
                    log4.Debug("Call init deamon by " + agentID);
                    // initDeamon runs outside the try below, so an exception while starting the
                    // daemon leaves this method instead of setting STOPPED.
                    deamon = PowerShellManager.Instance.initDeamon(type, initArgs);
                }

                log4.Debug("Try to add script  for agent: " + agentID + " , file: " + scriptFile?.ToString());
                try
                {
                    //assemble scriptFile and scriptArgs
                    String firstScript = " ";
                    // Builds a PowerShell parameter string, e.g. {Name: "x", Count: 3} gives " " +
                    // " -Name x" + " -Count 3", trimmed to "-Name x -Count 3". A null dictionary
                    // or a null value throws and ends in the STOPPED catch.
                    foreach (KeyValuePair<String, Object> entry in scriptArgs)
                    {
                        firstScript = firstScript + " -" + entry.Key + " " + entry.Value.ToString();
                    }
                    firstScript = firstScript.Trim();

                    //save scriptFile to PowerShellManager Queue Folder
                    String scriptPath = combineInsideFolder(deamon.InitArgs.QueueFolder, agentID + ".ps1");
                    // The script, its .args file and an empty .argsfinished file share the agent
                    // id as base name in the daemon's queue folder; combineInsideFolder throws if
                    // the agent id would put the file elsewhere.
                    String scriptArgsPath = Path.ChangeExtension(scriptPath, "args");
                    String scriptFinished = Path.ChangeExtension(scriptPath, "argsfinished");
                    log4.Debug("ScriptPath: " + scriptPath);
                    File.WriteAllBytes(scriptPath, scriptFile);
                    File.WriteAllText(scriptArgsPath, firstScript);
                    // All three files are written before the stopped check, so they also exist
                    // when the item is then refused.
                    File.WriteAllText(scriptFinished, String.Empty);

                    //save scriptItem to PowerShellManager Queue, dataStructure (scriptFile & args)
                    PSQueueItem QueueItem = new PSQueueItem();
                    QueueItem.Id = agentID.ToString();
                    QueueItem.Path = scriptPath;
                    QueueItem.Result = result;
                    QueueItem.ScriptArgs = scriptArgs;
                    QueueItem.ScriptFile = scriptFile;
                    QueueItem.Result.StartTime = DateTime.Now;

                    // A stopped daemon takes no items; the caller gets STOPPED with the daemon's
                    // error text, and the job is recorded with that status.
                    if (deamon.IsStopped)
                    {
                        log4.Debug("Adding script failed, because deamon is already stopped, reporting error");
                        result.CurrentState = QueueStatus.STOPPED;
                        result.Result = deamon.ErrorString;

                        try
                        {
                            powershellDb.createJob(QueueItem.JobID, deamon.DeamonName, QueueItem.Id, firstScript, deamon.Type, QueueItem.Result.StartTime, (Int32)QueueStatus.STOPPED, "Deamon is stopped");
                        }
                        catch (Exception) { }
                        return result;
                    }
                    else
                    {
                        // EstimatedWaitingTime is read after the add, so it reflects the queue
                        // including this item.
                        deamon.addToQueue(QueueItem);
                        result.CurrentState = QueueStatus.ADDED_TO_QUEUE;
                        result.EstimatedWaitingTime = deamon.EstimatedWaitingTimeInMinutes;

                        try
                        {
                            powershellDb.createJob(QueueItem.JobID, deamon.DeamonName, QueueItem.Id, firstScript, deamon.Type, QueueItem.Result.StartTime, (Int32)QueueStatus.ADDED_TO_QUEUE, "");
                        }
                        catch (Exception ex) { log4.Debug("Other exception create job", ex); }
                    }
                }
                catch (Exception e)
                {
                    // Any failure while writing files or adding the item reports STOPPED without
                    // an error text in Result.
                    log4.Error("PowerShellManager, add to Queue error", e);
                    result.CurrentState = QueueStatus.STOPPED;
                }
            }
            return result;
        }

        /// <summary>
        /// Same as the full overload with useV2 false.
        /// </summary>
        public PSResult executeScriptDirectly(String agentID, byte[] scriptFile, Dictionary<String, Object> scriptArgs, PSResult result)
        {
            return executeScriptDirectly(agentID, scriptFile, scriptArgs, false, result);
        }

        /// <summary>
        /// Runs one script synchronously in a new powershell.exe and stores its standard output in
        /// result. It does not take _lockDummy and does not touch any daemon.
        /// </summary>
        public PSResult executeScriptDirectly(String agentID, byte[] scriptFile, Dictionary<String, Object> scriptArgs, Boolean useV2, PSResult result)
        {
            Process proc = null;
            log4.Debug("Try to execute script  for agent: " + agentID);

            String scriptPath = String.Empty;
            try
            {
                // The script goes to the "scripts" folder below the application base directory,
                // named after agentID; an id with path parts makes combineInsideFolder throw,
                // which is reported as STOPPED.
                scriptPath = combineInsideFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts"), agentID + ".ps1");

                log4.Debug("ScriptPath: " + scriptPath);
                if (scriptFile == null)
                {
                    log4.Debug("script file is null");
                }

                // A null scriptFile is logged above but still passed here; WriteAllBytes then
                // throws and the catch reports "could not execute script".
                File.WriteAllBytes(scriptPath, scriptFile);

                //assemble scriptFile and scriptArgs
                String firstScript = " ";
                foreach (KeyValuePair<String, Object> entry in scriptArgs)
                {
                    firstScript = firstScript + " -" + entry.Key + " " + entry.Value.ToString();
                }
                firstScript = firstScript.Trim();
                proc = new Process();

                if (useV2)
                {
                    // The useV2 flag adds "-version 2.0"; both variants bypass the execution
                    // policy and pass the script path quoted, then the assembled arguments.
                    proc.StartInfo = new ProcessStartInfo("Powershell.exe", "-version 2.0 -executionpolicy bypass -file \"" + scriptPath + "\" " + firstScript);
                }
                else
                {
                    proc.StartInfo = new ProcessStartInfo("Powershell.exe", "-executionpolicy bypass -file \"" + scriptPath + "\" " + firstScript);
                }

                //Script  output
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;

                // Output is decoded with code page 850 instead of the process default.
                proc.StartInfo.StandardOutputEncoding = System.Text.Encoding.GetEncoding(850);

                log4.Debug("DIRECT EXECUTE: Script Start Time: " + DateTime.Now.ToString());
                proc.Start();
                // Reading starts before waiting, so a full output pipe cannot block the script
                // while this thread waits for it to exit.
                var readTask = proc.StandardOutput.ReadToEndAsync();
                // Waits at most 120000 ms, two minutes; if the script is still running, its output
                // is dropped and the finally block kills it.
                proc.WaitForExit(120000);
                var strOutput = proc.HasExited ? readTask.Result : String.Empty;
                log4.Debug("DIRECT EXECUTE: PowerShell output: " + strOutput);
                log4.Debug("DIRECT EXECUTE: Script End Time: " + DateTime.Now.ToString());

                // Empty output counts as a failure even when the script exited normally, so
                // scripts must print something to be FULLFILLED.
                if (String.IsNullOrEmpty(strOutput))
                {
                    result.CurrentState = QueueStatus.STOPPED;
                }
                else
                {
                    result.Result = strOutput;
                    result.CurrentState = QueueStatus.FULLFILLED;
                }
            }
            catch (Exception ea)
            {
                log4.Error("PowerShellManager, direct execute.. failed", ea);
                result.CurrentState = QueueStatus.STOPPED;
                result.Result = "could not execute script";
            }
            finally
            {
                try
                {
                    // The script file is deleted whether or not execution succeeded; errors in
                    // this cleanup are ignored.
                    if (!String.IsNullOrEmpty(scriptPath))
                    {
                        if (File.Exists(scriptPath))
                        {
                            File.Delete(scriptPath);
                        }
                        Thread t = new Thread(delegate ()
                        {
                            Thread.Sleep(500);
                        });
                        t.Start();
                        if (File.Exists(scriptPath) == false)
                        {
                            log4.Debug("Deleted script " + agentID);
                        }
                        else
                        { log4.Debug("Delet script " + agentID + " failed"); }
                    }
                }
                catch (Exception) { }
                try
                {
                    // Kills the process if the two-minute wait ran out and releases its handle.
                    if (proc != null)
                    {
                        if (proc.HasExited == false)
                        {
                            proc.Kill();
                        }
                        proc.Dispose();
                        proc = null;
                        System.GC.Collect();
                    }
                }
                catch (Exception) { }
            }

            return result;
        }

        #endregion public methods

        #region private methods

        /// <summary>
        /// Scans the AgentsActive list of every daemon in deamonsRunning; the break leaves only the
        /// inner loop, but result stays true once set.
        /// </summary>
        private Boolean isAgentRunningAScriptAlready(String guid)
        {
            Boolean result = false;

            foreach (DeamonInfo runningDeamon in deamonsRunning)
            {
                foreach (String agentInUse in runningDeamon.AgentsActive)
                {
                    if (agentInUse == guid.ToString())
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        //check for running Deamon Shell with equal init args
        private DeamonInfo getEqualShellRunning(ShellType type, PSInitArgs initArgs)
        {
            // A throwaway DeamonInfo is built only so isEqualTo can compare type and init args;
            // the first matching daemon in list order is returned.
            DeamonInfo tmpDeamon = new DeamonInfo(type, initArgs);

            log4.Debug("DeamonsRunning: " + this.deamonsRunning.Count);
            // Callers hold _lockDummy while this enumerates the list.
            foreach (DeamonInfo daemon in deamonsRunning)
            {
                if (daemon.isEqualTo(tmpDeamon))
                {
                    return daemon;
                }
            }
            log4.Debug("DeamonsRunning: return null");
            return null;
        }

        /// <summary>
        /// Starts a new daemon for type and initArgs, records it in the database and adds it to
        /// deamonsRunning. Callers must hold _lockDummy.
        /// </summary>
        private DeamonInfo initDeamon(ShellType type, PSInitArgs initArgs)
        {
            //create new Deamon to feed
            DeamonInfo deamon = new DeamonInfo(type, initArgs);

            //initArgs create queueFolder
            initArgs.createQueueFolder(this.MAIN_PATH_QUEUES, type);
            // createQueueFolder has just set QueueFolder under MAIN_PATH_QUEUES; it is passed to
            // the daemon as -queueDirectory.
            String tmpQueueDirectory = initArgs.QueueFolder;

            //assemble DeamonString
            String currentCodeBase = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);

            if (currentCodeBase.Contains("file:\\"))
            {
                currentCodeBase = currentCodeBase.Replace("file:\\", "");
            }

            // Optional values are appended as quoted parameters only when they are non-empty, e.g.
            // -libDir "C:\App" -deamonName "..." -servername "srv".
            String firstDeamonCmdString = "-libDir \"" + currentCodeBase + "\"";

            firstDeamonCmdString = firstDeamonCmdString + " -deamonName \"" + deamon.DeamonName + "\"";
            if (!String.IsNullOrEmpty(initArgs.Servername))
            {
                firstDeamonCmdString = firstDeamonCmdString + " -servername \"" + initArgs.Servername + "\"";
            }
            if (!String.IsNullOrEmpty(initArgs.Username))
            {
                firstDeamonCmdString = firstDeamonCmdString + " -username \"" + initArgs.Username + "\"";
            }
            if (!String.IsNullOrEmpty(initArgs.Password))
            {
                firstDeamonCmdString = firstDeamonCmdString + " -password \"" + initArgs.Password + "\"";
            }
            if (!String.IsNullOrEmpty(initArgs.Domain))
            {
                firstDeamonCmdString = firstDeamonCmdString + " -domain \"" + initArgs.Domain + "\"";
            }
            if (!String.IsNullOrEmpty(initArgs.AuthenticationMethod))
            {
                firstDeamonCmdString = firstDeamonCmdString + " -authenticationMethod \"" + initArgs.AuthenticationMethod + "\"";
            }

            log4.Debug("initARGS Type: " + initArgs.GetType()?.ToString());

            // Matching is on the exact runtime type, so a subclass of ExchPSInitArgs or
            // Office365InitArgs gets none of these extra parameters; booleans are appended as True
            // or False.
            if (initArgs.GetType() == typeof(ExchPSInitArgs))
            {
                log4.Debug("ExchPSInitArgs are used");
                ExchPSInitArgs exchArgs = (ExchPSInitArgs)initArgs;

                firstDeamonCmdString = firstDeamonCmdString + " -useRemote " + exchArgs.UseRemote;
                firstDeamonCmdString = firstDeamonCmdString + " -exchangeVersion " + exchArgs.ExchangeVersion;
            }

            if (initArgs.GetType() == typeof(Office365InitArgs))
            {
                log4.Debug("Office365 are used");
                Office365InitArgs office365Args = (Office365InitArgs)initArgs;

                firstDeamonCmdString = firstDeamonCmdString + " -useOffice365Germany " + office365Args.UseOffice365Germany;

                log4.Debug("added offArgs: " + office365Args.UseOffice365Germany);
            }

            // The enum is written by name, and -queueDirectory is always last.
            firstDeamonCmdString = firstDeamonCmdString + " -type " + type;
            firstDeamonCmdString = firstDeamonCmdString + " -queueDirectory \"" + tmpQueueDirectory + "\"";

            // Only the log line masks the password; the real argument string keeps it.
            log4.Debug("Deamon Argument-String: " + (String.IsNullOrEmpty(initArgs.Password) ? firstDeamonCmdString : firstDeamonCmdString.Replace(" -password \"" + initArgs.Password + "\"", " -password ***")));

            ProcessStartInfo pstartinfo = null;

            //Exchange 2010 requires PowerShell 2.0 to work, terminates with 1 if started with v3
            if (type == ShellType.EXCHANGE_LOCAL_SHELL)
            {
                pstartinfo = new ProcessStartInfo("Powershell.exe", "-version 2.0 -executionpolicy bypass -file \"" + DEAMON_FILEPATH + "\" " + firstDeamonCmdString);
            }
            else
            {
                pstartinfo = new ProcessStartInfo("Powershell.exe", "-executionpolicy bypass -file \"" + DEAMON_FILEPATH + "\" " + firstDeamonCmdString);
            }
            pstartinfo.UseShellExecute = false;
            pstartinfo.CreateNoWindow = true;
            pstartinfo.WorkingDirectory = DEAMON_PATH;

            Process daemonProc = new Process();
            daemonProc.StartInfo = pstartinfo;

            deamon.Proc = daemonProc;
            // deamon.Proc is set before Watch, and the database record reads Proc.Id right after
            // it.
            deamon.Watch();

            //create Database Entry for Deamon, fail save!
            try
            {
                // A failure here only skips the database record; the daemon is still registered
                // below.
                powershellDb.createDeamon(deamon.DeamonName, deamon.Type, firstDeamonCmdString, tmpQueueDirectory, deamon.Proc.Id, "running", String.Empty);
            }
            catch (Exception) { }

            // From here on getEqualShellRunning and the checker see the new daemon.
            deamonsRunning.Add(deamon);

            return deamon;
        }

        /// <summary>
        /// Blocks the calling thread for five seconds, then signals manualReset.
        /// </summary>
        private void waitEqualShellCheck()
        {
            Thread.Sleep(5000);
            manualReset.Set();
        }

        #endregion private methods

        #region Checker

        /// <summary>
        /// Health check for all daemons, run under the shared lock; the state argument is not read.
        /// It removes daemons that have exited, are stopped, got nothing enqueued for six hours or
        /// run longer than four days. It then restarts those with waiting agents and clears old
        /// database rows and temp folders.
        /// </summary>
        public void checkDeamons_Elapsed(Object state)
        {
            lock (_lockDummy)
            {
                try
                {
                    //collect deamons to delete
                    SynchronizedCollection<DeamonInfo> deamonsToDelete = new SynchronizedCollection<DeamonInfo>();

                    // Daemons to remove are collected first and removed afterwards, because
                    // deamonsRunning cannot change while it is being enumerated.
                    foreach (DeamonInfo tmpDeamon in deamonsRunning)
                    {
                        // A daemon without a process is marked for removal; the checks below then
                        // throw for it and end in the catch.
                        if (tmpDeamon.Proc == null)
                        {
                            deamonsToDelete.Add(tmpDeamon);
                        }

                        try
                        {
                            try
                            {
                                log4.Debug("Deamon: " + tmpDeamon.DeamonName);
                                log4.Debug("Process exited: " + tmpDeamon.Proc.HasExited);
                                log4.Debug("Process ID: " + tmpDeamon.Proc.Id);
                            }
                            catch (Exception) { }

                            // Age is measured from the process start time: a daemon started five
                            // days ago is older than now minus four days and is restarted.
                            Boolean restartDueToAge = false;
                            try
                            {
                                DateTime startTime = tmpDeamon.Proc.StartTime;

                                if (startTime.CompareTo(DateTime.Now.AddDays(-4)) < 0)
                                {
                                    restartDueToAge = true;
                                    log4.Debug("Restart process due to startTime: " + startTime);
                                }
                            }
                            catch (Exception) { }

                            // Any one condition is enough, e.g. a daemon whose LastEnqueue is
                            // seven hours ago is removed even while its process runs.
                            if (tmpDeamon.Proc.HasExited || tmpDeamon.IsStopped || tmpDeamon.LastEnqueue < DateTime.Now.AddHours(-6) || restartDueToAge)
                            {
                                log4.Debug("Deleted deamon..." + tmpDeamon.DeamonName);
                                try
                                {
                                    if (tmpDeamon.Proc.HasExited)
                                    {
                                        log4.Debug("ProcExited: " + tmpDeamon.Proc.ExitCode);
                                    }
                                    log4.Debug("LastEnequeue: " + tmpDeamon.LastEnqueue);
                                    log4.Debug("ItemsInQueue:" + tmpDeamon.AgentsActive.Count);
                                }
                                catch (Exception) { }
                                // Aged daemons are stopped with false, all other removals with
                                // true.
                                if (restartDueToAge)
                                {
                                    tmpDeamon.Stop(false);
                                }
                                else
                                {
                                    tmpDeamon.Stop(true);
                                }
                                deamonsToDelete.Add(tmpDeamon);
                            }
                        }
                        catch (Exception ce) { log4.Error("checkDeamons, check status of running deamon", ce); }
                    }

                    //delete deamons from running deamon list
                    foreach (DeamonInfo tmpDeamon in deamonsToDelete)
                    {
                        // Removal happens before the restarts below, so
                        // isAgentRunningAScriptAlready no longer sees the old daemon's agents and
                        // re-adding them is not refused.
                        deamonsRunning.Remove(tmpDeamon);

                        try
                        {
                            powershellDb.updateDeamonStatus(tmpDeamon.DeamonName, tmpDeamon.Proc.Id, "Deleted", tmpDeamon.ErrorString);
                        }
                        catch (Exception) { }
                    }

                    //restart deamons who are deleted that somebody is waiting
                    foreach (DeamonInfo tmpDeamon in deamonsToDelete)
                    {
                        // Only daemons with waiting agents get a replacement; idle ones are just
                        // dropped.
                        if (tmpDeamon.AgentsActive.Count > 0)
                        {
                            // The replacement is already in deamonsRunning when addScriptToQueue
                            // runs, so its lookup by the same type and init args can find it
                            // instead of starting another.
                            DeamonInfo newDeamon = initDeamon(tmpDeamon.Type, tmpDeamon.InitArgs);

                            PSQueueItem tmpItem = tmpDeamon.CurrentItem;
                            if (tmpItem != null)
                            {
                                // The item that was running is re-queued first, ahead of the
                                // remaining queue, and keeps its original PSResult object.
                                addScriptToQueue(tmpItem.Id, tmpItem.ScriptFile, (Dictionary<String, Object>)tmpItem.ScriptArgs, newDeamon.InitArgs, newDeamon.Type, tmpItem.Result);
                                log4.Debug("re-added script for agent " + tmpItem.Id);
                            }

                            // Drains the old queue in order into the new daemon; the loop relies
                            // on Dequeue throwing once nothing is left, which sets tmpItem to null
                            // and ends it.
                            do
                            {
                                try
                                {
                                    tmpItem = (PSQueueItem)tmpDeamon.Queue.Dequeue();
                                }
                                catch (Exception e)
                                {
                                    log4.Error("Quit dequeing..", e);
                                    //queue is empty
                                    tmpItem = null;
                                }
                                if (tmpItem != null)
                                {
                                    addScriptToQueue(tmpItem.Id, tmpItem.ScriptFile, (Dictionary<String, Object>)tmpItem.ScriptArgs, newDeamon.InitArgs, newDeamon.Type, tmpItem.Result);
                                    log4.Debug("re-added script for agent " + tmpItem.Id);
                                }
                            }
                            while (tmpItem != null);

                            log4.Debug(("readded shell " + newDeamon.DeamonName));
                            log4.Debug("Agents Active: " + newDeamon.AgentsActive.Count);
                        }
                    }

                    deamonsToDelete = null;

                    //call cleansql
                    try
                    {
                        // Job rows are cleaned with a cutoff of 24 hours before now, daemon rows
                        // below with a cutoff of 8 hours.
                        powershellDb.deleteJobs(DateTime.Now.AddHours(-24));
                    }
                    catch (Exception) { }

                    try
                    {
                        powershellDb.deleteDeamons(DateTime.Now.AddHours(-8));
                    }
                    catch (Exception) { }

                    try
                    {
                        //cleanup temp powershellsession describing files temp files
                        foreach (string dir in System.IO.Directory.EnumerateDirectories(System.IO.Path.GetTempPath(), "tmp_*", System.IO.SearchOption.AllDirectories))
                        {
                            // Folders named tmp_* anywhere below the user temp path that were
                            // created more than eight days ago are deleted with their contents;
                            // single failures are ignored.
                            System.IO.DirectoryInfo info = new System.IO.DirectoryInfo(dir);
                            if (info.CreationTime < System.DateTime.Now.AddDays(-8))
                            {
                                try
                                {
                                    info.Delete(true);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        log4.Debug("Cleanup of powershell session temp files, failed");
                    }
                }
                catch (Exception te) { log4.Error("checkDeamons, failed", te); }
            }
        }

        #endregion Checker

        #region helper methods

        /// <summary>
        /// Joins folder and fileName and throws ArgumentException unless the result lies directly
        /// in folder, compared case-insensitively. For folder "C:\Q\A", "x.ps1" passes, while
        /// "..\x.ps1" (parent "C:\Q"), "sub\x.ps1" and an absolute path all throw.
        /// </summary>
        private static String combineInsideFolder(String folder, String fileName)
        {
            String combined = Path.Combine(folder, fileName);
            String fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            String parent = Path.GetDirectoryName(Path.GetFullPath(combined));
            // A trailing separator on folder is trimmed first, so "C:\Q\A\" and "C:\Q\A" compare
            // equal.
            if (parent == null || !String.Equals(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), fullFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("File name must not leave its folder: " + fileName, "fileName");
            }
            return combined;
        }

        /// <summary>
        /// Copies an embedded resource to fullFilePath, replacing any existing file, and returns
        /// the path. A wrong resource name gives a null stream and throws at resource.Length.
        /// </summary>
        private String WriteResourceToFile(String resourceName, String fullFilePath)
        {
            using (Stream resource = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                using (FileStream file = new FileStream(fullFilePath, FileMode.Create, System.IO.FileAccess.Write, FileShare.ReadWrite))
                {
                    // Copies one byte per iteration for exactly resource.Length bytes.
                    for (int i = 0; i < resource.Length; i++)
                    {
                        file.WriteByte((Byte)resource.ReadByte());
                    }

                    file.Close();
                }
            }

            return fullFilePath;
        }

        #endregion helper methods

        #region nestedSingleton

        /// <summary>
        /// The static constructor runs once, on first access to Instance, and the runtime makes
        /// that type initialisation thread-safe.
        /// </summary>
        private class Nested
        { internal static readonly PowerShellManager instance; static Nested() { instance = new PowerShellManager(); } }

        #endregion nestedSingleton
    }
}
