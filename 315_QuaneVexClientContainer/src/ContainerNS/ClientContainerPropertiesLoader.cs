/*
 * Reads client container settings from a PropertyReader into a ClientContainerProperties object
 * and returns that same object. base.load runs first, then proxy, parent id, discovery timing,
 * deferred shadow upload and inventory, syslog, connector and feature-disable settings are read,
 * each with its default. remote_cc.conf is handled last.
 */
using QuaneVex.Interfaces;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Utilities;
using log4net;

namespace QuaneVex.Client.Container.ContainerNS
{
    public class ClientContainerPropertiesLoader : PropertiesLoader , IPropertiesLoader<ClientContainerProperties>
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(PropertiesLoader));

        public ClientContainerPropertiesLoader(PropertyReader pr) : base(pr) {}

        public ClientContainerProperties load(ClientContainerProperties properties )
        {
            // Must run before the loaders below: loadDeferShadowUpload branches on
            // properties.ContainerId, which nothing in this method assigns, so the value has to be
            // on the object before that call.
            base.load(properties);

            loadProxy(properties);

            properties.ParentId = reader.readProperty("parentGuid");
            loadDiscoveryTime(properties);
            loadDeferShadowUpload(properties);
            loadDeferInventory(properties);
            loadSyslog(properties);

            properties.DisableUpdate = loadBool("disableUpdate", false, false);

            properties.ConnectorUrl = reader.readProperty("connectorUrl");
            properties.ConnectorSslThumbprint = reader.readProperty("connectorSslThumbprint");

            properties.AllowInsecureNetworkCommunication = loadBool("allowInsecureNetworkCommunication", false, false);

            properties.FiledepotUrl = loadString("filedepotUrl", string.Empty, true);

            properties.DisableRemoteManagement = loadBool("disableRemoteManagement", false, true);

            properties.DisableScheduledTasks = loadBool("disableScheduledTasks", false, true);

            properties.DisableSmartUpdates = loadBool("disableSmartUpdates", false, true);
            properties.DisableSmartDeploy = loadBool("disableSmartDeploy", false, true);

            // Runs after every local property has been read, so anything it assigns replaces the
            // values set above.
            updateFromRemoteConfigFile(properties, "remote_cc.conf");

            return properties;
        }

        private void loadDiscoveryTime(ClientContainerProperties properties)
        {
            // Defaults are 10,000 ms for DiscoveryTime and 300,000 ms (5 minutes) for
            // DiscoveryTimeout.
            properties.DiscoveryTime = loadInt("discoveryTime",10000, true); //10s
            properties.DiscoveryTimeout = loadInt("discoveryTimeout",300000, true); 
            properties.DisableDiscovery = loadBool("disableDiscovery", false, true);
        }

        private void loadDeferShadowUpload(ClientContainerProperties properties)
        {
            // The default depends on whether the container has an id: 1,800,000 ms (30 minutes)
            // when ContainerId is set, 30,000 ms when it is null. A configured deferShadowUpload
            // replaces either default.
            int deferShadowUpload = 30 * 60 * 1000; // 30 minutes
            if(properties.ContainerId == null)
            {
                deferShadowUpload = 30 * 1000; // 30 seconds
            }

            properties.DeferShadowUpload = loadInt("deferShadowUpload", deferShadowUpload, true);
        }

        private void loadDeferInventory(ClientContainerProperties properties)
        {
            // Default is one minute (60,000 ms). InventoryTask.start treats a DeferInventory of
            // zero or less as disabled; otherwise it waits this long plus random jitter before the
            // first scan.
            int deferInventory = 60 * 1000;
            properties.DeferInventory  = loadInt("deferInventory", deferInventory, true);
            properties.DisableNetworkInventory = loadBool("disableNetworkInventory", false, true);
        }

        private void loadSyslog(ClientContainerProperties properties)
        {
            int defaultSyslogPort = 514;
            properties.SyslogPort = loadInt("syslogPort", defaultSyslogPort, true);
            long defaultSyslogDbSize = 250000000; // ~250MB
            properties.SyslogDbSize = loadLong("syslogDbSize", defaultSyslogDbSize, true);
            properties.SyslogDbPath = loadString("syslogDbPath", string.Empty, true);
        }
    }
}
