/*
 * Starts the remote-management client. It sets up logging, reads its arguments from the command
 * line or a named pipe, and configures the process-wide web proxy and the crypto service. It then
 * connects to the socket server and routes every incoming command to CommandManager. The main
 * thread blocks on the shared waitOne event, which is set when the connection drops, connecting or
 * listening fails, an unhandled exception occurs, or the parent process found at startup goes
 * away. Once the event is set, the process exits.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities.NamedPipes;
using QuaneVex.Paths;
using Timer = System.Threading.Timer;
using System.Threading.Tasks.Dataflow;
using NLog.Config;
using NLog.Targets;
using QuaneVex.RemoteManagement.Communication;
using QuaneVex.RemoteManagement.Authentication;
using System.Net;
using QuaneVex.RemoteManagement.DataProvider;
using System.Linq;

namespace QuaneVex.RemoteManagement
{
    class Program
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Nothing resets this event, so the first Set from any source ends the wait in waitForExit
        /// for good.
        /// </summary>
        private static ManualResetEventSlim waitOne = new ManualResetEventSlim();
        
        private static readonly string PARENT_PROCESS = "ClientAgentContainerService";
        private static bool sensorhubWasStartedOnProgramStart = false;

        public static ProgramArguments Arguments { get; private set; }

        static async Task Main(string[] args)
        {
            initExceptionHandling();
            initLogger();

            log.Debug("Program start");
            try
            {
                Arguments = await getArguments(args);
            }
            catch (Exception e)
            {
                log.Error(e, "exception while getting arguments");
                // Missing or unreadable arguments end the process at once, before any connection
                // is made.
                Environment.Exit(0);
            }

            if(Arguments != null)
            {
                log.Info("The following arguments have been received: customer number: " + Arguments.CustomerNr + ", socketURL: " + Arguments.SocketUrl);
                var proxy = setWebProxy(Arguments);
                // init must run before any CryptoService encrypt or decrypt call, because those
                // calls throw until it has.
                CryptoService.Instance.init(Arguments.CustomerNr, Arguments.SecretKey);
                Communicator communicator = new Communicator(Arguments.SocketUrl, Arguments.ContainerId, Arguments.WebToken, proxy);
                try
                {
                    log.Info("Setting up connection");
                    // A connect failure sets waitOne, so waitForExit below returns at once, but
                    // listener registration is still attempted.
                    await communicator.connect(communicatorDisconnected);
                }
                catch (Exception e) { log.Warn(e, "exception in cloud connection occured"); waitOne.Set(); }

                try
                {
                    communicator.onData(command =>
                    {
                        // Data commands are answered through communicator.publish, while room
                        // commands only update CommandManager's state. Communicator does not read
                        // the returned false.
                        if (command is IDataCommand)
                            CommandManager.Instance.receive(command as IDataCommand, communicator.publish);
                        else if (command is IRoomCommand)
                            CommandManager.Instance.manageRoom(command as IRoomCommand);
                        return false;
                    });
                }
                catch (Exception e) { log.Warn(e, "exception on data listening occured"); waitOne.Set(); }
            }

            waitForExit();
            log.Info("programm will exit gracefully");
            Environment.Exit(-1);
        }

        private static void communicatorDisconnected(object sender, string reason)
        {
            log.Info("cloud connection got interrupted {reason}, will exit", reason);
            waitOne.Set();
        }

        private static void waitForExit()
        {
            // Only a process present at startup is watched. If none is found, the program runs
            // until another source sets waitOne.
            Process[] processes = Process.GetProcessesByName(PARENT_PROCESS);
            sensorhubWasStartedOnProgramStart = processes.Length > 0;

            Timer timer = null;
            
            if (sensorhubWasStartedOnProgramStart)
            {
                // When several processes match, the first one returned is watched by its id.
                var initialProcessId = processes[0].Id;
                int checkCounter = 0;
                log.Info("sensorhub process is {id}, so I was probably started by that one. Will run until sensorhub stops.", initialProcessId);
                // Checks every second, starting one second after creation. GetProcessById throws
                // for an id that no longer runs, and the name check catches an id now used by a
                // different program; both cases reach the catch that sets waitOne.
                timer = new Timer((state) =>
                {
                    try
                    {
                        checkCounter++;
                        Process process = Process.GetProcessById(initialProcessId);
                        // sometimes it happen we somehow lose track of correct process handle, so additionally check process name
                        if (process == null || process.HasExited || !process.ProcessName.Equals(PARENT_PROCESS, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new Exception();
                        }
                        else
                        {
                            // With one tick per second, a debug line is written about once a
                            // minute.
                            if (checkCounter % 60 == 0)
                            {
                                log.Debug("sensorhub is running since {date} ", process.StartTime);
                                checkCounter = 0;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        log.Info("initial sensorhub process does not exist anymore, will exit");
                        waitOne.Set();
                    }
                }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }

            // Blocks the main thread. The timer is disposed of afterwards so that no further
            // checks fire.
            waitOne.Wait();
            if (timer != null)
            {
                try
                {
                    timer.Dispose();
                }
                catch (Exception) { }
            }
        }

        private static async Task<ProgramArguments> getArguments(string[] args)
        {
            // This local shadows the static waitOne. Setting it only ends the argument wait and
            // has no effect on program exit.
            ManualResetEventSlim waitOne = new ManualResetEventSlim();
            return await Task.Run(() =>
            {
                ProgramArguments argsObj = null;
                
                // First try to check by parameters.
                // If not the right format then read those from the pipe.
                if (args.Length >= 6)
                {
                    // Six or more arguments are read by position: pipe id, container id, customer
                    // number, secret key, web token and socket URL. ExecutableThumbprints then
                    // stays empty and Proxy stays null, so no proxy is used.
                    argsObj = new ProgramArguments() {
                        PipeId = args[0], ContainerId = args[1], CustomerNr = args[2],
                        SecretKey = args[3], WebToken = args[4], SocketUrl = args[5]
                    };
                    waitOne.Set();
                }
                else
                {
                    // Otherwise args[0] names a pipe on the local machine, and the first string
                    // received is parsed as JSON into ProgramArguments. With no arguments at all,
                    // args[0] throws and Main exits.
                    ClientPipe pipe = new ClientPipe(".", args[0], (p) => { p.StartStringReaderAsync(); });
                    pipe.DataReceived += (sndr, e) =>
                    {
                        argsObj = JObject.Parse(e.String).ToObject<ProgramArguments>();
                        waitOne.Set();
                    };
                    // Connect runs on its own task so that the 10-second wait below can time out
                    // even if connecting blocks.
                    Task.Run(() => { pipe.Connect(); });
                }

                // timeout after 10 seconds
                if (!waitOne.Wait(10000))
                    throw new ArgumentException("can not read arguments from pipe, pipe connect did not respond");
                return argsObj;
            });
        }

        private static IWebProxy setWebProxy(ProgramArguments arguments)
        {
            IWebProxy webproxy;
            // Type values are compared case-sensitively. NO or a missing Proxy means no proxy,
            // DEFAULT keeps the system default, and any other value builds a proxy from Host and
            // Port.
            if(arguments.Proxy == null || arguments.Proxy.Type.Equals("NO"))
            {
                log.Debug("no proxy shall be used");
                // clear web request properties for proxy as we don't want one
                webproxy = null;
            }
            else if(arguments.Proxy.Type.Equals("DEFAULT"))
            {
                log.Debug("default proxy shall be used");
                webproxy = WebRequest.DefaultWebProxy;
            }
            else
            {
                log.Debug("custom proxy shall be used");
                // using custom proxy
                webproxy = new WebProxy(arguments.Proxy.Host, arguments.Proxy.Port);
                // Credentials are attached only when both user name and password are non-empty;
                // Domain is optional.
                if (!String.IsNullOrEmpty(arguments.Proxy.Username) && !String.IsNullOrEmpty(arguments.Proxy.Password))
                {
                    if (!String.IsNullOrEmpty(arguments.Proxy.Domain))
                    {
                        log.Debug("adding proxy credentials with domain");
                        webproxy.Credentials = new NetworkCredential(
                        arguments.Proxy.Username, arguments.Proxy.Password, arguments.Proxy.Domain);
                    }
                    else
                    {
                        log.Debug("adding proxy credentials");
                        webproxy.Credentials = new NetworkCredential(
                        arguments.Proxy.Username, arguments.Proxy.Password);
                    }
                }
            }
            // set proxy impl to webrequest object
            WebRequest.DefaultWebProxy = webproxy;
            // The result is also written to WebRequest.DefaultWebProxy, so the NO case sets the
            // process-wide default to null as well.
            return webproxy;
        }

        private static void initLogger()
        {
            var config = new LoggingConfiguration();
            // Log files roll over above 1048576 bytes (1 MiB), keeping at most 10 numbered
            // archives and none older than 7 days.
            var logfile = new FileTarget("logfile")
            {
                FileName = ServicePaths.getLogPath("QuaneVex.RemoteManagement.log"),
                Layout = "${longdate}|${level:uppercase=true}|${logger}|${message}|${exception:format=toString,Data}",
                ArchiveFileName = ServicePaths.getLogPath("QuaneVex.RemoteManagement.log.{#}"),
                ArchiveAboveSize = 1048576,
                MaxArchiveFiles = 10,
                MaxArchiveDays = 7,
                ArchiveNumbering = ArchiveNumberingMode.Rolling
            };
            var logconsole = new ConsoleTarget("logconsole");
            // Both targets receive every level from Debug to Fatal.
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile);
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, logconsole);
            LogManager.Configuration = config;
        }

        private static void initExceptionHandling()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            log.Fatal(e.Exception, "Thread exception");
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            log.Fatal(e.ExceptionObject as Exception, "Unhandled exception");
            // Setting waitOne lets the main thread leave its wait as well.
            waitOne.Set();
        }
    }
}
