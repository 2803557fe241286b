/*
 * Agent wrapper that reads the configured parameters and hands the actual SNMP work to
 * UniFyOpenScapeBusinessFuncs. execute runs the health check with defaults of community "public",
 * a 24-hour event window and no ignored ports. getRemoteData returns the port-to-state list, and
 * getConfigurations offers one configuration for each discovered device whose discovery data
 * contains "OpenScape Business".
 */
#region

using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.DataTypes.Agents;

#endregion

namespace QuaneVex.Agents.UnifyOpenScapeBusinessAgent
{
    /// <summary>
    ///     Description: This Agent checks basic information of UniFy OpenScape Business
    /// </summary>
    [Agent("UnifyOpenScapeBusinessAgent", "AE77BCA3-D6D5-42A9-B4B3-F7CC63259666", true,
        Category = "Network", Author = "Jane Example", Version = "1.0", CreateDate = "10.12.2015")]
    public class UnifyOpenScapeBusinessAgent : GenericAgent
    {
        /// <summary>
        /// One instance serves both execute and getRemoteData; it keeps no state between calls.
        /// </summary>
        private UniFyOpenScapeBusinessFuncs funcs = new UniFyOpenScapeBusinessFuncs();

        private static readonly log4net.ILog log4 =
            log4net.LogManager.GetLogger(typeof(UnifyOpenScapeBusinessAgent));

        /// <summary>
        ///     Description: This method is called each time the agent should do something.<br />
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            var result = new Result("main", 100, Guid);


            //Attributes that are needed
            if (no_arguments())
            {
                // Without an ip the check returns at once, without the summary value and without
                // contacting any device.
                result.State = ResultState.SNMPRequired;
                return result;
            }

            try
            {
                var ip = Parameter["ip"];
                var community = "public";
                var eventHours = 24;
                var ignoredPorts = string.Empty;

                if (!isParameterEmpty("community")) community = Parameter["community"];
                // If the text is not a number, int.TryParse sets eventHours to 0, so the 24-hour
                // default is lost and only events whose rounded age is 0.0 hours are reported.
                if (!isParameterEmpty("eventHours")) int.TryParse(Parameter["eventHours"], out eventHours);
                if (!isParameterEmpty("ignoredPorts")) ignoredPorts = Parameter["ignoredPorts"];

                result = funcs.getOpenScapeInformation(ip, community, eventHours, ignoredPorts, result);
            }
            catch (Exception ex)
            {
                log4.Error("Unify OpenScape, init", ex);
                result.State = ResultState.Error;
                result.Message = "An unknown error occured during the initalisation of our OpenScape Business check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // The summary mirrors the final state and is added on every path except the early
            // missing-ip return.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        /// <summary>
        /// The ip parameter is the only required setting; community, eventHours and ignoredPorts
        /// all have defaults.
        /// </summary>
        public bool no_arguments()
        {
            return isParameterEmpty("ip");
        }

        public override RemoteData getRemoteData(string information, string messageId)
        {
            var rd = new RemoteData(600000);

            try
            {
                // The message is acknowledged before any port data is gathered.
                ContainerLink.ackMessageProcessing(messageId, Guid, rd);

                if (no_arguments())
                {
                    rd.setError("Not all required params entered");
                }
                else
                {
                    var ip = Parameter["ip"];
                    var community = "public";

                    if (!isParameterEmpty("community")) community = Parameter["community"];

                    var dict = funcs.getPorts(ip, community);

                    foreach (var keyValuePair in dict) rd.addValue(keyValuePair.Key, keyValuePair.Value);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an exception from getPorts, is reported through setError,
                // and finished is still called afterwards in every case.
                rd.setError(ex.Message);
            }

            rd.finished();

            return rd;
        }

        /// <summary>
        ///     Description: Tells the core information about the agent. <br />
        ///     It's Guid, it's name, how often it should be execute, if it's installable,
        ///     it's category... <br />
        ///     If the "isInstallable" attribute is set to true a configuration object
        ///     will be created.
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            var result = new List<AgentConfiguration>();

            try
            {
                // Each discovery entry is keyed by the device address, which becomes the ip
                // setting of the new configuration.
                var dict = SNMPDiscover.getDiscoverResults();

                foreach (var element in dict)
                    if (element.Value.Data.Contains("OpenScape Business"))
                    {
                        var config = new AgentConfiguration(AgentType, "UniFy OpenScape (" + element.Key + ")", 30);

                        config.addSetting("ip", element.Key);

                        result.Add(config);
                    }
            }
            catch (Exception ex)
            {
                // If discovery throws, the failure is only logged, and any configurations added
                // before the exception are still returned.
                log4.Error("UniFy TK OpenScape isInstallable", ex);
            }

            return result;
        }
    }
}
