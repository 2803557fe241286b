using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.HPNimbleStatusAgent
{
    [Agent("HPNimbleStatusAgent", "618FD5F4-FF75-40BE-BE1C-8C20E8D6817F", true, Author = "Alex Sample", Version = "1.0", CreateDate = "09.02.2021", Category = "Hardware")]
    public class HPNimbleStatusAgent : GenericAgent
    {
        // for a new logger with a different classname, please replace the old one
        // you will only get events from the classname you specified, as well as from all subclasses
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPNimbleStatusAgent));

        // this is a reference to a class that offers a few methods, but you can delete if it is not required
        // you can also add another classes, depending on your needs - then you just have to add another variable
        private HPNimbleStatusAgentFuncs funcs = new HPNimbleStatusAgentFuncs();

        /// <summary>
        /// Builds one result for the array. A missing ip returns Unknown at once, while any failure
        /// from parsing or from the health check ends as Critical.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            if (noArgs())
            {
                result.State = ResultState.Unknown;
                return result;
            }
            try
            {
                string ip = Parameter["ip"];
                string community = "public";
                // ok let us pretend there is something that may go wrong...
                try
                {
                    // If the community setting is blank, or reading it throws, the check falls
                    // back to "public".
                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }
                }
                catch (Exception)
                {
                }

                int maxStorageUsage = 80;
                if (!isParameterEmpty("maxStorageUsage"))
                {
                    // A non-numeric value throws here and lands in the outer catch, so the whole
                    // check reports Critical rather than using 80.
                    maxStorageUsage = int.Parse(Parameter["maxStorageUsage"]);
                }
                // The result is passed in and returned again, so the values added by the health
                // check stay on the same object.
                result = funcs.getHPNimbleHealth(ip, community, maxStorageUsage, result);
            }
            catch (Exception e)
            {
                // Exceptions at this part of the code are not expected as we did our checks above.
                // So we will log it and throw a message that something totally unexpected happened.
                log4.Error("HP Nimble Health, funcs, unknown init error", e);
                result.Message = "An unknown error occured during the initialisation of our HP Nimble Health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }
            // Added after the try so a summary carrying the final state is present even when
            // initialisation failed.
            result.addValue("summary", new ResultValue(result.State));
            // and last but not least, we return the result to QuaneVex with and execute
            return result;
        }

        private bool noArgs()
        {
            return isParameterEmpty("ip");
        }

        /// <summary>
        /// Offers one setup, polled every 60, for each discovered host whose SNMP data contains
        /// "Nimble Storage". If discovery throws, the entries built so far are still returned.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();

            try
            {
                #region Get
                foreach (KeyValuePair<string, Helpers.SNMPDiscover.DiscoverInfo> item in Helpers.SNMPDiscover.SNMPDiscover.getDiscoverResults())
                {
                    if (item.Value.Data.Contains("Nimble Storage"))
                    {
                        AgentConfiguration config = new AgentConfiguration(AgentType, "HP Nimble " + item.Key, 60);
                        config.addSetting("ip", item.Key);
                        configs.Add(config);
                    }
                }

                #endregion Get
            }
            catch (Exception e)
            {
                log4.Error("HP Nimble Health configuration", e);
            }

            return configs;
        }
    }
}
