using System;
using log4net;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Utilities.Firewall
{
    /// <summary>
    /// Opens inbound ports in the Windows firewall, for the callers that import
    /// QuaneVex.Utilities.Firewall (333 RemoteInstall.Installer, 320 UPnP devices and discovery,
    /// 176 iPerf agent). Same job and rule shape as 315's Networking.FirewallManager/Advanced
    /// (INetFwPolicy2 rule: allow, inbound, all profiles and interfaces), reached late-bound
    /// through the HNetCfg ProgIDs so no interop assembly is needed. Where the firewall COM objects
    /// are missing (older Windows, Mono) it logs and answers true, as 315's does, to avoid
    /// repeated calls.
    /// </summary>
    public class FirewallManager
    {
        // the logger is set up before Instance, whose constructor logs
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FirewallManager));
        public static FirewallManager Instance = new FirewallManager();

        private readonly dynamic policy;

        private FirewallManager()
        {
            try
            {
                Type policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", false);
                if (policyType != null)
                    policy = Activator.CreateInstance(policyType);
            }
            catch (Exception ex)
            {
                log4.Warn("Advanced Windows firewall is not supported.", ex);
            }
            log4.Info(policy != null ? "System supports advanced Windows firewall." : "System firewall is not available.");
        }

        public bool addRule(String name, String descr, int portNo)
        {
            return addRule(name, descr, portNo, FirewallProtocolType.TCP);
        }

        public bool addRule(String name, String descr, int portNo, FirewallProtocolType protocolType)
        {
            if (policy == null)
            {
                log4.Warn("Cannot add rule '" + name + "' because the firewall is not initialized.");
                return true;
            }

            log4.Info($"Adding firewall rule: Name={name}, Port={portNo}, Protocol={protocolType}");
            try
            {
                dynamic rule = null;
                foreach (dynamic existing in policy.Rules)
                {
                    if (existing.Name == name) { rule = existing; break; }
                }
                if (rule == null)
                {
                    rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                    rule.Name = name;
                    rule.Description = descr;
                    rule.Action = 1;            // NET_FW_ACTION_ALLOW
                    rule.Direction = 1;         // NET_FW_RULE_DIR_IN
                    rule.InterfaceTypes = "All";
                    rule.Profiles = int.MaxValue;
                    rule.Protocol = protocolType == FirewallProtocolType.UDP ? 17 : protocolType == FirewallProtocolType.TCP ? 6 : 256;
                    rule.LocalPorts = portNo.ToString();
                    rule.Enabled = true;
                    policy.Rules.Add(rule);
                }
                else
                {
                    rule.LocalPorts = portNo.ToString();
                    rule.Enabled = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                log4.Error("can not add firewall rule " + name, ex);
                return false;
            }
        }
    }
}
