/*
 * Runs the sensorhub client container as a Windows service, or as a console debug host when the
 * process is started interactively. Main picks the mode, and OnStart configures logging, checks
 * for the config file, tunes the thread pool, and on Windows Server 2025 or later registers a
 * preshutdown handler. It then starts the controller on its own thread and locks down data
 * folders. Custom service commands and the preshutdown callback drive patch runs on the shared
 * controller, each first writing an empty current.job marker. OnStop and OnShutdown both end in
 * doStop.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.ComponentModel;
using System.Threading;
using QuaneVex.Client.Controller.ClientContainer;
using System.IO;
using System.Net;
using QuaneVex.Utilities;
using System.Reflection;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using QuaneVex.Database.Log;
using QuaneVex.PatchManagement;
using log4net.Config;
using System.Threading.Tasks;
using QuaneVex.Client.Sensorhub.Service.Properties;

namespace QuaneVex.Client.SensorhubService {
    public class ClientContainerService : ServiceBase {

        private const uint GENERIC_WRITE = 0x40000000;
        private const uint GENERIC_READ = 0x80000000;
        private const uint OPEN_EXISTING = 3;
        private const int FILE_SHARE_WRITE = 0x2;
        private const int STD_INPUT_HANDLE = -10;
        private const int STD_OUTPUT_HANDLE = -11;
        private const int STD_ERROR_HANDLE = -12;
        private const int MY_CODE_PAGE = 437;
        /// <summary>
        /// Custom command codes for patch shutdown, patch and upgrade; Windows only delivers
        /// user-defined service control codes in the range 128 to 255, so these stay in that range.
        /// </summary>
        private const int PATCH_SHUTDOWN_EVENT = 200;
        private const int PATCH_EVENT = 201;
        private const int PATCH_UPGRADE = 202;

        /// <summary>
        /// The Windows preshutdown control code, 15; OnCustomCommand matches it as a case next to
        /// the user-defined codes.
        /// </summary>
        private const int SERVICE_CONTROL_PRESHUTDOWN = 0x0000000F;

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ClientContainerService));

        /// <summary>
        /// Created once in the constructor and shared by the server thread, the custom command
        /// handlers and the preshutdown callback.
        /// </summary>
        private ClientContainerController controller;
        /// <summary>
        /// Stays null unless OnStart registers preshutdown support, so every use is null-checked.
        /// </summary>
        private PreshutdownHandler shutdownHandler;
        private System.ComponentModel.IContainer components;
	
        [DllImport("kernel32.dll",
            EntryPoint="CreateFileW",
            CharSet=CharSet.Auto)]
        private static extern IntPtr CreateFileW (
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);
        [DllImport("kernel32.dll",
            EntryPoint="GetStdHandle",
            CharSet=CharSet.Auto,
            SetLastError=true,
            CallingConvention=CallingConvention.StdCall)]
        private static extern IntPtr GetStdHandle(int nStdHandle);
        [DllImport("kernel32.dll",
            EntryPoint = "SetStdHandle")]
        private static extern void SetStdHandle(int nStdHandle, IntPtr handle);
        [DllImport("kernel32.dll",
            EntryPoint="AllocConsole",
            CharSet=CharSet.Auto,
            SetLastError=true,
            CallingConvention=CallingConvention.StdCall)]

        private static extern int AllocConsole(); //  terminal io
        /// <summary>
        /// Path of the current.job marker, which is written as an empty file right before each
        /// patch run.
        /// </summary>
        private string jobFile = PathTools.getDataFolder("current.job");

        public ClientContainerService()
        {
            InitializeComponent();
            controller = new ClientContainerController();

            // These ServicePointManager settings are process-wide, so they apply to every HTTP
            // request the controller makes after construction.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
            // This limit applies per remote endpoint, not to the process in total.
            ServicePointManager.DefaultConnectionLimit = 10; // http://stackoverflow.com/questions/2006978/how-are-webrequest-connections-pooled
        }

        static void Main() {
            ServiceBase[] servicesToRun = new ServiceBase[] { new ClientContainerService() };
            // A true UserInteractive value means the service was started from a desktop session
            // rather than by the service control manager.
            if (Environment.UserInteractive) {
               RunInteractive(servicesToRun);
            } else {
                // Rewrites the registry description on every service start, using the same
                // "CCService" name that InitializeComponent sets.
                SetServiceDescription("CCService");
                ServiceBase.Run(servicesToRun);
            }
        }

  
        /// <summary>
        /// Hosts the services without the service control manager: it opens a console, calls the
        /// protected OnStart through reflection, and turns key presses into custom commands until
        /// 'e' is pressed, then calls OnStop the same way.
        /// </summary>
        private static void RunInteractive(ServiceBase[] servicesToRun) {
            AllocConsole();

            // CONOUT$ names the active console's screen buffer, which AllocConsole has just
            // created for this process.
            string hOutFileName = "CONOUT$";
            IntPtr hOutFile = CreateFileW(hOutFileName, GENERIC_WRITE, FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            // The SafeFileHandle owns the raw handle, so disposing the stream closes it.
            SafeFileHandle hOutFileSafe = new SafeFileHandle(hOutFile, true); // true for owning the Handle

            // Set Output to file CONOUT$
            SetStdHandle(STD_OUTPUT_HANDLE, hOutFile);
            // AutoFlush pushes each line to the console right away, so progress messages appear
            // before the next blocking call.
            StreamWriter stdOutput = new StreamWriter(new FileStream(hOutFileSafe, System.IO.FileAccess.Write)) { AutoFlush = true };
            Console.SetOut(stdOutput);

            // OnStart is protected, so reflection is the only way to reach it from this static
            // method.
            MethodInfo onStartMethod = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (ServiceBase service in servicesToRun) {
                Console.WriteLine("Starting {0}...", service.ServiceName);
                // Passes an empty argument array, as the service control manager would when no
                // start parameters are given.
                onStartMethod.Invoke(service, new object[] { new string[] { } });
                Console.WriteLine("{0} Started", service.ServiceName);
            }

            Console.WriteLine("  ___                          ___         ");
            Console.WriteLine(@" / __| ___ _ ___ _____ _ _ ___| __|  _ ___ ");
            Console.WriteLine(@" \__ \/ -_) '_\ V / -_) '_|___| _| || / -_)");
            Console.WriteLine(@" |___/\___|_|  \_/\___|_|     |___\_, \___|");
            Console.WriteLine(@"                                  |__/     ");

            Console.WriteLine("Debug Console");
            Console.WriteLine("--------------------------------------");
            Console.WriteLine("Press 'e' for exit.");
            Console.WriteLine("--------------------------------------");
            Console.WriteLine("Press 'p' to trigger regular patch event.");
            Console.WriteLine("Press 's' to trigger patch on shutdown event.");
            ConsoleKeyInfo key;
            // The do-while checks the key after the switch, so 'e' prints its message once before
            // the loop exits.
            do {
                key = Console.ReadKey(true);
                switch (key.KeyChar){
                    case 'p':
                        Console.WriteLine("Sending patch event");
                        simulateExternalCustomCommandCall(servicesToRun, PATCH_EVENT);
                        break;
                    case 'e':
                        Console.WriteLine("Sending end event");

                        break;
                    case 's':
                       Console.WriteLine("Sending shutdown event");
                        simulateExternalCustomCommandCall(servicesToRun, PATCH_SHUTDOWN_EVENT);

                        break;
                    default:
                        Console.WriteLine("Key {0} is unasigned", key.KeyChar);
                        break;
                }
            } while (key.KeyChar != 'e');

            Console.WriteLine();
            // Stops the services the same way they were started, which runs doStop and kills the
            // helper processes.
            MethodInfo onStopMethod = typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ServiceBase service in servicesToRun) {
                Console.WriteLine("Stopping {0}...", service.ServiceName);
                onStopMethod.Invoke(service, null);
                Console.WriteLine("{0} Stopped", service.ServiceName);
            }
            // Keep the console alive for a second to allow the user to see the message.
            Thread.Sleep(1000);


        }
         

        /// <summary>
        /// Logs to log4net and to the log database, then stops the service. If the database write
        /// throws, or the exception object is not an Exception and the cast fails, the catch writes
        /// a fallback line instead.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            try {
                log4.Error("general error", (Exception)(e.ExceptionObject));
                LogDB.Instance.log(LogCat.SERVICE, LogType.EXCEPTION, ((Exception)(e.ExceptionObject)));
            }
            catch (Exception) {
                log4.Error("have not been able to log unhandled exception");

            }
            this.Stop();
        }



  
        /// <summary>
        /// Calls the protected OnCustomCommand through reflection on each service, as the service
        /// control manager would with that command code.
        /// </summary>
        static void simulateExternalCustomCommandCall(ServiceBase[] services, int customCommand)
        {
            MethodInfo onCommandMethod = typeof(ServiceBase).GetMethod("OnCustomCommand", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ServiceBase service in services)
            {
             
                Console.WriteLine("Calling custom command {0} on {1}...", customCommand, service.ServiceName);
                onCommandMethod.Invoke(service, new object[] { customCommand });
                Console.WriteLine("{0} Custom command done", service.ServiceName);
            }
        }

        /// <summary>
        /// Starts the service directly with null arguments; OnStart does not read args, so null is
        /// accepted.
        /// </summary>
        public void doDebugStart() {
            this.OnStart(null);
        }

        protected override void OnStart(string[] args)
        {
            // Log4net has to be configured first, or the log calls below would go to an
            // unconfigured logger.
            log4net.Config.XmlConfigurator.Configure();
            // The handler is subscribed on every OnStart call, so starting twice in one process
            // would log and stop twice per unhandled exception.
            System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            log4.Info("start service");

            LogDB.Instance.log(LogCat.SERVICE, LogType.INFO, this.ToString(), "Service start");

            String confFile = Path.Combine(PathTools.getConfigPath(), "se3_cc.conf");

            log4.Debug("looking for config file: " + confFile);

            // With no config file the service stops before the server thread starts, so the data
            // folders are not secured on this path either.
            if (!File.Exists(confFile)) {
                log4.Error("configuration file not found");
                this.Stop();
                return;
            }

            //sensors are heavy users of asynchronous methods requiring threads,
            //the more sensors get connected, the more threads are used
            //therefore we need to increase the number of idle threads in the ThreadPool to keep the performance
            int minWorkerThreads;
            int minCompletionThreads;

            ThreadPool.GetMinThreads(out minWorkerThreads, out minCompletionThreads);
            // Raises only the worker minimum to 50 and passes back the completion-port minimum
            // that was read, leaving it unchanged.
            ThreadPool.SetMinThreads(50, minCompletionThreads);

            // Preshutdown support is only set up on Windows Server 2025 or later; other systems go
            // straight to starting the server.
            if (OsInformation.Instance.IsMinWindowsServer2025)
            {
                try
                {
                    var wdList = new List<string>();
                    wdList.Add("wuauserv");
                    // Registers the handler with this service, a list that holds only "wuauserv",
                    // and the given timeout value.
                    shutdownHandler = new PreshutdownHandler(this, wdList, 3600000u);
                    shutdownHandler.PreshutdownCallback = () =>
                    {
                        // A patch runs only if at least one of the two marker files exists; for
                        // example, with only SPLASH_REQUIRED present the condition is false and
                        // the patch shutdown proceeds.
                        if (!File.Exists(PatchManager.FORCEDSHUTDOWN) && !File.Exists(PatchManager.SPLASH_REQUIRED))
                        {
                            log4.Info("Preshutdown: shutdown was not triggered via OCC, skipping patch install on server");
                            try
                            {
                                // Records "skipped" in the execution marker so the skipped run is
                                // written down even though no patch ran.
                                File.WriteAllText(PatchManager.EXECUTION_MARKER, "skipped");
                            }
                            catch (Exception ex)
                            {
                                log4.Warn("Could not write execution marker for preshutdown skip: " + ex.Message);
                            }
                            return;
                        }

                        try
                        {
                            log4.Info("Starting patch shutdown after receiving preshutdown notification.");
                         try
                            {
                                // A failure to write the marker is only logged, and the patch
                                // shutdown still runs.
                                File.WriteAllText(jobFile, string.Empty);
                                log4.Debug("Created current.job marker for preshutdown callback.");
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Could not create current.job marker", ex);
                            }
                            controller.OnPatchShutdown();
                        }
                        catch (Exception ex)
                        {
                            log4.Error("Preshutdown patch run failed", ex);
                        }
                    };
                    // Registration runs after the callback is assigned, so the callback is already
                    // in place when a preshutdown notification can arrive.
                    shutdownHandler.RegisterPreshutdownSupport();
                    log4.Info("Preshutdown handler registered successfully");
                }
                catch (Exception ex)
                {
                    log4.Error("Failed to register preshutdown handler", ex);
                    // Continue without preshutdown support - service should still work
                }
            }
            else
                log4.Info("Skipping preshutdown handler registration (not running on a server with Windows Server 2025 or higher)");

            // Runs controller.start on a separate thread so OnStart returns promptly to the
            // service control manager. A new Thread is a foreground thread by default, so it keeps
            // the process alive.
            Thread t = new Thread(startServer);
            t.Start();

            // remove other users access to folders (but no admins)
            secureDataDirectories();
        }

        /// <summary>
        /// Ensure that user-writable SE3 data directories are locked down to SYSTEM/Admins only.
        /// This prevents local privilege escalation where a low-priv user stages binaries in
        /// ProgramData and a LocalSystem task executes them.
        /// </summary>
        private void secureDataDirectories() {
            string[] secureRoots = new string[] {
                PathTools.getUpdateV2Path(),
                PathTools.getRemoteActionPath(),
                PathTools.getConfigPath()
            };

            // Each folder is handled in its own try, so one failure is logged and the rest are
            // still locked down.
            foreach (String path in secureRoots) {
                try {
                    bool changed = SecurityTools.EnsureDirectoryLockedDownToAdminsOnly(path);
                    log4.Debug(String.Format("ProgramData--> {0} permissions needed change: {1}", path, changed));
                }
                catch (Exception e) {
                    log4.Error("could not secure " + path, e);
                }
            }
        }

        /// <summary>
        /// Entry point of the server thread started in OnStart.
        /// </summary>
        private void startServer() {
            controller.start();
        }






        protected override void OnStop() {
            log4.Debug("OnStop Event called, now stop service!!");

            // The handler is stopped before doStop, so no preshutdown callback is started against
            // a controller that is already stopping.
            if (shutdownHandler != null) {
                shutdownHandler.Stop();
            }

            this.doStop();
        }

        /// <summary>
        /// Called at system shutdown because InitializeComponent sets CanShutdown; it does the same
        /// teardown as OnStop.
        /// </summary>
        protected override void OnShutdown() {
            log4.Debug("OnShutdown Event called, now processing shutdown!");
            if (shutdownHandler != null) {
                shutdownHandler.Stop();
            }
            this.doStop();
        }

        protected override void OnCustomCommand(int command) {
            switch (command) {
                // Writes the job marker, then runs the patch shutdown; a failed marker write does
                // not stop the patch.
                case PATCH_SHUTDOWN_EVENT:
                    log4.Info("trigger onPatchShutdown");
                    try
                    {
                        File.WriteAllText(jobFile, string.Empty);
                        log4.Debug("Created current.job marker for triggered onPatchShutdown event.");
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Could not create current.job marker", ex);
                    }
                    controller.OnPatchShutdown();
                    break;
                // Same as the shutdown case, but calls the regular patch run.
                case PATCH_EVENT:
                    try
                    {
                        File.WriteAllText(jobFile, string.Empty);
                        log4.Debug("Created current.job marker for triggered patch event.");
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Could not create current.job marker", ex);
                    }
                    controller.OnPatch();
                    break;
                // No job marker is written for an upgrade.
                case PATCH_UPGRADE:
                    log4.Info("trigger upgrade, oncustomcommand");
                    controller.onWindowsUpgrade();
                    break;
                //Preshutdown command is usually a true system referenced command which is not offered in the 
                //OnCustomCommand
                case SERVICE_CONTROL_PRESHUTDOWN:
                    log4.Info("Received preshutdown notification");
                    if (shutdownHandler != null) {
                        // Passes the command and the service handle to the handler first, then
                        // runs the callback on the thread pool so this method returns at once.
                        shutdownHandler.HandleCustomCommand(command, ServiceHandle);
                        System.Threading.Tasks.Task.Run(() => {
                            try {
                                shutdownHandler?.PreshutdownCallback?.Invoke();
                            }
                            catch (Exception ex) {
                                log4.Error("Preshutdown patch run failed", ex);
                            }
                            finally {
                                // SignalComplete sits in finally, so completion is signalled even
                                // when the callback throws.
                                shutdownHandler?.SignalComplete();
                            }
                        });
                    }
                    break;
                default:
                    base.OnCustomCommand(command);
                    break;
            }

        }

        /**
         * do basic stops - put them here for both, the OnStop and OnShutdown event
         */
        private void doStop() {
            
            log4.Info("stopping service");
            LogDB.Instance.log(LogCat.SERVICE, LogType.END, this.ToString(), "Service stop");

            // Helper processes are killed even when no controller exists.
            if (controller != null) {
                controller.stop();
            }
            killAllUnrequiredExecutablesOfQuaneVex();
        }


        /// <summary>
        /// Ends each helper process by its process name; a name with no running process has nothing
        /// to kill.
        /// </summary>
        private void killAllUnrequiredExecutablesOfQuaneVex() {

            ProcessTools.killAllProcesses("InstallAssistant"); // Helper used by se3_update for installing applications
            ProcessTools.killAllProcesses("pcscan_json"); // Used by auditing feature of clientcontainer
            ProcessTools.killAllProcesses("nevi"); //used for network discovery/scan
            ProcessTools.killAllProcesses("QuaneVex64bitWrapper");
            ProcessTools.killAllProcesses("QuaneVexPowerShellWrapper");
            ProcessTools.killAllProcesses("UPnPDiscover"); // shall be killed anyway by clientcontainer
            ProcessTools.killAllProcesses("QuaneVex.Connector"); // C++ componennt of se3_cc - closed and reset inside of themselves on command
        }


        /// <summary>
        /// Writes the resource description text to the service's registry key under HKLM; this
        /// needs write access to that key, which the LocalSystem account set up by the installer
        /// has.
        /// </summary>
        private static void SetServiceDescription(string serviceName)
        {
            string description = Resources.serviceDescription;

            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName, true))
            {

                key.SetValue("Description", description, Microsoft.Win32.RegistryValueKind.String);
            }
        }



        protected override void Dispose(bool disposing)
        {

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// ServiceName must match the name used by SetServiceDescription and the installer, and
        /// CanShutdown is what makes the system call OnShutdown.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanShutdown = true;
            this.ServiceName = "CCService";
        }
    }
}
