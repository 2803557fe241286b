/*
 * Runs the shared core of a client container. It keeps a concurrent map of active agents keyed by
 * agent id, and creates or updates agents from AgentData, restarting only those whose settings,
 * pause windows or interval changed. Remote control messages enter through
 * processGuiMessageReceiveEvent, which dispatches on the control code and answers most codes
 * through the abstract processRemoteActionResult overloads, sending keepalives through
 * keepRemoteActionAlive while long work runs. Agent results go through sendResult or the
 * finish-event handler into the measurement database and the subclass's ga_sendNotify, unless
 * killFlag is set. File signature checks pair a Windows trust check with a thumbprint match;
 * transport, PowerShell, syslog and REST work is left to subclasses.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using QuaneVex.Agent;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agent.Generics;
using QuaneVex.Client.Container.ClientContainerNS.Task;
using QuaneVex.Client.Container.RemoteExecution;
using QuaneVex.Database;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Interfaces.Container;
using QuaneVex.Interfaces.RemoteExecution;
using QuaneVex.Interfaces.SyslogServer;
using QuaneVex.RemoteActions.RemoteActionHandler;
using QuaneVex.Utilities;
using QuaneVex.Util;
using QuaneVex.Utilities.FileWriter;
using QuaneVex.Syslog;

namespace QuaneVex.Client.Container
{
    /// <summary>
    /// Implements two IContainerLink interfaces from different namespaces, so agents and other
    /// components can both call back into the same container instance.
    /// </summary>
    public abstract class GenericContainer : QuaneVex.Agent.ContainerLink.IContainerLink, QuaneVex.Interfaces.Container.IContainerLink
    {
        private static readonly ILog log4ga = LogManager.GetLogger(typeof(GenericContainer));
        /// <summary>
        /// Shared singleton that receives measurement values from sendResult and
        /// ga_ExecuteFinishEvent together with a 1/0 error flag.
        /// </summary>
        private MeasurementDB measurementDB = MeasurementDB.Instance;
        /// <summary>
        /// Keyed by the AgentData id used in createAgent; a concurrent map because remote control
        /// handling, agent callbacks and the toolkit continuations can touch it from different
        /// threads.
        /// </summary>
        private ConcurrentDictionary<string, GenericAgent> agentsActive = new ConcurrentDictionary<string, GenericAgent>();
        /// <summary>
        /// Thumbprint that isSignedAndValidFile appends to the configured list, so files signed
        /// with it pass even when no thumbprints are configured.
        /// </summary>
        private const string OWN_THUMBPRINT = "3579cbd7b36d723ff9c95b6383cbb283970bcea1";

        public GenericContainer(ContainerProperties containerProperties)
        {
            // Stored in bk, which later supplies ContainerId for replies and ExecutableThumbprints
            // for signature checks.
            bk = containerProperties;
        }

        protected bool isFirstStart()
        {
            // A null ContainerId means the container has not yet been assigned an id, which is
            // treated as the first start.
            return bk.ContainerId == null;
        }

        /// <summary>
        /// Dispatches one remote control message by its OCCControls code and, for most codes,
        /// reports the outcome with processRemoteActionResult under the same messageId.
        /// Agent-specific codes look up senderGuid in agentsActive. Codes that are not handled get
        /// "controlnotfound".
        /// </summary>
        protected void processGuiMessageReceiveEvent(string messageId, OCCControls occcontrol, string information, string senderGuid, string containerGuid)
        {
            switch (occcontrol)
            {
                case OCCControls.SERVERINSTANCE_REMOVED:
                    {
                        log4ga.InfoFormat("delete agent: {0} from container: {1}", senderGuid, containerGuid);
                        // The remove is reported as successful even when senderGuid is not an
                        // active agent, so repeating a remove does not produce an error.
                        if (agentsActive.ContainsKey(senderGuid))
                        {
                            removeAgent(agentsActive[senderGuid]);
                        }
                        processRemoteActionResult(messageId, containerGuid, senderGuid, true, string.Empty);
                        break;
                    }
                case OCCControls.SERVERINSTANCE_REFRESHED:
                    {
                        log4ga.InfoFormat("refresh agent: {0} on container: {1}", senderGuid, containerGuid);
                        if (agentsActive.ContainsKey(senderGuid))
                        {
                            var agent = agentsActive[senderGuid];
                            restartAgent(agent);
                            processRemoteActionResult(messageId, containerGuid, senderGuid, true, string.Empty);
                        }
                        else
                        {
                            processRemoteActionResult(messageId, containerGuid, senderGuid, false, "agentnotfound");
                        }
                        break;
                    }
                case OCCControls.SE_CONTAINER_RESTART:
                    {
                        log4ga.InfoFormat("restart container: {0}", containerGuid);
                        // The success reply is issued before restartService runs, so the answer
                        // goes out while the service can still send it.
                        processRemoteActionResult(messageId, containerGuid, senderGuid, true, string.Empty);
                        restartService("user action");
                        break;
                    }
                case OCCControls.SE_CONTAINER_SHUTDOWN:
                    {
                        log4ga.InfoFormat("shutdown container: {0}", containerGuid);
                        long secondsToSleep = 0;
                        // An empty or null information string leaves secondsToSleep at 0. A
                        // payload without an "until" key also yields 0 through the getLong
                        // default.
                        if (!string.IsNullOrEmpty(information))
                        {
                            JObject payload = JObject.Parse(information);
                            secondsToSleep = JsonTools.getLong(payload, "until", 0);
                        }
                        // Values below 1 mean no end time is given, so the revive file gets the
                        // very-long setting instead of a date.
                        if (secondsToSleep < 1)
                        {
                            ReviveFileWriter.Instance.setVeryLong(true);
                        }
                        else
                        {
                            DateTime until = DateTools.JsTimeStampToDateTime(secondsToSleep);
                            // The converted timestamp is shifted by the UTC offset valid at that
                            // moment before it is stored next to DateTime.UtcNow, so both dates go
                            // into setDate on the same basis.
                            until -= DateTools.getUtcOffset(until);
                            ReviveFileWriter.Instance.setDate(true, DateTime.UtcNow, until);
                        }
                        // Reply first, then stopService, as in the restart case, because the
                        // service may no longer be able to answer once it stops.
                        processRemoteActionResult(messageId, containerGuid, senderGuid, true, string.Empty);
                        this.stopService("user action");
                        break;
                    }
                case OCCControls.SERVERINSTANCE_GETINFORMATION:
                    {
                        log4ga.InfoFormat("get remote information from container: {0}", containerGuid);
                        try
                        {
                            // On success the answer comes from processGetRemoteInformation itself,
                            // so no separate processRemoteActionResult is sent here. The break
                            // inside try skips the "genericerror" reply below, which is reached
                            // only after an exception.
                            if (agentsActive.ContainsKey(senderGuid))
                            {
                                var agent = agentsActive[senderGuid];
                                processGetRemoteInformation(messageId, agent, information, bk.ContainerId, senderGuid);
                                log4ga.InfoFormat("sending remote information from {0} to occ", agent.Name);
                            }
                            else
                            {
                                processRemoteActionResult(messageId, containerGuid, senderGuid, false, "agentnotfound");
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            log4ga.Info(ex);
                        }
                        processRemoteActionResult(messageId, containerGuid, senderGuid, false, "genericerror");
                        break;
                    }
                case OCCControls.SERVERINSTANCE_GETDRIVES:
                    {
                        log4ga.InfoFormat("get drives from container: {0}", containerGuid);
                        try
                        {
                            // Same flow as SERVERINSTANCE_GETINFORMATION:
                            // processGetRemoteInformation receives the information payload
                            // unchanged and produces the answer.
                            if (agentsActive.ContainsKey(senderGuid))
                            {
                                var agent = agentsActive[senderGuid];
                                processGetRemoteInformation(messageId, agent, information, bk.ContainerId, senderGuid);
                                log4ga.InfoFormat("sending remote information from {0} to occ", agent.Name);
                            }
                            else
                            {
                                processRemoteActionResult(messageId, containerGuid, senderGuid, false, "agentnotfound");
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            log4ga.Info(ex);
                        }
                        processRemoteActionResult(messageId, containerGuid, senderGuid, false, "genericerror");
                        break;
                    }
                case OCCControls.SERVERINSTANCE_GETSERVICES:
                    {
                        log4ga.InfoFormat("get services from container: {0}", containerGuid);
                        try
                        {
                            // Same flow as SERVERINSTANCE_GETINFORMATION; what is gathered depends
                            // on the information payload and on the subclass's
                            // processGetRemoteInformation.
                            if (agentsActive.ContainsKey(senderGuid))
                            {
                                var agent = agentsActive[senderGuid];
                                processGetRemoteInformation(messageId, agent, information, bk.ContainerId, senderGuid);
                                log4ga.InfoFormat("sending remote information from {0} to occ", agent.Name);
                            }
                            else
                            {
                                processRemoteActionResult(messageId, containerGuid, senderGuid, false, "agentnotfound");
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            log4ga.Info(ex);
                        }
                        processRemoteActionResult(messageId, containerGuid, senderGuid, false, "genericerror");
                        break;
                    }
                case OCCControls.SERVERINSTANCE_GETPROCESSES:
                    {
                        log4ga.InfoFormat("get processes from container: {0}", containerGuid);
                        try
                        {
                            // Same flow as SERVERINSTANCE_GETINFORMATION, using the shared
                            // processGetRemoteInformation path.
                            if (agentsActive.ContainsKey(senderGuid))
                            {
                                var agent = agentsActive[senderGuid];
                                processGetRemoteInformation(messageId, agent, information, bk.ContainerId, senderGuid);
                                log4ga.InfoFormat("sending remote information from {0} to occ", agent.Name);
                            }
                            else
                            {
                                processRemoteActionResult(messageId, containerGuid, senderGuid, false, "agentnotfound");
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            log4ga.Info(ex);
                        }
                        processRemoteActionResult(messageId, containerGuid, senderGuid, false, "genericerror");
                        break;
                    }
                case OCCControls.SERVERINSTANCE_EXECUTE:
                    {
                        log4ga.InfoFormat("perform remote action for: {0}", containerGuid);
                        try
                        {
                            // Assistant.perform starts the execution and returns a handle. The
                            // call below then blocks this thread, polling until the handle has a
                            // result, and its Success, Message and Data become the reply.
                            IExecutionInformation execInfo = Assistant.Instance.perform(information);
                            this.waitForRemoteExecutionResult(messageId, containerGuid, senderGuid, execInfo);
                            var result = execInfo.Result;
                            this.processRemoteActionResult(messageId, containerGuid, senderGuid, result.Success, result.Message, result.Data);
                            break;
                        }
                        catch (Exception ex)
                        {
                            log4ga.Error("can not perform remote exec", ex);
                        }
                        processRemoteActionResult(messageId, containerGuid, senderGuid, false, "genericerror");
                        break;
                    }
                case OCCControls.SERVERINSTANCE_WAKEONLAN:
                    {
                        log4ga.InfoFormat("perform wake on lan for the mac addresses: {0}", information);
                        try
                        {
                            // The information string is a comma-separated list of MAC addresses.
                            // If one send throws, the remaining addresses are skipped and
                            // "genericerror" is returned, although packets already sent are not
                            // undone.
                            var macAddresses = information.Split(',');
                            foreach(var macAddress in macAddresses)
                            {
                                WakeOnLanTools.SendMagicPacket(macAddress);
                            }
                            processRemoteActionResult(messageId, containerGuid, senderGuid, true, string.Empty);
                            break;
                        }
                        catch (Exception ex)
                        {
                            log4ga.Error("can not perform remote exec", ex);
                        }
                        processRemoteActionResult(messageId, containerGuid, senderGuid, false, "genericerror");
                        break;
                    }
                case OCCControls.SE_ACTION:
                    {
                        log4ga.InfoFormat("Performing se action: {0}", information);
                        // This branch sends no processRemoteActionResult, and an exception from
                        // parseCommand is not caught here.
                        ActionHandler actionHandler = new ActionHandler();
                        actionHandler.parseCommand(information);
                        break;
                    }
                case OCCControls.SE_TOOLKIT:
                    {
                        try
                        {
                            ToolkitTaskInformation info = JsonConvert.DeserializeObject<ToolkitTaskInformation>(information);

                            // JsonConvert returns null for the JSON literal null, which is turned
                            // into an exception so the outer catch can reply with an error.
                            if (info == null)
                                throw new InvalidOperationException("Failed to deserialize ToolkitTaskInformation from: " + information);

                            log4ga.Debug($"Starting ToolkitTask: messageId={messageId}, command={info.Command}, parameters={JsonConvert.SerializeObject(info.Parameters)}");
                            // Hotfix install and rollback get an immediate success reply, and the
                            // task continuation below sends a second result for the same messageId
                            // when the toolkit task ends.
                            if (info.Command.ToString() == "TOOLKIT_INSTALL_HOTFIX" || info.Command.ToString() == "TOOLKIT_ROLLBACK_HOTFIX")
                            {
                                // Respond to the OCC server with a success message
                                log4ga.Info($"Received {info.Command+""} command, sending instant response.");
                                processRemoteActionResult(messageId, containerGuid, senderGuid, true,  $"{info.Command+""} command received successfully.");
                            }
                            ToolkitTask toolkitTask = new ToolkitTask();
                            DateTime toolkitStart = DateTime.UtcNow;

                            // Launch the task asynchronously
                            Task<(bool success, string message)> toolkitTaskTask = toolkitTask.executeToolkit(info);
                            
                            // Fire-and-forget ackLoop with explicit exception handling
                            TimeSpan ackInterval = TimeSpan.FromSeconds(20);
                            log4ga.Debug("ACK loop started for toolkit task: messageId=" + messageId);
                            // Runs in the background without being awaited. It checks once per
                            // second whether the toolkit task is done and calls
                            // keepRemoteActionAlive each time at least 20 seconds have passed
                            // since the last one. For example, a 65-second task gets keepalives at
                            // about 20, 40 and 60 seconds.
                            Task.Run(async () =>
                            {
                                DateTime startTime = DateTime.UtcNow;
                                while (!toolkitTaskTask.IsCompleted)
                                {
                                    // Send ACK every ackInterval
                                    if (DateTime.UtcNow - startTime >= ackInterval)
                                    {
                                        this.keepRemoteActionAlive(messageId, containerGuid, senderGuid);
                                        startTime = DateTime.UtcNow;
                                    }
                                    await Task.Delay(1000);
                                }
                                log4ga.Debug("ACK loop ended for toolkit task: messageId=" + messageId);
                            }).ContinueWith(t =>
                            {
                                // Runs only if the ACK loop itself faults, and only logs; the
                                // toolkit task keeps running and still reports through its own
                                // continuation.
                                log4ga.Error("Error in ACK loop: messageId=" + messageId, t.Exception);
                            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

                            // The final result is reported from this continuation rather than
                            // awaited, so processGuiMessageReceiveEvent returns right after
                            // launching the toolkit task.
                            toolkitTaskTask.ContinueWith(t =>
                            {
                                double toolkitLength = (DateTime.UtcNow - toolkitStart).TotalSeconds;
                                // Cancellation and faults are checked before t.Result, because
                                // reading Result on such a task would throw inside the
                                // continuation.
                                if (t.IsCanceled)
                                {
                                    log4ga.Warn($"Toolkit task was cancelled: messageId={messageId}, command={occcontrol}, parameters={information}");
                                    processRemoteActionResult(messageId, containerGuid, senderGuid, false, "toolkittasktriggered: Task was cancelled");
                                    return;
                                }
                                if (t.IsFaulted)
                                {
                                    log4ga.Error($"Toolkit task faulted: messageId={messageId}, command={occcontrol}, parameters={information}", t.Exception);
                                    processRemoteActionResult(messageId, containerGuid, senderGuid, false, "toolkittasktriggered: Exception thrown: " + t.Exception.GetBaseException().Message);
                                    return;
                                }
                                var (taskSuccess, taskMessage) = t.Result;
                                JArray taskData = null;
                                try
                                {
                                    // The task message becomes the reply's data array. "[1,2]" is
                                    // used as is, {"a":1} becomes [{"a":1}], and plain text such
                                    // as done, which is not JSON, becomes ["done"] via the
                                    // JsonReaderException branch.
                                    JToken token = JToken.Parse(taskMessage);
                                    taskData = token as JArray ?? new JArray(token);
                                }
                                catch (JsonReaderException)
                                {
                                    taskData = new JArray(new JValue(taskMessage));
                                }
                                catch (Exception ex)
                                {
                                    // Any other parse failure leaves taskData null, so the
                                    // overload without data is used below.
                                    log4ga.Error("Unexpected error while parsing toolkit task result: messageId=" + messageId + ", containerGuid=" + containerGuid + ", senderGuid=" + senderGuid + ", message=" + taskMessage, ex);
                                }
                                log4ga.Info($"Toolkit task execution time: {toolkitLength:F2} seconds. Success: {taskSuccess}, message: toolkittasktriggered: {taskMessage}");
                                log4ga.Debug($"ToolkitTask finished. messageId={messageId}, containerGuid={containerGuid}, senderGuid={senderGuid}, command={info.Command}, parameters={JsonConvert.SerializeObject(info.Parameters)}, success={taskSuccess}, resultMessage={taskMessage}, duration={toolkitLength:F2}s");
                                log4ga.Debug($"toolkittasktriggered: messageId={messageId}, containerGuid={containerGuid}, senderGuid={senderGuid}, success={taskSuccess}, msg={taskMessage}, data={taskData?.ToString() ?? "null"}");
                                
                                if (taskData != null)
                                {
                                    processRemoteActionResult(messageId, containerGuid, senderGuid, taskSuccess, "toolkittasktriggered: " + taskMessage, taskData);
                                }
                                else
                                {
                                    processRemoteActionResult(messageId, containerGuid, senderGuid, taskSuccess, "toolkittasktriggered: " + taskMessage);
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            // Catches failures before the continuation is attached, such as bad
                            // JSON in information or an exception thrown synchronously by
                            // executeToolkit.
                            log4ga.Error(
                                $"Error executing toolkit task: messageId={messageId}, command={occcontrol}, parameters={information}",
                                ex
                            );
                            processRemoteActionResult(messageId, containerGuid, senderGuid, false, "toolkittasktriggered: Exception thrown: " + ex.Message);
                        }
                        break;
                    }
                default:
                    {
                        log4ga.InfoFormat("no occ control found: {0}", occcontrol);
                        processRemoteActionResult(messageId, containerGuid, senderGuid, false, "controlnotfound");
                        break;
                    }
            }
        }

        /// <summary>
        /// Blocks the calling thread and polls once per second until execInfo.HasResult. Every 20th
        /// poll, about every 20 seconds, it sends a keepalive for messageId. The do-while always
        /// sleeps at least one second, even if the result is already there.
        /// </summary>
        private void waitForRemoteExecutionResult(string messageId, string containerGuid, string senderGuid, IExecutionInformation execInfo)
        {
            int keepalive = 0;
            do
            {
                keepalive++;
                Thread.Sleep(1000);
                if (keepalive % 20 == 0)
                {
                    this.keepRemoteActionAlive(messageId, containerGuid, senderGuid);
                }
            } while (!execInfo.HasResult);
        }

        /// <summary>
        /// Creates an agent through AgentFactory or updates the one already registered under
        /// agent.id, then restarts it only when something relevant changed. Returns null when the
        /// factory cannot build the agent type; the agent is added to agentsActive only after that
        /// check.
        /// </summary>
        public GenericAgent createAgent(AgentData agent)
        {
            log4ga.Info("createAgent called");
            log4ga.InfoFormat("name: {0}; id: {1}", agent.name, agent.id);
            var agentSettings = new Dictionary<string, string>();
            if (agent.agentSettings != null)
            {
                foreach (var setting in agent.agentSettings)
                {
                    // Dictionary.Add throws on a repeated key, so duplicate setting keys in
                    // AgentData make createAgent throw.
                    agentSettings.Add(setting.key, setting.value);
                }
            }

            GenericAgent ga;
            int randomIntervalOffset = 0;
            bool needRestart = false;
            if (agentsActive.ContainsKey(agent.id))
            {
                log4ga.InfoFormat("update agent {0} on container {1}", agent.id, agent.containerId);
                ga = agentsActive[agent.id];
            }
            else
            {
                log4ga.InfoFormat("create agent {0} on container {1}", agent.id, agent.containerId);
                ga = AgentFactory.Instance.createAgent(agent.agentType, agent.id, bk.ContainerId, this);
                if (ga is null)
                {
                    return null;
                }
                // The same handler is attached to the success, failed and force-failed finish
                // events; the event arguments carry the error flags that tell them apart.
                ga.ExecuteSuccessFinishEvent += new ExecuteFinishEventHandler<ExecuteEventArgs>(ga_ExecuteFinishEvent);
                ga.ExecuteFailedFinishEvent += new ExecuteFinishEventHandler<ExecuteEventArgs>(ga_ExecuteFinishEvent);
                ga.ExecuteForceFailedFinishEvent += new ExecuteFinishEventHandler<ExecuteEventArgs>(ga_ExecuteFinishEvent);
                agentsActive.TryAdd(agent.id, ga);
                // New agents get a start offset of 0 to 9900 in steps of 100, for example Next
                // returning 37 gives 3700. This spreads agents created together; updated agents
                // keep an offset of 0.
                randomIntervalOffset = new Random().Next(0, 100);
                randomIntervalOffset *= 100;
                // A newly created agent is always started, whatever the comparisons below find.
                needRestart = true;
            }
            ga.Name = agent.name;
            ga.Description = agent.description;

            foreach (var entry in agentSettings)
            {
                // Only keys in the new settings are compared. A restart is needed when a key is
                // new or its value changed, while a key present only in the old parameters does
                // not by itself set needRestart.
                if (ga.Parameter == null || !ga.Parameter.ContainsKey(entry.Key) || ga.Parameter[entry.Key] != entry.Value)
                {
                    needRestart = true;
                    break;
                }
            }
            ga.Parameter = agentSettings;
            TimeSpan pauseStart;
            // A pause time that fails to parse leaves TimeSpan.Zero, and that value is compared
            // and stored like any other.
            TimeSpan.TryParse(agent.pauseStart, out pauseStart);
            TimeSpan pauseStop;
            TimeSpan.TryParse(agent.pauseStop, out pauseStop);
            if (pauseStart.Ticks != ga.PauseStart.Ticks)
            {
                needRestart = true;
            }
            if (pauseStop.Ticks != ga.PauseStop.Ticks)
            {
                needRestart = true;
            }
            ga.PauseStart = pauseStart;
            ga.PauseStop = pauseStop;

            JArray pause;
            try
            {
                // A pause string that is missing or not a JSON array falls back to an empty array
                // instead of failing the update.
                pause = JArray.Parse(agent.pause);
            }
            catch
            {
                pause = new JArray();
            }
            ga.Pause = pause;
            // The interval is compared before restart receives agent.repeatInterval, so a changed
            // interval takes effect through that restart.
            if (ga.Interval != agent.repeatInterval)
            {
                needRestart = true;
            }
            if (needRestart)
            {
                log4ga.Info("agent has changed and will be restarted");
                ga.restart(randomIntervalOffset, agent.repeatInterval);
            }
            else
            {
                log4ga.Info("agent has not changed");
            }
            return ga;
        }

        /// <summary>
        /// Stops the agent only if it is in runningInterval, then removes it from agentsActive by
        /// its Guid. Removing an agent that is not in the map is a no-op.
        /// </summary>
        protected void removeAgent(GenericAgent genericAgent)
        {
            if (genericAgent.State == AgentState.runningInterval)
            {
                genericAgent.stop();
            }
            agentsActive.TryRemove(genericAgent.Guid, out _);
            log4ga.InfoFormat("agent {0} removed", genericAgent.Name);
        }

        protected void restartAgent(GenericAgent agent)
        {
            try
            {
                // Restarts with the agent's current interval and no random offset. Errors are
                // logged and not rethrown, so a failed restart still leads to the success reply in
                // SERVERINSTANCE_REFRESHED.
                agent.restart(agent.Interval);
                log4ga.DebugFormat("agent {0} restart with interval {1}", agent.Name, agent.Interval);
            }
            catch
            {
                log4ga.ErrorFormat("agent {0} restart with interval {1}", agent.Name, agent.Interval);
            }
        }

        protected void restartContainer()
        {
            try
            {
                // Only records a restart-now request in the revive file; this method does not stop
                // or restart the service.
                ReviveFileWriter.Instance.setNow(true);
            }
            catch (Exception ex)
            {
                log4ga.Error("Have not been able to write restart information", ex);
            }
        }

        /// <summary>
        /// Maps the result state to the error flags: the three failed states set error,
        /// failedForceAlarm also sets forceError, and every other state sends neither. While
        /// killFlag is set, nothing is saved or sent.
        /// </summary>
        public virtual void sendResult(QuaneVex.DataTypes.Agents.Result result)
        {
            if (!killFlag)
            {
                bool error = false;
                bool forceError = false;
                switch (result.State)
                {
                    case ResultState.failedAlarm:
                    case ResultState.failedWarning:
                    case ResultState.failedEscalating:
                        error = true;
                        break;
                    case ResultState.failedForceAlarm:
                        error = true;
                        forceError = true;
                        break;
                }
                if (result.MeasurementValues != null)
                {
                    // Measurements are written before the notification, and results without
                    // measurement values skip the database.
                    measurementDB.saveMeasurementValues(result.AgentId, error ? 1 : 0, DateTime.UtcNow, result.MeasurementValues);
                }
                this.ga_sendNotify(result.AgentId, result.Message, error, forceError, string.Empty, result.ToString(), result.getStateHash(), result.ActionData);
            }
            else
            {
                log4ga.InfoFormat("container {0} not allowed to send notifies", bk.ContainerId);
            }
        }

        /// <summary>
        /// Handler for the three finish events wired in createAgent. It follows the same killFlag,
        /// measurement and notify path as sendResult, but passes empty rsm data, an empty state
        /// hash and empty action data.
        /// </summary>
        [Obsolete]
        protected void ga_ExecuteFinishEvent(object sender, ExecuteEventArgs args)
        {
            if (!killFlag)
            {
                if (args.MeasurementValue != null)
                {
                    measurementDB.saveMeasurementValues(args.AgentId, args.Error ? 1 : 0, DateTime.UtcNow, args.MeasurementValue);
                }
                this.ga_sendNotify(args.AgentId, args.Message, args.Error, args.ForceError, string.Empty, string.Empty, string.Empty, new Dictionary<string, string>());
            }
            else
            {
                log4ga.InfoFormat("container {0} not allowed to send notifies", bk.ContainerId);
            }
        }

        /// <summary>
        /// Container settings from the constructor; ContainerId and ExecutableThumbprints are read
        /// from here.
        /// </summary>
        protected ContainerProperties bk;
        protected bool isMac = false;

        /// <summary>
        /// Returns a fresh copy of the concurrent map on every access, so callers can iterate or
        /// change it without affecting agentsActive.
        /// </summary>
        protected Dictionary<string, GenericAgent> AgentsActive => new Dictionary<string, GenericAgent>(agentsActive);

        /// <summary>
        /// Subclasses stop the service; the shutdown control calls this after setting the revive
        /// file and sending its reply.
        /// </summary>
        public abstract void stopService(string reason);

        public abstract bool restartService(string reason);

        /// <summary>
        /// Subclass transport for agent notifications, fed by sendResult and ga_ExecuteFinishEvent.
        /// </summary>
        protected abstract void ga_sendNotify(string agentId, string message, bool error, bool forceError, string measurementValue, string rsmData, string stateHash, Dictionary<string, string> actionData);

        public OS getOS()
        {
            // Returns OS.win in all cases.
            return OS.win;
        }

        /// <summary>
        /// Error codes compared with the VerifyFileTrust result; unchecked casts let values above
        /// int.MaxValue be stored as negative ints.
        /// </summary>
        private const int CERT_E_REVOCATION_FAILURE = unchecked((int)0x800B010E);
        private const int CRYPT_E_REVOCATION_OFFLINE = unchecked((int)0x80092013);
        private const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);

        /// <summary>
        /// Returns true for a zero result and for the three accepted error codes, and false for any
        /// other code or any exception. Revocation is checked for the whole chain.
        /// </summary>
        private static bool verifyFileTrust(string filepath)
        {
            try
            {
                // The return value is cast unchecked to int so it can be compared with the int
                // constants above.
                int result = unchecked((int)QuaneVex.Crypto.ExecutableValidation.VerifyFileTrust(filepath, QuaneVex.Crypto.ExecutableValidation.WTD_REVOKE_WHOLECHAIN));
                // A revocation list that can't be reached (e.g. no internet) does not count as
                // revoked, and a self-signed certificate is trusted through its thumbprint; a
                // revoked, expired or broken signature still fails.
                return result == 0 || result == CERT_E_REVOCATION_FAILURE || result == CRYPT_E_REVOCATION_OFFLINE
                    || result == CERT_E_UNTRUSTEDROOT;
            }
            catch (Exception) { return false; }
        }

        private X509Certificate loadFromFile(string filepath)
        {
            try
            {
                // Reads the certificate from a file with an embedded Authenticode signature. Any
                // exception yields null, so hasSignature can fall back to parseFromFile.
                return X509Certificate.CreateFromSignedFile(filepath);
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Rebuilds the signing certificate from a script-style "# SIG #" comment block. Lines
        /// between the begin and end markers are stripped of '#', trimmed and joined, and the
        /// joined base64 is decoded into an X509Certificate. Any exception yields null.
        /// </summary>
        private X509Certificate parseFromFile(string filepath)
        {
            try
            {
                string[] allLines = File.ReadAllLines(filepath);
                string startToken = "# SIG # Begin signature block";
                string endToken = "# SIG # End signature block";
                string signature = string.Empty;
                bool sign = false;

                for (int i = 0; i < allLines.Length; ++i)
                {
                    // Lines before the begin marker are skipped, and the begin marker itself is
                    // not collected.
                    if (!sign)
                    {
                        if (allLines[i].Equals(startToken))
                        {
                            sign = true;
                        }
                        continue;
                    }

                    // After the end marker, sign goes false, so later lines are skipped until
                    // another begin marker appears, whose contents would be appended too.
                    if (allLines[i].Equals(endToken))
                    {
                        sign = false;
                        continue;
                    }

                    signature += allLines[i].Replace("#", "").Trim();
                }
                return new X509Certificate(Org.BouncyCastle.Utilities.Encoders.Base64.Decode(signature));
            }
            catch (Exception) { }
            return null;
        }

        public bool executeSignedOnly()
        {
            // Signed-only execution is on when at least one executable thumbprint is configured.
            return bk.ExecutableThumbprints.Length > 0;
        }

        private bool isSameSignature(X509Certificate cert, string thumbprint)
        {
            try
            {
                // Compares the certificate hash with the thumbprint case-insensitively and ignores
                // surrounding spaces; a null thumbprint throws and ends up as false.
                return cert.GetCertHashString().ToLower().Equals(thumbprint.Trim().ToLower());
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// A certificate is read only after verifyFileTrust accepts the file; otherwise cert stays
        /// null and the result is false. The file passes when its certificate hash matches any of
        /// the thumbprints, and an empty array gives false.
        /// </summary>
        public bool hasSignature(string filepath, string[] thumbprints)
        {
            X509Certificate cert = null;
            if (verifyFileTrust(filepath))
            {
                cert = loadFromFile(filepath);
                if (cert == null)
                {
                    cert = parseFromFile(filepath);
                }
            }
            if (cert == null)
            {
                log4ga.Debug(string.Format("file {0} does not have a signature", filepath));
                return false;
            }
            bool hasSignature = false;
            foreach (string thumbprint in thumbprints)
            {
                // With |= every thumbprint is compared, even after a match.
                hasSignature |= isSameSignature(cert, thumbprint);
            }
            return hasSignature;
        }

        public virtual bool isSignedAndValidFile(string filepath)
        {
            // Copies the configured thumbprints and adds OWN_THUMBPRINT, so the stored
            // configuration itself is not changed.
            var thumbprints = bk.ExecutableThumbprints.ToList();
            thumbprints.Add(OWN_THUMBPRINT);
            return hasSignature(filepath, thumbprints.ToArray());
        }

        /// <summary>
        /// Returns at once and keeps the message alive on a thread-pool thread. Every 20th
        /// one-second poll it sends a keepalive until remoteData.HasFinished turns true, and the
        /// loop does not end before that.
        /// </summary>
        public void ackMessageProcessing(string messageId, string senderId, RemoteData remoteData)
        {
            ThreadPool.QueueUserWorkItem(a =>
            {
                int keepalive = 0;
                do
                {
                    keepalive++;
                    Thread.Sleep(1000);
                    if (keepalive % 20 == 0)
                    {
                        this.keepRemoteActionAlive(messageId, bk.ContainerId, senderId);
                        log4ga.DebugFormat("keeping message alive: {0}", messageId);
                    }
                } while (!remoteData.HasFinished);

                log4ga.DebugFormat("remote message has finished: {0}", messageId);
            });
        }

        public virtual void download(string url, TimeSpan cacheFor = new TimeSpan(), Action<string> done = null, Action<Exception> fail = null, Action next = null)
        {
            string filedepotPath;
            try
            {
                // Any exception from the subclass's findFiledepot is logged and turns into a null
                // depot path, so the download still runs.
                filedepotPath = this.findFiledepot();
            }
            catch (Exception)
            {
                log4ga.Info("No file depot found");
                filedepotPath = null;
            }

            // FileDownload receives the depot path (possibly null) along with the caching time and
            // callbacks.
            FileDownload.Instance.download(url, cacheFor, done, fail, next, filedepotPath);
        }

        public void downloadDirect(string url, Action<string> done, Action<Exception> fail = null, Action next = null)
        {
            // Skips the file depot lookup and uses FileDownload's default cache duration.
            FileDownload.Instance.download(url, done: done, fail: fail, next: next);
        }

        public abstract void sendCleanShutdown(string containerId);

        public abstract bool sendMeasurements(string measurementsJSON);

        public abstract string sendOCCMessage(HttpRequest req);

        public abstract string sendHttpMessage(HttpRequest req);

        /// <summary>
        /// Defaults to the machine name; subclasses may override it.
        /// </summary>
        public virtual string Name => MachineName;

        public abstract string findFiledepot();

        public abstract string getProxyData();

        public string MachineName => System.Environment.MachineName;

        /// <summary>
        /// Sent for long-running remote actions, about every 20 seconds, by
        /// waitForRemoteExecutionResult, ackMessageProcessing and the toolkit ACK loop.
        /// </summary>
        protected abstract void keepRemoteActionAlive(string messageId, string containerGuid, string senderGuid);

        /// <summary>
        /// Produces and sends the reply for the information, drives, services and processes
        /// controls; no separate result is sent on success.
        /// </summary>
        protected abstract void processGetRemoteInformation(string messageId, GenericAgent ga, string information, string containerId, string senderGuid);

        /// <summary>
        /// Reply without a data array; used for plain success and error codes such as
        /// "agentnotfound" and "genericerror".
        /// </summary>
        protected abstract void processRemoteActionResult(string messageId, string containerGuid, string senderGuid, bool success, string msg);

        /// <summary>
        /// Reply with a data array, used for remote execution results and parsed toolkit output.
        /// </summary>
        protected abstract void processRemoteActionResult(string messageId, string containerGuid, string senderGuid, bool success, string msg, JArray data);

        /// <summary>
        /// Read-only view of killFlag, which blocks sendResult and ga_ExecuteFinishEvent from
        /// saving or notifying while it is set.
        /// </summary>
        public bool KillFlag { get { return killFlag; } }

        /// <summary>
        /// Set only by subclasses; nothing in this class assigns it.
        /// </summary>
        protected bool killFlag;

        /// <summary>
        /// Read from the OsInformation singleton on each access.
        /// </summary>
        public static int Version => OsInformation.Instance.SeVersion;

        #region PowerShellImplementation

        /// <summary>
        /// Subclasses end a PowerShell process of the given shell type that matches the init
        /// arguments.
        /// </summary>
        public abstract bool KillPowerShell(PSInitArgs initArgs, ShellType type);

        /// <summary>
        /// Enqueue powershell script 
        /// </summary>
        /// <param name="agentID">AgentID who initated the call</param>
        /// <param name="scriptFile">Script as a byte array</param>
        /// <param name="scriptArgs">Arguments for the powershell script</param>
        /// <param name="initArgs">Arguments for the powershell process</param>
        /// <param name="type">Type of the Powershell shell</param>
        /// <param name="result">PowershellResult</param>
        /// <returns></returns>
        public abstract PSResult EnqueuePowerShell(string agentID,
            byte[] scriptFile, Dictionary<string, object> scriptArgs, PSInitArgs initArgs, ShellType type, PSResult result);

        /// <summary>
        /// Directly runs powershell script
        /// </summary>
        /// <param name="agentID">AgentID who initated the call</param>
        /// <param name="scriptFile">Script as a byte array</param>
        /// <param name="scriptArgs">Arguments for the powershell script</param>
        /// <param name="result">PowershellResult</param>
        /// <returns></returns>
        public abstract PSResult DirectPowerShell(string agentID,
            byte[] scriptFile, Dictionary<string, object> scriptArgs, PSResult result);

        /// <summary>
        /// Overload of DirectPowerShell with a useV2 flag, which the subclass interprets.
        /// </summary>
        public abstract PSResult DirectPowerShell(string agentID,
        byte[] scriptFile, Dictionary<string, object> scriptArgs, bool useV2, PSResult result);

        #endregion

        /// <summary>
        /// Trigger query of messages from syslog-service with basic filter available.
        /// </summary>
        /// <param name="sourceName">Terminal name, eg PC001</param>
        /// <param name="source">Which device the syslog message is from, eg 10.0.0.23 </param>
        /// <param name="timePeriodInDays">Between NOW and timeperiod defined / [d]ays</param>
        /// <param name="messageKeywords">filter based on word contains</param>
        /// <param name="explicitMessageCompare">use keyword as an "Contains Word" filter </param>
        /// <param name="priorityList">To filter by integer: Facility * 8 + Severity</param>
        /// <param name="facilityList">To filter by integer: </param>
        /// <param name="severityList">To filter by integer: </param>
        /// <returns></returns>
        public abstract List<ISyslogMessage> syslogQuery(string sourceName, string source, TimeSpan timePeriodInDays, List<string> messageKeywords, bool explicitMessageCompare, List<int> priorityList, List<int> facilityList, List<int> severityList);

        /// <summary>
        /// Total count of syslog messages held by the subclass's syslog service.
        /// </summary>
        public abstract int getSyslogTotalMessageCount();
        public abstract List<ISyslogMessage> getLast5SyslogMessages();
        /// <summary>
        /// REST helpers that take either a key/value dictionary or an arbitrary object as the
        /// request data; results come back as IRestResult.
        /// </summary>
        public abstract IRestResult restPost(string url, Dictionary<string, object> data);
        public abstract IRestResult restPut(string url, Dictionary<string, object> data);
        public abstract IRestResult restGet(string url, Dictionary<string, object> data);
        public abstract IRestResult restPost(string url, object data);
        public abstract IRestResult restPut(string url, object data);
        public abstract IRestResult restGet(string url, object data);
        /// <summary>
        /// Starts a patch run; the subclass decides how.
        /// </summary>
        public abstract void triggerPatchRun();
    }
}
