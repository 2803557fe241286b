/*
 * Keeps a process-wide registry of SNMP agents found by discovery, keyed by each agent's IP
 * address text, plus flags describing discovery progress. The two AgentFound handlers record each
 * newly seen address together with its reported variable data and the SNMP version tied to that
 * handler. DiscoverObject is the record stored per agent.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;


namespace QuaneVex.Agent.Common.SnmpWrapper
{
    internal class SNMPDiscover
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SNMPDiscover));
        private System.Collections.Generic.Dictionary<string, DiscoverObject> discoveredAgents = new System.Collections.Generic.Dictionary<string, DiscoverObject>();
        private System.Threading.ManualResetEvent oSignalEvent = new ManualResetEvent(false);

        private bool isInitalized = false;
        private static SNMPDiscover instance;
        private bool finishedDiscovery = false;

        private SNMPDiscover() { }
        /// <summary>
        /// Created lazily on first access, using a plain null check and no lock.
        /// </summary>
        public static SNMPDiscover Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SNMPDiscover();
                } // if closed
                return instance;
            } // get closed
        } // Instance closed
        public bool IsInitalized
        {
            get { return isInitalized; }
            set { isInitalized = value; }
        }
        public System.Collections.Generic.Dictionary<string, DiscoverObject> DiscoveredAgents
        {
            get { return discoveredAgents; }
            set { discoveredAgents = value; }
        }
        public bool FinishedDiscovery
        {
            get { return finishedDiscovery; }
            set { finishedDiscovery = value; }
        }

        /// <summary>
        /// Only sets the initialised flag; it starts no network activity itself.
        /// </summary>
        public void startDiscover()
        {
            isInitalized = true;
        }

        /// <summary>
        /// Blocks the calling thread for 20 seconds, then signals oSignalEvent. Because the event
        /// is manual-reset, it stays signalled for every later waiter too.
        /// </summary>
        private void waitForDiscovery()
        {
            Thread.Sleep(20000);
            oSignalEvent.Set();
        }
        private void discover_AgentFoundV2(object sender, Lextm.SharpSnmpLib.Messaging.AgentFoundEventArgs e)
        {
            try
            {
                // The first report for an address wins. Later reports from either handler, even
                // with a different version, are ignored. Exceptions, such as from a null Variable,
                // are swallowed and the report is dropped.
                if (!discoveredAgents.ContainsKey(e.Agent.Address.ToString()))
                {
                    discoveredAgents.Add(
                        e.Agent.Address.ToString(),
                        new DiscoverObject(
                            e.Variable.Data.ToString(),
                            e.Agent.Address,
                            VersionCode.V2));
                } // if end
            } catch (Exception) { }
        }
        private void discover_AgentFoundV1(object sender, Lextm.SharpSnmpLib.Messaging.AgentFoundEventArgs e)
        {
            try
            {

                if (!discoveredAgents.ContainsKey(e.Agent.Address.ToString()))
                {
                    discoveredAgents.Add(
                        e.Agent.Address.ToString(),
                        new DiscoverObject(
                            e.Variable.Data.ToString(),
                            e.Agent.Address,
                            VersionCode.V1));
                } // if end
            } catch (Exception) { }
        }

    }

    /// <summary>
    /// Record of one discovered agent: its address, the text of the reported variable stored as
    /// SysName, and the SNMP version.
    /// </summary>
    public class DiscoverObject
    {
        private IPAddress address;
        private string sysName;
        private VersionCode version;


        public IPAddress Address
        {
            get { return address; }
            set { address = value; }
        }
        public string SysName
        {
            get { return sysName; }
            set { sysName = value; }
        }

        public VersionCode Version { get => version; set => version = value; }

        public DiscoverObject(string sysName, IPAddress address, VersionCode version)
        {
            this.sysName = sysName;
            this.address = address;
            this.Version = version;
        }

    }


}
