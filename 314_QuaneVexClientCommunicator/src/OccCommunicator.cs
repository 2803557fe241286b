/*
 * Wraps the cloud connection for one container. REST calls go through the injected RestDispatcher
 * to the Config URL, and two settings reads use direct HTTPMessage requests with a time-based
 * hash. Queued notifications and measurements go through the QueueCommunicator singleton, and
 * remote-action replies and heartbeats go through the PushCommunicator singleton. Both singletons
 * are bound only when connect runs, so connect must come before any method that sends through
 * them. The constructor registers the instance with the StateManager, and Dispose unregisters it.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Interfaces;
using log4net;
using QuaneVex.DataTypes.Domain;
using Newtonsoft.Json;
using QuaneVex.DataTypes.RPC;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Communicator.Message;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.ApplicationState;

namespace QuaneVex.Client.Communicator
{
    public class OccCommunicator : QuaneVex.Interfaces.ApplicationState.IApplicationStateProvider, IDisposable
    {
        #region private fields
        private static readonly ILog log4 = LogManager.GetLogger(typeof(OccCommunicator));
        
        /// <summary>
        /// Supplies the Config, Queue and Push base URLs used by every request this class builds.
        /// </summary>
        private ICloudUrls cloudUrls;
        private ContainerProperties containerProperties;
        /// <summary>
        /// Set only by forceReconnect, so it stays null until connect has run.
        /// </summary>
        private QueueCommunicator queueCom;
        private PushCommunicator pushCom;

        private Client.Communicator.Rest.RestDispatcher dispatcher;

        #endregion private fields

        #region constructor

        /// <summary>
        /// Derives all three base URLs from the master properties through OccRestUrls and then
        /// delegates to the main constructor.
        /// </summary>
        public OccCommunicator(MasterContainerProperties properties, Client.Communicator.Rest.RestDispatcher RestDispatcher)
            : this(new OccRestUrls(properties), properties, RestDispatcher)
        {
        }

        /// <summary>
        /// Reused by every getState call, which refills its three entries with freshly read values
        /// each time.
        /// </summary>
        private readonly StateSection state = new StateSection("Cloud connection");
        public OccCommunicator(ICloudUrls cloudUrls, ContainerProperties properties, Client.Communicator.Rest.RestDispatcher dispatcher)
        {
            // Paired with the unregister call in Dispose, so each instance that is constructed
            // should be disposed to leave the StateManager.
            QuaneVex.ApplicationState.StateManager.Instance.register(this);
            this.dispatcher = dispatcher;
            this.cloudUrls = cloudUrls;
            containerProperties = properties;
            log4.Info("finished communicator creation");
        }
        #endregion constructor

        #region methods

        /// <summary>
        /// start the connection to queue and push server
        /// </summary>
        /// <param name="pushTimeout">how long should the push connection stay open [s]</param>
        public void connect(int pushTimeout)
        {
            forceReconnect(pushTimeout);
        }

        /// <summary>
        /// Reconnects both channels unconditionally with the current URLs and credentials, and
        /// ignores both connect results.
        /// </summary>
        private void forceReconnect(int pushTimeout)
        {
            // Both fields point to process-wide singletons, so connecting any OccCommunicator
            // reconfigures the same queue and push instances that every other caller uses.
            this.queueCom = QueueCommunicator.Instance;
            this.pushCom = PushCommunicator.Instance;
            
            queueCom.connect(cloudUrls.Queue, containerProperties.ContainerId, containerProperties.CustomerNr, containerProperties.SecretKey, dispatcher);
            // The push timeout is used only here, where it is packed into the connection info
            // together with the push URL and the same credentials as the queue.
            pushCom.connect(new Push.PushConnectionInfo(cloudUrls.Push, containerProperties.CustomerNr, 
                                                        containerProperties.SecretKey, containerProperties.ContainerId, pushTimeout), dispatcher);
        }

        /// <summary>
        /// register the container and get a container id assigned
        /// </summary>
        /// <returns>the container id of this container or failed that string.Empty</returns>
        public string registerContainer(string parentGuid, ContainerInfo containerInfo)
        {
            Dictionary<string, object> req = new Dictionary<string, object>();
            req.Add("customerId", containerProperties.CustomerNr);
            // A null or empty parent guid registers this container as the connector itself. Any
            // other value registers it as a child of that parent.
            req.Add("isOccConnector", string.IsNullOrEmpty(parentGuid));
            req.Add("parentId", parentGuid);
            req.Add("name", containerInfo.name);
            // These lines run before the try block, so a null containerInfo or a null extended
            // object throws to the caller instead of returning an empty string.
            req.Add("machineName", containerInfo.extended.Name);
            req.Add("isServer", containerInfo.extended.IsServer);
            req.Add("isVm", containerInfo.extended.IsVm);
            // Shutdown alerting is requested exactly when the machine reports itself as a server.
            req.Add("alertShutdown", containerInfo.extended.IsServer);
            req.Add("ip", containerInfo.extended.Ip);
            req.Add("macAddresses", containerInfo.extended.MacAddresses);
            req.Add("publicIp", containerInfo.extended.PublicIp);
            req.Add("publicKey", containerInfo.extended.PublicKey);
            req.Add("osName", containerInfo.extended.OsName);
            req.Add("osVersion", containerInfo.extended.OsVersion);
            req.Add("osServicePack", containerInfo.extended.OsServicePack);
            req.Add("numberOfProcessors", containerInfo.extended.NumberOfProcessors);
            req.Add("totalRam", containerInfo.extended.TotalRam);
            req.Add("architecture", containerInfo.extended.Architecture);
            req.Add("dotNetVersions", containerInfo.extended.DotNetVersions);
            req.Add("pcvisitId", containerInfo.extended.PcvisitId);
            req.Add("lastBootUpTime", containerInfo.extended.LastBootUpTime);
            req.Add("seVersion", containerInfo.extended.SeVersion);
            req.Add("lastRebootInfo", containerInfo.extended.LastRebootInfo);

            try
            {
                // Any exception from the POST is caught below along with the deliberate throw, and
                // every failure path ends with an empty id.
                var res = this.dispatcher.post(this.cloudUrls.Config, "/2/container", req, true);
                // Success needs both an OK status and a non-empty "id" in the JSON body. An OK
                // response without an id is treated as a failure, and its body becomes the logged
                // exception message.
                if (res.IsOK &&
                    !string.IsNullOrEmpty((string)res.Json["id"]))
                {
                    return (string)res.Json["id"];
                }
                throw new Exception(res.Body);
            }
            catch (Exception e)
            {
                log4.Error("register container request error", e);
                return string.Empty;
            }
        }

        /// <summary>
        /// notify gui that agent has an error
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="error">is there an error</param>
        /// <param name="message">error message</param>
        public void notifyGuiAboutAgentError(string guid, bool error, bool forceError, string message, string measurementValue, string rsmData, string stateHash)
        {
            log4.InfoFormat("agent {0} call error {1}", guid, error);
            log4.Debug(message);
            // A guid of "0" is logged but never sent to the queue.
            if (guid == "0")
                return;


            QueueMessage msg = new NotifyMessage(
                containerProperties.CustomerNr,
                guid,
                error,
                forceError,
                message,
                measurementValue,
                rsmData,
                stateHash
              );

            // If connect has not run, queueCom is null. The resulting exception is caught and
            // logged here, like any send failure.
            try
            {
                this.queueCom.send(msg);
            }
            catch (Exception e)
            {
                log4.Error(@"haven't been able to send message queue", e);
            }
        }

        /// <summary>
        /// update the container information
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="error">is there an error</param>
        /// <param name="message">error message</param>
        public void notifyGuiAboutContainerError(string guid, bool error, string message)
        {
            notifyGuiAboutContainerError(guid, error, message, null);
        }

        /// <summary>
        /// A null containerInfo returns before any request is made.
        /// </summary>
        public void notifyGuiAboutContainerError(string guid, bool error, string message, ExtendedContainerInfo containerInfo)
        {
            if (containerInfo == null)
                return;

            Dictionary<string, object> req = new Dictionary<string, object>();
            req.Add("machineName", containerInfo.Name);
            req.Add("ip", containerInfo.Ip);
            req.Add("macAddresses", containerInfo.MacAddresses);
            req.Add("publicIp", containerInfo.PublicIp);
            req.Add("isServer", containerInfo.IsServer);
            req.Add("isVm", containerInfo.IsVm);
            req.Add("osName", containerInfo.OsName);
            req.Add("osVersion", containerInfo.OsVersion);
            req.Add("osServicePack", containerInfo.OsServicePack);
            req.Add("numberOfProcessors",containerInfo.NumberOfProcessors);
            req.Add("totalRam", containerInfo.TotalRam);
            req.Add("architecture", containerInfo.Architecture);
            req.Add("dotNetVersions", containerInfo.DotNetVersions);
            req.Add("lastBootUpTime", containerInfo.LastBootUpTime);
            req.Add("seVersion", containerInfo.SeVersion);
            req.Add("pcvisitId", containerInfo.PcvisitId);
            req.Add("publicKey", containerInfo.PublicKey);
            req.Add("lastRebootInfo", containerInfo.LastRebootInfo);

            // Sends the machine details with a PUT to the container resource named by guid. The
            // request result is not inspected.
            this.dispatcher.put(this.cloudUrls.Config, string.Format("/2/container/{0}", guid), req, true);
        }

        public void sendRemoteInformation(string messageId, string containerId, string agentId, string information)
        {
            log4.InfoFormat("container {0} send remote information for agent {1} to occ", containerId, agentId);
            // A container id of "0" skips the push reply after the log line. The same rule applies
            // in sendRemoteActionResult.
            if (containerId == "0")
                return;

            // Remote information is always reported as a success with an empty message. The
            // information string travels as the result data.
            pushCom.Push.remoteResult(messageId, agentId, true, string.Empty, information);
            
        }

        /// <summary>
        /// send a keep alive message for remote actions
        /// </summary>
        /// <param name="messageId">the id of the received message (meanwhile gui message)</param>
        /// <param name="containerId">the container we are running in</param>
        public void keepRemoteActionAlive(string messageId, string containerId, string senderId)
        {
            // Sends a push ack for the message to the sender, with no "0" container check. This
            // needs connect to have run so pushCom is set.
            pushCom.Push.ack(messageId, senderId);
        }

        /// <summary>
        /// sends the remote action result for non-data gathering actions
        /// </summary>
        /// <param name="messageId"></param>
        /// <param name="containerId"></param>
        /// <param name="senderId"></param>
        /// <param name="success"></param>
        /// <param name="msg"></param>
        public void sendRemoteActionResult(string messageId, string containerId, string senderId, bool success, string msg)
        {
            // Passes "[]", an empty JSON array, as the data for actions that gather nothing.
            sendRemoteActionResult(messageId, containerId, senderId, success, msg, "[]");
        }

        /// <summary>
        /// sends the remote action result for data gathering actions
        /// </summary>
        /// <param name="messageId"></param>
        /// <param name="containerId"></param>
        /// <param name="senderId"></param>
        /// <param name="success"></param>
        /// <param name="msg"></param>
        /// <param name="data"></param>
        public void sendRemoteActionResult(string messageId, string containerId, string senderId, bool success, string msg, string data)
        {
            log4.InfoFormat("container {0} send remote action result for senderId {1} to occ", containerId, senderId);
            if (containerId == "0")
                return;

            pushCom.Push.remoteResult(messageId, senderId, success, msg, data);
        }

        /// <summary>
        ///  send a heartbeat message for containerId to occ
        /// </summary>
        /// <param name="containerId"></param>
        public void sendHeartbeat(Object containerId)
        {
            // A null containerId throws here before the push check.
            string cId = containerId.ToString();
            // The heartbeat is skipped while no push client exists. If connect has not run, the
            // PushCommunicator property itself returns null.
            if (this.PushCommunicator.Push != null)
            {
                this.PushCommunicator.Push.heartbeat(cId);
            }
        }

        /// <summary>
        /// read settings of this container
        /// </summary>
        /// <param name="containerId">id of container we will get the setting for</param>
        public String readContainerSettings(string containerId)
        {
            log4.DebugFormat("read container settings for container {0}", containerId);
            // One timestamp feeds both the hash and the time parameter, so the hash and the ticks
            // sent describe the same instant.
            DateTime d = DateTime.Now;

            // Builds the full request URL by appending the query to the Config base URL. The hash
            // comes from MD5Hash.MD5 over the timestamp, the customer number and the secret key.
            QuaneVex.Client.Communicator.Message.HTTPMessage hTTPMessage = new QuaneVex.Client.Communicator.Message.HTTPMessage(
                    cloudUrls.Config + "masterServerController.action?method=readContainerSettings&customer=" + containerProperties.CustomerNr.ToString() + "&containerId=" + containerId + "&hash=" +
                    QuaneVex.Utilities.MD5Hash.MD5(d, containerProperties.CustomerNr, containerProperties.SecretKey) + "&time=" +
                    d.Ticks.ToString());
            log4.DebugFormat("request container settings: {0}", containerId);
            try
            {
                // Returns the raw response text, or null after logging any exception.
                return hTTPMessage.send();
            }
            catch (Exception e)
            {
                log4.Error(e);
                return null;
            }
        }

        /// <summary>
        /// read the settings of one agent (json formatted data)
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public String readAgentSettings(string guid)
        {
            log4.DebugFormat("read agent settings for agent {0}", guid);
            DateTime d = DateTime.Now;

            // Same hashed-query scheme as readContainerSettings, but the agent id is sent and the
            // result is one agent's JSON settings text.
            QuaneVex.Client.Communicator.Message.HTTPMessage hTTPMessage = new QuaneVex.Client.Communicator.Message.HTTPMessage(
                    cloudUrls.Config + "masterServerController.action?method=readAgentSettings&customer=" + containerProperties.CustomerNr.ToString() + "&agentId=" + guid + "&hash=" +
                    QuaneVex.Utilities.MD5Hash.MD5(d, containerProperties.CustomerNr, containerProperties.SecretKey) + "&time=" +
                    d.Ticks.ToString());
            try
            {
                return hTTPMessage.send();
            }
            catch (Exception e)
            {
                log4.Error(e);
                return null;
            }
        }

        /// <summary>
        /// read the agents of the container with containerId as json
        /// </summary>
        /// <param name="containerId"></param>
        public JArray readJsonAgents(string containerId)
        {
            log4.DebugFormat("read json container agents for container {0}", containerId);

            // Returns the response parsed as a JSON array on success. On failure it logs the
            // status and body and returns null, which callers must handle.
            var res = this.dispatcher.get(this.cloudUrls.Config, string.Format("/2/container/{0}", containerId));
            if (res.IsOK)
            {
                return res.JsonArray;
            }
            else
            {
                log4.ErrorFormat("{0}: {1}", res.HttpStatus, res.Body);
            }

            return null;
        }

        public JArray readJsonAgents(string containerId, string agentId)
        {
            log4.DebugFormat("read json container agents for container {0} and agent {1}", containerId, agentId);

            var res = this.dispatcher.get(this.cloudUrls.Config, string.Format("/2/container/{0}/agent/{1}", containerId, agentId));
            if (res.IsOK)
            {
                // Wraps the single agent object in a one-element array so both overloads return
                // the same shape.
                JArray arr = new JArray();
                arr.Add(res.Json);
                return arr;
            }
            else
            {
                log4.ErrorFormat("{0}: {1}", res.HttpStatus, res.Body);
            }

            return null;
        }

        public JObject readSettings(string containerId)
        {
            // Returns the settings object on success, or null after logging the status and body.
            var res = this.dispatcher.get(this.cloudUrls.Config, string.Format("/2/container/{0}/settings", containerId), null, true);
            log4.DebugFormat("read json container settings for container {0}", containerId);
            if (res.IsOK)
            {
                return res.Json;
            }
            else
            {
                log4.ErrorFormat("{0}: {1}", res.HttpStatus, res.Body);
            }

            return null;
        }

        /// <summary>
        /// read the attributes of the customer like tariff
        /// </summary>
        /// <returns></returns>
        public JObject readCustomerInfo()
        {
            var res = this.dispatcher.get(this.cloudUrls.Config, "/2/customer");
            if (res.IsOK)
            {
                // Returns null both on failure and when "customer" is missing or is not a JSON
                // object, because of the as-cast.
                return res.Json["customer"] as JObject;
            }
            else
            {
                log4.ErrorFormat("read customer info failed: {0}: {1}", res.HttpStatus, res.Body);
            }
            return null;
        }

        /// <summary>
        /// send measurements to occ
        /// </summary>
        /// <param name="measurementsJSON"></param>
        public bool sendMeasurements(string measurementsJSON)
        {
            log4.Debug("call send measurements to occ");
            // QueueCommunicator.send always returns true, so true here only means the measurement
            // was queued and a send attempt started, not that it was delivered.
            return this.queueCom.send(new QueueMessage("measurement", measurementsJSON));
        }

        public bool sendCleanShutdown(string containerId)
        {
            log4.Debug("call send clean shutdown to occ");
            // The POST result is not inspected, and the method returns true whatever the outcome.
            var res = this.dispatcher.post(this.cloudUrls.Config, string.Format("/2/container/{0}/sendCleanShutdown", containerId), null, true);
            return true;
        }

        public bool sendPushConnected(string containerId, bool connected)
        {
            return true;
        }


        /// <summary>
        /// upload shadows to occ
        /// </summary>
        /// <returns></returns>
        public bool uploadShadows(string containerId, string shadows)
        {
            log4.InfoFormat("shadows to upload for {0}", containerId);

            Dictionary<string, object> req = new Dictionary<string, object>();
            req.Add("containerId", containerId);
            req.Add("shadows", shadows);

            // Shadows are posted as a string field beside the container id to a differently
            // versioned path, and the result is reduced to the OK flag.
            var res = this.dispatcher.post(this.cloudUrls.Config, "/0.1/shadow", req, true);
            return res.IsOK;
        }


        /// <summary>
        /// upload inventory to occ
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="inventoryData"></param>
        /// <param name="isChangeset"></param>
        /// <returns></returns>
        public bool uploadInventory(string containerId, JObject inventoryData, bool isChangeset)
        {
            log4.InfoFormat("inventory upload for {0}", containerId);

            IRestResult res;
            Dictionary<string, object> req = new Dictionary<string, object>();
            req.Add("containerId", containerId);
            // A changeset is applied with a PUT, while a full inventory is sent with a POST. Both
            // go to the same inventory path, and the payload uses a different key in each case.
            if (isChangeset)
            {
                log4.Info("will upload an inventory changeset");
                req.Add("changeset", inventoryData);
                res = this.dispatcher.put(this.cloudUrls.Config, string.Format("/2/container/{0}/inventory", containerId), req, true);
            }
            else
            {
                req.Add("inventory", inventoryData);
                res = this.dispatcher.post(this.cloudUrls.Config, string.Format("/2/container/{0}/inventory", containerId), req, true);
            }
            return res.IsOK;
        }

        public QuaneVex.Interfaces.ApplicationState.IApplicationStateSection[] getState()
        {
            // Reading IsHTTPSPossible makes a live HTTP request, so every getState call does
            // network I/O. The other two entries only read current state.
            this.state.addEntry("Config connected", this.IsHTTPSPossible);
            this.state.addEntry("Push connected", this.IsPushConnected);
            this.state.addEntry("Queue connected", this.IsQueuePossible);
            return new QuaneVex.Interfaces.ApplicationState.IApplicationStateSection[] { this.state };
        }

        public void Dispose()
        {
            // Only removes the StateManager registration. The shared queue and push singletons
            // stay connected.
            QuaneVex.ApplicationState.StateManager.Instance.unregister(this);
        }
        #endregion methods

        #region properties

        public bool IsPushConnected
        {
            get
            {
                try
                {
                    // Any exception is logged and reported as not connected, including the case
                    // where pushCom is still null because connect has not run.
                    bool pushcon = this.pushCom.IsConnected;
                    return pushcon;
                }
                catch (Exception e)
                {
                    log4.Error(e);
                    return false;
                }
            }
        }

        public bool IsHTTPSPossible
        {
            get
            {
                //test https connection
                try
                {
                    // Probes the Config base URL with a plain request. Reaching the server counts
                    // as possible whatever the response content is, and any exception counts as
                    // not possible.
                    HTTPMessage httpgetmess = new HTTPMessage(cloudUrls.Config);
                    httpgetmess.send(); //for testing only
                }
                catch (Exception e)
                {
                    log4.Error(e);
                    return false;
                }
                return true;
            }
        }

        public bool IsQueuePossible
        {
            get
            {
                //test queue connection
                try
                {
                    // Returns the flag cached by the last QueueCommunicator.connect without
                    // contacting the server. A null queueCom before connect is logged and yields
                    // false.
                    return queueCom.Connected;
                }
                catch (Exception e)
                {
                    log4.Error(e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Exposes the shared singletons and the dispatcher as bound by connect and the
        /// constructor. The two communicator properties return null before connect.
        /// </summary>
        public PushCommunicator PushCommunicator
        {
            get
            {
                return this.pushCom;
            }
        }

        public QueueCommunicator QueueCommunicator
        {
            get
            {
                return this.queueCom;
            }
        }

        public IRequestDispatcher RequestDispatcher
        {
            get
            {
                return this.dispatcher;
            }
        }

        #endregion properties
    }
}
