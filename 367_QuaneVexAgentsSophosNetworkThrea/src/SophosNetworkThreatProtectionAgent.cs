/*
 * Checks an installed network threat protection product and reports its health as a Result.
 * execute needs a "maxDays" parameter, passes it as a number to the helper's
 * getSophosThreatInformation, and then adds a "summary" value that mirrors the final state.
 * getConfigurations offers one configuration when the helper finds the product's registry root.
 * Both methods share one helper instance.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.DataTypes;
using System.Collections.Generic;
using System;

namespace QuaneVex.Agents.SophosNetworkThreatProtectionAgent
{
    [QuaneVex.DataTypes.Agents.Agent("SophosNetworkThreatProtectionAgent", "F3FE37F6-9A53-4D16-AD48-462D0301F725", true,
        Author = "Alex Example",
        Version = "1.0",
        CreateDate = "4.10.2016",
        Category = "Network")]
    public class SophosNetworkThreatProtectionAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SophosNetworkThreatProtectionAgent));
        /// <summary>
        /// The helper keeps per-run state (its health dictionary), which getSophosThreatInformation
        /// resets at the start of each call.
        /// </summary>
        private SophosNetworkThreatProtectionFuncs funcs = new SophosNetworkThreatProtectionFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 1, Guid);

            // Without "maxDays" the check returns UNKNOWN at once, with no message and no summary
            // value.
            if (no_arguments())
            {
                result.State = ResultState.UNKNOWN;
                return result;
            }
            
            try
            {
                double maxDays = 3;
                if (!isParameterEmpty("maxDays"))
                {
                    // Double.Parse uses the current culture, and a non-numeric value throws. The
                    // catch below then turns that into FAILURE with "unknownInitErr".
                    maxDays = Double.Parse(Parameter["maxDays"]);
                }
                // The helper fills in and returns the same Result object that was passed to it.
                result = funcs.getSophosThreatInformation(maxDays, result);

            }
            catch (Exception e)
            {
                log4.Error("SOPHOS Network Threat Protection init,", e);
                result.State = ResultState.FAILURE;
                result.Message = "--Unknown error occured during the initialisation of our Sophos check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.FAILURE));
            }

            // The summary is added after the try/catch, so it reflects the state from either the
            // helper or the exception path.
            ResultValue value = new ResultValue(result.State);
            result.addValue("summary", value);

            return result;
        }

        public bool no_arguments()
        {
            return isParameterEmpty("maxDays");
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();

            //Checks if sophos is installed
            try
            {
                if (funcs.isInstalled())
                {
                    //create agent
                    AgentConfiguration config = new AgentConfiguration(AgentType, "Sophos Network Threat Protection", 5);

                    configs.Add(config);
                }
            }
            catch (Exception e)
            {
                // A registry error while checking installation is only logged, and the agent then
                // offers no configuration.
                log4.Error("Sophos Network Threat Protection isInstallable", e);
            }

            return configs;
        }
    }
}
