/*
 * Offers one configured connector URL to the callback on a timer instead of searching. Each tick
 * passes the configured parent id and SSL thumbprint under the name "CONFIG". The attempts repeat
 * until MainFinder cancels the timer after accepting the connector.
 */
using System;
using log4net;
using QuaneVex.Client.Controller.Command;
using QuaneVex.Client.Controller.MasterContainerNS;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Utilities;
using System.Threading;
using QuaneVex.Utilities.FileWriter;

namespace QuaneVex.Client.Controller.ClientContainer.ConnectorFinder {

    public class UrlFinder: IFinder {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UPnPFinder));
        private Timer discoverTimer;
        private ClientContainerProperties props;
        private Func<MasterContainerRestUrls, MasterContainerRestServerData, bool> foundConnector;
        private MasterContainerRestUrls connectorUrls;
        private bool currentlyInDiscovery = false;

        public UrlFinder(ClientContainerProperties props, Func<MasterContainerRestUrls, MasterContainerRestServerData, bool> foundConnector, MasterContainerRestUrls connectorUrls) {
            this.props = props;
            this.foundConnector = foundConnector;
            this.connectorUrls = connectorUrls;
        }
        
        /// <summary>
        /// Cancel then create, so each call replaces the schedule; MainFinder moves from every 60 s
        /// to every 15 min this way.
        /// </summary>
        public void find (int due, int period) {
            log4.InfoFormat("restart URL discovery timer, elapse in {0}ms every {1}ms", due, period);
            cancel();
            
            if (discoverTimer == null) {
                // The URLs are handed over as the timer state and cast back in discoverMaster.
                discoverTimer = new System.Threading.Timer(discoverMaster,
                    connectorUrls,
                    due,
                    period);
            }            
        }
        
        private void discoverMaster(object state) {
            
            if (currentlyInDiscovery) {
                log4.Info("URL discovery timer elapsed, but still in discovery");
                return;
            }
            
            log4.Debug("Try to discover master server");
            ReviveFileWriter.Instance.setShort(false);

            currentlyInDiscovery = true;

            
            // Only a warning: with an empty parent id MainFinder skips the parent check and adopts
            // this server's id after the key check.
            if (string.IsNullOrEmpty(props.ParentId)) {
                log4.Warn("parentGuid in config ist empty. This will not work!");
            }
            
            // The result is ignored here; repetition ends only when MainFinder cancels this finder
            // after success.
            foundConnector((MasterContainerRestUrls) state,
                new MasterContainerRestServerData(
                    props.ParentId,
                    "CONFIG",
                    props.ConnectorSslThumbprint,
                    true
                ));


            currentlyInDiscovery = false;
        }

        public void cancel() {
            if (discoverTimer != null) {
                try {
                    discoverTimer.Dispose();
                } catch(Exception e) { }
                discoverTimer = null;
            }
        }
    }
}
