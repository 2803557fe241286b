/*
 * Checks the mail flow of a host whose discovery data contains "reddoxx". It also builds one
 * monitoring configuration for each such host. execute reads the "reddoxxHost" parameter and
 * passes it, the agent interval and a prepared Result to ReddoxxMailFlowFuncs, which pings the
 * host, probes HTTP and reads the roundtrip endpoint. Every run goes through the same
 * ReddoxxMailFlowFuncs instance, so the message ID stored by one run is the one checked by the
 * next run. getConfigurations supplies the host names that later arrive as the "reddoxxHost"
 * parameter.
 */
using System;
using System.Collections.Generic;
using log4net;
using QuaneVex;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.ReddoxxMailFlowAgent;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.Agents.Helpers.SNMPDiscover;

namespace QuaneVex.Agents.ReddoxxMailFlowAgent
{
    [Agent("ReddoxxMailFlowAgent", "1F9383D6-C27D-463c-96DD-1E0F09BF8B5B", true, Author = "Sample Author", Version = "1.0", CreateDate = "25.06.2012", Category = "Network")]
    public class ReddoxxMailFlowAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ReddoxxMailFlowAgent));

        /// <summary>
        /// This helper lives as long as the agent, and it keeps the last message ID between calls
        /// to execute. A new instance would treat the next run as the first run, which only records
        /// an ID and measures nothing.
        /// </summary>
        private ReddoxxMailFlowFuncs funcs = new ReddoxxMailFlowFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            // When no host is configured, the result is returned as NA before any network access,
            // and it carries no "summary" value.
            if (this.no_arguments())
            {
                result.State = ResultState.NA;
                return result;
            }
            try
            {
                string reddoxxHost = this.Parameter["reddoxxHost"];
                // The helper fills in the Result it is given and returns it, so any state or
                // values set on it before this call stay in place.
                result = this.funcs.getReddoxxMailFlowInformation(reddoxxHost, this.Interval, result);
            }
            catch (Exception ex)
            {
                ReddoxxMailFlowAgent.log4.Error("Reddoxx MailFlow action", ex);
                result.Message = "An unknown error occured during the initialisation of our Reddox Health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }
            // Added on every path past the parameter check, so "summary" always holds the final
            // state, whether the helper set it or the catch block did.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public bool no_arguments()
        {
            if (base.isParameterEmpty("reddoxxHost"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            try
            {
                foreach (KeyValuePair<string, DiscoverInfo> discoverResult in SNMPDiscover.getDiscoverResults())
                {
                    // A case-sensitive substring match on the discovery data; the dictionary key
                    // is the host name that becomes the "reddoxxHost" setting.
                    if (discoverResult.Value.Data.Contains("reddoxx"))
                    {
                        string displayName = discoverResult.Key;
                        // Only the display name is shortened; a 20-character key shows its first
                        // 15 characters, while the setting keeps the full key.
                        if (displayName.Length > 15)
                        {
                            displayName = displayName.Substring(0, 15);
                        }
                        AgentConfiguration agentConfiguration = new AgentConfiguration(base.AgentType, "Reddoxx Mailflow (" + displayName + ")", 30);
                        agentConfiguration.addSetting("reddoxxHost", discoverResult.Key);
                        configurations.Add(agentConfiguration);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the scan, but configurations added before it are still
                // returned.
                ReddoxxMailFlowAgent.log4.Error("Reddoxx Mailflow isInstallable", ex);
            }
            return configurations;
        }
    }
}
