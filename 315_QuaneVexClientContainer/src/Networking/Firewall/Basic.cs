/*
 * Manages globally opened ports through the older Windows Firewall manager COM interface, and only
 * ever touches the current profile. The constructor throws when the manager cannot be created, so
 * a constructed instance means that API was reachable at that time. addRule first tries update on
 * open ports with the same name and adds a new entry only when none exists. Each operation obtains
 * a fresh manager object.
 */
using QuaneVex.DataTypes.Enums;
using System;

namespace QuaneVex.Client.Container.Networking.Firewall
{
    public class Basic : IFirewall
    {
        #region const

        const string PROGID_OPEN_PORT = "HNetCfg.FWOpenPort";
        /// <summary>
        /// Class id used to look up the manager type. GetFirewallManager resolves it on every call.
        /// </summary>
        const string CLSID_FIREWALL_MANAGER = "{304CE942-6E39-40D8-943A-B913C40C9CD4}";

        #endregion

        #region private fields

        log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(Basic));

        #endregion

        #region constructor

        /// <summary>
        /// On a non-Windows platform this always throws, because GetFirewallManager returns null
        /// there.
        /// </summary>
        public Basic()
        {
            if(GetFirewallManager() == null)
            {
                throw new Exception("can not access firewall");
            }
            return;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Any exception becomes null plus a warning. The as cast also yields null when the created
        /// object does not expose INetFwMgr.
        /// </summary>
        private NetFwTypeLib.INetFwMgr GetFirewallManager()
        {
            try
            {
                Type objectType = Type.GetTypeFromCLSID(new Guid(CLSID_FIREWALL_MANAGER));
                // Off Windows (Mono) activating the COM class aborts the runtime instead of throwing.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
                return Activator.CreateInstance(objectType) as NetFwTypeLib.INetFwMgr;
            }
            catch(Exception)
            {
                log4.Warn("can not create instance of firewall manager, firewall seems to be disabled");
                return null;
            }
        }

        /// <summary>
        /// TCP and UDP map directly, and any other value becomes the firewall's any-protocol
        /// setting.
        /// </summary>
        private NetFwTypeLib.NET_FW_IP_PROTOCOL_ getProtocolInt(FirewallProtocolType protocolType)
        {
            switch (protocolType)
            {
                case FirewallProtocolType.TCP: return NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                case FirewallProtocolType.UDP: return NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
                default: return NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_ANY;    //AllProtocols
            }
        }

        #endregion

        #region IFirewall

        /// <summary>
        /// Reads only the current profile's flag and returns false when no manager is available.
        /// The property reads are not wrapped in a try, so COM errors reach the caller.
        /// </summary>
        public bool isEnabled()
        {
            NetFwTypeLib.INetFwMgr mgr = GetFirewallManager();
            if (mgr != null)
            {
                return mgr.LocalPolicy.CurrentProfile.FirewallEnabled;
            }

            return false;
        }

        /// <summary>
        /// The short overload defaults to TCP.
        /// </summary>
        public bool addRule(string name, string descr, int portNo)
        {
            return addRule(name, descr, portNo, FirewallProtocolType.TCP);
        }

        /// <summary>
        /// A new entry is opened only to the local subnet, for any IP version. If the manager is
        /// null, the Add call throws, and the catch turns that into false.
        /// </summary>
        public bool addRule(string name, string descr, int portNo, FirewallProtocolType protocolType)
        {
            if(update(name, portNo, protocolType))
            {
                return true;
            }

            NetFwTypeLib.INetFwOpenPort fwOpenPort;

            try
            {
                Type objectType = Type.GetTypeFromProgID(PROGID_OPEN_PORT);

                //create instance of this type.
                fwOpenPort = Activator.CreateInstance(objectType) as NetFwTypeLib.INetFwOpenPort;

                //set the properties
                fwOpenPort.Name = name;
                // The port is set as an integer, not as a string as the rule-based API uses.
                fwOpenPort.Port = portNo;
                fwOpenPort.Scope = NetFwTypeLib.NET_FW_SCOPE_.NET_FW_SCOPE_LOCAL_SUBNET;
                fwOpenPort.Protocol = getProtocolInt(protocolType);
                fwOpenPort.IpVersion = NetFwTypeLib.NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY;
            }
            catch(Exception e)
            {
                log4.Error("can not create instance of INetFwOpenPort", e);
                return false;
            }

            //get the firewall manager
            NetFwTypeLib.INetFwMgr mgr = GetFirewallManager();

            //add the open port
            try
            {
                mgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(fwOpenPort);
            }
            catch(Exception e)
            {
                log4.Error("can not add rule to firewall", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The short overload defaults to TCP.
        /// </summary>
        public bool update(string name, int portNo)
        {
            return update(name, portNo, FirewallProtocolType.TCP);
        }

        /// <summary>
        /// Every open port with a matching name gets the new port number. The protocol of existing
        /// entries is not changed, so protocolType only matters when addRule creates a new entry.
        /// Returns true if at least one entry matched, and false on any exception, including a null
        /// manager.
        /// </summary>
        public bool update(string name, int portNo, FirewallProtocolType protocolType)
        {
            NetFwTypeLib.INetFwMgr mgr = GetFirewallManager();

            try
            {
                bool success = false;
                var portEnumerator = mgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.GetEnumerator();
                while(portEnumerator.MoveNext())
                {
                    NetFwTypeLib.INetFwOpenPort openPort = null;
                    try
                    {
                        openPort = portEnumerator.Current as NetFwTypeLib.INetFwOpenPort;
                    }
                    catch
                    {
                        continue;
                    }

                    if(openPort.Name == name)
                    {
                        openPort.Port = portNo;
                        success = true;
                    }
                }

                return success;
            }
            catch(Exception e)
            {
                log4.Error("can not update rule", e);
                return false;
            }
        }

        #endregion
    }
}
