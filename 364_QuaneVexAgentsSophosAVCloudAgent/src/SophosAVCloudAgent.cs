using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.SophosAVCloudAgent
{
    [Agent("SophosAVCloudAgent", "F3FE37F6-9A53-4D16-AD48-462D0301F725", true, Author = "Jordan Smith", Version = "1.0.417.0", CreateDate = "4.10.2016", Category = "Network")]
    public class SophosAVCloudAgent : GenericAgent
    {
        //PARA:Key: maxDays | Displayname: Maximum days till last update | Description: The maximum number of days. The age of the last update shouldn't exceed this limit | Type: Int | Required: True | Default: maxDays = 3
        //PARA:Key: ignoreReboot | Displayname: Ignore pending reboots | Description: If true, a pending reboot will not result in a problem notification | Type: Bool | Required: false | Default: ignoreReboot = false

        private SophosAVCloudAgentFuncs funcs = new SophosAVCloudAgentFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SophosAVCloudAgent));

        /// <summary>
        /// Runs one check. maxDays is required; ignoreReboot is optional and defaults to false. A
        /// "summary" value mirroring the final state is always appended, even on failure paths
        /// other than missing arguments.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            // Without maxDays the result is returned as Failure with no message and no summary
            // value, before anything is read.
            if (no_arguments())
            {
                result.State = ResultState.Failure;
                return result;
            }

            try
            {
                double maxDays = 3;

                if (!isParameterEmpty("maxDays"))
                {
                    // A non-numeric value throws here and is reported by the outer catch as an
                    // initialisation error, not as a bad parameter.
                    maxDays = double.Parse(Parameter["maxDays"]);
                }
                bool ignoreReboot = false;
                // A missing or unparsable ignoreReboot is swallowed on purpose so the default
                // false stays in effect.
                try
                {
                    ignoreReboot = bool.Parse(Parameter["ignoreReboot"]);
                }
                catch
                {
                    //do nothing
                }

                //Get AV Information
                result = funcs.getSophosAVInformation(maxDays, ignoreReboot, result);
            }
            catch (Exception e)
            {
                log4.Error("SOPHOS AV Cloud init,", e);
                result.State = ResultState.Error;
                result.Message = "--Unknown error occured during the initialisation of our Sophos check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Added after all other values so it reflects the final state, including one set by
            // the catch above.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);

            return result;
        }

        public bool no_arguments()
        {
            return isParameterEmpty("maxDays");
        }

        /// <summary>
        /// Offers one configuration only when the product's registry key exists; any exception
        /// yields an empty list rather than failing discovery.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try
            {

                if (funcs.isInstalled())
                {
                    AgentConfiguration config = new AgentConfiguration(this.AgentType, "Sophos AV Cloud", 5);
                    configs.Add(config);
                }
            }
            catch (Exception e)
            {
                log4.Error("SophosAV Cloud isInstallable", e);
            }
            return configs;
        }
    }
}
