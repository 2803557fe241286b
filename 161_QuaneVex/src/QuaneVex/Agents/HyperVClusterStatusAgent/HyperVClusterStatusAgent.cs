/*
 * Monitoring agent that checks Hyper-V cluster usage and lists the available clusters, both
 * through a shared HyperVClusterFuncs instance. execute reads maxUsage, optional remote PowerShell
 * credentials and a "|,|"-separated cluster list from its parameters, delegates the check, and
 * tags the outcome with a "summary" value. getRemoteData gathers the same credentials and copies
 * the cluster dictionary into a RemoteData, turning failures into an error message.
 * getConfigurations offers a default configuration only when a server feature check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using log4net;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agents.Helpers.Windows.Server;

namespace QuaneVex.Agents.HyperVClusterStatusAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("HyperVClusterStatusAgent",
        "3ADC036E-B24F-40b1-9695-80B9AD27DBD5", true, Author = "Max Example", Version = "1.0",
        CreateDate = "25.09.2013", Category = "virtual")]
    public class HyperVClusterStatusAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(
            typeof(HyperVClusterStatusAgent));

        /// <summary>
        /// Separator between cluster ids in the "clusters" parameter.
        /// </summary>
        private const string SPLIT_STRING = "|,|";

        /// <summary>
        /// One instance per agent, used by both execute and getRemoteData, so its credential fields
        /// persist between calls.
        /// </summary>
        private HyperVClusterFuncs funcs = new HyperVClusterFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            ResultValue sumVal;
            try
            {
                // Only maxUsage is checked; when it is missing the state is Unknown and the method
                // returns before any summary value is added.
                if (no_args())
                {
                    result.State = ResultState.Unknown;
                    return result;
                }

                double maxUsage = 90.0;
                if (!isParameterEmpty("maxUsage"))
                {
                    // Reaching this point means maxUsage is set, so the parse always replaces the
                    // default.
                    maxUsage = DoubleParser.parseDouble(Parameter["maxUsage"]);
                }

                // Remote PS Data      
                string user = string.Empty;
                string pass = string.Empty;
                string dom = string.Empty;
                string serverName = string.Empty;
                if (!isParameterEmpty("password"))
                {
                    pass = Parameter["password"];
                }
                if (!isParameterEmpty("username"))
                {
                    user = Parameter["username"];
                }
                if (!isParameterEmpty("domain"))
                {
                    dom = Parameter["domain"];
                }
                // A failure while reading the server parameter leaves serverName empty, which
                // makes the check fall back to local PowerShell.
                try
                {
                    if (!isParameterEmpty("server"))
                    {
                        serverName = Parameter["server"];
                    }
                }
                catch (Exception)
                {
                    // Maybe server isn't configured
                }

                List<string> clusterStrings = new List<string>();

                if (!isParameterEmpty("clusters"))
                {
                    // For example, "a|,|b|,|" yields ["a", "b"] because empty entries are dropped.
                    clusterStrings = getUsedInterfacesList(Parameter["clusters"]);
                }


                // The result is passed in and replaced by the one returned.
                result = funcs.getClusterHealthV2(maxUsage, clusterStrings,
                    user, pass, dom, serverName, Interval, Guid, ContainerLink, result);
            }
            catch (Exception ex)
            {
                // Sets a fixed message and an "unknownInitErr" value so the failure is visible
                // alongside the Error state.
                log4.Error("HyperVCluster execute", ex);

                result.State = ResultState.Error;
                result.Message = "Could not read cluster information";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // Added on both the success and the error path, and carries whatever state the result
            // ends with.
            sumVal = new ResultValue(result.State);
            result.addValue("summary", sumVal);

            return result;
        }

        /// <summary>
        /// We expect a string separated by SPLIT_STRING with the ids of all the 
        /// clusters the user wants to monitor. We split the string
        /// and create a list of it.
        /// </summary>
        /// <returns>List with all the clusters the
        /// user wants to monitor</returns>
        private List<string> getUsedInterfacesList(string interfaceString)
        {
            string[] interfaceIDs;
            if (interfaceString.Contains(SPLIT_STRING))
            {
                interfaceIDs = interfaceString.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                // Without the separator, the whole string becomes a single id, so "a" yields
                // ["a"].
                interfaceIDs = new string[] { interfaceString };
            }
            return new List<string>(interfaceIDs);
        }

        private bool no_args()
        {
            return (isParameterEmpty("maxUsage"));
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData result = new RemoteData();

            try
            {
                // Remote PS Data      
                string user = string.Empty;
                string pass = string.Empty;
                string dom = string.Empty;
                string serverName = string.Empty;
                if (!isParameterEmpty("password"))
                {
                    pass = Parameter["password"];
                }
                if (!isParameterEmpty("username"))
                {
                    user = Parameter["username"];
                }
                if (!isParameterEmpty("domain"))
                {
                    dom = Parameter["domain"];
                }
                // Unlike execute, this read is not guarded separately, so an exception here ends
                // up in the error handler below.
                if (!isParameterEmpty("server"))
                {
                    serverName = Parameter["server"];
                }

                Dictionary<string, string> remoteDatas = 
                    funcs.getRemoteData(Guid, user, pass, dom, serverName, ContainerLink);

                // Each cluster key and value is copied unchanged into the response.
                foreach (KeyValuePair<string, string> entry in remoteDatas)
                {
                    result.addValue(entry.Key, entry.Value);
                }
            }
            catch (Exception ex)
            {
                log4.Error("HyperVClusterStatus getRemoteData", ex);

                // Exceptions from funcs arrive with its generic text, not the underlying cause.
                result.setError(ex.Message.ToString());
            }

            return result;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            var configurations = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                // No configuration is offered unless this feature check passes.
                if (ServerFeatures.HasServerFeatureById(268))
                {
                    var agent = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "Hyper V Cluster Status", 5);
                    agent.addSetting("maxUsage", "90");
                    configurations.Add(agent);
                }
            }
            catch (Exception ex)
            {
                // On failure the error is logged and an empty list is returned.
                log4.Error("HyperVCluster isInstallable" + ex);
            }

            return configurations;
        }
    }
}
