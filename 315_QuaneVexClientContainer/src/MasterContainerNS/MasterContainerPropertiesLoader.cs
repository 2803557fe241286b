/*
 * Reads master container settings on top of the base PropertiesLoader. base.load runs first,
 * followed by proxy, REST SSL, SNMP community, network shadow, filedepot and REST access settings.
 * Key values are then logged and recorded in a "Settings" StateSection. Last,
 * updateFromRemoteConfigFile is applied with remote_mac.conf. The constructor registers the loader
 * with StateManager, so getState exposes that section.
 */
using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.ApplicationState;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Interfaces;
using QuaneVex.Interfaces.ApplicationState;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.MasterContainerNS
{
    public class MasterContainerPropertiesLoader : PropertiesLoader, IPropertiesLoader<MasterContainerProperties>, IApplicationStateProvider
    {
        private static readonly ILog log4ga = LogManager.GetLogger(typeof(MasterContainerPropertiesLoader));

        /// <summary>
        /// getState returns this section as its only entry. It is filled during load.
        /// </summary>
        private StateSection state = new StateSection("Settings");

        public MasterContainerPropertiesLoader(PropertyReader pr) : base(pr)
        {
            StateManager.Instance.register(this);
        }

        public MasterContainerProperties load(MasterContainerProperties properties)
        {
            base.load(properties);

            loadProxy(properties);
            properties.DisableRestSsl = loadBool("disableRestSsl", false, false);

            loadSNMPCommunity(properties);
            loadDisableNetworkShadows(properties);
            loadFiledepot(properties);
            loadRestAccess(properties);

            log4ga.InfoFormat("customer: {0}", properties.CustomerNr);
            log4ga.InfoFormat("guid: {0}", properties.ContainerId);
            log4ga.InfoFormat("allowed ports: {0}", string.Join(", ", properties.PortList));

            state.addEntry("Proxy", properties.ProxyConfig.Type);
            state.addEntry("Proxy Url", properties.ProxyConfig.Host);
            state.addEntry("Allowed ports", string.Join(", ", properties.PortList));
            state.addEntry("Config server", properties.ServletUrl);
            state.addEntry("Push server", properties.PushUrl);
            state.addEntry("Queue server", properties.QueueUrl);
            state.addEntry("Disable network shadows", properties.DisableNetworkShadows);
            state.addEntry("REST auth mode", properties.RestAuthMode);
            state.addEntry("Disable filedepot", properties.DisableFileDepot);
            state.addEntry("Disable filedepot updates", properties.FileDepotUpdateDisable);
            state.addEntry("Filedepot host", properties.FiledepotHost);
            state.addEntry("Filedepot port", properties.FiledepotPort);
            state.addEntry("Filedepot cache folder", properties.FiledepotPath);

            // This runs after the state entries are recorded, so those entries show the values as
            // they stood before this update.
            updateFromRemoteConfigFile(properties, "remote_mac.conf");

            return properties;
        }

        private string loadIpWhitelist(string key)
        {
            var value = loadString(key, string.Empty, true).Replace(" ", string.Empty);
            if (!IpWhitelist.isValid(value))
            {
                log4ga.Warn($"Invalid {key} value '{value}', ignoring. Only ipv4 and ipv6 addresses or wildcard patterns, divided by a comma, are allowed.");
                return string.Empty;
            }
            return value;
        }

        private void loadSNMPCommunity(MasterContainerProperties properties)
        {
            properties.SnmpCommunity = loadString("snmpCommunity", "public", true);
        }

        private void loadDisableNetworkShadows(MasterContainerProperties properties)
        {
            properties.DisableNetworkShadows = loadBool("disableNetworkShadows", true, true);
        }

        private void loadRestAccess(MasterContainerProperties properties)
        {
            properties.RestIpWhitelist = loadIpWhitelist("restIpWhitelist");
            if (!string.IsNullOrWhiteSpace(properties.RestIpWhitelist))
            {
                log4ga.InfoFormat("REST OCC Connector is restricted to {0}", properties.RestIpWhitelist);
            }

            var authmodestring = loadString("restAuthMode", RestAuthMode.Local.ToString(), true);
            // Enum.TryParse also accepts numeric strings that match no member, so IsDefined is
            // checked as well. Names match case-insensitively, and any rejected value falls back
            // to Local.
            if (!Enum.TryParse<RestAuthMode>(authmodestring, true, out var restauthmode) || !Enum.IsDefined(typeof(RestAuthMode), restauthmode))
            {
                log4ga.Warn($"Invalid restAuthMode value '{authmodestring}', falling back to {RestAuthMode.Local}.");
                restauthmode = RestAuthMode.Local;
            }
            properties.RestAuthMode = restauthmode;
            log4ga.InfoFormat("REST auth mode is {0}", restauthmode);
        }

        private void loadFiledepot(MasterContainerProperties properties)
        {
            properties.DisableFileDepot = loadBool("disableFiledepot", false, true);
            properties.FileDepotUpdateDisable = loadBool("filedepotUpdateDisable", false, true);
            properties.FileDepotIpWhitelist = loadIpWhitelist("filedepotIpWhitelist");
            properties.FiledepotHost = loadString("filedepotHost", string.Empty, true);
            properties.FiledepotPath = loadString("filedepotPath", string.Empty, true);

            // The value may be one port or a "low-high" range. For example, "8100-8000" splits to
            // [8100, 8000] and sorts to [8000, 8100], giving FiledepotPort 8000 and
            // FiledepotPortRange 8100.
            string port = loadString("filedepotPort", "8000-8100", true);

            if (port.Contains("-"))
            {
                // Only the first two pieces are used, so "8000-8100-8200" keeps 8000 and 8100.
                // "-8000" yields an empty first piece, which falls back to 8000, so both ports
                // become 8000.
                string[] ports = port.Split('-');
                int[] twoPorts = new int[2];

                if (!int.TryParse(ports[0], out twoPorts[0]))      //if invalid value enter, system will set port to 8000
                    twoPorts[0] = 8000;

                if (!int.TryParse(ports[1], out twoPorts[1]))      //if invalid value enter, system will set port to 8100
                    twoPorts[1] = 8100;

                Array.Sort(twoPorts); //sorting to two ports

                properties.FiledepotPort = twoPorts[0];    //lower port
                properties.FiledepotPortRange = twoPorts[1];    //higher port
            }
            else
            {
                // Without a dash, the key is read again as an int with a default of 8000, and the
                // range collapses to that single port.
                properties.FiledepotPort = loadInt("filedepotPort", 8000, true);    //if only one port was entered
                properties.FiledepotPortRange = properties.FiledepotPort;
            }
        }

        public IApplicationStateSection[] getState()
        {
            return new List<IApplicationStateSection> {
        state
      }.ToArray();
        }
    }
}
