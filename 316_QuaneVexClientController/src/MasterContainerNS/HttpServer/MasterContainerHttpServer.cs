/*
 * Starts the self-hosted Nancy REST server. It tries the ports from the configured queue in order
 * and stops at the first one whose host starts. On that port it publishes the properties,
 * container and Enigma through static members, which Nancy route modules read. It then prepares
 * the SSL certificate binding for the port, or warns when SSL is off, and adds a firewall rule.
 * The constructor throws if no port starts or if SSL preparation fails.
 */
using log4net;
using Nancy.Hosting.Self;
using QuaneVex.Client.Container.Networking;
using QuaneVex.Client.Controller.MasterContainerNS.HttpServer.SSL;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Container;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer
{
    // this is the web api interface of the occ 
    // incoming requests are processed/handled in MasterContainerHttpServerBootstrapper
    public class MasterContainerHttpServer {

        private static readonly ILog log = LogManager.GetLogger(typeof(MasterContainerHttpServer));

        public MasterContainerHttpServer(MasterContainerProperties props, IMasterContainer container, Enigma enigma) {
            // Runs before any host starts, so the filter already has the properties when the first
            // request arrives; until it runs, check lets every request through.
            RestAccessFilter.configure(props);

            string urlFormat = getUrlFormat(!props.DisableRestSsl);

            Queue<int> portsToTest = props.PortQueue;
            // The loop ends at the first port that starts or when the queue is empty; each pass
            // dequeues one port.
            while (!listening && portsToTest.Count > 0) {
                int portOfHttpListener = portsToTest.Dequeue();
                // The host binds only the localhost URL, while the machine-name URL is used for
                // logging and as PublicUrl.
                string urlLocalhost = string.Format(urlFormat, "localhost", portOfHttpListener);
                string url = string.Format(urlFormat, Environment.MachineName, portOfHttpListener);
                string serverCN = string.Format("{0}", Environment.MachineName);

                host = new NancyHost(new Uri(urlLocalhost));
                log.InfoFormat("will start REST listener on {0}", url);

                try {
                    // Any start failure is logged and the loop moves on to the next queued port
                    // with a new host.
                    host.Start();
                    listening = true;
                    // Records the chosen port in the shared properties.
                    props.PortInUse = portOfHttpListener;
                    log.InfoFormat("REST server started successfully on {0}", url);
                } catch (Exception ex) {
                    log.Error("REST server could not start", ex);
                    listening = false;
                    continue;
                }

                // These are assigned only after a successful start, so the statics stay null when
                // every port fails.
                PublicUrl = url;
                _props = props;
                _container = container;
                _enigma = enigma;

                // An SSL failure is fatal even though the host is already listening: the exception
                // leaves the constructor and no further port is tried.
                if (!props.DisableRestSsl) {
                    bool sslCreated = false;
                    try {
                        // The machine name is the certificate issuer, and the port selects the
                        // netsh SSL binding.
                        sslCreated = SslCertificateManager.prepareSslCertificate(serverCN, portOfHttpListener);
                    } catch (Exception ex) {
                        log.Fatal("preparing SSL for REST server failed.", ex);
                    }
                    if (!sslCreated) {
                        throw new Exception("can not start REST server. preparing SSL failed. terminate container.");
                    }
                } else {                    
                    log.Warn("SECURITY RISK! REST server is configured to NOT use SSL!");
                }

                // The firewall rule is opened only for the port actually in use.
                FirewallManager.Instance.addRule("QuaneVex (REST OCC Connector)", "The QuaneVex REST OCC Connector is used by all Sensorhubs to connect to the QuaneVex cloud.",portOfHttpListener);
                listening = true;
            }

            // Reached with listening false only when every queued port failed or the queue was
            // empty.
            if (!listening) {
                log.Fatal("REST server could not be started. will terminate container.");
                throw new Exception("can not start REST server. terminate container.");
            }
        }

        public string PublicUrl { get; }

        private NancyHost host;
        private bool listening;

        /// <summary>
        /// Static and shared by all requests; the last constructed server's values are what route
        /// modules see through the getters below.
        /// </summary>
        private static MasterContainerProperties _props;
        private static IMasterContainer _container;
        private static Enigma _enigma;

        public static MasterContainerProperties Properties {
            get {
                return _props;
            }
        }

        public static IMasterContainer Container {
            get {
                return _container;
            }
        }

        public static Enigma Enigma {
            get {
                return _enigma;
            }
        }


        #region WebHelperMethods
        private static string getUrlFormat(bool ssl) {
            return ssl ? "https://{0}:{1}/" : "http://{0}:{1}/";
        }
        #endregion
    }
}
