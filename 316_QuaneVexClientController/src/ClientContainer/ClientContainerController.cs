/*
 * Runs the client container service's lifecycle. start stops early when the startup block file
 * says so. Otherwise it loads the settings from the config file, starts resource monitoring and
 * begins connector discovery through MainFinder, with startupContainer as the callback that builds
 * and starts a ClientContainer once a master communicator is accepted. A periodic timer checks
 * service health and calls restart when it is bad. stop disposes discovery before stopping the
 * container, and the patch and upgrade hooks forward to the container only when one exists.
 */
using QuaneVex.Client.Container.ContainerNS;
using QuaneVex.Client.Controller.ClientContainer.ConnectorFinder;
using QuaneVex.Client.Controller.Monitoring;
using QuaneVex.Client.UPnP.Connector;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces;
using QuaneVex.Interfaces.Remote;
using QuaneVex.Utilities;
using QuaneVex.Utilities.FileWriter;
using System;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.PatchManagement;

namespace QuaneVex.Client.Controller.ClientContainer {
    public partial class ClientContainerController: IContainerController, IContainerCommunicationController {

        /// <summary>
        /// Same file name MainFinder reads and writes, so ids it persists are seen on the next
        /// load.
        /// </summary>
        private const string CONF_NAME = "se3_cc.conf";
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ClientContainerController));

        /// <summary>
        /// Null until discovery hands over a communicator; stop resets it to null, which sends a
        /// later restart down the discovery path.
        /// </summary>
        private Container.ContainerNS.ClientContainer container;
        private ClientContainerPropertiesLoader containerPropertiesLoader;
        private ClientContainerProperties containerProperties;
        private ServiceHealth serviceHealth;
        private MainFinder connectorFinder;
        private Enigma enigma;
        /// <summary>
        /// Created at most once, so repeated start calls do not stack health timers.
        /// </summary>
        private Timer monitoringTimer;

        public ClientContainerController() {
        }

        public bool start() {
            ReviveFileWriter.initialize("cc");
            ReviveFileWriter.Instance.setShort(false);
            // When blocked, stop runs with nothing yet started and start returns false before any
            // config is loaded.
            if(ReviveFileWriter.Instance.isStartupBlocked()) {
                stop();
                return false;
            }
            containerPropertiesLoader = new ClientContainerPropertiesLoader(new PropertyReader(CONF_NAME));
            containerProperties = new ClientContainerProperties();
            // Fills the property object in place; discovery and the container share this same
            // instance.
            containerPropertiesLoader.load(containerProperties);
            
            log4.InfoFormat("starting {0} {1}", containerProperties.ContainerId, System.Environment.MachineName);
            serviceHealth = new ServiceHealth(containerProperties.MonitoringMeasureInterval,
                "ClientAgentContainerService",
                containerProperties.MonitoringErrorCycles,
                containerProperties.MonitoringMaxCpu,
                containerProperties.MonitoringMaxRam);
            
            serviceHealth.start();
            
            // startupContainer is passed as the callback and runs on discovery timer threads, not
            // on the caller's thread.
            connectorFinder = new MainFinder(containerProperties,
                startupContainer);
            connectorFinder.find();
            
            if(monitoringTimer == null) {
                // First check after one check interval, then every interval, e.g. a 30000 ms
                // setting fires at 30 s, 60 s, 90 s and so on.
                monitoringTimer = new Timer(calculateServiceHealth,
                    null,
                    containerProperties.MonitoringCheckInterval,
                    containerProperties.MonitoringCheckInterval);
            }

            return true;
        }

        public bool stop() {
            // Discovery first: it waits for a container start in progress, which is then stopped.
            if (connectorFinder != null) {
                connectorFinder.Dispose();
            }

            if (container != null) {
                container.stopService("controller stop");
                container = null;
            }

            return true;
        }

        /// <summary>
        /// With a running container the restart is delegated to it and discovery is left alone;
        /// without one discovery is disposed and started again.
        /// </summary>
        public bool restart() {
            // The container's own result is returned unchanged, so a failed container restart
            // reports false.
            if (container != null) {
                return container.restartService("controller restart");
            }            
            
            if (connectorFinder != null) {
                connectorFinder.Dispose();
                connectorFinder = new MainFinder(containerProperties,
                    startupContainer);
                connectorFinder.find();
            }
            
            return true;
        }
        
        /// <summary>
        /// Runs on a thread pool timer thread; an exception escaping a timer callback would end the
        /// process, so everything is caught and logged.
        /// </summary>
        private void calculateServiceHealth(object state) {
            try {
                serviceHealth.calcUsageInCycle();
                if(serviceHealth.IsPerfErrorActive) {
                    log4.Error("Service health seems to be bad. Force restart");
                    restart();
                }
            } catch(Exception e) {
                log4.Error("can not calc service health", e);
            }
        }
        
        private bool startupContainer(IRemoteMasterContainer communicator) {
            // A new communicator while a container runs does not replace the container's
            // communicator; the running container is only restarted.
            if (container != null) {
                log4.Info("will restart container, because of communicator change");
                return restart();
            }
            
            log4.Info("startup container");
            
            // A fresh Enigma is built per start-up so changed credentials in the properties take
            // effect.
            enigma = new Enigma(containerProperties.CustomerNr.ToString(), containerProperties.SecretKey);
            container = new Container.ContainerNS.ClientContainer(containerProperties,
                containerPropertiesLoader,
                communicator);
            log4.Info("client container created");

            // Returning false makes MainFinder drop this communicator and keep looking; the
            // container object stays created but is not started.
            if (!communicator.attachClientContainer()) {    
                log4.Error("container can not be attached to OCC Connector");
                return false;
            }
            
            log4.Info("container attached to OCC Connector");
            log4.Debug("calling container start");
            
            // Started only after a successful attach; MainFinder then connects the communicator
            // after this returns true.
            container.start();
            
            log4.Info("client container started");
            return true;
        }

        public void OnPatchShutdown()
        {
            container?.OnPatchShutdown();
            // Marks the patch done even when no container was running.
            PatchManager.markAsDone();
        }

        public void OnPatch()
        {
            container?.OnPatch();
        }

        public void onWindowsUpgrade()
        {
            container?.OnWindowsUpgrade();
        }
    }
}
