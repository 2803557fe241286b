/*
 * Runs the client side of a container: it loads its own settings and its agent list from the
 * remote side, starts the background tasks and optional modules, and passes agent results,
 * heartbeats, REST calls and remote-action replies through the shared communication object.
 * Startup goes from the constructor to start(), which loads settings, then creates the tasks and
 * then the modules. When sending a heartbeat, loading agents or notifying about an agent fails,
 * the code looks up a retry method by its name and invokes it through reflection, within per-call
 * and hourly limits; if no retry is allowed, the service is restarted. Incoming control messages
 * from the push channel either trigger local reloads or go to the base class. Dispose stops
 * agents, tasks and the managed deploy module, then disconnects and reports a clean shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net.Core;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Communicator;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.Client.Container.ContainerNS.Task;
using QuaneVex.Client.Container.ClientContainerNS;
using QuaneVex.Client.Container.ClientContainerNS.Module;
using QuaneVex.Client.Container.ClientContainerNS.Module.Managed_Deploy;
using QuaneVex.Client.Container.Module.ManagedDeploy;
using QuaneVex.Client.Container.Networking;
using QuaneVex.Client.Container.PowerShell;
using QuaneVex.Client.Container.RemoteExecution;
using QuaneVex.Client.Update;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Events;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.DataTypes.RPC;
using QuaneVex.Database.AgentStateLog;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Interfaces.Container;
using QuaneVex.Interfaces.Module;
using QuaneVex.Interfaces.Remote;
using QuaneVex.Interfaces.SyslogServer;
using QuaneVex.Interfaces.Task;
using QuaneVex.PatchManagement;
using QuaneVex.Syslog;
using QuaneVex.Utilities;
using QuaneVex.Utilities.Crypto;
using QuaneVex.Utilities.FileWriter;
using log4net;

namespace QuaneVex.Client.Container.ContainerNS
{
    public class ClientContainer : GenericContainer, IClientContainer, IDisposable
    {
        /// <summary>
        /// One logger shared by all instances of this class.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ClientContainer));

        /// <summary>
        /// Channel to the remote side used by almost every outgoing call; it is set only in the
        /// constructor, and the guarded methods throw when it is null.
        /// </summary>
        private IRemoteMasterContainer communication;
        private ClientContainerProperties containerProperties;
        private readonly ClientContainerPropertiesLoader containerPropertiesLoader;
        /// <summary>
        /// Wait between checks in initManagedDeploy for the managed deploy sensor agent.
        /// </summary>
        private readonly TimeSpan interval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Its token ends the managed deploy polling loop and cancels the pending delay.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Tasks started in start() and initTasks, keyed by kind; Dispose disposes each of them.
        /// </summary>
        private Dictionary<ContainerTask, ITask> tasks = new Dictionary<ContainerTask, ITask>();
        /// <summary>
        /// Modules keyed by kind; disabled modules are never added, so callers check ContainsKey
        /// before use.
        /// </summary>
        private Dictionary<Modules, IModule> modules = new Dictionary<Modules, IModule>();
        /// <summary>
        /// Path of the current.job marker file in the data folder; CreateCurrentJobFile writes it
        /// before every patch run.
        /// </summary>
        private string jobFile = PathTools.getDataFolder("current.job");
        /// <summary>
        /// Retries granted since lastResetTime across all methods, capped at MaxTotalHourlyRetries.
        /// </summary>
        private int totalHourlyRetries = 0;
        /// <summary>
        /// A tracked entry with a RetryCount of 4 or more makes retryCommIfPossible refuse any
        /// further retry for that method and package.
        /// </summary>
        private const int MaxRetriesPerMethod = 4;
        private const int MaxTotalHourlyRetries = 20;
        /// <summary>
        /// Maps a retryable method name to retry records, one per granted retry; it is also the
        /// lock object for the counters.
        /// </summary>
        private readonly Dictionary<string, List<MethodRetryInfo>> methodRetryTracker = new Dictionary<string, List<MethodRetryInfo>>();
        /// <summary>
        /// Time of the last counter reset, in UTC so that the hour comparison does not move with
        /// local clock changes.
        /// </summary>
        private DateTime lastResetTime = DateTime.UtcNow;

        /// <summary>
        /// Stores the properties, the loader and the channel, sets up the shared Assistant
        /// singleton and subscribes to the push channel's control messages.
        /// </summary>
        public ClientContainer(ClientContainerProperties theContainerProperties, ClientContainerPropertiesLoader containerPropertiesLoader, IRemoteMasterContainer communication) : base(theContainerProperties)
        {
            // Switches the ReviveFileWriter singleton off its short mode before anything else
            // runs.
            ReviveFileWriter.Instance.setShort(false);

            containerProperties = theContainerProperties;
            this.containerPropertiesLoader = containerPropertiesLoader;
            this.communication = communication;
            Assistant.Initialize(theContainerProperties);
            Assistant assistant = Assistant.Instance;

            // Dispose removes the handler with a new delegate of the same target and method;
            // delegate equality makes that removal match this subscription.
            PushCommunicator.Instance.GuiMessageReceiveEvent +=
                new GuiMessageEventHandler<GuiMessageEventArgs>(guiMessageReceiveEvent);
        }

        /// <summary>
        /// Must run before tasks or modules exist: loadSettings may restart the service when the
        /// online config changed, and it queues the agent load in the background.
        /// </summary>
        public void start()
        {
            log4.Debug("container is starting...");
            loadSettings();
            log4.DebugFormat("DisableUpdate is {0}", containerProperties.DisableUpdate);
            // The update task is registered first and only when updates are not disabled in the
            // properties.
            if (!containerProperties.DisableUpdate)
            {
                tasks.Add(ContainerTask.UPDATE,
                    new UpdateTask(Version, containerProperties.CustomerNr, this, communication).start());
            }

            // Adopts the proxy from the remote side only while the local config still uses the
            // system proxy; an exception while fetching or parsing it leaves the local proxy
            // unchanged.
            try
            {
                ProxyConfig syncedConfig = ProxyConfig.fromJsonString(getProxyData());
                if (containerProperties.ProxyConfig.Type == ProxyType.SYSTEM
                    && syncedConfig.Type != ProxyType.SYSTEM)
                {
                    containerProperties.ProxyConfig = syncedConfig;
                    // Replaces the process-wide proxy so that later web requests use the adopted
                    // config.
                    NetworkTools.SelectedProxy =
                        NetworkTools.getWebProxy(containerProperties.ProxyConfig);
                }
            }
            catch (Exception ex)
            {
            }

            // Tasks start before modules, so heartbeat, measurement, shadow and inventory run even
            // if a module constructor throws.
            initTasks();
            initModules();
        }

        /// <summary>
        /// Adds RMM, scheduled tasks and smart updates unless each one is disabled in the
        /// properties, then starts the managed deploy check in the background.
        /// </summary>
        private void initModules()
        {
            // Two separate interceptor instances: the first goes only to RMM, the second only to
            // the managed deploy loop.
            ICredentialInterceptor credentialInterceptor =
                new TokenCredentialInterceptor(containerProperties.ServletUrl, containerProperties);
            TokenCredentialInterceptor tokenCredentialInterceptor =
                new TokenCredentialInterceptor(containerProperties.ServletUrl, containerProperties);
            if (containerProperties.DisableRemoteManagement)
            {
                log4.Warn("RMM module is disabled by config");
            }
            else
            {
                modules.Add(Modules.RMM,
                    new RmmModule(this,
                        credentialInterceptor
                        , containerProperties));
                log4.Debug("Added RMM module");
            }

            if (containerProperties.DisableScheduledTasks)
            {
                log4.Warn("ScheduledTasks module is disabled by config");
            }
            else
            {
                modules.Add(Modules.SCHEDULED_TASKS, new ScheduledTaskModule(this, containerProperties));
                log4.Debug("Added ScheduledTasks module");
            }

            if (containerProperties.DisableSmartUpdates)
            {
                log4.Warn("SmartUpdates module is disabled by config");
            }
            else
            {
                modules.Add(Modules.SMART_UPDATES, new PatchManager(this, containerProperties));

                log4.Debug("Added SmartUpdates module");
            }

            // Runs on the thread pool so that start() does not wait for the managed deploy sensor,
            // which can take minutes to appear.
            System.Threading.Tasks.Task.Run(() => initManagedDeploy(tokenCredentialInterceptor));
        }

        /// <summary>
        /// Polls the active agents once per interval until an agent of the managed deploy sensor
        /// type is running and the requirements hold; it then starts the module, registers it under
        /// Modules.MD and returns. While the module is disabled in the properties or its
        /// requirements fail, the loop keeps polling. Being async void, it handles every exception
        /// here, because none can reach a caller.
        /// </summary>
        private async void initManagedDeploy(TokenCredentialInterceptor credentialInterceptor)
        {
            try
            {
                while (!cancellationTokenSource.Token.IsCancellationRequested)
                {
                    log4.Info("here is a list of active agents:");
                    // Builds one log line listing each agent's key and type, or a fixed text when
                    // no agent is active.
                    var agentNames = AgentsActive.Count == 0
                        ? "No active agents found"
                        : string.Join(",", AgentsActive.Select(agent =>
                            $"\nAgent ID: {agent.Key}, Agent Type: {agent.Value.AgentType}"));
                    log4.Info(agentNames);
                    // Checks the agent type against a fixed type id; only this check decides
                    // whether setup is tried in this round.
                    bool found = AgentsActive.Any(a => a.Value.AgentType == "21A5C851-F47A-44A0-9063-7C1ED2175CEE");
                    log4.Info(found
                        ? "Managed Deploy Sensor is started, adding Managed Deploy module."
                        : "Managed Deploy Sensor is not started yet, Managed Deploy module will not be added.");
                    // this module is for installing applications on clients via smartdeploy
                    if (found)
                    {
                        log4.Info("Starting requirements check for Managed Deploy.");
                        // A new information object is created on each round, so
                        // fullfillRequirements is evaluated against the current state every time.
                        var info = new ManagedDeployInformation(this, credentialInterceptor, containerProperties);
                        if (containerProperties.DisableSmartDeploy)
                        {
                            log4.Warn("Managed Deploy module is disabled by OCC.");
                        }
                        else if (found)
                        {
                            if (!info.fullfillRequirements())
                            {
                                log4.Error(
                                    "Managed Deploy requirements are not fulfilled, will not start Managed Deploy module.");
                            }
                            else
                            {
                                log4.Info("Managed Deploy requirements are fulfilled, starting Managed Deploy module.");
                                ManagedDeployModule mdm =
                                    new ManagedDeployModule(this, credentialInterceptor, containerProperties);
                                // Started before it is added, so shutdownRunningModule in Dispose
                                // only sees a module that has already started.
                                mdm.start();

                                modules.Add(Modules.MD, mdm);
                                log4.Debug("Added Managed Deploy module to modules list");
                                // Leaving here ends the loop; no further delay is awaited once the
                                // module is registered.
                                return; // Exit the process after successfully adding the module
                            }
                        }
                    }


                    // Delay before checking again
                    await System.Threading.Tasks.Task.Delay(interval, cancellationTokenSource.Token);
                }
            }
            catch (OperationCanceledException ex)
            {
                // The delay throws this exception when the token is cancelled, so a cancelled wait
                // ends up here.
                log4.Error(string.Format("Managed Deploy module initialization was cancelled. {0}", ex));
            }
            catch (Exception ex)
            {
                log4.Error(string.Format("Error initializing Managed Deploy module. {0}", ex));
            }
        }

        /// <summary>
        /// Each task's start() returns the task itself, which is stored so that Dispose can reach
        /// it; adding a key twice would throw, so this runs only once per instance.
        /// </summary>
        private void initTasks()
        {
            tasks.Add(ContainerTask.HEARTBEAT, new HeartbeatTask(this, containerProperties).start());
            tasks.Add(ContainerTask.MEASUREMENT, new MeasurementTask(this).start());
            tasks.Add(ContainerTask.SHADOW, new ShadowTask(communication, containerProperties).start());
            tasks.Add(ContainerTask.INVENTORY, new InventoryTask(communication, containerProperties).start());
        }

        /// <summary>
        /// An empty agent id makes delayedLoadAgents load the whole agent list rather than one
        /// agent.
        /// </summary>
        private void loadSettings()
        {
            loadSettings(string.Empty);
        }

        /// <summary>
        /// Online container settings are fetched first, and the agent load is then queued on the
        /// thread pool.
        /// </summary>
        private void loadSettings(string agentId)
        {
            loadOnlineSettings();
            delayedLoadAgents(agentId);
        }

        private void loadOnlineSettings()
        {
            // The fetched settings are merged into the properties and saved to remote_cc.conf;
            // only the CHANGES result causes a restart.
            var containerSettings = communication.loadSettings(containerProperties.ContainerId);
            var loadStatus =
                containerPropertiesLoader.updateAndSaveFromJsonConfig(containerProperties, "remote_cc.conf",
                    containerSettings);

            if (loadStatus == PropertyChangeState.CHANGES)
            {
                log4.Info("the online container config changed, will restart service");
                restartService("online config changed");
            }
        }

        /// <summary>
        /// Calls start() again on the existing module instance; a module that was never added is
        /// only logged.
        /// </summary>
        private void restartModule(Modules module)
        {
            if (modules.ContainsKey(module))
            {
                log4.DebugFormat("restart module {0} triggered", module);
                modules[module].start();
                log4.DebugFormat("restart module {0} executed", module);
            }
            else
            {
                log4.DebugFormat("can not restart module {0}. module not found", module);
            }
        }

        /// <summary>
        /// Loads agent definitions on a thread-pool thread once system uptime reaches five minutes.
        /// It sets up the crypto services from the customer number and secret key, parses the list
        /// and creates each agent on its own work item. The package built here carries agentId, so
        /// a retry through reflection can call this method again with the same id.
        /// </summary>
        private void delayedLoadAgents(string agentId)
        {
            MethodDependencyPackage dependencies =
                new MethodDependencyPackage(agentId, null, false, false, null, null, null, null);
            ThreadPool.QueueUserWorkItem(state =>
            {
                // Target uptime: with an uptime of 3 minutes the loop sleeps, and with an uptime
                // of 6 minutes it is skipped at once.
                TimeSpan runningMinutesTimespan = new TimeSpan(0, 5, 0);
                try
                {
                    // Wait as long as the system restart is not at least 5 minutes ago.
                    while (runningMinutesTimespan > OSTools.GetUpTime())
                    {
                        // Uses only the milliseconds part of the remaining span, so each sleep
                        // lasts less than a second and the uptime is checked again on every pass.
                        Int32 mSec = (runningMinutesTimespan.Subtract(OSTools.GetUpTime())).Milliseconds;
                        if (mSec > 0) Thread.Sleep(mSec);
                    }
                }
                catch (Exception err)
                {
                    log4.Error("Could not wait five minutes for sensor start.", err);
                }

                try
                {
                    log4.Info("load settings from mac");
                    // An empty id requests all agents of the container, and any other id requests
                    // just that agent.
                    var agentListSettings =
                        string.IsNullOrEmpty(agentId)
                            ? communication.loadJsonAgents(containerProperties.ContainerId)
                            : communication.loadJsonAgents(containerProperties.ContainerId, agentId);

                    // A null reply counts as empty settings and restarts the service instead of
                    // retrying.
                    if (agentListSettings == null)
                    {
                        errEmptyLoadSettings();
                        return;
                    }

                    // Both objects are built from the same customer number and secret key; the
                    // triple one wraps the first and is the one passed to the parser.
                    var enigma = new Enigma(containerProperties.CustomerNr.ToString(),
                        containerProperties.SecretKey);
                    var staticEnigma = new EnigmaShared(containerProperties.CustomerNr.ToString(),
                        containerProperties.SecretKey);

                    var tripleEnigma = new Enigma2(enigma);

                    // init the CryptoService with the default enigma instance
                    CryptoService.Instance.init(enigma, tripleEnigma, staticEnigma);
                    var parser = new AgentLoader(tripleEnigma);
                    var agentList = parser.parseContainerSettings(agentListSettings);
                    // A null parse result is turned into an exception so that the catch block
                    // below starts the retry path.
                    if (agentList == null)
                    {
                        throw new Exception("agents not parsable");
                    }

                    foreach (var agent in agentList)
                    {
                        // Each agent is created on its own work item, so a slow or failing agent
                        // does not hold up the rest or this thread.
                        ThreadPool.QueueUserWorkItem(s =>
                        {
                            createAgent(agent);
                        });
                    }

                    // Called once all agent creations have been queued, not after they finish.
                    commSuccess();
                }
                catch (Exception e)
                {
                    log4.Error("error reading settings", e);

                    // Passes the package holding agentId so that the retry reloads the same agent
                    // or the full list.
                    commErr("delayedLoadAgents", dependencies);
                }
            });
        }

        /// <summary>
        /// Restarts the service when the remote side returned no agent settings.
        /// </summary>
        private void errEmptyLoadSettings()
        {
            log4.Debug("loaded settings where empty");
            restartService("settings empty");
        }

        /// <summary>
        /// Sends one heartbeat; a false reply and an exception are both sent to commErr with a
        /// package built from state, and only a true reply counts as success.
        /// </summary>
        public void sendHeartbeat(Object state)
        {
            log4.DebugFormat("send heartbeat from {0}", containerProperties.ContainerId);
            MethodDependencyPackage packageFromState = new MethodDependencyPackage(state);
            try
            {
                if (!communication.sendHeartbeat())
                {
                    commErr("sendHeartbeat", packageFromState);
                }
                else
                {
                    commSuccess();
                }
            }
            catch (Exception e)
            {
                log4.Error("error sending heartbeat to MAC", e);
                commErr("sendHeartbeat", packageFromState);
            }
        }

        /// <summary>
        /// Produces the list data for a remote request and sends it back under the same message id.
        /// </summary>
        protected override void processGetRemoteInformation(string messageId,
            QuaneVex.Agent.Generics.GenericAgent ga, string information,
            string containerId, string senderGuid)
        {
            try
            {
                log4.DebugFormat("get list information of message {0}: {1}", messageId, information);
                // Prefers the structured getRemoteData result; a NullRemoteData result falls back
                // to the agent's getList for agents that only implement the older call.
                RemoteData remoteData = ga.getRemoteData(information, messageId);
                string list = string.Empty;
                if (remoteData is NullRemoteData)
                {
                    log4.DebugFormat("get list result of {0} is NullRemoteData, calling old getList", messageId);
                    list = ga.getList(information, messageId);
                }
                else
                {
                    log4.DebugFormat("get list result of {0} generated", messageId);
                    list = remoteData.ToString();
                }

                log4.DebugFormat("get list result of message {0}: {1}", messageId, list);

                // Errors here are only logged and never trigger a retry or a restart.
                communication.sendRemoteInformation2(messageId, containerId, senderGuid, list);
            }
            catch (Exception e)
            {
                log4.Error("error sending remote information to MAC", e);
            }
        }

        /// <summary>
        /// Passes a keep-alive for a running remote action; failures are only logged.
        /// </summary>
        protected override void keepRemoteActionAlive(string messageId,
            string containerGuid, string senderGuid)
        {
            try
            {
                communication.keepRemoteActionAlive(messageId, containerGuid, senderGuid);
            }
            catch (Exception e)
            {
                log4.Error("error keeping remote action alive", e);
            }
        }

        /// <summary>
        /// Reports a remote action result without extra data; failures are only logged.
        /// </summary>
        protected override void processRemoteActionResult(string messageId, string containerGuid, string senderGuid,
            bool success, string msg)
        {
            try
            {
                communication.sendRemoteActionResult(messageId, containerGuid, senderGuid, success, msg);
            }
            catch (Exception e)
            {
                log4.Error("error sending remote information to MAC", e);
            }
        }

        /// <summary>
        /// Same as the overload above but also sends a JSON array of result data.
        /// </summary>
        protected override void processRemoteActionResult(string messageId, string containerGuid, string senderGuid,
            bool success, string msg,
            JArray data)
        {
            try
            {
                communication.sendRemoteActionResult(messageId, containerGuid, senderGuid, success, msg, data);
            }
            catch (Exception e)
            {
                log4.Error("error sending remote information to MAC", e);
            }
        }

        /// <summary>
        /// Returns the channel's reply, or false when the send throws, so callers cannot tell a
        /// rejection from an error.
        /// </summary>
        public override bool sendMeasurements(string measurementsJSON)
        {
            try
            {
                return communication.sendMeasurements(measurementsJSON);
            }
            catch (Exception e)
            {
                log4.Error("error sending measurements to MAC", e);
            }

            return false;
        }

        /// <summary>
        /// Errors are logged and swallowed because Dispose calls this as its last step.
        /// </summary>
        public override void sendCleanShutdown(string containerId)
        {
            try
            {
                communication.sendCleanShutdown();
            }
            catch (Exception e)
            {
                log4.Error("error sending clean shutdown to MAC", e);
            }
        }

        /// <summary>
        /// The guarded forwarders from here on throw when no channel exists instead of returning
        /// null.
        /// </summary>
        public override string sendOCCMessage(HttpRequest req)
        {
            log4.DebugFormat("send occ message from {0}", containerProperties.ContainerId);
            if (communication != null)
            {
                return communication.sendOCCMessage(req);
            }

            throw new Exception("No connection to MAC");
        }

        public override string sendHttpMessage(HttpRequest req)
        {
            log4.DebugFormat("send http message from {0}", containerProperties.ContainerId);
            if (communication != null)
            {
                return communication.sendHttpMessage(req);
            }

            throw new Exception("No connection to MAC");
        }

        /// <summary>
        /// The object and dictionary overloads of post, put and get forward the same way, each
        /// logging the container id first.
        /// </summary>
        public override IRestResult restPost(string url, object data)
        {
            log4.DebugFormat("send REST post from {0}", containerProperties.ContainerId);
            if (communication != null)
            {
                return communication.restPost(url, data);
            }

            throw new Exception("No connection to MAC");
        }

        public override IRestResult restPut(string url, object data)
        {
            log4.DebugFormat("send REST put from {0}", containerProperties.ContainerId);
            if (communication != null)
            {
                return communication.restPut(url, data);
            }

            throw new Exception("No connection to MAC");
        }

        public override IRestResult restGet(string url, object data)
        {
            log4.DebugFormat("send REST get from {0}", containerProperties.ContainerId);
            if (communication != null)
            {
                return communication.restGet(url, data);
            }

            throw new Exception("No connection to MAC");
        }

        public override IRestResult restPost(string url, Dictionary<string, object> data)
        {
            log4.DebugFormat("send REST post from {0}", containerProperties.ContainerId);
            if (communication != null)
            {
                return communication.restPost(url, data);
            }

            throw new Exception("No connection to MAC");
        }

        public override IRestResult restPut(string url, Dictionary<string, object> data)
        {
            log4.DebugFormat("send REST put from {0}", containerProperties.ContainerId);
            if (communication != null)
            {
                return communication.restPut(url, data);
            }

            throw new Exception("No connection to MAC");
        }

        public override IRestResult restGet(string url, Dictionary<string, object> data)
        {
            log4.DebugFormat("send REST get from {0}", containerProperties.ContainerId);
            if (communication != null)
            {
                return communication.restGet(url, data);
            }

            throw new Exception("No connection to MAC");
        }

        /// <summary>
        /// A filedepot URL set in the properties wins, and the remote side is asked only when none
        /// is configured.
        /// </summary>
        public override string findFiledepot()
        {
            log4.DebugFormat("find filedepot from {0}", containerProperties.ContainerId);
            if (!string.IsNullOrEmpty(containerProperties.FiledepotUrl))
            {
                log4.DebugFormat("return filedepotUrl {0} from config", containerProperties.FiledepotUrl);
                return containerProperties.FiledepotUrl;
            }

            if (communication != null)
            {
                return communication.findFiledepot();
            }

            throw new Exception("No connection to MAC");
        }

        /// <summary>
        /// start() parses this reply as the proxy config to adopt.
        /// </summary>
        public override String getProxyData()
        {
            log4.DebugFormat("get proxy data from {0}", containerProperties.ContainerId);
            if (communication != null)
            {
                return communication.getProxyData();
            }

            throw new Exception("No connection to MAC");
        }

        /// <summary>
        /// Tries a retry first, and restarts the service only when retryCommIfPossible returns
        /// false.
        /// </summary>
        private void commErr(string originMethod, MethodDependencyPackage dependencyPackage)
        {
            if (!retryCommIfPossible(originMethod, dependencyPackage))
            {
                log4.Debug("communication to occ connector failed");
                restartService("communication failure");
            }
        }

        /// <summary>
        /// Retries a failed call by invoking the method with that name again, rebuilding its
        /// arguments from the package. It returns false for an unknown name, when a tracked entry
        /// for the package has reached MaxRetriesPerMethod, when the hourly total is reached, or
        /// when anything throws; a retry that itself fails calls commErr again from inside this
        /// invocation, so the nesting depth is bounded by these limits.
        /// </summary>
        private bool retryCommIfPossible(string originMethod, MethodDependencyPackage dependencyPackage)
        {
            try
            {
                log4.Debug("communication to occ connector failed. Retrying...");
                // Counters are reset under the same lock as the tracking below, so a reset cannot
                // interleave with a count update.
                lock (methodRetryTracker) ResetHourlyRetriesIfNeeded();

                // Find the retry method and its parameter types
                var methodMapping = new Dictionary<string, MethodInfo>
                {
                    { "ga_sendNotify", typeof(ClientContainer).GetMethod("ga_sendNotify", BindingFlags.Instance | BindingFlags.NonPublic) },
                    { "delayedLoadAgents", typeof(ClientContainer).GetMethod("delayedLoadAgents", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) },
                    { "sendHeartbeat", typeof(ClientContainer).GetMethod("sendHeartbeat", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) }
                };

                // Only ga_sendNotify, delayedLoadAgents and sendHeartbeat can be retried; any
                // other origin name returns false, which leads commErr to restart.
                if (methodMapping.TryGetValue(originMethod, out var retryMethod))
                {
                    Thread.Sleep(100);

                    // Track retries for this specific method and package
                    lock (methodRetryTracker)
                    {
                    if (!methodRetryTracker.ContainsKey(originMethod))
                    {
                        methodRetryTracker[originMethod] = new List<MethodRetryInfo>();
                    }

                    var retryInfos = methodRetryTracker[originMethod];
                    // Finds an earlier record whose package Equals this one, so the per-package
                    // limit depends on how MethodDependencyPackage defines equality.
                    var foundInfo = retryInfos.Find(info => info.DependencyPackage.Equals(dependencyPackage));

                    if (foundInfo != null)
                    {
                        if (foundInfo.RetryCount >= MaxRetriesPerMethod)
                        {
                            log4.Error($"Max retries reached for method {originMethod} with the given dependencies.");
                            return false;
                        }

                        foundInfo.RetryCount++;
                    }

                    // Check the total hourly retry count to avoid excessive retries in general
                    if (totalHourlyRetries >= MaxTotalHourlyRetries)
                    {
                        log4.Error("Max total hourly retries reached.");
                        return false;
                    }

                    totalHourlyRetries++;
                    // A new record is appended for each granted retry, even when a matching record
                    // was found and incremented above.
                    retryInfos.Add(new MethodRetryInfo(dependencyPackage));
                    }

                    log4.Debug(retryMethod != null ? "Found retryMethod: " + retryMethod.Name : "retryMethod is null.");

                    // Get the parameters needed for the retry method based on its signature
                    var parameters = ExtractParameters(retryMethod, dependencyPackage);

                    // Introduce a slight delay to prevent potential race conditions
                    Thread.Sleep(400);

                    // Invoke method
                    retryMethod.Invoke(this, parameters);

                    return true;
                }

                log4.Error($"Retry failed due to unknown caller method: {originMethod}");
                return false;
            }
            catch (Exception ex)
            {
                log4.Error("Retry failed with exception: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Must be called with methodRetryTracker locked. It resets when the UTC hour differs from
        /// the last reset or a full hour has passed: a last reset at 10:59 and a call at 11:00
        /// reset after one minute, and a call at 10:30 the next day resets because more than an
        /// hour has passed.
        /// </summary>
        private void ResetHourlyRetriesIfNeeded()
        {
            // Reset the retry counters every hour
            DateTime now = DateTime.UtcNow;
            if (now.Hour != lastResetTime.Hour || (now - lastResetTime).TotalHours >= 1)
            {
                totalHourlyRetries = 0;
                lastResetTime = now;
                log4.Debug("Hourly retry counter reset.");

                // Clear the per-method retry counter

                foreach (var method in methodRetryTracker.Keys.ToList()) // Iterate over a copy of the keys to allow modification
                {
                    // After Clear the count is zero, so each key is then removed and the tracker
                    // ends up empty.
                    methodRetryTracker[method].Clear();
                    if (methodRetryTracker[method].Count == 0)
                    {
                        // Remove the key from the dictionary to keep it tight
                        methodRetryTracker.Remove(method);
                    }
                }

                log4.Debug("Per-method retry counters reset and old retry info cleaned up.");
            }
        }

        /// <summary>
        /// Fills each parameter of the method from a public property of the package with the same
        /// name, compared without case; a parameter named agentId takes a property named AgentId. A
        /// missing property gives null, and a getter that throws is logged and rethrown, which ends
        /// the retry.
        /// </summary>
        private object[] ExtractParameters(MethodInfo method, MethodDependencyPackage package)
        {
            var methodParams = method.GetParameters();
            var paramValues = new object[methodParams.Length];

            int index = 0;
            foreach (var param in methodParams)
            {
                var prop = package.GetType()
                    .GetProperty(param.Name, BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance);
                if (prop != null)
                {
                    try
                    {
                        paramValues[index] = prop.GetValue(package);
                    }
                    catch (Exception ex)
                    {
                        log4.Error($"Error getting value of property '{param.Name}' from MethodDependencyPackage.",
                            ex);
                        throw;
                    }
                }
                else
                {
                    log4.Error($"Property '{param.Name}' not found in MethodDependencyPackage.");
                    paramValues[index] = null;
                }

                index++;
            }

            return paramValues;
        }

        /// <summary>
        /// Called after each successful exchange: the heartbeat, the agent load and the agent
        /// notification.
        /// </summary>
        private void commSuccess()
        {
            ReviveFileWriter.Instance.setNormal(false);
        }

        /// <summary>
        /// Handles a control message by name. AGENT_CREATE, REFRESH_CONTAINER_SETTINGS and
        /// REFRESH_CONTAINER_TASKS are confirmed as successful first and then handled here; every
        /// other control goes to the base class.
        /// </summary>
        public void receiveGuiMessage(string messageId, string occcontrol, string information, string senderGuid,
            string containerGuid)
        {
            try
            {
                log4.DebugFormat(
                    "receiveGuiMessage called with parameters: messageId={0}, occcontrol={1}, information={2}, senderGuid={3}, containerGuid={4}",
                    messageId, occcontrol, information, senderGuid, containerGuid);

                // Enum.Parse throws for a name that is not an OCCControls value; the catch below
                // logs it, and no reply is sent in that case.
                OCCControls control = (OCCControls)Enum.Parse(typeof(OCCControls), occcontrol);

                switch (control)
                {
                    case OCCControls.AGENT_CREATE:
                        processRemoteActionResult(messageId, containerGuid, senderGuid, true,
                            "agentcreatetriggered");
                        // Uses the sender guid as the agent id filter for the agent reload.
                        loadSettings(senderGuid);
                        break;

                    case OCCControls.REFRESH_CONTAINER_SETTINGS:
                        processRemoteActionResult(messageId, containerGuid, senderGuid, true,
                            "refreshcontainersettingstriggered");
                        // Reloads only the container settings, without reloading agents; it may
                        // still restart the service when they changed.
                        loadOnlineSettings();
                        break;

                    case OCCControls.REFRESH_CONTAINER_TASKS:
                        processRemoteActionResult(messageId, containerGuid, senderGuid, true,
                            "refreshcontainertaskstriggered");
                        // Runs start() again on the scheduled tasks module so that it picks up the
                        // new task list.
                        restartModule(Modules.SCHEDULED_TASKS);
                        break;

                    default:
                        processGuiMessageReceiveEvent(messageId, control, information, senderGuid, containerGuid);
                        break;
                }
            }
            catch (Exception e)
            {
                log4.Error("cannot receive gui message", e);
            }
        }

        /// <summary>
        /// Called when an agent run finishes: it logs the state locally, writes the state event log
        /// and reports the result to the remote side. The package holds every argument, so a retry
        /// through reflection can call this method again with the same values.
        /// </summary>
        protected override void ga_sendNotify(string agentId, string message, bool error, bool forceError,
            string measurementValue, string rsmData, string stateHash, Dictionary<string, string> actionData)
        {
            MethodDependencyPackage packageFromState = new MethodDependencyPackage(agentId, message,
                error, forceError, measurementValue, rsmData, stateHash, actionData);
            log4.DebugFormat("agent {0} execute finish", agentId);

            AgentStateLogDB.Instance.log(agentId, error);
            // Reads the agent from the active set to get its type for the event log.
            QuaneVex.Agent.Generics.GenericAgent agent = AgentsActive[agentId];

            AgentStateEventlog.Instance.stateUpdate(agentId, agent.AgentType, message, stateHash, actionData);

            try
            {
                communication.reportAgentError(new AgentInfo(agentId,
                    containerProperties.ContainerId, containerProperties.CustomerNr, message, error, forceError,
                    measurementValue, rsmData, stateHash));
                commSuccess();
            }
            catch (Exception e)
            {
                log4.Error("Error sending agent " + agentId + " error to MAC", e);
                commErr("ga_sendNotify", packageFromState);
            }
        }

        /// <summary>
        /// Event handler for the push channel; it turns the control enum back into its name so that
        /// receiveGuiMessage can parse it.
        /// </summary>
        protected void guiMessageReceiveEvent(object sender, GuiMessageEventArgs guiMessage)
        {
            log4.InfoFormat("occ control event raised: {0}", guiMessage.OccControls);
            receiveGuiMessage(guiMessage.MessageGuid, guiMessage.OccControls.ToString(), guiMessage.Information,
                guiMessage.SenderGuid, guiMessage.ContainerGuid);
        }

        /// <summary>
        /// Sets the ReviveFileWriter to its immediate mode before disposing; errors during disposal
        /// are logged at debug level only.
        /// </summary>
        public override void stopService(string reason)
        {
            try
            {
                log4.InfoFormat("stop service: {0}", reason);
                ReviveFileWriter.Instance.setNow(true);

                Dispose();
            }
            catch (Exception err)
            {
                log4.Debug(err);
            }
        }

        /// <summary>
        /// Always returns true; the restart itself is done by restartContainer in the base class.
        /// </summary>
        public override bool restartService(string reason)
        {
            log4.InfoFormat("restart service: {0}", reason);
            restartContainer();
            return true;
        }

        /// <summary>
        /// Runs the smart updates module for the given context when it was added; other modules are
        /// not involved.
        /// </summary>
        private void processPatchEvent(PatchContext context)
        {
            log4.Debug(string.Format("Processing patch event: {0}", context));
            if (modules.ContainsKey(Modules.SMART_UPDATES))
            {
                (modules[Modules.SMART_UPDATES] as PatchManager)?.run(context);
            }
        }

        /// <summary>
        /// Each patch entry point writes the current.job marker before running, so the marker
        /// exists for the whole patch run.
        /// </summary>
        public void OnPatchShutdown()
        {
            log4.Debug("PatchContext.Shutdown");
            CreateCurrentJobFile();
            processPatchEvent(PatchContext.SHUTDOWN);
        }

        public void OnPatch()
        {
            log4.Debug("PatchContext.AGENT");
            CreateCurrentJobFile();
            processPatchEvent(PatchContext.AGENT);
        }

        public void OnWindowsUpgrade()
        {
            log4.Debug("PatchContext.UPGRADE");
            CreateCurrentJobFile();
            processPatchEvent(PatchContext.UPGRADE);
        }

        /// <summary>
        /// Runs the agent patch on the thread pool so that the caller does not wait for it.
        /// </summary>
        public override void triggerPatchRun()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                OnPatch();
            });
        }

        /// <summary>
        /// Creates an empty marker only when none exists, so an existing marker is left as it is;
        /// errors are logged so that the patch run still goes ahead.
        /// </summary>
        private void CreateCurrentJobFile()
        {
            try
            {
                if (!File.Exists(jobFile))
                {
                    File.WriteAllText(jobFile, string.Empty);
                    log4.Debug("Created new current.job marker.");
                }
                else
                {
                    log4.Debug("current.job marker already exists.");
                }
            }
            catch (Exception ex)
            {
                log4.Error("Could not create current.job marker", ex);
            }
        }

        /// <summary>
        /// Returns false when the kill throws, so callers get no exception.
        /// </summary>
        public override Boolean KillPowerShell(PSInitArgs initArgs, ShellType type)
        {
            try
            {
                return PowerShellManager.Instance.killDeamon(initArgs, type);
            }
            catch (Exception ex)
            {
                log4.Error("PowerShell killing in Container, error occured", ex);
                return false;
            }
        }

        /// <summary>
        /// On an exception the result object passed in is returned as it was received.
        /// </summary>
        public override PSResult DirectPowerShell(string agentID, Byte[] scriptFile, Dictionary<string, object> scriptArgs,
            Boolean useV2, PSResult result)
        {
            try
            {
                result = PowerShellManager.Instance.executeScriptDirectly(agentID, scriptFile, scriptArgs, useV2, result);
            }
            catch (Exception e)
            {
                log4.Error("PowerShell Direct in Container, error occured", e);
                return result;
            }

            return result;
        }

        /// <summary>
        /// Defaults useV2 to false.
        /// </summary>
        public override PSResult DirectPowerShell(string agentID, Byte[] scriptFile, Dictionary<string, object> scriptArgs,
            PSResult result)
        {
            return DirectPowerShell(agentID, scriptFile, scriptArgs, false, result);
        }

        /// <summary>
        /// Adds the script to the PowerShell queue while holding the manager's lock and returns the
        /// result object the caller passed in; enqueue errors are only logged.
        /// </summary>
        public override PSResult EnqueuePowerShell(string agentID, Byte[] scriptFile, Dictionary<string, object> scriptArgs,
            PSInitArgs initArgs, ShellType type, PSResult result)
        {
            try
            {
                lock (PowerShellManager.Instance)
                {
                    PowerShellManager.Instance.addScriptToQueue(agentID, scriptFile, scriptArgs, initArgs, type, result);
                }
            }
            catch (Exception ex)
            {
                log4.Error("PowerShell Enqueue in Container, error occured", ex);
            }

            return result;
        }

        /// <summary>
        /// Firewall rules are added only while the server is not running; the port and database
        /// settings are then copied from the properties and startProcess is called on every query
        /// before filtering.
        /// </summary>
        public override List<ISyslogMessage> syslogQuery(string sourceName, string source, TimeSpan timePeriodInDays,
            List<string> messageKeywords, bool explicitMessageCompare, List<int> priorityList,
            List<int> facilityList, List<int> severityList)
        {
            if (!SyslogServer.Instance.IsRunning)
            {
                //add firewall rules for tcp and udp
                FirewallManager.Instance.addRule("QuaneVex (Syslog)", "Syslog server used by different agents.",
                    containerProperties.SyslogPort);
                FirewallManager.Instance.addRule("QuaneVex (Syslog)", "Syslog server used by different agents.",
                    containerProperties.SyslogPort, FirewallProtocolType.UDP);
            }

            //sync properties if they have changed
            SyslogServer.Instance.Port = containerProperties.SyslogPort;
            SyslogServer.Instance.DbSize = containerProperties.SyslogDbSize;
            SyslogServer.Instance.DbPath = containerProperties.SyslogDbPath;

            // Called on every query, whether or not the server was already running.
            SyslogServer.Instance.startProcess();

            return SyslogServer.Instance.filteringFunction(sourceName, source, timePeriodInDays, messageKeywords,
                explicitMessageCompare, priorityList, facilityList, severityList);
        }

        /// <summary>
        /// Same preparation as syslogQuery, then returns the total message count.
        /// </summary>
        public override int getSyslogTotalMessageCount()
        {
            if (!SyslogServer.Instance.IsRunning)
            {
                //add firewall rules for tcp and udp
                FirewallManager.Instance.addRule("QuaneVex (Syslog)", "Syslog server used by different agents.",
                    containerProperties.SyslogPort);
                FirewallManager.Instance.addRule("QuaneVex (Syslog)", "Syslog server used by different agents.",
                    containerProperties.SyslogPort, FirewallProtocolType.UDP);
            }

            //sync properties if they have changed
            SyslogServer.Instance.Port = containerProperties.SyslogPort;
            SyslogServer.Instance.DbSize = containerProperties.SyslogDbSize;
            SyslogServer.Instance.DbPath = containerProperties.SyslogDbPath;

            SyslogServer.Instance.startProcess();

            return SyslogServer.Instance.getTotalSyslogMessages();
        }

        /// <summary>
        /// Unlike the two methods above, adds only the rule without an explicit protocol before
        /// returning the last five messages.
        /// </summary>
        public override List<ISyslogMessage> getLast5SyslogMessages()
        {
            if (!SyslogServer.Instance.IsRunning)
            {
                //add firewall rule
                FirewallManager.Instance.addRule("QuaneVex (Syslog)", "Syslog server used by different agents.",
                    containerProperties.SyslogPort);
            }

            //sync properties if they have changed
            SyslogServer.Instance.Port = containerProperties.SyslogPort;
            SyslogServer.Instance.DbSize = containerProperties.SyslogDbSize;
            SyslogServer.Instance.DbPath = containerProperties.SyslogDbPath;

            SyslogServer.Instance.startProcess();

            return SyslogServer.Instance.getLast5SyslogMessages();
        }

        /// <summary>
        /// Shutdown order: stop each active agent, dispose each task, shut down managed deploy if
        /// it was added, unsubscribe from and disconnect the push channel, and report a clean
        /// shutdown last.
        /// </summary>
        public void Dispose()
        {
            log4.Info("dispose ClientContainer");
            foreach (QuaneVex.Agent.Generics.GenericAgent agent in AgentsActive.Values)
            {
                agent.stop();
            }

            //stop task threads
            foreach (ITask task in tasks.Values)
            {
                ((IDisposable)task).Dispose();
            }

            // Managed deploy is added only by the background loop, so it may be missing here.
            if (modules.ContainsKey(Modules.MD))
            {
                ((ManagedDeployModule)modules[Modules.MD]).shutdownRunningModule();
            }

            // Unsubscribing before the disconnect stops further control messages from reaching a
            // container that is shutting down.
            PushCommunicator.Instance.GuiMessageReceiveEvent -=
                new GuiMessageEventHandler<GuiMessageEventArgs>(guiMessageReceiveEvent);
            PushCommunicator.Instance.disconnect();
            sendCleanShutdown(containerProperties.ContainerId);
        }
    }
}
