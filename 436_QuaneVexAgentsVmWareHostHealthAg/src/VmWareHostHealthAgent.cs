/*
 * Runs a health check of one ESX host through a vCenter or PowerCLI server, offers ready-made
 * configurations when such a server is found on this machine, and answers remote lookups for
 * hosts, host bus adapters and disks. execute reads and parses the agent parameters, turns user
 * and domain into one login, and hands everything, together with its result object, to the shared
 * funcs helper, which returns the filled result. getRemoteData builds the same login and then
 * picks a lookup by the requested information key. Both read the Parameter dictionary, so it must
 * be filled before either is called.
 */
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.VmWareHostHealthAgent
{
    [AgentAttribute("VmWareHostHealthAgent", "76D3A2F9-C5F6-4E22-BB5A-FF36241D89B7", true, Author = "Alex Example",
        Version = "1.0.0.367", CreateDate = "17.02.2014", Category = "Network")]
    public class VmWareHostHealthAgent : Agent.Generics.GenericAgent
    {
        /// <summary>
        /// A single helper instance serves both execute and getRemoteData for every query against
        /// the server.
        /// </summary>
        private VmWareHostHealthFuncs funcs = new VmWareHostHealthFuncs();

        private static readonly log4net.ILog log4 =
                log4net.LogManager.GetLogger(typeof(VmWareHostHealthAgent));

        public override Result execute()
        {
            // The result starts tied to this agent's Guid; on success it is replaced by the object
            // returned from getHostHealth.
            Result resultObj = new Result("main", 100, Guid);

            // Without server, user, password and host nothing can be queried, so the result goes
            // back as NoData, and it does not get the summary value added at the end.
            if (no_args())
            {
                resultObj.State = ResultState.NoData;
                return resultObj;
            }

            // These defaults apply whenever the matching parameter is empty.
            bool GRAY_AS_ERROR = false;
            bool ignoreDisabled = false;
            string reportLevel = "yellow";

            ResultValue sumStateVal;

            try
            {
                if (isParameterEmpty("grayIsError"))
                {
                    GRAY_AS_ERROR = false;
                }
                else
                {
                    // Boolean.Parse accepts only "true" or "false" (case-insensitive), so a value
                    // such as "yes" throws a FormatException, which the outer catch turns into an
                    // Unknown result.
                    GRAY_AS_ERROR = Boolean.Parse(Parameter["grayIsError"]);
                }

                if (isParameterEmpty("ignoreDisabled"))
                {
                    ignoreDisabled = false;
                }
                else
                {
                    ignoreDisabled = Boolean.Parse(Parameter["ignoreDisabled"]);
                }

                if (!isParameterEmpty("reportLevel"))
                {
                    // The report level is passed on as text; it is not checked here.
                    reportLevel = Parameter["reportLevel"];
                }

                string server = Parameter["server"];
                string hostName = Parameter["host"];
                string user = Parameter["user"];
                string password = Parameter["password"];

                // If this user and domain step throws, the exception is swallowed and the login
                // stays the raw user parameter.
                try
                {
                    string domain = string.Empty;
                    if (!isParameterEmpty("domain"))
                        domain = Parameter["domain"];
                    string[] wmiUsername = OSTools.getUserInfoFromUserandDomainSetting(user, domain);
                    user = wmiUsername[0];
                    domain = wmiUsername[1];
                    if (!String.IsNullOrEmpty(domain))
                        user = domain + "\\" + user;
                }
                catch (Exception) { }
                // An empty string is passed on when the parameter is not set; the same holds for
                // ignoredDisks below.
                string ignoredHostAdapters = string.Empty;

                if (!isParameterEmpty("ignoredHostAdapters"))
                {
                    ignoredHostAdapters = Parameter["ignoredHostAdapters"];
                }

                string ignoredDisks = string.Empty;

                if (!isParameterEmpty("ignoredDisks"))
                {
                    ignoredDisks = Parameter["ignoredDisks"];
                }

                // The current resultObj is passed in and the returned object replaces it; Interval
                // and ContainerLink come from the base agent.
                resultObj = funcs.getHostHealth(server, user, password, hostName, GRAY_AS_ERROR, ignoreDisabled, ignoredHostAdapters, reportLevel, Guid, Interval, ContainerLink, ignoredDisks, resultObj);
            }
            catch (Exception E)
            {
                // Any failure in parameter parsing or in getHostHealth ends here, giving state
                // Unknown, a fixed message and an "unknownErr" value.
                log4.Error("VmWare Host Health execute", E);
                resultObj.State = ResultState.Unknown;
                resultObj.Message = "Initalization of VmWare Health check has failed";
                resultObj.addValue("unknownErr", new ResultValue(ResultState.Unknown));
            }

            // The summary value copies the final state and is added on both the success and the
            // failure path.
            sumStateVal = new ResultValue(resultObj.State);
            resultObj.addValue("summary", sumStateVal);
            return resultObj;
        }

        /// <summary>
        /// A health check needs all four values, host included.
        /// </summary>
        private bool no_args()
        {
            return isParameterEmpty("server") || isParameterEmpty("user") || isParameterEmpty("password") || isParameterEmpty("host");
        }

        /// <summary>
        /// Listing needs no host, because the host list is one of the things the remote lookup can
        /// return.
        /// </summary>
        private bool no_args_list()
        {
            return isParameterEmpty("server") || isParameterEmpty("user") || isParameterEmpty("password");
        }

        /// <summary>
        /// Builds configurations only when vCenter or PowerCLI is detected locally; if nothing is
        /// detected, or if an exception is logged below, the list comes back with whatever was
        /// added so far, possibly empty.
        /// </summary>
        public override List<Agent.AgentConfiguration> getConfigurations()
        {
            List<Agent.AgentConfiguration> list = new List<Agent.AgentConfiguration>();
            try
            {
                if (DetectFunctions.hasVCenterInstalled() || DetectFunctions.isPowerCLIInstalled())
                {
                    // Each ESX host found yields one configuration; if none are found, a single
                    // template without host or server settings is offered.
                    List<string> getESXHosts = DetectFunctions.getESXHostsFromVCenterDB();

                    if (getESXHosts.Count > 0)
                    {
                        foreach (string hostName in getESXHosts)
                        {
                            log4.Debug("ESX Server: " + hostName);
                            log4.Debug("IP used: " + NetworkTools.getFirstIPv4(System.Net.Dns.GetHostName()));
                            Agent.AgentConfiguration config = new Agent.AgentConfiguration(AgentType, hostName + " Host Status (for VMware PowerCLI)", 1);
                            config.addSetting("host", hostName);
                            // The server is set to this machine's first IPv4 address.
                            config.addSetting("server", NetworkTools.getFirstIPv4(System.Net.Dns.GetHostName()).ToString());
                            config.addSetting("reportLevel", "yellow");
                            config.addSetting("grayIsError", "true");
                            config.addSetting("ignoreDisabled", "false");
                            list.Add(config);
                        }
                    }
                    else
                    {
                        Agent.AgentConfiguration config = new Agent.AgentConfiguration(AgentType, "Host Status (for VMware PowerCLI)", 1);
                        config.addSetting("reportLevel", "yellow");
                        config.addSetting("grayIsError", "true");
                        config.addSetting("ignoreDisabled", "false");
                        list.Add(config);
                    }
                }
            }
            catch (Exception E)
            {
                log4.Error("VmWare Host Status (new), isInstallable", E);
            }

            return list;
        }

        public override RemoteData getRemoteData(string information, string messageId)
        {
            // Errors are recorded in the result with setError rather than thrown, so the caller
            // always receives a finished result.
            RemoteData result = new RemoteData(600000);
            try
            {
                // The message is acknowledged before any validation, so even an error reply comes
                // after an acknowledgement.
                ContainerLink.ackMessageProcessing(messageId, Guid, result);
                if (no_args_list())
                {
                    result.setError("Not all required params entered");
                }
                else
                {
                    string server = Parameter["server"];
                    string user = Parameter["user"];
                    string password = Parameter["password"];

                    try
                    {
                        string domain = string.Empty;
                        if (!isParameterEmpty("domain"))
                            domain = Parameter["domain"];
                        string[] wmiUsername = OSTools.getUserInfoFromUserandDomainSetting(user, domain);
                        user = wmiUsername[0];
                        domain = wmiUsername[1];
                        if (!String.IsNullOrEmpty(domain))
                            user = domain + "\\" + user;
                    }
                    catch (Exception) { }

                    // "hostbus" requires a selected host and reports an error otherwise.
                    if (information == "hostbus")
                    {
                        if (isParameterEmpty("host"))
                        {
                            result.setError("Please select the given ESX/Host first!");
                        }
                        else
                        {
                            string hostName = Parameter["host"];

                            foreach (KeyValuePair<string, string> entry in funcs.getAvailableHostbusAdapter(server, user, password, hostName, Guid, ContainerLink))
                            {
                                result.addValue(entry.Key, entry.Value);
                            }
                        }
                    }
                    else if (information == "ignoredDisks")
                    {
                        // Unlike the hostbus branch, this branch reads the host parameter without
                        // first checking that it is set.
                        string hostName = Parameter["host"];

                        foreach (KeyValuePair<string, string> entry in funcs.getAvailableDisks(server, user, password, Guid, hostName, ContainerLink))
                        {
                            result.addValue(entry.Key, entry.Value);
                        }
                    }
                    else
                    {
                        // Any other information value, null included, returns the list of
                        // available hosts.
                        foreach (KeyValuePair<string, string> entry in funcs.getAvailableHosts(server, user, password, Guid, ContainerLink))
                        {
                            result.addValue(entry.Key, entry.Value);
                        }
                    }
                }
            }
            catch (Exception E)
            {
                // Only the exception message reaches the caller; no log entry is written.
                result.setError(E.Message);
            }
            // finished runs after both the success path and the error path.
            result.finished();
            return result;
        }
    }
}
