/*
 * Wraps whichever Windows firewall can be set up, so callers can open ports without checking which
 * one exists. The shared Instance is built once. Its constructor calls initFirewall, which tries
 * Advanced and then Basic, and keeps the result only if it reports itself enabled. Later calls
 * check the kept firewall first: if it is null, addRule and update log a warning and return true,
 * and otherwise addRule forwards to it.
 */
using log4net;
using QuaneVex.Client.Container.Networking.Firewall;
using QuaneVex.DataTypes.Enums;
using System;

namespace QuaneVex.Client.Container.Networking
{
    public class FirewallManager
    {
        /// <summary>
        /// Created when the type is first used, so the firewall probing runs once, on that first
        /// access.
        /// </summary>
        public static FirewallManager Instance = new FirewallManager();
        private readonly ILog log4 = LogManager.GetLogger(typeof(FirewallManager));
        private IFirewall firewall;

        private FirewallManager()
        {
            log4.Debug("Initializing FirewallManager...");

            initFirewall();

            if (firewall != null && firewall.isEnabled())
            {
                log4.Info("System firewall appears to be enabled.");
            }
            else
            {
                // A disabled firewall is dropped here, so every later rule call takes the
                // not-initialized branch.
                firewall = null;
                log4.Info("System firewall is deactivated.");
            }
        }

        public void initFirewall()
        {
            try
            {
                // If this constructor throws, Advanced counts as unsupported and Basic is tried
                // next. If both throw, firewall stays null.
                firewall = new Advanced();
                log4.Info("System supports advanced Windows firewall.");
                return;
            }
            catch
            {
                log4.Warn("Advanced Windows firewall is not supported.");
            }

            try
            {
                firewall = new Basic();
                log4.Info("System supports basic Windows firewall.");
                return;
            }
            catch
            {
                log4.Warn("Basic Windows firewall is not supported.");
            }
        }

        /// <summary>
        /// Adds a rule with the tcp protocol and without open program
        /// </summary>
        /// <param name="name">Rule name</param>
        /// <param name="descr">Rule description</param>
        /// <param name="portNo">Opened port</param>
        public bool addRule(String name, String descr, int portNo)
        {
            return addRule(name, descr, portNo, FirewallProtocolType.TCP);
        }

        public bool addRule(String name, String descr, int portNo, FirewallProtocolType protocolType)
        {
            if (firewall == null)
            {
                log4.Warn("Cannot add rule '" + name + "' because the firewall is not initialized.");
                // Return true to avoid reapeated calls.
                return true;
            }

            log4.Info($"Adding firewall rule: Name={name}, Port={portNo}, Protocol={protocolType}");

            return firewall.addRule(name, descr, portNo, protocolType);
        }

        public bool update(String name, int portNo)
        {
            if (firewall == null)
            {
                log4.Warn("Cannot update rule '" + name + "' because the firewall is not initialized.");
                // Return true to avoid reapeated calls.
                return true;
            }

            // An update adds the rule again with an empty description and TCP, through the
            // three-argument overload, which repeats the null check.
            return addRule(name, String.Empty, portNo);
        }
    }
}
