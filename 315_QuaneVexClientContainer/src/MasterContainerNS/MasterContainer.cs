/*
 * Relays between OCC, this master container and its local slave containers. Heartbeats, errors,
 * settings, measurements, inventory and remote action results from this container and its
 * registered slaves go upstream through the OCC communicator. GUI messages arriving on its push
 * communicator are handled here or routed to the addressed slave. A slave is known through a
 * direct IRemoteClientContainer communicator or, when none is given, through ClientPushManager,
 * which queues messages for the slave to pull. Most slave-facing calls act only when the id
 * belongs to a registered slave or to this container. The constructor wires push events, reports
 * online and starts tasks, and stopService sends a clean shutdown, disconnects push and disposes.
 */
using FileWriter = QuaneVex.Utilities.FileWriter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading.Tasks;

using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Interfaces;
using QuaneVex.Interfaces.ClientPush;
using QuaneVex.Interfaces.Container;
using QuaneVex.Interfaces.Remote;
using QuaneVex.Interfaces.Task;
using QuaneVex.Utilities;

using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.RPC;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;

using QuaneVex.Client.Communicator;

using QuaneVex.Client.Container.Update;
using QuaneVex.Client.Container.Networking;
using QuaneVex.Client.Container.MasterContainerNS;
using QuaneVex.Client.Container.MasterContainerNS.Task;

using log4net;

using Newtonsoft.Json.Linq;
using System.ServiceProcess;
using QuaneVex.RemoteInstall.Proxy.Discovery;
using QuaneVex.RemoteInstall.Installer;
using QuaneVex.RemoteInstall.Proxy;
using QuaneVex.DataTypes.Events;

using QuaneVex.Client.Container.MasterContainerNS.ClientPush;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Client.Communicator.Rest;
using log4net.Core;
using System.Net.Http;

namespace QuaneVex.Client.Container.MasterContainerNS
{
    public partial class MasterContainer : GenericContainer, IMasterContainer, IDisposable
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MasterContainer));

        /// <summary>
        /// Channel to OCC. Every upstream notification, heartbeat and result in this class goes
        /// through it, and its PushCommunicator raises the GUI and connection events handled below.
        /// </summary>
        private OccCommunicator occ;        

        private MasterContainerProperties masterContainerProperties;
        
        /// <summary>
        /// Started tasks keyed by name. Dispose looks up the SNMP task by the same "snmpdiscover"
        /// key, so the key strings must stay in step with initTasks.
        /// </summary>
        private Dictionary<string, ITask> tasks = new Dictionary<string, ITask>();

        /// <summary>
        /// Slaves that attached with a direct communicator, keyed by container id.
        /// attachClientContainer removes an existing entry before adding, so re-attaching the same
        /// id replaces it instead of failing on a duplicate key.
        /// </summary>
        private ThreadSafeDictionary<string, IRemoteClientContainer> registeredCommunicators = new ThreadSafeDictionary<string, IRemoteClientContainer>();

        /// <summary>
        /// Cached Active Directory discovery, reused across requests until a request asks for a
        /// forced refresh. discoverLock guards only its creation.
        /// </summary>
        private Discover discover;
        private Object discoverLock = new Object();

        /// <summary>
        /// Shared file depot instance, started by findFiledepot and shut down in Dispose.
        /// </summary>
        private Filedepot filedepot = Filedepot.Instance;



        /// <summary>
        /// The base constructor runs first with the same properties. The push handlers are then
        /// subscribed, this container is reported online with its machine details, and the periodic
        /// tasks are started.
        /// </summary>
        public MasterContainer(MasterContainerProperties aMasterContainerProperties, OccCommunicator theOccCommunicator)
            : base(aMasterContainerProperties)
        {
            FileWriter.ReviveFileWriter.Instance.setLong(false);

            this.isMac = true;
            this.masterContainerProperties = aMasterContainerProperties;

            occ = theOccCommunicator;
            occ.PushCommunicator.GuiMessageReceiveEvent += new GuiMessageEventHandler<GuiMessageEventArgs>(guiMessageReceiveEvent);
            occ.PushCommunicator.PushEvent += new PushEventHandler<PushEventArgs>(pushConnectEvent);

            var os = OsInformation.Instance;          
            // Collects machine details for the online report. The last reboot reason is stored as
            // compact JSON text and the public IP as a string.
            var extContainerInfo = new ExtendedContainerInfo(MachineName, NetworkTools.getAllLocalIpsAsString(), os.MacAddresses, true, os.IsServer, os.IsVm, os.OsName, os.OsVersion, os.OsServicePack, os.NumberOfProcessors, os.TotalRam, os.Architecture, os.DotNetVersions, os.LastBootUpTime, os.PcvisitId, string.Empty, os.getLastRebootReason().ToString(Newtonsoft.Json.Formatting.None), NetworkTools.getPublicIp().ToString(), GenericContainer.Version);

            // Describes this container as type Master under its own id. sendOnlineInfo reads only
            // guid, name and extended from it.
            this.sendOnlineInfo(new ContainerInfo(masterContainerProperties.ContainerId, AgentContainerType.Master.ToString(), "", this.Name, string.Empty, this.bk.CustomerNr, string.Empty, bk.SecretKey, getOS().ToString(), extContainerInfo));
            this.initTasks();
        }

        /// <summary>
        /// Each task is started before it is stored. SNMP discovery is added only when network
        /// shadows are enabled, which is why Dispose checks for its key. Dictionary.Add would throw
        /// on a second call, and the constructor is the only caller shown.
        /// </summary>
        private void initTasks()
        {
            tasks.Add("heartbeat", new HeartbeatTask(this, this.bk).start());
            tasks.Add("onlineproperties", new OnlinePropertiesTask(masterContainerProperties).start());

            if (!masterContainerProperties.DisableNetworkShadows)
            {
                tasks.Add("snmpdiscover", new SNMPDiscoverTask(masterContainerProperties).start());
            }
        }


        #region Restserver API Implementation
        /// <summary>
        /// Sends a heartbeat for this container's own id straight to OCC, without the registration
        /// check that sendHeartbeat(string) applies to other ids.
        /// </summary>
        public void sendHeartbeat(object state)
        {
            log4.DebugFormat("send heartbeat from {0}", this.bk.ContainerId);
            occ.sendHeartbeat(this.bk.ContainerId);
            FileWriter.ReviveFileWriter.Instance.setNormal(false);
        }
        #endregion

        /// <summary>
        /// Agent notifications raised by the base class go straight to OCC, with no registration
        /// gate because they come from this container's own agents.
        /// </summary>
        protected override void ga_sendNotify(string agentId, string message, bool error, bool forceError, string measurementValue, string rsmData, string stateHash, Dictionary<string, string> actioNData)
        {
            occ.notifyGuiAboutAgentError(agentId, error, forceError, message, measurementValue, rsmData, stateHash);
        }

        /// <summary>
        /// Routing order is direct communicator first, then the push queue. If neither registry
        /// knows the id, a failed result with "noslaveconnection" goes back to the sender. An
        /// exception from the direct call is logged rather than thrown, so the event handler keeps
        /// running.
        /// </summary>
        private void notifySlave(GuiMessageEventArgs e)
        {
            log4.InfoFormat("try to notify slave {0} with control {1}", e.ContainerGuid, e.OccControls);

            if (registeredCommunicators.ContainsKey(e.ContainerGuid))
            {
                try
                {
                    registeredCommunicators[e.ContainerGuid].receiveGuiMessage(e.MessageGuid, e.OccControls.ToString(), e.Information, e.SenderGuid, e.ContainerGuid);
                }
                catch(Exception ex)
                {
                    log4.ErrorFormat("error sending occ control {0} to container {1}", e.OccControls.ToString(), e.ContainerGuid);
                    log4.Error(ex);
                }
                    
                log4.InfoFormat("notified slave {0} with control {1}", e.ContainerGuid, e.OccControls);
            }
            else if (ClientPushManager.Instance.isRegistered(e.ContainerGuid))
            {
                // For push slaves the message is only queued, and the slave picks it up later
                // through pullClientPushMessage.
                var result = ClientPushManager.Instance.enqueue(e.ContainerGuid,
                    new ClientPushMessage(e.MessageGuid, e.OccControls.ToString(), e.Information, e.SenderGuid, e.ContainerGuid));

                if (result)
                {
                    log4.InfoFormat("enqueue message for slave {0} with control {1}", e.ContainerGuid, e.OccControls);
                }
                else
                {
                    // A refused enqueue is reported to the sender as a failure with
                    // "oldslaveconnection", so the sender still gets a result.
                    processRemoteActionResult(e.MessageGuid, e.ContainerGuid, e.SenderGuid, false, "oldslaveconnection");
                    log4.WarnFormat("can not enqueue message for slave {0} with control {1}", e.ContainerGuid, e.OccControls);
                }
            }
            else
            {
                processRemoteActionResult(e.MessageGuid, e.ContainerGuid, e.SenderGuid, false, "noslaveconnection");
            }

            // After each routing attempt, every known slave of both kinds is listed at debug
            // level.
            log4.Debug("---- write all upnp slaves");
            foreach (var item in registeredCommunicators.Values)
            {
                log4.Debug(item.ContainerId());
            }
            log4.Debug("---- write all REST slaves");
            foreach (var item in ClientPushManager.Instance.getRegisteredIds())
            {
                log4.Debug(item);
            }

        }

        #region events

        /// <summary>
        /// Three controls are handled on the master no matter which container they address. Any
        /// other control goes to the slave when ContainerGuid is not this container's id, and
        /// otherwise to the base class processing.
        /// </summary>
        protected void guiMessageReceiveEvent(object sender, GuiMessageEventArgs guiMessage)
        {
            log4.InfoFormat("occ control event raised: {0}", guiMessage.OccControls);

            switch (guiMessage.OccControls)
            {
                case OCCControls.refreshOnlineProperties:
                    log4.Info("refresh online properties");
                    this.doRefreshOnlineProperties(guiMessage);
                    return;

                case OCCControls.remoteInstall2:
                    log4.InfoFormat("perform remote install v2 for: {0}", guiMessage.ContainerGuid);
                    this.proccessRemoteInstall2(guiMessage);
                    return;

                case OCCControls.discoverActiveDirectoryHosts:
                    log4.Info("scanning Active Directory");
                    this.doActiveDirectoryDiscover(guiMessage);
                    return;

                default:
                    if (!guiMessage.ContainerGuid.Equals(this.masterContainerProperties.ContainerId))
                    {
                    this.notifySlave(guiMessage);
                    return;
                    }

                    this.processGuiMessageReceiveEvent(guiMessage.MessageGuid, guiMessage.OccControls, guiMessage.Information, guiMessage.SenderGuid, guiMessage.ContainerGuid);

                    return;
                }
            }

        /// <summary>
        /// Information must be JSON with keepFor, in minutes, and forceRefresh. For example keepFor
        /// 30 gives a 30-minute expiry. The result array holds {"hosts":[...]} followed by
        /// {"expiresAt":...}. Parse errors are not caught here.
        /// </summary>
        private void doActiveDirectoryDiscover(GuiMessageEventArgs guiMessage)
        {
            JObject json = JObject.Parse(guiMessage.Information);
            int keepFor = json.Value<int>("keepFor");

            if (json.Value<bool>("forceRefresh"))
            {
                // Clearing the cached instance makes the block below build a new Discover for this
                // request.
                this.discover = null;
            }

            if (this.discover == null)
            {
                // The null check is repeated inside the lock so that callers passing the first
                // check together create only one instance.
                lock (this.discoverLock)
                {
                    if (this.discover == null)
                    {
                        this.discover = new Discover(new TimeSpan(0, keepFor, 0));
                    }
                }
            }

            // The expiry is reset on every call, including when the cached instance is reused, so
            // the latest keepFor takes effect.
            this.discover.ExpiresAfter = new TimeSpan(0, keepFor, 0);
            
            JArray hosts = new JArray();
            foreach (RemoteHost host in this.discover.getHosts())
            {
                hosts.Add(host.getJson());
            }

            JObject o = new JObject();
            o.Add("hosts", hosts);

            JObject expiry = new JObject();
            expiry.Add("expiresAt", this.discover.ExpiresAtTimestamp);

            JArray result = new JArray();
            result.Add(o);
            result.Add(expiry);

            this.processRemoteActionResult(guiMessage.MessageGuid, guiMessage.ContainerGuid, guiMessage.SenderGuid, true, "activeDirectoryDiscover", result);
        }

        /// <summary>
        /// Dispatches on the "method" field. An unknown method replies with UNKOWN_ACTION. Any
        /// exception, including malformed JSON or a missing field in the install path, becomes a
        /// failed result with FAIL_PROCCES_OCC_MESSAGE, so the sender always gets a reply.
        /// </summary>
        private void proccessRemoteInstall2(GuiMessageEventArgs guiMessage)
        {
            try
            {
                JObject json = JObject.Parse(guiMessage.Information);
                switch ((string) json["method"])
                {
                    case "install":
                        this.doRemoteInstall2(guiMessage, json);
                        break;
                    case "progress":
                        this.doProgressRemoteInstall(guiMessage, json);
                        break;
                    case "download":
                        // The success reply is sent as soon as downloadSetup returns, with the
                        // DOWNLOADING_PACKAGES message id.
                        ProxyFactory.Instance.downloadSetup();
                        this.processRemoteActionResult(guiMessage.MessageGuid, guiMessage.ContainerGuid, guiMessage.SenderGuid, true, Messages.DOWNLOADING_PACKAGES.Id);
                        break;
                    case "deleteDownload":
                        ProxyFactory.Instance.deleteCachedPackages();
                        this.processRemoteActionResult(guiMessage.MessageGuid, guiMessage.ContainerGuid, guiMessage.SenderGuid, true, Messages.DELETED_CACHED_PACKAGES.Id);
                        break;
                    default:
                        this.processRemoteActionResult(guiMessage.MessageGuid, guiMessage.ContainerGuid, guiMessage.SenderGuid, false, Messages.UNKOWN_ACTION.Id);
                        break;
                }
            }
            catch (Exception e)
            {
                this.processRemoteActionResult(guiMessage.MessageGuid, guiMessage.ContainerGuid, guiMessage.SenderGuid, false, Messages.FAIL_PROCCES_OCC_MESSAGE.Id);
                log4.Error("Could not proccess remote install v2 command", e);
            }
        }

        /// <summary>
        /// A missing or malformed jobIds field is not fatal. A missing field casts to a null
        /// JArray, Values then throws, the catch sets jobIds to null, and getLogs is still called
        /// with that null.
        /// </summary>
        private void doProgressRemoteInstall(GuiMessageEventArgs guiMessage, JObject json)
        {
            HashSet<string> jobIds = null;

            try
            {
                JArray values = (JArray) json["jobIds"];
                jobIds = new HashSet<string>();
                
                foreach (string s in values.Values<string>())
                {
                    jobIds.Add(s);
                }
            }
            catch (Exception e)
            {
                log4.Error("Could not parse jobIds for remote install progress.", e);
                jobIds = null;
            }

            JArray result = ProxyFactory.Instance.getLogs(jobIds);
            this.processRemoteActionResult(guiMessage.MessageGuid, guiMessage.ContainerGuid, guiMessage.SenderGuid, true, "PROGRESS", result);
        }

        private void doRemoteInstall2(GuiMessageEventArgs guiMessage, JObject json)
        {
            log4.Info("starting RemoteInstall v2");

            // The host is lower-cased before use. A missing host makes ToLower throw, which the
            // caller turns into a failed result.
            string host = ((string) json["host"]).ToLower();
            log4.Debug("RemoteInstall host: " + host);

            // Customer number, secret key and container id come from this master's properties, not
            // from the message.
            int customerNr = this.masterContainerProperties.CustomerNr;
            string customer = customerNr.ToString();
            string key = this.masterContainerProperties.SecretKey;
            string container = this.masterContainerProperties.ContainerId;

            string username = (string) json["username"];
            // The password text from the JSON is copied character by character into a SecureString
            // for createProxy.
            SecureString password = new SecureString();
            foreach (char c in ((string) json["password"]).ToCharArray())
            {
                password.AppendChar(c);
            }
            string domain = (string) json["domain"];

            Proxy proxy = ProxyFactory.Instance.createProxy(host, customer, key, container, username, password, domain);
            JObject resultObject = proxy.getResultObject();

            // When packages are needed, a download tied to this proxy's job id is started. The
            // reply carries downloadNeeded true or false alongside the proxy's result object.
            if (ProxyFactory.Instance.isDownloadNeeded())
            {
                ProxyFactory.Instance.downloadSetup(proxy.JobId);
                resultObject.Add("downloadNeeded", true);
            }
            else
            {
                resultObject.Add("downloadNeeded", false);
            }

            JArray data = new JArray();
            data.Add(resultObject);

            this.processRemoteActionResult(guiMessage.MessageGuid, guiMessage.ContainerGuid, guiMessage.SenderGuid, true, Messages.DOWNLOADING_PACKAGES.Id, data);
        }

        /// <summary>
        /// Refreshes online properties through the currently selected network proxy. Only the
        /// success flag is reported, with an empty message.
        /// </summary>
        private void doRefreshOnlineProperties(GuiMessageEventArgs e)
        {
            bool success = masterContainerProperties.OnlineProperties.refresh(NetworkTools.SelectedProxy);

            this.processRemoteActionResult(e.MessageGuid, e.ContainerGuid, e.SenderGuid, success, string.Empty);
        }

        /// <summary>
        /// Reports the push connection state to OCC under this master's own id.
        /// </summary>
        private void pushConnectEvent(object sender, PushEventArgs e)
        {
            log4.InfoFormat("push connect event raised: connected {0}", e.isConnected);
            occ.sendPushConnected(masterContainerProperties.ContainerId, e.isConnected);
        }

        #endregion

        /// <summary>
        /// The online state is sent as a container notification with the error flag false. For a
        /// container named "corp.local" the message reads "Server corp.local: online".
        /// </summary>
        private void sendOnlineInfo(ContainerInfo containerInfo)
        {
            log4.Debug("send online info");
            occ.notifyGuiAboutContainerError(containerInfo.guid, false, "Server " + containerInfo.name + ": online", containerInfo.extended);
        }

        #region interface-things
        /// <summary>
        /// Registration of a new slave is passed to OCC under this master's id, and OCC's answer is
        /// returned as is.
        /// </summary>
        public string registerClientContainer(ContainerInfo containerInfo)
        {
            return occ.registerContainer(masterContainerProperties.ContainerId, containerInfo);
        }

        /// <summary>
        /// A non-null communicator puts the slave in the direct registry, and a null one registers
        /// it with ClientPushManager for queued delivery. Either way the slave is reported online,
        /// and the method returns true in every case.
        /// </summary>
        public bool attachClientContainer(string clientContainerId, IRemoteClientContainer communicator, ContainerInfo containerInfo)
        {
            log4.InfoFormat("attach clientcontainer: {0}", clientContainerId);
            if (registeredCommunicators.ContainsKey(clientContainerId))
            {
                registeredCommunicators.Remove(clientContainerId);
            }

            if (communicator != null)
            {
                registeredCommunicators.Add(clientContainerId, communicator);
            }
            else
            {
                ClientPushManager.Instance.register(clientContainerId);
            }

            this.sendOnlineInfo(containerInfo);
            log4.DebugFormat("container {0} attached successfully", clientContainerId);

            return true;
        }

        public string checkSecretKey(string name)
        {
            return name;
        }
#endregion

        #region Slave and Agent Communication
        /// <summary>
        /// Only registered slaves and this container may report agent errors. Any other id returns
        /// false and OCC is not contacted.
        /// </summary>
        public bool reportAgentError(AgentInfo agent)
        {
            if (isRegisteredContainer(agent.containerId) || bk.ContainerId.Equals(agent.containerId))
            {
                occ.notifyGuiAboutAgentError(agent.guid, agent.error, agent.forceError, agent.message, agent.measurementValue, agent.rsmData, agent.stateHash); 

                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same gate as reportAgentError, but reports a container error with the error
        /// flag set and returns nothing.
        /// </summary>
        public void reportContainerError(ContainerInfo container)
        {
            if (isRegisteredContainer(container.guid) || bk.ContainerId.Equals(container.guid))
            {
                occ.notifyGuiAboutContainerError(container.guid, true, container.message);
            }
        }

        /// <summary>
        /// For any registered slave, direct or push, the push manager's heartbeat record is
        /// refreshed first. This container's own id is forwarded to OCC without that refresh, and
        /// unknown ids are logged and return false.
        /// </summary>
        public bool sendHeartbeat(string containerId)
        {
            if (this.isRegisteredContainer(containerId))
            {
                ClientPushManager.Instance.heartbeat(containerId);
            }

            if (isRegisteredContainer(containerId) || bk.ContainerId.Equals(containerId))
            {
                occ.sendHeartbeat(containerId);
                return true;
            }

            log4.ErrorFormat("heartbeat from unknown source {0}", containerId);
            return false;
        }

        /// <summary>
        /// The heartbeat is forwarded for every id, even unknown ones. The caller gets -1 when the
        /// id is in neither registry, and otherwise this master's version number.
        /// </summary>
        public int sendHeartbeatAndUpdate(string containerId)
        {
            occ.sendHeartbeat(containerId);

            if (!registeredCommunicators.ContainsKey(containerId) && !ClientPushManager.Instance.isRegistered(containerId))
            {
                return -1;
            }

            return GenericContainer.Version;
        }

        public string loadSettings(string containerId)
        {
            return loadSettings(containerId, string.Empty);
        }

        /// <summary>
        /// Only registered slaves get settings, and this container's own id yields an empty string.
        /// Only an exactly empty agentId selects container settings, so a null agentId goes to
        /// readAgentSettings.
        /// </summary>
        public string loadSettings(string containerId, string agentId)
        {
            if (isRegisteredContainer(containerId))
            {
                if (agentId == string.Empty)
                {
                    return occ.readContainerSettings(containerId);
                }

                return occ.readAgentSettings(agentId);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns null for unregistered ids, so callers must check for null.
        /// </summary>
        public JArray loadJsonSettings(string containerId)
        {
            if (isRegisteredContainer(containerId))
            {
                return occ.readJsonAgents(containerId);
            }

            return null;
        }

        /// <summary>
        /// Same gate as the single-argument overload, narrowed to one agent's settings.
        /// </summary>
        public JArray loadJsonSettings(string containerId, string agentId)
        {
            if (isRegisteredContainer(containerId))
            {
                return occ.readJsonAgents(containerId, agentId);
            }

            return null;
        }

        /// <summary>
        /// The following methods forward to OCC only for registered slaves or this container. Other
        /// ids are dropped silently.
        /// </summary>
        public void sendRemoteInformation(string messageId, string containerId, string agentId, string information)
        {
            if (isRegisteredContainer(containerId) || bk.ContainerId.Equals(containerId))
            {
                occ.sendRemoteInformation(messageId, containerId, agentId, information);
            }
        }

        public void sendKeepRemoteActionAlive(string messageId, string containerGuid, string senderGuid)
        {
            if (isRegisteredContainer(containerGuid) || bk.ContainerId.Equals(containerGuid))
            {
                occ.keepRemoteActionAlive(messageId, containerGuid, senderGuid);
            }
        }

        public void sendRemoteActionResult(string messageId, string containerGuid, string senderGuid, bool success, string msg)
        {
            if (isRegisteredContainer(containerGuid) || bk.ContainerId.Equals(containerGuid))
            {
                processRemoteActionResult(messageId, containerGuid, senderGuid, success, msg);
            }
        }

        public void sendRemoteActionResult(string messageId, string containerGuid, string senderGuid, bool success, string msg, JArray data)
        {
            if (isRegisteredContainer(containerGuid) || bk.ContainerId.Equals(containerGuid))
            {
                processRemoteActionResult(messageId, containerGuid, senderGuid, success, msg, data);
            }
        }

        /// <summary>
        /// Reads the updater executable from the update folder. A missing file throws from
        /// File.ReadAllBytes to the caller.
        /// </summary>
        public byte[] receiveUpdater()
        {
            return File.ReadAllBytes(Path.Combine(PathTools.getUpdatePath(), Constants.EXECUTABLE_UPDATER_NAME));
        }

        public byte[] receiveUpdate(int availableVersion)
        {
            // The package path is built from the version. For example, version 512 reads
            // Update/CAC_512.zip under the update path.
            return  File.ReadAllBytes(Path.Combine(PathTools.getUpdatePath(), "Update/CAC_" + availableVersion + ".zip"));
        }

        public void receiveUpdate2(string containerId, int availableVersion)
        {
        }

        /// <summary>
        /// When the agent has no structured remote data, shown by a NullRemoteData instance, its
        /// list output is sent instead. Failures are logged and not rethrown, so no result reaches
        /// OCC in that case.
        /// </summary>
        protected override void processGetRemoteInformation(string messageId, GenericAgent ga, string information, string containerId, string senderGuid)
        {
            try
            {
                RemoteData remote = ga.getRemoteData(information, messageId);
                string s = string.Empty;

                if (remote is NullRemoteData)
                {
                    s = ga.getList(information, messageId);
                }
                else
                {
                    s = remote.ToString();
                }

                occ.sendRemoteInformation(messageId, containerId, senderGuid, s);
            }
            catch (Exception e)
            {
                log4.Error("MAC: error sending remote information to OCC", e);
            }
        }

        /// <summary>
        /// Goes through the public method so the same registration gate applies.
        /// </summary>
        protected override void keepRemoteActionAlive(string messageId, string containerGuid, string senderGuid)
        {
            this.sendKeepRemoteActionAlive(messageId, containerGuid, senderGuid);
        }

        /// <summary>
        /// An empty JArray is passed so OCC receives "[]" instead of nothing when there is no data.
        /// </summary>
        protected override void processRemoteActionResult(string messageId, string containerGuid, string senderGuid, bool success, string msg)
        {
            processRemoteActionResult(messageId, containerGuid, senderGuid, success, msg, new JArray());
        }

        protected override void processRemoteActionResult(string messageId, string containerGuid, string senderGuid, bool success, string msg, JArray data)
        {
            // The data is serialised as compact JSON. A null data array would throw here.
            occ.sendRemoteActionResult(messageId, containerGuid, senderGuid, success, msg, data.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Returns false without sending when measurements are disabled. Compression is optional
        /// and replaces the JSON text before sending.
        /// </summary>
        public override bool sendMeasurements(string measurementsJSON)
        {
            if (this.masterContainerProperties.OnlineProperties.DisableSendMeasurements)
            {
                log4.DebugFormat("sending measurements is disabled");
                return false;
            }

            if (this.masterContainerProperties.OnlineProperties.CompressMeasurements)
            {
                log4.DebugFormat("uncompressed measurements: {0} chars", measurementsJSON.Length);
                measurementsJSON = StringTools.CompressString(measurementsJSON);
                log4.DebugFormat("compressed measurements: {0} chars", measurementsJSON.Length);
            }

            return occ.sendMeasurements(measurementsJSON);

        }

        /// <summary>
        /// The &amp;&amp; short-circuits, so OCC is not contacted for unknown ids and the result is
        /// false.
        /// </summary>
        public bool uploadAgentShadows(string containerId, string shadows)
        {
            return (isRegisteredContainer(containerId) || bk.ContainerId.Equals(containerId)) && occ.uploadShadows(containerId, shadows);
        }

        public bool updateInventory(string containerId, JObject data, bool isChangeset)
        {
            return (isRegisteredContainer(containerId) || bk.ContainerId.Equals(containerId)) && occ.uploadInventory(containerId, data, isChangeset);
        }

        #endregion

        /// <summary>
        /// For a known id, the id is removed from ClientPushManager and OCC is told of the clean
        /// shutdown. The direct communicator registry is left unchanged. Unknown ids are refused
        /// with an error log.
        /// </summary>
        public override void sendCleanShutdown(string containerId)
        {
            if(isRegisteredContainer(containerId) || this.masterContainerProperties.ContainerId == containerId)
            {
                log4.InfoFormat("clean shutdown by {0}", containerId);
                ClientPushManager.Instance.unregister(containerId);
                occ.sendCleanShutdown(containerId);
            }
            else
            {
                log4.ErrorFormat("clean shutdown denied for unknown container {0}", containerId);
            }
        }

        /// <summary>
        /// Prepends the servlet URL, then adds a hash built from the current time, customer number
        /// and secret key, together with the time ticks and customer number. The debug log runs
        /// before these are added, so it does not include them.
        /// </summary>
        public override string sendOCCMessage(HttpRequest req)
        {
            req.prependUrl(this.masterContainerProperties.ServletUrl);
            log4.DebugFormat("send occ message {0} to {1}", req.contentAsString(), req.url);
            
            // One DateTime value feeds both the hash and the ticks, so the two always describe the
            // same instant.
            DateTime now = DateTime.Now;
            string secret = MD5Hash.MD5(now, this.masterContainerProperties.CustomerNr, this.masterContainerProperties.SecretKey);
            req.addContent("hash", secret);
            req.addContent("time", now.Ticks);
            req.addContent("customer", this.masterContainerProperties.CustomerNr);

            return sendHttpMessage(req);
        }

        /// <summary>
        /// Logs at most the first 100 characters of the response. For example, a 250-character
        /// reply logs characters 0 to 99, while a 40-character reply is logged whole.
        /// </summary>
        public override string sendHttpMessage(HttpRequest req)
        {
            string result = req.send(NetworkTools.SelectedProxy);
            int size = result.Length;
            if (size > 100) { size = 100; }
            log4.DebugFormat("httpMessage response: {0}", result.Substring(0, size));

            return result;
        }

        /// <summary>
        /// The same servlet URL is passed as both base arguments to the preparator. The
        /// RequestDispatcher must implement IRestDispatcher or the cast throws. restPut and restGet
        /// follow the same pattern.
        /// </summary>
        public override IRestResult restPost(string url, Dictionary<string, object> data)
        {
            RestConfig config = RemoteRestCallPreparator.prepare(url, bk.ServletUrl, bk.ServletUrl);

            return ((IRestDispatcher)occ.RequestDispatcher).post(config.url, config.path, data, config.addCredentials);
        }

        public override IRestResult restPut(string url, Dictionary<string, object> data)
        {
            RestConfig config = RemoteRestCallPreparator.prepare(url, bk.ServletUrl, bk.ServletUrl);

            return ((IRestDispatcher)occ.RequestDispatcher).put(config.url, config.path, data, config.addCredentials);
        }

        public override IRestResult restGet(string url, Dictionary<string, object> data)
        {
            RestConfig config = RemoteRestCallPreparator.prepare(url, bk.ServletUrl, bk.ServletUrl);

            return ((IRestDispatcher)occ.RequestDispatcher).get(config.url, config.path, data, config.addCredentials);
        }

        #region filedepot
        /// <summary>
        /// Returns an empty string when the file depot is disabled or Windows is older than Windows
        /// 8. A configured host gets a formatted URL on the configured port without starting
        /// anything locally. Otherwise a depot is started on this machine and its URL is returned,
        /// or an empty string on failure.
        /// </summary>
        public override string findFiledepot()
        {
            if (this.masterContainerProperties.DisableFileDepot || !OSTools.isHigherOrEqualThanWindowsVersion(OSTools.WindowsVersion.Windows8))
            {
                return string.Empty;
            }
            // if there is a host name configured we use it.
            string hostName = masterContainerProperties.FiledepotHost;

            if (string.IsNullOrEmpty(hostName))
            {
                hostName = MachineName;
            }
            else
            {
                 return filedepot.formatUrl(hostName, masterContainerProperties.FiledepotPort);
            }

            // Searches for a free port starting from the configured one within the configured
            // range. A result of 0 means none was found.
            int port = NetworkTools.findOpenPort(this.masterContainerProperties.FiledepotPort, this.masterContainerProperties.FiledepotPortRange, hostName);
            
            string path = this.masterContainerProperties.FiledepotPath;
            
            if (port == 0)
            {
                log4.ErrorFormat("can not find an open port to start filedepot. range {0} to {01}.", this.masterContainerProperties.FiledepotPort, this.masterContainerProperties.FiledepotPortRange);
                return string.Empty;
            }
            
            if (string.IsNullOrEmpty(path))
            {
                // Without a configured path, files go to a "filedepot" folder under the data
                // folder.
                path = Path.Combine(PathTools.getDataFolder(), "filedepot");
            }

            bool success = filedepot.startup(hostName, port, path, ((ContainerProperties)this.masterContainerProperties).ProxyConfig, this.masterContainerProperties.FileDepotUpdateDisable, this.masterContainerProperties.FileDepotIpWhitelist);

                if (success)
                {
                    return filedepot.Url;
                }

            return string.Empty;
        }
        #endregion

        /// <summary>
        /// The master's own version is the default. A packageVersion.txt in the service folder
        /// overrides it when present. For example, currVersion 510 and a file containing 512 give
        /// version 512 with an update needed.
        /// </summary>
        public UpdateInfo getUpdateInfo(int currVersion)
        {
            var packageVersionFile = Path.Combine(PathTools.getServicePath(), "packageVersion.txt");
            int version = GenericContainer.Version;

            if (File.Exists(packageVersionFile) && !int.TryParse(File.ReadAllText(packageVersionFile), out version))
            {
                log4.Error("can not parse packageVersion.txt");
            }

            bool containerNeedsUpdate = currVersion < version;
            return new UpdateInfo(version, containerNeedsUpdate);
        }

        /// <summary>
        /// Only directly attached slaves are sent the update. Push-registered or unknown ids are
        /// ignored, yet the method returns true in every case.
        /// </summary>
        public bool startUpdate(string containerUrl)
        {
            log4.InfoFormat("{0} is requesting update", containerUrl);

            if (registeredCommunicators.ContainsKey(containerUrl))
            {
                ClientUpdateSender2 updateSender = new ClientUpdateSender2(registeredCommunicators[containerUrl], GenericContainer.Version);
                updateSender.send();
            }

            return true;
        }

        /// <summary>
        /// The restart is done by the base restartContainer, and the method always reports true.
        /// </summary>
        public override bool restartService(string reason)
        {
            log4.InfoFormat("restart service: {0}", reason);
            restartContainer();

            return true;
        }

        /// <summary>
        /// Does nothing when there is no OCC communicator. The clean shutdown is sent before push
        /// disconnects, then Dispose releases the depot and SNMP task. Any exception in this
        /// sequence is swallowed, so a stop never throws.
        /// </summary>
        public override void stopService(string reason)
        {
            if (occ != null)
            {
                log4.InfoFormat("stop service: {0}", reason);

                try
                {
                    FileWriter.ReviveFileWriter.Instance.setNow(true);
                    this.sendCleanShutdown(this.masterContainerProperties.ContainerId);
                    occ.PushCommunicator.disconnect();

                    this.Dispose();
                }
                catch
                {

                }
            }
        }
        
        /// <summary>
        /// A container counts as registered if it is in either registry: direct communicators or
        /// ClientPushManager.
        /// </summary>
        private bool isRegisteredContainer(string containerId)
        {
            return registeredCommunicators.ContainsKey(containerId) || ClientPushManager.Instance.isRegistered(containerId);
        }

        /// <summary>
        /// The container name is the machine's domain name, falling back to "domain-unknown" when
        /// the lookup throws. This name appears in the online report sent by the constructor.
        /// </summary>
        public override string Name
        {
            get {
                try
                {
                    return NetworkTools.getDomainName(); 
                }
                catch (Exception ex)
                {
                    log4.Error(ex);
                    return "domain-unknown"; 
                }
                
            }
        }

        public string ServletUrl
        {
            get { return this.masterContainerProperties.ServletUrl; }
        }

        /// <summary>
        /// Shuts down the file depot and disposes the SNMP discovery task if it was started.
        /// Exceptions from the task disposal are swallowed, while those from the depot shutdown
        /// propagate.
        /// </summary>
        public void Dispose()
        {
            if(this.filedepot != null)
            {
                this.filedepot.shutdown();
            }

            try
            {
                if (tasks.ContainsKey("snmpdiscover"))
                {
                    ((SNMPDiscoverTask)tasks["snmpdiscover"]).Dispose();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Exceptions thrown while obtaining the task are logged and rethrown. Faults that occur
        /// inside the returned task are not caught here and surface to whoever awaits it.
        /// </summary>
        public System.Threading.Tasks.Task<IClientPushMessage> pullClientPushMessage(string containerId)
        {
            try
            {
                return ClientPushManager.Instance.pull(containerId);
            }
            catch (Exception e)
            {
                log4.Error("can not pull client push message", e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the configured proxy settings as JSON text, while getProxyConfig below returns
        /// the same settings as an object.
        /// </summary>
        public override string getProxyData()
        {
            return this.masterContainerProperties.ProxyConfig.toJsonString();
        }

        public ProxyConfig getProxyConfig()
        {
            return this.masterContainerProperties.ProxyConfig;
        }
    }
}
