/*
 * Runs one ShadowProtect Server check for the agent host. execute reads the optional
 * maxDaysWithoutABackup parameter, which defaults to 8, and passes it with a new Result to
 * ShadowProtectServerFuncs, which fills in states, values and the message text. Any exception that
 * escapes that call marks the result Critical. getConfigurations offers a configuration only when
 * the ShadowProtect service is installed, and returns an empty list otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.Agents.Helpers.ServiceInfo;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
 
namespace QuaneVex.Agents.ShadowProtectServerAgent
{
    [AgentAttribute("ShadowProtectServerAgent", "70D2485E-A54F-4e0e-B3D5-7B3DE163DB9C", true, Author = "Alex Example", Version = "1.0.511.0", CreateDate = "29.03.2012", Category = "Network")]
    public class ShadowProtectServerAgent : GenericAgent
    {
        /// <summary>
        /// One helper instance serves both execute and getConfigurations; it has no instance state
        /// beyond a constant service name and a static logger.
        /// </summary>
        private ShadowProtectServerFuncs funcs = new ShadowProtectServerFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ShadowProtectServerAgent));

        public override Result execute()
        {
            Result result = new Result("main", 100, base.Guid);
            try
            {
                result.OnlyMainStateRelevant = true;
                double maxDaysWithoutABackup = 8;

                if (!isParameterEmpty("maxDaysWithoutABackup"))
                {
                    string inpParam = Parameter["maxDaysWithoutABackup"];
                    // Commas become dots before parsing with the invariant culture. For example
                    // "7,5" becomes "7.5", which reads as 7.5 whatever the current culture.
                    if (inpParam.Contains(",")) { inpParam = inpParam.Replace(",", "."); }
                    // When TryParse fails it sets the out value to 0, so a parameter that cannot
                    // be parsed replaces the default of 8 with 0 days instead of keeping 8.
                    double.TryParse(inpParam, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutABackup);
                }

                // The helper changes and returns the same Result instance it was given.
                result = funcs.getShadowProtectServerInfo(maxDaysWithoutABackup, result);
            }
            catch (Exception exc)
            {
                log4.Error("ShadowProtect Server unknownInit", exc);
                result.Message = "Unknown error occured while initialisating the ShadowProtect Server check!";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // This runs outside the try, so it is added on both the normal and the exception path
            // and carries whatever State the result ended with.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);

            return result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();

            try
            {
                // A configuration is returned only when the service is found; if the lookup
                // throws, the exception is logged and the list stays empty.
                if (funcs.isInstalled())
                {
                    AgentConfiguration activeMemory = new AgentConfiguration(this.AgentType, "Shadow Protect Server Status", 5);
                    configurations.Add(activeMemory);
                }
            }
            catch (Exception exc)
            {
                log4.Error("ShadowProtect isInstallable", exc);
            }
            return configurations;
        }
    }
}
