using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Communicator;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.Client.Container;
using QuaneVex.Client.Container.MasterContainerNS;
using QuaneVex.Client.Controller.ClientContainer;
using QuaneVex.Client.Controller.MasterContainerNS.HttpServer;
using QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model;
using QuaneVex.Client.Controller.MasterContainerNS.HttpServer.SSL;
using QuaneVex.Client.Controller.Monitoring;
using QuaneVex.Client.UPnP.Connector;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.RPC;
using QuaneVex.Interfaces;
using QuaneVex.Utilities;
using QuaneVex.Utilities.FileWriter;

namespace QuaneVex.Client.Controller.MasterContainerNS {
    /// <summary>
    /// Starts the OCC connector (MACService, 212): loads se3_mac.conf, connects to the OCC in cloud
    /// mode (token credentials; servletUrl, queueUrl, pushUrl), registers the connector there on its
    /// first start, creates the MasterContainer, opens the REST server the sensorhubs talk to and
    /// announces it on UPnP (320's OccConnectorDevice). The sibling of ClientContainerController.
    /// </summary>
    public class MasterContainerController : IContainerController, IContainerCommunicationController {

        private const string CONF_NAME = "se3_mac.conf";
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MasterContainerController));

        private readonly object lockObj = new object();
        private MasterContainerPropertiesLoader containerPropertiesLoader;
        private MasterContainerProperties containerProperties;
        private OccCommunicator occ;
        private MasterContainer container;
        private MasterContainerHttpServer httpServer;
        private OccConnectorDevice device;
        private ServiceHealth serviceHealth;
        private Enigma enigma;
        private Timer monitoringTimer;

        public MasterContainerController() {
        }

        /// <summary>The REST server the sensorhubs use, once started.</summary>
        public MasterContainerHttpServer HttpServer => httpServer;

        public bool start() {
            lock (lockObj) {
                ReviveFileWriter.initialize("mac");
                ReviveFileWriter.Instance.setShort(false);
                if (ReviveFileWriter.Instance.isStartupBlocked()) {
                    stop();
                    return false;
                }

                containerPropertiesLoader = new MasterContainerPropertiesLoader(new PropertyReader(CONF_NAME));
                containerProperties = new MasterContainerProperties();
                containerPropertiesLoader.load(containerProperties);
                log4.InfoFormat("starting OCC connector {0} on {1}", containerProperties.ContainerId, Environment.MachineName);

                serviceHealth = new ServiceHealth(containerProperties.MonitoringMeasureInterval,
                    "MasterAgentContainerService",
                    containerProperties.MonitoringErrorCycles,
                    containerProperties.MonitoringMaxCpu,
                    containerProperties.MonitoringMaxRam);
                serviceHealth.start();

                enigma = new Enigma(containerProperties.CustomerNr.ToString(), containerProperties.SecretKey);

                // the connector is a cloud container towards the OCC: token credentials from servletUrl
                RestDispatcher dispatcher = new RestDispatcher(new TokenCredentialInterceptor(containerProperties.ServletUrl, containerProperties));
                occ = new OccCommunicator(containerProperties, dispatcher);

                if (string.IsNullOrEmpty(containerProperties.ContainerId) && !register()) {
                    log4.Error("the OCC connector could not register with the OCC, will retry on restart");
                    ReviveFileWriter.Instance.setShort(true);
                    return false;
                }

                occ.connect(60000);

                container = new MasterContainer(containerProperties, occ);
                log4.Info("master container created");

                // the REST server for the sensorhubs; it throws if no port of the list can be bound
                httpServer = new MasterContainerHttpServer(containerProperties, container, enigma);
                log4.InfoFormat("OCC connector listens on {0}", httpServer.PublicUrl);

                // the UPnP root device the clients' discovery (424) finds, carrying the REST url
                device = new OccConnectorDevice(this, 2869, containerProperties.ContainerId, Environment.MachineName,
                    OsInformation.Instance.SeVersion, httpServer.PublicUrl, SslCertificateManager.CurrentThumbprint);
                device.Start();

                if (monitoringTimer == null) {
                    monitoringTimer = new Timer(calculateServiceHealth, null,
                        containerProperties.MonitoringCheckInterval,
                        containerProperties.MonitoringCheckInterval);
                }
                return true;
            }
        }

        /// <summary>
        /// Registers the connector with the OCC (no parent: isOccConnector) and keeps the id as guid
        /// in se3_mac.conf.
        /// </summary>
        private bool register() {
            var os = OsInformation.Instance;
            var extended = new ExtendedContainerInfo(Environment.MachineName, NetworkTools.getAllLocalIpsAsString(), os.MacAddresses, true,
                os.IsServer, os.IsVm, os.OsName, os.OsVersion, os.OsServicePack, os.NumberOfProcessors, os.TotalRam, os.Architecture,
                os.DotNetVersions, os.LastBootUpTime, os.PcvisitId, new Enigma2(enigma).PublicKey,
                os.getLastRebootReason().ToString(Newtonsoft.Json.Formatting.None), NetworkTools.getPublicIp().ToString(), os.SeVersion);
            var info = new ContainerInfo(string.Empty, AgentContainerType.Master.ToString(), string.Empty, Environment.MachineName,
                containerProperties.Description, containerProperties.CustomerNr, string.Empty, containerProperties.SecretKey,
                OS.Windows.ToString(), extended);

            string id = occ.registerContainer(string.Empty, info);
            if (string.IsNullOrEmpty(id)) {
                return false;
            }
            containerProperties.ContainerId = id;
            new PropertyReader(CONF_NAME).writeProperty("guid", id);
            log4.InfoFormat("OCC connector registered as {0}", id);
            return true;
        }

        public bool stop() {
            lock (lockObj) {
                if (device != null) {
                    device.Stop();
                    device = null;
                }
                if (container != null) {
                    container.stopService("controller stop");
                    container = null;
                }
                if (monitoringTimer != null) {
                    monitoringTimer.Dispose();
                    monitoringTimer = null;
                }
                return true;
            }
        }

        /// <summary>
        /// A running container restarts through the revive file (ERS); without one the start is
        /// tried again.
        /// </summary>
        public bool restart() {
            if (container != null) {
                return container.restartService("controller restart");
            }
            return start();
        }

        public JObject sendData(string method, string key, string value) {
            return sendData(method, new Dictionary<string, string> { [key] = value });
        }

        /// <summary>Posts data to the OCC path method, as the restmessage route does.</summary>
        public JObject sendData(string method, Dictionary<string, string> data) {
            return ClientContainerController.post(container, method, data);
        }

        /// <summary>
        /// data is an OCC message of container guid, the body the occmessage route takes; the
        /// reply is the OCC's answer.
        /// </summary>
        public string handle(string guid, string data) {
            var model = JsonConvert.DeserializeObject<HttpMessageModel>(data);
            var message = new HttpRequest(model.Url, model.User, model.Password);
            message.timeout = model.Timeout;
            message.content = model.Content.ToDictionary(item => item.Key, item => item.Value);
            return container.sendOCCMessage(message);
        }

        private void calculateServiceHealth(object state) {
            try {
                serviceHealth.calcUsageInCycle();
                if (serviceHealth.IsPerfErrorActive) {
                    log4.Error("Service health seems to be bad. Force restart");
                    restart();
                }
            } catch (Exception e) {
                log4.Error("can not calc service health", e);
            }
        }
    }
}
