using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuaneVex.Agents.XenBackupAgent
{
    /// <summary>
    /// Agent for XenBackup jobs.
    /// </summary>
    [QuaneVex.DataTypes.Agents.Agent("XenBackupAgent", "8C24CF5E-F61B-4A00-9D3D-8135853E6D40", true,
    Author = "Example Author", Version = "1.0.0.367", CreateDate = "14.10.2014", Category = "backup")]
    public class XenBackupAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(XenBackupAgent));
        private XenBackupFuncs funcs = new XenBackupFuncs();

        /// <summary>
        /// Executes the agent.
        /// </summary>
        /// <returns>
        /// A result.
        /// </returns>
        public override Result execute()
        {
            // Starts at an OK state. getXenBackupInfo only runs its database checks while the
            // state is still Ok, and it only ever lowers the state to Critical.
            Result result = new Result("main", 100, this.Guid);
            try
            {
                double maxDaysWithoutABackup = 8;
                if (!isParameterEmpty("maxDaysWithoutABackup"))
                {
                    string thr = Parameter["maxDaysWithoutABackup"];
                    // A comma becomes a dot before parsing because TryParse here uses the invariant
                    // culture. The default setting "8.0" is read as 8 whatever the current
                    // culture.
                    if (thr.Contains(","))
                    {
                        thr = thr.Replace(",", ".");
                    }
                    // If parsing fails, the 8-day default is kept.
                    double parsedDays;
                    if (double.TryParse(thr, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedDays))
                    {
                        maxDaysWithoutABackup = parsedDays;
                    }
                }

                result = funcs.getXenBackupInfo(maxDaysWithoutABackup, result);
            }
            catch (System.Exception err)
            {
                log4.Error("XenBackup Agent execute", err);
                result.State = ResultState.Critical;
                result.Message = "XenBackup initalisation failed";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }
            // The summary is added after the try/catch, so it reflects the final state whether or
            // not an error was caught.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);
            return result;
        }

        /// <summary>
        /// Gets the agent configurations.
        /// </summary>
        /// <returns>
        /// A List of AgentConfigurations.
        /// </returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();

            try
            {
                // A configuration is offered only when a database path is found. An empty path, or
                // any exception, leaves the list empty.
                if (!String.IsNullOrEmpty(funcs.getDBPath()))
                {
                    //create new configuration for the agent
                    AgentConfiguration config = new AgentConfiguration(AgentType, "Xen Backup Status", 60);
                    // The value uses a dot and is read in execute independent of the local
                    // decimal format.
                    config.addSetting("maxDaysWithoutABackup", "8.0");
                    configurations.Add(config);
                }

            }
            catch (Exception)
            {
                // No backup installed
            }

            //return the list of all configurations for the agent
            return configurations;
        }

    }
}
