/*
 * Runs two background modules for the client container. RmmModule kills leftover helper processes
 * and launches a new one, passing it the name of a named server pipe. When the helper connects, it
 * sends the helper a JSON payload with container identity, a web token, the socket endpoint,
 * executable thumbprints and proxy settings. An unreachable endpoint, a pipe failure or a helper
 * exit re-enters start, which waits on a randomized backoff that doubles up to 300 seconds.
 * ScheduledTaskModule runs three timers: one fetches remote task definitions every three hours and
 * reconciles local tasks through the TaskManagement singleton; the other two run every five
 * minutes to upload task history through EventManagement and to check the signal file.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Client.Container.RemoteExecution;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Interfaces.Module;
using QuaneVex.Interfaces.RemoteExecution;
using QuaneVex.Utilities;
using QuaneVex.Utilities.NamedPipes;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneVex.Client.Container.ClientContainerNS.Module
{
#pragma warning disable CA1416 // Validate platform compatibility
    /// <summary>
    /// Describes the helper process as a non-service that needs no administrator rights or valid
    /// credentials and is not waited for; its requirements check always passes.
    /// </summary>
    internal class ModuleExecutionInformation : GenericExecutionInformation
    {
        public override bool IsService { get { return false; } }
        public override bool AdministratorRequired { get { return false; } }
        public override bool ValidCredentialsRequired { get { return false; } }
        public override bool WaitForFinish { get { return false; } }

        public override bool fullfillRequirements() { return true; }

        /// <summary>
        /// Creates a successful Result only when none exists and returns its Success flag, so an
        /// earlier failed Result is kept and reported as false.
        /// </summary>
        public override bool initResult()
        {
            if (Result == null)
            {
                Result = new Result(true);
            }

            return Result.Success;
        }
    }

    /// <summary>
    /// Owns the helper process and its pipe: the constructor prepares the executer and calls start
    /// once, and start calls itself again after every failure or exit.
    /// </summary>
    public class RmmModule : GenericModule
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RmmModule));

        /// <summary>
        /// Backoff bounds for start: the delay doubles from 10 seconds on each call and is capped
        /// at 300 seconds.
        /// </summary>
        private const int INITIAL_DELAY_RETRY_SECONDS = 10;
        private const int MAX_DELAY_RETRY_SECONDS = 300;

        private const string PROCESS_NAME = "QuaneVex.RemoteManagement";
        private const string EXE_NAME = PROCESS_NAME + ".exe";

        private string SocketUrl { get { return "https://socket-c.vendor.example"; } }
        private string ConfigUrl { get { return "https://config.vendor.example/2/container/{0}/settings"; } }

        private ClientContainerProperties Properties { get; set; }
        private ICredentialInterceptor CredentialInterceptor { get; set; }
        private IContainerLink ContainerLink { get; set; }

        private ServerPipe Pipe { get; set; }

        /// <summary>
        /// The event starts signaled, so the first wait that actually runs returns at once; Reset
        /// then leaves it unsignaled, and later waits run their full timeout because nothing in
        /// this class sets it again.
        /// </summary>
        private ManualResetEvent delayStartup = new ManualResetEvent(true);

        private string[] ExecutableThumbprints { get; set; } = new string[0];

        private readonly Random RETRY_SEED_SECONDS = new Random();
        /// <summary>
        /// Generated once per module instance, so every restart of the helper is given the same
        /// pipe name.
        /// </summary>
        private string PipeId { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Shared backoff state that every start call doubles; nothing in this class resets it
        /// after a successful start.
        /// </summary>
        private int delayRetrySeconds = INITIAL_DELAY_RETRY_SECONDS;

        public RmmModule(IContainerLink link, ICredentialInterceptor credentialInterceptor, ClientContainerProperties properties)
        {
            Properties = properties;
            ExecutableThumbprints = properties.ExecutableThumbprints;
            CredentialInterceptor = credentialInterceptor;
            ContainerLink = link;
            // Any processes with the helper's name are terminated before a new one can be
            // launched.
            killAllRunning();

            // Args carries the pipe name, which the helper needs in order to connect back to this
            // module.
            ModuleExecutionInformation info = new ModuleExecutionInformation
            {
                Name = EXE_NAME,
                Path = PathTools.getServicePath(PROCESS_NAME),
                Args = PipeId
            };

            processExecutor = new ProcessExecuter(info);

            // The helper runs only on Windows 11 or later; on older systems the module is created
            // but never started.
            if (OSTools.isHigherOrEqualThanWindowsVersion(OSTools.WindowsVersion.Win_11))
            {
                start();
            }
            else
            {
                log.Warn("RMM does not support this operating system");
            }
        }

        private void killAllRunning()
        {
            ProcessTools.killAllProcesses(PROCESS_NAME);
        }

        private void startPipe()
        {
            // stop pipe if open
            stopPipe();

            // start pipe
            log.Info("starting RMM module pipe");
            // Each pipe connection starts an asynchronous string reader.
            Pipe = new ServerPipe(PipeId, (BasicPipe p) =>
            {
                p.StartStringReaderAsync();
            });

            Pipe.Connected += Pipe_Connected;
            Pipe.DataReceived += Pipe_DataReceived;
            Pipe.PipeClosed += Pipe_PipeClosed;
        }

        private void stopPipe()
        {
            if (Pipe != null)
            {
                // Exceptions from Close are swallowed so the reference is always cleared and a new
                // pipe can be created.
                try { Pipe.Close(); }
                catch (Exception) { }
                Pipe = null;
            }
        }

        public override IModule start()
        {
            // Blocks the calling thread for the current backoff, so a retry scheduled on the
            // thread pool sleeps there rather than in the caller.
            waitForStartUpDelay();
            log.Info("starting RMM module");

            // If the check fails, a new start attempt is queued on the thread pool and this call
            // returns immediately; the queued call waits out the next, longer backoff.
            if (!isWebAvailable())
            {
                log.Error("Socket backend does not seem to be available or system uses proxy servers; will not start RMM module");
                System.Threading.Tasks.Task.Run(() => start());
                return this;
            }

            try
            {
                // The pipe must exist before the helper is launched, because the helper connects
                // to it by the name passed in Args.
                startPipe();
            }
            catch (Exception e)
            {
                log.Error("can not start RMM pipe", e);
                System.Threading.Tasks.Task.Run(() => start());
                return this;
            }

            // The first callback runs when the helper has started; the second runs when it exits,
            // with or without an exception, and launches a new start that first waits out the
            // backoff.
            processExecutor.start(() =>
            {
                log.Info("RMM module started");
                return true;
            },
            (Exception e) =>
            {
                if (e != null)
                {
                    log.Error("RMM module exited with error", e);
                }
                else
                {
                    log.Info("RMM module exited without error, this probably happened due to a connection loss in RMM");
                }
                start();
                return true;
            });

            return this;
        }

        private void waitForStartUpDelay()
        {
            // Next(1, n) yields 1 to n-1. Trace: the first call has n=10, so it skips the wait and
            // n becomes 20. The next call waits 20 plus 1 to 19 seconds and n becomes 40, then 80
            // and 160; the following doubling to 320 is capped at 300.
            int randomSeconds = RETRY_SEED_SECONDS.Next(1, delayRetrySeconds);
            if (delayRetrySeconds > INITIAL_DELAY_RETRY_SECONDS)
            {
                log.InfoFormat("will wait {0} seconds for startup", (delayRetrySeconds + randomSeconds));
                delayStartup.WaitOne((delayRetrySeconds + randomSeconds) * 1000);
                delayStartup.Reset();
            }
            delayRetrySeconds *= 2;
            if (delayRetrySeconds > MAX_DELAY_RETRY_SECONDS)
            {
                delayRetrySeconds = MAX_DELAY_RETRY_SECONDS;
            }
        }

        private bool isWebAvailable()
        {
            try
            {
                HttpStatusCode status = NetworkTools.getHttpStatusCode(SocketUrl, null, false);
                // Both 200 and 404 count as reachable. Any other status, or an exception, is
                // treated as unavailable.
                return status == HttpStatusCode.OK || status == HttpStatusCode.NotFound;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Pipe_DataReceived(object sender, PipeEventArgs e)
        {
        }

        private void Pipe_Connected(object sender, EventArgs e)
        {
            log.Debug("RMM module connected via pipe");
            try
            {
                // Payload sent once per connection: identity, secret key, the token field of the
                // credentials object, the socket endpoint, thumbprints and proxy settings.
                var json = new JObject();
                json.Add("containerId", Properties.ContainerId);
                json.Add("customerNr", Properties.CustomerNr.ToString());
                json.Add("secretKey", Properties.SecretKey);
                json.Add("webToken", JObject.FromObject(CredentialInterceptor.getCredentials())["token"]);
                json.Add("socketUrl", SocketUrl);
                json.Add("executableThumbprints", JArray.FromObject(ExecutableThumbprints));
                json.Add("proxy", Properties.ProxyConfig.toJson());

                // The whole payload is written as a single string; if building or writing it
                // fails, the error is only logged and the helper receives nothing.
                Pipe.WriteString(json.ToString());
            }
            catch (Exception e2)
            {
                log.Error("can not send arguments to pipe", e2);
            }
        }

        private void Pipe_PipeClosed(object sender, EventArgs e)
        {
            // Closing only tears down the pipe; a new pipe is created on the next start.
            stopPipe();
        }

        public override void Dispose()
        {
            // Base disposal runs first, then the pipe is closed.
            base.Dispose();
            stopPipe();
        }
    }

    /// <summary>
    /// Synchronizes scheduled tasks with the backend and reports their history; all work runs on
    /// timer callbacks that catch and log their own exceptions.
    /// </summary>
    public class ScheduledTaskModule : GenericModule
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ScheduledTaskModule));

        private string GetTasksUrl { get; set; }
        private string PostHistoryUrl { get; set; }

        private System.Threading.Timer RestartTimer { get; set; }
        private System.Threading.Timer HistoryTimer { get; set; }
        private System.Threading.Timer SignalTimer { get; set; }

        private IContainerLink ContainerLink { get; set; }

        /// <summary>
        /// Both managers are process-wide singletons that are looked up on every access.
        /// </summary>
        private QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask.TaskManagement TaskManager { get { return QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask.TaskManagement.Instance; } }
        private QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask.EventManagement EventManager { get { return QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask.EventManagement.Instance; } }

        public ScheduledTaskModule(IContainerLink containerLink, ClientContainerProperties properties)
        {
            ContainerLink = containerLink;
            // Relative REST paths for this container, used with ContainerLink's restGet and by the
            // history upload.
            GetTasksUrl = string.Format("/2/container/{0}/scheduledTask", properties.ContainerId);
            PostHistoryUrl = string.Format("/2/container/{0}/scheduledTask/history", properties.ContainerId);

            // Due time 0 means start runs at once on a thread-pool thread during construction, and
            // again every three hours.
            RestartTimer = new System.Threading.Timer((object state) =>
            {
                try
                {
                    start();
                }
                catch (Exception e)
                {
                    log.Error("can not start task module", e);
                }
            }, null, 0, Constants.GetMSecByH(3));

            // The first run is five minutes after construction and then every five minutes, each
            // passing an empty list of new events.
            HistoryTimer = new System.Threading.Timer((object state) =>
            {
                try
                {
                    EventManager.uploadTaskHistory(ContainerLink, PostHistoryUrl, new List<QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask.TaskEvent>());
                }
                catch (Exception)
                {
                    log.Error("can not upload scheduled task history");
                }
            }, null, Constants.GetMSecByMin(5), Constants.GetMSecByMin(5));

            // arm signal if imminent, creating signal file for scheduled tasks
            SignalTimer = new System.Threading.Timer((object state) =>
            {
                try
                {
                    TaskManager.CreateSUsignalFileIfRequired();
                }
                catch (Exception e)
                {
                    log.Error("armSignalIfImminent failed", e);
                }
            }, null, 0, Constants.GetMSecByMin(5));
        }

        public override IModule start()
        {
            log.Info("starting scheduled task module");

            // initializeTasks

            List<QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask.TaskEvent> events = new List<QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask.TaskEvent>();
            try
            {
                // initializeTasks already catches its own errors; this catch is a second guard so
                // the history upload still runs.
                events = initializeTasks();
            }
            catch (Exception e)
            {
                log.Error("can not initialize tasks", e);
            }

            // uploadHistory
            try
            {
                System.Threading.Thread.Sleep(1000);
                // Uploads the events returned by reconciliation, or an empty list if
                // reconciliation failed.
                EventManager.uploadTaskHistory(ContainerLink, PostHistoryUrl, events);
            }
            catch (Exception e)
            {
                log.Error("can not upload scheduled task history", e);
            }

            return this;
        }

        private List<QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask.TaskEvent> initializeTasks()
        {
            try
            {
                var remoteTasks = loadRemoteTasks();
                // Null means the REST request failed; no local tasks are touched in that case.
                if (remoteTasks == null)
                {
                    return new List<QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask.TaskEvent>();
                }

                // Local tasks are validated against the remote list before they are updated or
                // created from it.
                TaskManager.validateLocalTasks(remoteTasks);

                return TaskManager.updateOrCreateLocalTasks(ContainerLink, remoteTasks);
            }
            catch (Exception e)
            {
                log.Error("tasks not available, unexpected error", e);
                return new List<QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask.TaskEvent>();
            }
        }

        private List<QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask.RemoteTask> loadRemoteTasks()
        {
            var result = ContainerLink.restGet(GetTasksUrl, null);
            if (!result.IsOK)
            {
                log.ErrorFormat("have not been able to request remote tasks. request resulted in {0} {1}", result.HttpStatus, result.Body);
                return null;
            }

            var json = result.Json;
            // A missing or malformed tasks field throws here, which initializeTasks turns into an
            // empty event list.
            var tasks = json["tasks"].ToObject<List<QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask.RemoteTask>>();

            // update last history upload
            try
            {
                // A missing or non-numeric timestamp throws, and the fallback sets
                // DateTime.MinValue.
                EventManager.LastSuccessfullHistoryUpload = DateTools.JsTimeStampToDateTime((long)json["lastSuccessfulHistoryUpload"]);
            }
            catch (Exception)
            {
                log.Warn("lastSuccessfulHistoryUpload is not set, will use defaults");
                EventManager.LastSuccessfullHistoryUpload = DateTime.MinValue;
            }

            // update task content
            foreach (var task in tasks)
            {
                // Script and XML content arrive base64-encoded and are decoded in place before the
                // list is handed to TaskManagement.
                task.XmlContent = StringTools.Base64Decode(task.XmlContent);
                task.ScriptContent = StringTools.Base64Decode(task.ScriptContent);
            }


            return tasks;
        }
    }
}
