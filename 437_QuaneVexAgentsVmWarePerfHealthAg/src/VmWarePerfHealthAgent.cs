/*
 * Checks CPU or RAM health of a VMware host or machine and lists the items it can query, handing
 * all VMware work to a shared VmWarePerfFuncs instance. Both execute and getRemoteData read the
 * same parameters and prefix the user with a domain when one resolves, then call funcs. execute
 * turns the outcome into a Result with a summary value, while getRemoteData copies returned
 * name/value pairs into a RemoteData reply. getConfigurations proposes one CPU and one RAM
 * configuration per ESX host when vCenter is detected locally.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Net;

namespace QuaneVex.Agents.VmWarePerfHealthAgent
{
    [Agent("VmWarePerfHealthAgent", "7CE06D6E-FE25-4E28-8811-19600D9F1678", true, Author = "Alex Example", Version = "1.0.0.367", CreateDate = "18.02.2014", Category = "Network")]
    public class VmWarePerfHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VmWarePerfHealthAgent));
        /// <summary>
        /// Single helper instance used by both execute and getRemoteData.
        /// </summary>
        private VmWarePerfFuncs funcs = new VmWarePerfFuncs();

        public override Result execute()
        {
            // Created before validation so the early return and the catch block can both set state
            // on the same object.
            Result result = new Result("main", 100, Guid);

            // Any of the seven required parameters missing yields NOTE without calling funcs.
            if (no_args())
            {
                result.State = ResultState.NOTE;
                return result;
            }

            try
            {
                string serverName = Parameter["server"];
                string type = Parameter["type"];
                // bool.Parse accepts only "true" or "false", ignoring case and surrounding
                // whitespace; anything else throws into the outer catch, giving UNKNOWN.
                bool isHost = bool.Parse(Parameter["isHost"]);

                string user = Parameter["user"];
                string password = Parameter["password"];
                string domain = string.Empty;
                // Exceptions here are swallowed, so the check goes on with whatever user value was
                // set by then.
                try
                {
                    if (!isParameterEmpty("domain"))
                        domain = Parameter["domain"];

                    string[] userInformation = OSTools.getUserInfoFromUserandDomainSetting(user, domain);
                    user = userInformation[0];
                    domain = userInformation[1];

                    // For example, if the helper returns user admin and domain CORP, user becomes
                    // CORP\admin.
                    if (!string.IsNullOrEmpty(domain))
                    {
                        user = domain + @"\" + user;
                    }
                }
                catch (Exception) { }

                string machine = Parameter["machine"];

                int maxUsagePercent = 90;
                // A non-numeric maxUsage keeps the default of 90.
                if (!int.TryParse(Parameter["maxUsage"], out maxUsagePercent))
                {
                    // TryParse sets the out variable to 0 when it fails, so the default has to be
                    // restored here.
                    maxUsagePercent = 90;
                }

                // getPerfHealth gets the prepared result and returns the one used from here on;
                // Interval and ContainerLink come from the base agent.
                result = funcs.getPerfHealth(serverName, user, password, machine, isHost, type, Interval, maxUsagePercent, Guid, ContainerLink, result);
            }
            catch (Exception ex)
            {
                log4.Error("VmWare Perf Health execute", ex);
                // Any failure in parsing or in funcs ends as UNKNOWN with an unknownErr value.
                result.State = ResultState.UNKNOWN;
                result.Message = "Initalization of VmWare Host cpu check has failed";
                result.addValue("unknownErr", new ResultValue(ResultState.UNKNOWN));
            }

            // The summary mirrors the final state, whether it came from funcs or from the catch
            // block.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);
            return result;
        }

        public override RemoteData getRemoteData(string information, string messageId)
        {
            RemoteData remoteData = new RemoteData(600000);

            try
            {
                // The message is acknowledged before validation, so the parameter-error reply is
                // sent for an acknowledged message too.
                ContainerLink.ackMessageProcessing(messageId, Guid, remoteData);

                // Listing needs only five parameters; machine and maxUsage are used only by
                // execute.
                if (no_args_list())
                {
                    remoteData.setError("Not all required params entered");
                    remoteData.finished();
                    return remoteData;
                }

                string serverName = Parameter["server"];
                string user = Parameter["user"];
                string password = Parameter["password"];

                string domain = string.Empty;
                try
                {
                    if (!isParameterEmpty("domain"))
                        domain = Parameter["domain"];

                    string[] userInformation = OSTools.getUserInfoFromUserandDomainSetting(user, domain);
                    user = userInformation[0];
                    domain = userInformation[1];
                    if (!string.IsNullOrEmpty(domain))
                    {
                        user = domain + @"\" + user;
                    }
                }
                catch (Exception) { }

                string type = Parameter["type"];
                bool isHost = bool.Parse(Parameter["isHost"]);

                // Each key/value pair from funcs is copied unchanged into the reply.
                Dictionary<string, string> list = funcs.getRemoteItems(serverName, user, password, isHost, type, Guid, Interval, ContainerLink);
                foreach (KeyValuePair<string, string> kv in list)
                    remoteData.addValue(kv.Key, kv.Value);
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the caller; the reply is still finished
                // below.
                remoteData.setError(ex.Message);
            }
            // Reached after success or after the catch; the early return calls finished itself.
            remoteData.finished();
            return remoteData;
        }

        public override List<Agent.AgentConfiguration> getConfigurations(List<object> virtualSettings)
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try
            {
                // Without a detected vCenter, an empty list is returned.
                if (DetectFunctions.hasVCenterInstalled())
                {
                    List<string> esxHosts = DetectFunctions.getESXHostsFromVCenterDB();

                    // Each host gets two configurations differing only in identifier, label and
                    // type.
                    foreach (string host in esxHosts)
                    {
                        // CPU
                        AgentConfiguration config = new AgentConfiguration("4F2ACD39-2574-439C-BD96-8D2DA587C78C", host + " Host CPU (for VMware PowerCLI)", 1);
                        config.addSetting("machine", host);
                        // server is the first IPv4 address of the machine running this code.
                        config.addSetting("server", NetworkTools.getFirstIPv4(Dns.GetHostName()).ToString());
                        config.addSetting("isHost", "true");
                        config.addSetting("type", "cpu");
                        config.addSetting("maxUsage", "90");

                        configs.Add(config);

                        // RAM
                        AgentConfiguration configRAM = new AgentConfiguration("38D6AB6E-61B7-41F8-9E30-D6ABDA22CBCF", host + " Host RAM (for VMware PowerCLI)", 1);
                        configRAM.addSetting("machine", host);
                        configRAM.addSetting("server", NetworkTools.getFirstIPv4(Dns.GetHostName()).ToString());
                        configRAM.addSetting("isHost", "true");
                        configRAM.addSetting("type", "ram");
                        configRAM.addSetting("maxUsage", "90");

                        configs.Add(configRAM);
                    }
                }
            }
            catch (Exception ex)
            {
                // Configurations built before the failure are still returned.
                log4.Error("VmWare Perf Sensor (new), isInstallable", ex);
            }

            return configs;
        }

        private bool no_args()
        {
            // All seven parameters that execute reads must be present.
            return isParameterEmpty("server") || isParameterEmpty("user") || isParameterEmpty("password") ||
                isParameterEmpty("machine") || isParameterEmpty("isHost") || isParameterEmpty("type") || isParameterEmpty("maxUsage");
        }

        private bool no_args_list()
        {
            // Same check as no_args minus machine and maxUsage.
            return isParameterEmpty("server") || isParameterEmpty("user") || isParameterEmpty("password") || isParameterEmpty("isHost") || isParameterEmpty("type");
        }
    }
}
