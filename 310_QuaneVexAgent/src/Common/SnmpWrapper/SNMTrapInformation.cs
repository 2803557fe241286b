/*
 * Receives SNMP traps on UDP port 162 through one SharpSnmpLib Listener and dispatches them to
 * registered GenericSNMPTrapAgent instances. Each message's variable bindings are copied into an
 * SNMPTrapInformation lookup. Every binding is then compared with every OID each agent registered,
 * either exactly or by a trailing * prefix wildcard. The agent's callTrapReceived is invoked once
 * per match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System.Net;
using QuaneVex.Agent.Generics;


namespace QuaneVex.Agent.Common.SnmpWrapper
{
    public class SNMPTrapInformation
    {
        /// <summary>
        /// Maps OID text to value text. Keys are unique, so add throws on a repeated OID.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> trapData;
        public SNMPTrapInformation()
        {
            trapData = new System.Collections.Generic.Dictionary<string, string>();
        }

        /// <summary>
        /// A trap carrying the same OID twice makes Dictionary.Add throw here. On the trap path,
        /// watcher_MessageReceived logs that exception and the trap is not dispatched.
        /// </summary>
        public SNMPTrapInformation(System.Collections.Generic.IList<Variable> variables)
        {
            trapData = new System.Collections.Generic.Dictionary<string, string>();
            foreach (Variable var in variables)
            {
                this.add(var.Id.ToString(), var.Data.ToString());
            }
        }
        public void add(string oid, string data)
        {
            trapData.Add(oid, data);
        }

        /// <summary>
        /// A missing OID gives an empty string rather than an exception.
        /// </summary>
        public string getByOID(string oid)
        {
            if (trapData.ContainsKey(oid))
            {
                return trapData[oid];
            }
            else
            {
                return "";
            }
        }
    }


    public sealed class SNMPTrapSingleton : IDisposable
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SNMPTrapSingleton));
        public static readonly SNMPTrapSingleton Instance;
        private Lextm.SharpSnmpLib.Messaging.Listener watcher;
        private const string MULTI_OID_IDENTIFIER = "*";

        private Dictionary<string, GenericSNMPTrapAgent> agentList = new Dictionary<string, GenericSNMPTrapAgent>();
        /// <summary>
        /// The static constructor builds the instance when the type is first used. If it throws,
        /// later accesses to the type raise TypeInitializationException.
        /// </summary>
        static SNMPTrapSingleton()
        {
            Instance = new SNMPTrapSingleton();
        }
        private SNMPTrapSingleton()
        {

            watcher = new Listener();
            watcher.MessageReceived += new EventHandler<MessageReceivedEventArgs>(watcher_MessageReceived);

            //find the IP address which is not localhost
            String myselfIP = string.Empty;
            // Picks the first IPv4 address whose first byte is not 127. If none exists, myselfIP
            // stays empty.
            System.Net.IPAddress[] hosts = Dns.GetHostAddresses(Dns.GetHostName());
            log4.Debug("ip adresses found: " + hosts.Length);
            foreach (System.Net.IPAddress addr in hosts)
            {
                if (addr.GetAddressBytes()[0] != 127 && addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    myselfIP = addr.ToString();
                    log4.Debug("Trap IP: " + addr.ToString());
                    break;
                }
            }

            try
            {
                // Binds to that single address on port 162, not to all interfaces. Any failure
                // here, including parsing an empty address, surfaces as the port-in-use message.
                watcher.AddBinding(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(myselfIP), 162));
                watcher.Start();
            }
            catch (Exception)
            {
                throw new Exception("SNMP Trap Port (162) is used by another application. Please make sure only QuaneVex uses this port");
            }

        }



        /// <summary>
        /// Processing errors are logged and not propagated back into the Listener's event.
        /// </summary>
        void watcher_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            try
            {
                processReceivedEvent(sender, e.Message.Pdu().Variables);
            }
            catch (Exception ex)
            {
                log4.Error("SNMP Trap Singleton, message received", ex);
            }
        }



        /// <summary>
        /// Registering a Guid that is already present replaces the earlier agent rather than adding
        /// a second one.
        /// </summary>
        public void addSNMPTrapAgent(GenericSNMPTrapAgent agent)
        {
            if (agentList.ContainsKey(agent.Guid))
            {
                agentList.Remove(agent.Guid);
            }
            agentList.Add(agent.Guid, agent);
        }

        /// <summary>
        /// A single trap can call the same agent several times, once for each binding/OID pair that
        /// matches. Each call passes the full info object and the matching binding's OID.
        /// </summary>
        private void processReceivedEvent(object sender, System.Collections.Generic.IList<Variable> variables)
        {

            log4.Debug("received trap ");
            SNMPTrapInformation info = new SNMPTrapInformation(variables);
            foreach (Variable var in variables)
            {

                foreach (string guid in agentList.Keys)
                {
                    foreach (string oid in agentList[guid].OidList)
                    {
                        log4.Debug("compare oid :  " + oid);
                        log4.Debug("received trap oid: " + var.Id.ToString());
                        // Wildcard rule: the text before the first * is used as a prefix, so
                        // 1.3.6.1.4.1.9.* matches 1.3.6.1.4.1.9.2.1.
                        if (oid.Contains(MULTI_OID_IDENTIFIER))
                        {
                            if (var.Id.ToString().StartsWith(oid.Substring(0, oid.IndexOf(MULTI_OID_IDENTIFIER))))
                            {
                                agentList[guid].callTrapReceived(info, var.Id.ToString());
                            }
                        }
                        else if (var.Id.ToString().Equals(oid) || (var.Id.Equals(oid)))
                        {
                            agentList[guid].callTrapReceived(info, var.Id.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the listener, which the static Instance otherwise holds for the life of the
        /// process.
        /// </summary>
        public void Dispose()
        {
            watcher.Dispose();
        }
    }
}
