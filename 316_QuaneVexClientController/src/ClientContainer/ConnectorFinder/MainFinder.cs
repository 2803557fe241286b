/*
 * Chooses how to look for a master connector and accepts at most one at a time. find uses UPnP
 * discovery when no ConnectorUrl is configured and a fixed-URL finder otherwise. It also arms a
 * one-shot timer that falls back to a direct cloud connection after DiscoveryTimeout. Every
 * candidate, from either finder or the cloud fallback, goes through addToMasterContainer under
 * lockObj. There it must pass the https rule, the parent id check, the secret key check and
 * registration before the controller callback starts a container. A cloud connection leaves the
 * door open for a later local connector, and Dispose stops any further acceptance.
 */
using System;
using log4net;
using QuaneVex.Client.Controller.Command;
using QuaneVex.Client.Controller.MasterContainerNS;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces;
using QuaneVex.Interfaces.Controller;
using QuaneVex.Interfaces.Remote;
using QuaneVex.Interfaces.Result;
using QuaneVex.Utilities;
using QuaneVex.Utilities.FileWriter;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.Controller.ClientContainer.ConnectorFinder {
    public class MainFinder: IDisposable {

        private const string CONF_NAME = "se3_cc.conf";
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MainFinder));
        /// <summary>
        /// One minute between discovery attempts during normal search.
        /// </summary>
        private const int DISCOVERY_REPEAT_TIME = 60000;
        /// <summary>
        /// Fifteen minutes between attempts once the cloud fallback has run.
        /// </summary>
        private const int DISCOVERY_LONG_REPEAT_TIME = 900000;
        
        /// <summary>
        /// Controller callback that starts the container; true means start-up succeeded and the
        /// communicator should connect.
        /// </summary>
        private Func<IRemoteMasterContainer, bool> foundConnector;
            
        private IFinder connectorFinder;
        private Timer cloudConnectorTimer;
        /// <summary>
        /// Serializes candidates from the finder timer, the cloud timer and Dispose, so at most one
        /// start-up runs at a time.
        /// </summary>
        private object lockObj = new object();

        private ClientContainerProperties props;
        /// <summary>
        /// Non-null once a candidate passed every check; blocks further candidates unless the
        /// current one came from the cloud fallback.
        /// </summary>
        private IRemoteMasterContainer communicator;
        private bool isCloudConnection;
        private bool disposed;
        
        public MainFinder(ClientContainerProperties props, Func<IRemoteMasterContainer,bool> foundConnector) {
            this.props = props;
            this.foundConnector = foundConnector;
        }
        
        public void find() {
            if (string.IsNullOrEmpty(props.ConnectorUrl)) {
                connectorFinder = new UPnPFinder(props, addToMasterContainer);
            } else {
                log4.InfoFormat("due to config, sensorhub should connect to {0}", props.ConnectorUrl);
                connectorFinder = new UrlFinder(props, addToMasterContainer, new MasterContainerRestUrls(props.ConnectorUrl));
            }

            if (cloudConnectorTimer == null) {
                // Period Timeout.Infinite makes this fire once, DiscoveryTimeout ms after the
                // first find; later find calls reuse it.
                cloudConnectorTimer = new System.Threading.Timer(connectToCloud, null, this.props.DiscoveryTimeout , Timeout.Infinite);
            }

            // First attempt at once, then every 60 s until a connector is accepted or the finder
            // is cancelled.
            connectorFinder.find(0, DISCOVERY_REPEAT_TIME);
        }
        
        /// <summary>
        /// Skips the cloud when a communicator was already accepted, or when no parent id is known,
        /// since the cloud server data needs one.
        /// </summary>
        private void connectToCloud(object state) {
            if (communicator != null) {
                log4.Info("master container is set, so no cloud connection required");
                return;
            }
            if (string.IsNullOrEmpty(props.ParentId)) {
                log4.Warn("this system does not know a parent, so it won't try to connect to the cloud directly");
                return;
            }
            
            // The cloud candidate is named "CLOUD", has no SSL thumbprint and is marked as not an
            // OCC connector.
            addToMasterContainer(
                new MasterContainerRestUrls(
                    props.ServletUrl,
                    props.QueueUrl,
                    props.PushUrl
                ),
                new MasterContainerRestServerData(
                    props.ParentId,
                    "CLOUD",
                    String.Empty,
                    false
                )
            );
            // Set after the attempt whether it succeeded or not; on success it overrides the false
            // set inside addToMasterContainer, keeping later local candidates acceptable.
            isCloudConnection = true;
            // Restarts the finder even after a cloud success, so the local network is searched
            // every 15 min for a connector that can replace the cloud.
            connectorFinder.find(DISCOVERY_LONG_REPEAT_TIME, DISCOVERY_LONG_REPEAT_TIME);
        }
        
        /// <summary>
        /// Returns true only when the candidate was verified, registered and the container started;
        /// every refusal returns false so finders try the next candidate.
        /// </summary>
        private bool addToMasterContainer(MasterContainerRestUrls urls, IRestData server) {
            // nothing to do, if we have a connection
            lock(lockObj) {
                // Once disposed (service stop) no connector is started any more.
                if (disposed) {
                    return false;
                }
                if (communicator != null && !isCloudConnection) {
                    log4.Info("master container is set, so no further checking is required");
                    return false;
                }
                
                log4.InfoFormat("create REST communicator to {0}", urls.Config);
                // Created before the https check, so even a refused candidate gets a communicator
                // object that is then dropped.
                var com = new MasterContainerRestCommunicator(props, urls, server.SslThumbprint, server.IsOccConnector);

                if (!urls.Config.StartsWith("https")) {
                    if (props.AllowInsecureNetworkCommunication) {
                        log4.Warn("SECURITY RISK! sensorhub is configured to allow connection to non-ssl servers.");
                    }
                    else { 
                        log4.Info("REST communicator is an insecure http server. sensorhub will not connect to it.");
                        return false;
                    }
                }

                // Used to persist the parent id and container id into the config file as they are
                // first learned.
                PropertyReader r = new PropertyReader(CONF_NAME);
                
                // The first server that passes the secret key check fixes the parent id and saves
                // it, so later servers with another id are refused.
                if (!string.IsNullOrEmpty(props.ParentId) && props.ParentId != server.ContainerId) {
                    log4.Info("will not communicate with this connector, it is not the desired master.");
                    log4.InfoFormat("desired: {0}; this is: {1}", props.ParentId, server.ContainerId);
                    return false;
                }
                
                try {
                    // Runs before the parent id is stored, so a server with the wrong secret never
                    // becomes the fixed parent.
                    if (!com.checkSecretKey()) {
                        log4.Error(server.Name + " secret does not match"); 
                       
                        return false;
                    }
                    log4.Info("checked secret key successfully");
                } catch(Exception e) {
                    log4.Error("checking for secret key failed with exception. will dismiss REST communicator.", e);
                    return false;
                }

                if (string.IsNullOrEmpty(props.ParentId)) {
                    props.ParentId = server.ContainerId;
                    r.writeProperty("parentGuid", props.ParentId);
                }

                try {
                    log4.Info("register on mac");
                    // Registration happens for every accepted candidate, but the returned id is
                    // stored only when none was configured yet.
                    IRegisterContainerResult result = com.registerClientContainer();
                    if (!result.Success) {
                        log4.Error("register not possible. Blacklisted or duplicate containerId");
                        return false;
                    }

                    if (string.IsNullOrEmpty(props.ContainerId)) {
                        log4.InfoFormat("container registered as {0}", result.ContainerId);
                        props.ContainerId = result.ContainerId;
                        r.writeProperty("guid", props.ContainerId);
                    }
                } catch (Exception e) {
                    log4.Error("register container failed with exception. will dismiss REST communicator.", e);
                    return false;
                }
                
                // Example: registration reports success but returns an empty id and none was
                // configured, so the candidate is refused here.
                if(string.IsNullOrEmpty(props.ContainerId)) {
                    log4.Error(server.Name + " was not able to register container");
                    return false;
                }
                
                log4.Info("registered on container");
                // Set before the callback so connectToCloud, which reads it without the lock, sees
                // a connection in progress.
                communicator = com;
                log4.InfoFormat("starting up with communication to {0} {1}", server.Name, server.ContainerId);

                try {
                    // Runs the controller's startupContainer while the lock is held; connect is
                    // called only after the container has started.
                    if (foundConnector(com)) {
                        log4.Info("start up connection");
                        com.connect();
                        try {
                            isCloudConnection = false;
                            // Stops both the search and the cloud timer once a connector is in
                            // use; errors are ignored, for example when a timer is already
                            // disposed.
                            connectorFinder.cancel();
                            cloudConnectorTimer.Dispose();
                        } catch(Exception e) {
                        } 
                        return true;
                    }
                    log4.Warn("failed starting up with chosen connector");
                    // Cleared so the next candidate is not blocked by a communicator that never
                    // started.
                    communicator = null;
                    return false;
                } catch(Exception e) {
                    log4.Warn("unexpected error occured while starting up with this connector. will dismiss it.", e);
                    communicator = null;
                    return false;
                }
            }
        }

        public void Dispose() {
            // Waits for a start-up with a found connector in progress; none starts afterwards.
            lock(lockObj) {
                disposed = true;
            }
            // Before find has run connectorFinder is null; the resulting exception is swallowed by
            // the catch.
            try {
                connectorFinder.cancel();
                cloudConnectorTimer.Dispose();
            } catch(Exception e) {
            }
        }
    }
}
