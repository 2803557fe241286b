/*
 * Manages inbound port rules through the Windows Firewall policy COM interface
 * (HNetCfg.FwPolicy2), and uses HNetCfg.FwMgr only to check that a local policy exists. The
 * constructor throws when the policy class is unavailable, so a successful construction is itself
 * the availability test. addRule first calls update to rewrite every rule with the same name, and
 * creates a new rule only when none matched, so repeated calls with one name do not add
 * duplicates. isEnabled maps the active profile bitmask to the enabled flags of the individual
 * profiles.
 */
using System;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Client.Container.Networking.Firewall
{
    public class Advanced : IFirewall
    {
        log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(Advanced));

        /// <summary>
        /// Construction fails when the HNetCfg.FwPolicy2 ProgID is not registered; the created instance
        /// is discarded, so this only checks availability.
        /// </summary>
        public Advanced()
        {
            Type t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", false);
            if(t != null)
            {
                Activator.CreateInstance(t);
            }
            else
            {
                throw new Exception("not an advanced firewall system");
            }
        }

        /// <summary>
        /// Returns null when the ProgID is not registered, which isInstalled treats as "not
        /// installed".
        /// </summary>
        private NetFwTypeLib.INetFwMgr getFirewallManager()
        {
            Type objectType = Type.GetTypeFromProgID("HNetCfg.FwMgr", false);
            if (objectType != null)
            {
                return (NetFwTypeLib.INetFwMgr)Activator.CreateInstance(objectType);
            }
            return null;
        }

        /// <summary>
        /// Unlike getFirewallManager, this has no null check, so an unregistered ProgID makes
        /// Activator.CreateInstance throw. Each call creates a new policy object.
        /// </summary>
        private NetFwTypeLib.INetFwPolicy2 getPolicyManager()
        {
            Type netFwPolicy2 = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            return (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(netFwPolicy2);
        }

        /// <summary>
        /// Returns true only when the manager, its local policy and its current profile are all
        /// present. Exceptions from reading them reach the caller, and isEnabled catches them.
        /// </summary>
        private bool isInstalled()
        {
            NetFwTypeLib.INetFwMgr manager = getFirewallManager();

            if (manager != null
                && manager.LocalPolicy != null
                && manager.LocalPolicy.CurrentProfile != null)
            {
                return true;
            }

            return false;
        }

        #region private methods

        /// <summary>
        /// Uses the IP protocol numbers 6 for TCP and 17 for UDP. The value 256 is the firewall
        /// API's value for matching any protocol.
        /// </summary>
        private int getProtocolInt(FirewallProtocolType protocolType)
        {
            switch(protocolType)
            {
                case FirewallProtocolType.TCP: return 6;
                case FirewallProtocolType.UDP: return 17;
                default: return 256;    //AllProtocols
            }
        }

        #endregion

        #region IFirewall

        /// <summary>
        /// Returns false when the firewall is not installed or when any exception occurs while
        /// reading the profile flags.
        /// </summary>
        public bool isEnabled()
        {
            NetFwTypeLib.INetFwPolicy2 mPolicy = getPolicyManager();

            try
            {
                if (isInstalled())
                {
                    // The value is a bitmask with domain 1, private 2 and public 4. Values 3 and 5
                    // read only the domain flag, 6 reads only the private flag, and 7 returns true
                    // if any of the three is enabled. Any other value is passed directly as a
                    // profile type; for example, 4 reads the public flag.
                    int profiles = mPolicy.CurrentProfileTypes;

                    //check if profiles is Domain
                    if(profiles == 3 || profiles == 5)
                    {
                        return mPolicy[NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN];
                    }

                    //check if profiles is private
                    if(profiles == 6)
                    {
                        return mPolicy[NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE];
                    }

                    //check if profiles is domain private public
                    if(profiles == 7)
                    {
                        bool mDomain = mPolicy[NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN];
                        bool mPrivate = mPolicy[NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE];
                        bool mPublic = mPolicy[NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC];
                        return (mDomain || mPrivate || mPublic);
                    }

                    return mPolicy[(NetFwTypeLib.NET_FW_PROFILE_TYPE2_)profiles];
                }
            }
            catch(System.TypeInitializationException)
            {
                // The handlers read CurrentProfileTypes again just to include it in the message.
                log4.ErrorFormat("can not cast {0} to fw profile type, so firewall is detected as disabled", mPolicy.CurrentProfileTypes);
            }
            catch(ArgumentException ex)
            {
                log4.ErrorFormat("can not cast {0} to fw profile type, so firewall is detected as disabled", mPolicy.CurrentProfileTypes);
                log4.Error(ex);
            }
            catch (Exception ex)
            {
                log4.Error("can not detect if firewall is enabled", ex);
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
        /// When update finds a rule with this name, only its protocol and port change, and its
        /// description, action, direction and profiles stay as they were. Creating the rule and
        /// registering it are in separate try blocks, and each logs its own failure and returns
        /// false.
        /// </summary>
        public bool addRule(string name, string descr, int portNo, FirewallProtocolType protocolType)
        {
            if(update(name, portNo, protocolType))
            {
                return true;
            }

            NetFwTypeLib.INetFwRule fwRule;

            try
            {
                Type objFwRule = Type.GetTypeFromProgID("HNetCfg.FWRule");
                fwRule = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(objFwRule);

                fwRule.Name = name;
                fwRule.Description = descr;
                fwRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                fwRule.Direction = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                fwRule.InterfaceTypes = "All";
                // int.MaxValue sets every profile bit, so the rule applies in the domain, private
                // and public profiles.
                fwRule.Profiles = int.MaxValue;
                fwRule.Protocol = getProtocolInt(protocolType);
                // The single port is written as a decimal string.
                fwRule.LocalPorts = portNo.ToString();
                fwRule.Enabled = true;
            }
            catch(Exception ex)
            {
                log4.Error("can not create firewall rule", ex);
                return false;
            }

            try
            {
                NetFwTypeLib.INetFwPolicy2 mPolicy = getPolicyManager();
                // The rule takes effect only once it is added to the policy's rule collection.
                mPolicy.Rules.Add(fwRule);
            }
            catch(Exception ex)
            {
                log4.Error("can not add firewall rule", ex);
                return false;
            }

            log4.DebugFormat("firewall rule {0} {1} added successfully", name, portNo);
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
        /// Walks every rule without stopping at the first match, so all rules sharing the name get
        /// the same protocol and port. Returns true if at least one matched. Any exception during
        /// enumeration or while setting properties returns false, even if earlier matching rules
        /// were already changed.
        /// </summary>
        public bool update(string name, int portNo, FirewallProtocolType protocolType)
        {
            NetFwTypeLib.INetFwPolicy2 mPolicy = getPolicyManager();

            try
            {
                bool success = false;
                var ruleEnumerator = mPolicy.Rules.GetEnumerator();
                while(ruleEnumerator.MoveNext())
                {
                    NetFwTypeLib.INetFwRule fwRule = null;
                    try
                    {
                        fwRule = ruleEnumerator.Current as NetFwTypeLib.INetFwRule;
                    }
                    catch
                    {
                        continue;
                    }

                    if(fwRule.Name == name)
                    {
                        fwRule.Protocol = getProtocolInt(protocolType);
                        fwRule.LocalPorts = portNo.ToString();
                        log4.DebugFormat("firewall rule {0} {1} updated successfully", name, portNo);
                        success = true;
                    }
                }

                return success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
