/*
 * Supervises a local helper process and the SignalR hub connection to it. The constructor finds
 * out which of two helper executables is installed, then prepares a token timer, the hub
 * connection and a process executor. start() waits a random delay, probes the backend, and then
 * either launches the helper or, if one is already running, only connects to it. After connecting,
 * SendInitData pushes the container id, config URL and current token, and the timer re-sends the
 * token every 45 minutes. Hub messages "Init", "RefreshToken" and "Shutdown" drive the rest, and a
 * failed connection kills the helper so that start() runs again until connectionCounter reaches
 * its limit.
 */
using log4net;
using Microsoft.AspNetCore.SignalR.Client;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.Client.Container.RemoteExecution;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Interfaces.Module;
using QuaneVex.SmartDeploy.Intercom;
using QuaneVex.Utilities;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace QuaneVex.Client.Container.ClientContainerNS.Module.Managed_Deploy
{
    using Task = System.Threading.Tasks.Task;

    public class ManagedDeployModule : GenericModule
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ManagedDeployModule));
        /// <summary>
        /// Static, so every instance shares it; shutdownRunningModule waits on it against a
        /// 10-second deadline and resets it afterwards.
        /// </summary>
        private static readonly ManualResetEvent signal = new ManualResetEvent(false);

        private System.Timers.Timer tokenTimer;
        private HubConnection connection;

        private const int ONE_SECOND = 1000;
        private const int TWO_MINUTES = 120 * ONE_SECOND;
        /// <summary>
        /// start() gives up once connectionCounter reaches this value; StartConnection increments
        /// the counter on each attempt and clears it only after a successful connect.
        /// </summary>
        private const int MAX_TRIES_TO_LAUNCH_CONNECTION = 5;
        private const long FOURTY_FIVE_MINUTES = 45 * 60 * 1000;
        /// <summary>
        /// GetActualProcessName prefers PROCESS_NAME and falls back to PROCESS_NAME_OLD; each also
        /// selects the service directory and the executable name.
        /// </summary>
        private const string PROCESS_NAME_OLD = "quanevex.SmartDeploy";
        private const string PROCESS_NAME = "quanevex.ManagedDeploy";

        private readonly string containerId;
        private readonly string configURL;
        private readonly IContainerLink containerLink;
        private readonly Random random = new Random();

        private TokenCredentialInterceptor CredentialInterceptor { get; set; }
        /// <summary>
        /// Set by shutdownRunningModule before it asks the helper to stop, and cleared by
        /// HandleShutdown when the confirming message arrives; while it is false, a Shutdown
        /// message restarts the module instead.
        /// </summary>
        private bool isWaitingForShutdown;
        /// <summary>
        /// True while a helper started by StartMDProcess is alive, and cleared by its exit
        /// callback; StartConnection reads it to decide who calls start() after a failed
        /// connection.
        /// </summary>
        private bool isMDProcessLaunched;
        private int connectionCounter;

        public ManagedDeployModule(IContainerLink link, TokenCredentialInterceptor credentialInterceptor, ClientContainerProperties properties)
        {
            try
            {
                // Setup runs only when a helper executable exists on disk; otherwise the fields
                // stay null, and start() returns early on the same check.
                if (!String.IsNullOrEmpty(GetActualProcessName()))
                {
                    containerId = properties.ContainerId;
                    configURL = properties.ServletUrl;
                    CredentialInterceptor = credentialInterceptor;
                    containerLink = link;

                    SetupTokenUpdateTimer();
                    SetupSignalRConnection();
                    SetupMDProcessExecuter();
                }
            }
            catch (Exception e)
            {
                log.Error($"Failed to start Managed Deploy module {e}");
            }
        }

        public override IModule start()
        {
            try
            {
                if (string.IsNullOrEmpty(GetActualProcessName()))
                {
                    log.Info($"Requirements not met (MD executables)");
                    return this;
                }

                // Every call to start() waits here, so each retry below is also spaced by 1 s to 2
                // min.
                WaitForStartupDelay();

                if (!isWebAvailable())
                {
                    log.Error($"backend does not seem to be available or system uses proxy servers; will not start Managed Deploy module");
                    // Retries on a pool thread without a limit, each time after a new random
                    // delay, until the backend answers 200 OK.
                    Task.Run(() => start());
                    return this;
                }

                if (connectionCounter >= MAX_TRIES_TO_LAUNCH_CONNECTION)
                {
                    log.Error(
                        $"Maximum number of connection launch attempts reached ({connectionCounter}). Will not start Managed Deploy module. Restart the client to try again."
                    );
                    return this;
                }

                // When a helper is already running, only the hub connection is started, and off
                // the calling thread.
                if (!IsMDProcessRunning())
                {
                    StartMDProcess();
                }
                else
                {
                    log.Info($"Managed Deploy module already running");
                    Task.Run(async () => await StartConnection());
                }
            }
            catch (Exception e)
            {
                log.Error($"Failed to start {e}");
            }

            return this;
        }

        private bool isWebAvailable()
        {
            // Preset so that the catch block has a value to log; only 200 OK counts as available,
            // so any other status fails the check.
            HttpStatusCode statusCode = HttpStatusCode.ServiceUnavailable;
            try
            {
                statusCode = NetworkTools.getHttpStatusCode(configURL, null, false);
                return statusCode == HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                log.Error($"Check if backend is available failed with statuscode {statusCode} {e} ");
                return false;
            }
        }

        public async void shutdownRunningModule()
        {
            try
            {
                var shutdownRequest = new ShutdownRequest { Reason = "Shutdown by client" };
                // This flag is set before the shutdown request is sent, so a "Shutdown" message
                // that arrives before the call returns is treated by HandleShutdown as requested.
                isWaitingForShutdown = true;
                await connection.InvokeAsync("Shutdown", shutdownRequest);

                // The deadline is 10 s from now, and WaitOne gets the remaining time on each
                // round; a timeout returns false and ends the loop.
                DateTime dt = DateTime.Now + TimeSpan.FromSeconds(10);
                while (signal.WaitOne(dt - DateTime.Now))
                {
                    if (!isWaitingForShutdown)
                    {
                        break;
                    }
                }

                // A flag that is still set means no confirming message came back, so every process
                // with the helper's name is killed.
                if (isWaitingForShutdown)
                {
                    log.Warn($"Did not receive any message from Managed Deploy within one minute. Managed Deploy will be closed manually by client");
                    ProcessTools.killAllProcesses(GetActualProcessName());
                }
                signal.Reset();
            }
            catch (Exception e)
            {
                log.Error($"Failed to shutdown Managed Deploy module {e}");
            }
        }

        private void SetupTokenUpdateTimer()
        {
            // 45 × 60 × 1000 = 2,700,000 ms; with AutoReset the timer keeps firing at this
            // interval.
            var oneHourInMilliseconds = 45 * 60 * 1000; //45 min as interval

            tokenTimer = new System.Timers.Timer(oneHourInMilliseconds);
            tokenTimer.Enabled = true;
            tokenTimer.AutoReset = true;
            tokenTimer.Elapsed += OnTimedEvent;
            tokenTimer.Start();

            log.Info("Token refresh timer started");
        }

        private void SetupSignalRConnection()
        {
            log.Info("Setting up SignalR connection to Managed Deploy module");

            // Automatic reconnect tries after 0, 10, 20, 30, 30 and 30 seconds, six attempts over
            // two minutes; once these are used up, the connection closes and the Closed handler
            // below takes over.
            connection = new HubConnectionBuilder()
                .WithUrl("http://localhost:19480/SDHub")
                .WithAutomaticReconnect(
                    new TimeSpan[]
                    {
                        TimeSpan.Zero,
                        TimeSpan.FromSeconds(10),
                        TimeSpan.FromSeconds(20),
                        TimeSpan.FromSeconds(30),
                        TimeSpan.FromSeconds(30),
                        TimeSpan.FromSeconds(30)
                    }
                )
                .Build();

            // Handlers are registered before the connection is started; the client in turn invokes
            // "InitData", "NewToken" and "Shutdown" on the hub.
            connection.On("Init", SendInitData);
            connection.On("Shutdown", HandleShutdown);
            connection.On("RefreshToken", RefreshToken);

            // Reconnects by hand only while a helper process exists, after a random pause of 0 to
            // 4 seconds, because Next(0, 5) excludes 5.
            connection.Closed += async (error) =>
            {
                try
                {
                    if (IsMDProcessRunning())
                    {
                        log.Warn($"Connection to Managed Deploy module closed, will try to reconnect");
                        await Task.Delay(new Random().Next(0, 5) * ONE_SECOND);
                        await connection.StartAsync();
                    }
                }
                catch (Exception e)
                {
                    log.Error($"Failed to reconnect to Managed Deploy module after connection loss: {e}");
                }
            };
        }

        /// <summary>
        /// The executable is the resolved name plus ".exe" in that name's service directory;
        /// processExecutor is inherited and used by StartMDProcess.
        /// </summary>
        private void SetupMDProcessExecuter()
        {
            string actualProcessName = GetActualProcessName();

            ModuleExecutionInformation executionInformation = new ModuleExecutionInformation
            {
                Name = actualProcessName + ".exe",
                Path = PathTools.getServicePath(actualProcessName)
            };
            processExecutor = new ProcessExecuter(executionInformation);

        }

        /// <summary>
        /// Checks the disk on every call. When the new executable is present, it wins and the old
        /// directory is removed; an empty result means neither is installed, and callers then do
        /// nothing.
        /// </summary>
        private string GetActualProcessName()
        {
            if (File.Exists(Path.Combine(PathTools.getServicePath(PROCESS_NAME), "quanevex.ManagedDeploy.exe")))
            {
                deleteOldData();
                return PROCESS_NAME;
            }
            if (File.Exists(Path.Combine(PathTools.getServicePath(PROCESS_NAME_OLD), "quanevex.SmartDeploy.exe")))
            {
                log.Info("Using old Smart Deploy process");
                return PROCESS_NAME_OLD;
            }
            log.Warn("Neither new Managed Deploy nor old Smart Deploy process found");
            return string.Empty;
        }

        private void deleteOldData()
        {
            if (File.Exists(Path.Combine(PathTools.getServicePath(PROCESS_NAME_OLD), "quanevex.SmartDeploy.exe")))
            {
                try
                {
                    Directory.Delete(PathTools.getServicePath(PROCESS_NAME_OLD), true);
                }
                catch (Exception e)
                {
                    log.Warn($"Could not delete old Smart Deploy data {e}");
                }
            }
        }

        private string GetToken()
        {
            var credentials = CredentialInterceptor.getCredentials();
            // Reads a public property named "token" through reflection, so the credentials'
            // runtime type decides; the result is null when that type has no such property.
            return (string)credentials.GetType().GetProperty("token")?.GetValue(credentials);
        }

        private bool IsMDProcessRunning()
        {
            // Matches by name without ".exe", so any process with that name counts, not only one
            // launched here.
            return System.Diagnostics.Process.GetProcessesByName(GetActualProcessName()).Length > 0;
        }

        private void StartMDProcess()
        {
            log.Info($"starting Managed Deploy module");
            // Set before launching, so the StartConnection that the started callback queues
            // already sees it.
            isMDProcessLaunched = true;
            processExecutor.start(() =>
            {
                log.Info($"Managed Deploy module started");
                Task.Run(async () => await StartConnection());

                return true;
            }, (error) =>
            {
                // Runs on every helper exit. The disposed connection is replaced with a new one
                // and start() runs the full cycle again, including the random delay.
                isMDProcessLaunched = false;
                if (error != null)
                {
                    log.Error($"Managed Deploy module exited with error. {error}");
                }
                else
                {
                    log.Info($"Managed Deploy module exited without error, this probably happened due to a connection loss in Managed Deploy");
                }

                Task.Run(async () =>
                {
                    log.Info($"Disposing connection to Managed Deploy module");
                    await connection.DisposeAsync();

                    SetupSignalRConnection();
                    start();
                });

                return true;
            });
        }

        private async Task StartConnection()
        {
            try
            {
                // Counted before the attempt, so five failed attempts in a row stop start().
                connectionCounter += 1;
                // A connection that is connected, connecting or reconnecting is replaced by a
                // fresh one, so that StartAsync can be called on it.
                if (connection.State != HubConnectionState.Disconnected)
                {
                    log.Info($"Disposing existing connection to Managed Deploy module");
                    await connection.DisposeAsync();
                    SetupSignalRConnection();
                }

                log.Info($"Starting establishing connection to Managed Deploy Module. Try counter: {connectionCounter}");

                // The connection tends to fail at first
                // so we retry it for a certain amount of time
                if (await ConnectWithRetryAsync())
                {
                    // SendInitData catches and logs its own errors, so the counter is cleared
                    // whenever StartAsync succeeded, even if the init call failed.
                    await SendInitData();
                    connectionCounter = 0;
                }
                else
                {
                    // Killing the helper fires its exit callback when it was launched by
                    // StartMDProcess. That callback rebuilds the connection and calls start()
                    // again; otherwise start() is called here.
                    bool launched = isMDProcessLaunched;
                    ProcessTools.killAllProcesses(GetActualProcessName());
                    if (!launched)
                    {
                        Task.Run(() => start());
                    }
                }
            }
            catch (Exception e)
            {
                log.Error($"Failed to start connection to Managed Deploy module: {e}");
                // On an unexpected error the helper is killed; if StartMDProcess launched it, its
                // exit callback restarts the module.
                ProcessTools.killAllProcesses(GetActualProcessName());
            }
        }

        private async Task<bool> ConnectWithRetryAsync()
        {
            // This gives a 60-second budget. Each failed StartAsync is followed by a blocking 500
            // ms sleep, so the number of tries depends on how long each failure takes.
            var timeoutMs = TWO_MINUTES / 2;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                log.Info($"Try to connect to Managed Deploy module");
                try
                {
                    await connection.StartAsync();
                    log.Info("Connected to Managed Deploy module");
                    return true;
                }
                catch (Exception e)
                {
                    log.Error($"Failed to connect to Managed Deploy module: {e}");
                    Thread.Sleep(500);
                    continue;
                }

            }
            log.Error("Could not connect to Managed Deploy module within timeout");
            return false;
        }

        private void WaitForStartupDelay()
        {
            // Uniform in [1000, 120000) ms, and the calling thread is blocked for that long.
            int timeToWait = random.Next(ONE_SECOND, TWO_MINUTES);

            log.Info($"Will wait {TimeSpan.FromMilliseconds(timeToWait):mm\\:ss} (mm:ss) for Managed Deploy startup");

            Task.Delay(timeToWait).Wait();
        }

        /// <summary>
        /// This is async void on a timer thread. If RefreshToken throws, for example because the
        /// hub is not connected, the exception is caught and logged here.
        /// </summary>
        private async void OnTimedEvent(Object sender, ElapsedEventArgs e)
        {
            try
            {
                await RefreshToken();
            }
            catch (Exception ex)
            {
                log.Error($"Failed to send new token to Managed Deploy module {ex}");
            }
        }

        /// <summary>
        /// Called after each successful connect and again whenever the helper sends "Init".
        /// </summary>
        private async Task SendInitData()
        {
            log.Debug("send initial data");
            try
            {
                string token = GetToken();
                var initData = new InitData
                {
                    ContainerId = containerId,
                    ConfigUrl = configURL,
                    Token = token
                };
                await connection.InvokeAsync("InitData", initData);
            }
            catch (Exception e)
            {
                log.Error($"Failed to send init data {e}");
            }
        }


        /// <summary>
        /// method to handle a closing of Managed Deploy and to distinguish if it's shutdown request of this client or if Managed Deploy was closed
        /// by an exception or is updating itself
        /// </summary>
        private void HandleShutdown()
        {
            // A Shutdown message while the flag is set confirms the client's own request and is
            // consumed; any other Shutdown means the helper stopped on its own, so start() brings
            // it back.
            if (isWaitingForShutdown)
            {
                isWaitingForShutdown = false;
                return;
            }

            start();
        }

        private async Task RefreshToken()
        {
            log.Debug("Sending new Token to Managed Deploy");
            // The token is read fresh for each send; exceptions reach the caller, and OnTimedEvent
            // catches them.
            await connection.InvokeAsync("NewToken", GetToken());
        }
    }
}
