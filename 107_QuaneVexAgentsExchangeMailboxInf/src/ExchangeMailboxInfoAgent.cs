/*
 * Runs an Exchange mailbox check for the agent host and serves the lookup lists its settings need.
 * execute reads the check's parameters and hands them to a shared ExchangeMailboxFuncs instance,
 * which fills the Result. getRemoteData reads the connection parameters and returns either server
 * names or mailbox names for the caller's setting lists. getConfigurations proposes a default
 * configuration only when the local host is an Exchange server in the domain.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace QuaneVex.Agents.ExchangeMailboxInfoAgent
{
    [Agent("ExchangeMailboxInfoAgent", "942C378E-520C-4372-8996-6EDBE0928A4A", true, Author = "Jordan Miller", Version = "1.0", CreateDate = "09.08.2013", Category = "Network")]
    public class ExchangeMailboxInfoAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ExchangeMailboxInfoAgent));
        
        /// <summary>
        /// One helper instance serves both execute and getRemoteData, so any state it keeps lives
        /// as long as the agent object.
        /// </summary>
        private ExchangeMailboxFuncs funcs = new ExchangeMailboxFuncs();

        /// <summary>
        /// Reads each optional parameter into a local with a default, then delegates the whole
        /// measurement to getExchangeMBInfoV2, whose return value replaces r.
        /// </summary>
        public override Result execute()
        {
            var r = new Result("main", 100, Guid);
            if (no_arguments())
            {
                r.State = ResultState.Unknown;
                return r;
            }

            // The unit is set before delegation, so the helper receives a Result already typed for
            // integer measurements.
            r.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Integer);
            try
            {
                string maxSize = string.Empty;

                if (!isParameterEmpty("maxSize")) maxSize = Parameter["maxSize"];

                string username = string.Empty;
                string password = string.Empty;
                string domain = string.Empty;

                bool isVirtual = false;
                bool checkQuarantine = false;

                // A value bool.Parse rejects, such as "yes", throws FormatException, which is
                // swallowed, so the flag keeps its false default rather than failing the check.
                try { if (!isParameterEmpty("isVirtual")) isVirtual = bool.Parse(Parameter["isVirtual"]); }
                catch (Exception) { }

                try { if (!isParameterEmpty("checkQuarantine")) checkQuarantine = bool.Parse(Parameter["checkQuarantine"]); }
                catch (Exception) { }

                if (!isParameterEmpty("password")) password = Parameter["password"];
                if (!isParameterEmpty("username")) username = Parameter["username"];
                if (!isParameterEmpty("domain")) domain = Parameter["domain"];

                string server = string.Empty;
                try { if (!isParameterEmpty("server")) server = this.Parameter["server"]; }
                catch (Exception) { }

                // Kerberos is the default and is replaced only when an authMethod parameter is
                // present.
                String authMethod = "Kerberos";
                try { if (!isParameterEmpty("authMethod")) authMethod = this.Parameter["authMethod"]; }
                catch (Exception) { }

                string chosenMailboxes = string.Empty;
                try { if (!isParameterEmpty("chosenMailboxes")) chosenMailboxes = this.Parameter["chosenMailboxes"]; }
                catch (Exception) { }

                string ignoredMailboxes = string.Empty;
                try { if (!isParameterEmpty("ignoredMailboxes")) ignoredMailboxes = this.Parameter["ignoredMailboxes"]; }
                catch (Exception) { }

                string mailboxServers = string.Empty;
                try { if (!isParameterEmpty("mailboxServers")) mailboxServers = this.Parameter["mailboxServers"]; }
                catch (Exception) { }

                // The Result is passed in and returned, so values set earlier, such as the
                // measurement unit, survive only if the helper returns the same object or copies
                // them.
                r = funcs.getExchangeMBInfoV2(maxSize, isVirtual, Interval, Guid, username, password, domain, server, authMethod, chosenMailboxes, ignoredMailboxes, mailboxServers, checkQuarantine, ContainerLink, r);
            }
            catch (Exception e)
            {
                log4.Error("Exchange MBInfo, main", e);
                r.Message = "Could not read mailbox information";
                r.State = ResultState.Error;
                r.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // The summary value is appended on both the success and the error path and mirrors
            // whatever state r holds at this point.
            var tempRV = new ResultValue(r.State);
            r.addValue("summary", tempRV);
            return r;
        }

        public bool no_arguments()
        {
            return false;
        }

        /// <summary>
        /// information "servers" asks the helper for server names with no server filter and a false
        /// flag, and any other value asks for mailbox names filtered by the mailboxServers
        /// parameter with a true flag.
        /// </summary>
        public override RemoteData getRemoteData(string information, string messageId)
        {

            var remoteData = new RemoteData(150000);

            try
            {
                string username = string.Empty;
                string password = string.Empty;
                string domain = string.Empty;

                if (!isParameterEmpty("password")) password = Parameter["password"];
                if (!isParameterEmpty("username")) username = Parameter["username"];
                if (!isParameterEmpty("domain")) domain = Parameter["domain"];

                string server = string.Empty;
                try { if (!isParameterEmpty("server")) server = this.Parameter["server"]; }
                catch (Exception) { }

                String authMethod = "Kerberos";
                try { if (!isParameterEmpty("authMethod")) authMethod = this.Parameter["authMethod"]; }
                catch (Exception) { }

                string mailboxServers = string.Empty;
                try { if (!isParameterEmpty("mailboxServers")) mailboxServers = this.Parameter["mailboxServers"]; }
                catch (Exception) { }

                // The message is acknowledged after the parameters are read but before the
                // possibly slow Exchange lookup starts.
                ContainerLink.ackMessageProcessing(messageId, this.Guid, remoteData);
                if (information == "servers")
                {
                    var dic = funcs.getRemoteData(Guid, username, password, domain, server, authMethod, string.Empty, ContainerLink, false);
                    // An empty dictionary is reported as an error rather than as an empty list.
                    if (dic.Count == 0) remoteData.setError("No servers found :(");
                    else
                    {
                        foreach (var data in dic)
                        {
                            remoteData.addValue(data.Key, data.Value);
                        }
                    }
                }
                else
                {
                    var dic = funcs.getRemoteData(Guid, username, password, domain, server, authMethod, mailboxServers, ContainerLink, true);
                    if (dic.Count == 0) remoteData.setError("No mailboxes found :(");
                    else
                    {
                        foreach (var data in dic)
                        {
                            remoteData.addValue(data.Key, data.Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Exchange Mailbox, getRemoteData", e);
                remoteData.setError(e.Message.ToString());
            }

            // finished is called on every path, including after setError, so the caller always
            // receives a completed response.
            remoteData.finished();
            return remoteData;
        }

        /// <summary>
        /// Returns an empty list when the host is not an Exchange server or when detection throws,
        /// and the failure is logged only at Debug level.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            var acs = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                var hostname = Dns.GetHostName();
                // The local host name is upper-cased before the lookup, so a match depends on the
                // detected server names being stored in upper case.
                var isExchangeServer = DetectFunctions.getExchangeServersInDomain().Contains(hostname.ToUpper());
                if (isExchangeServer)
                {
                    var ac = new QuaneVex.Agent.AgentConfiguration(AgentType, "Exchange Mailbox Info", 1);
                    // The default maxSize setting is a number and a unit joined by a pipe, the
                    // same string execute later reads from the maxSize parameter.
                    ac.addSetting("maxSize", "40|GB");
                    acs.Add(ac);
                }
            }
            catch (Exception e)
            {
                log4.Debug("ExchangeMBInfo getConfigurations", e);
            }
            return acs;
        }

    }

    /// <summary>
    /// Every field starts initialized, so a new instance has an empty message and empty, non-null
    /// value and data collections.
    /// </summary>
    internal class SimpleJsonObject
    {
        public bool error;
        public string message = string.Empty;
        public Dictionary<String, double> mValues = new Dictionary<string, double>();
        public Hashtable data = new Hashtable();
    }
}
