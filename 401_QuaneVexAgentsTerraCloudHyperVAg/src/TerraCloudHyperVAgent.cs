/*
 * Checks the health of a virtual machine backup product. execute reads an optional
 * maxDaysWithoutABackup parameter, defaulting to 8, and passes it with a fresh Result to
 * TerraHyperVFuncs.getTerraHyperVInfo, which fills in the state and details. getConfigurations
 * offers a default configuration only when getlogPath finds the product's data directory in the
 * registry. A "summary" value carrying the final state is added on both the success and the error
 * path.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.TerraCloudHyperVAgent
{
    [Agent("TerraCloudHyperVAgent", "1362B5E0-0D32-4650-BA7A-2647696BA5B8", true,
        Author = "Jane Example", Version = "1.0.511.0", CreateDate = "30.04.2015", Category = "Backup")]
    public class TerraCloudHyperVAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(TerraCloudHyperVAgent));

        /// <summary>
        /// The helper has no instance fields, so one instance serves both execute and
        /// getConfigurations.
        /// </summary>
        private TerraHyperVFuncs funcs = new TerraHyperVFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 101, Guid);

            try
            {
                // Days; a fractional value is allowed and is compared against a backup age that is
                // rounded to one decimal.
                double maxDaysWithoutABackup = 8; //Default value

                // A value that fails to parse throws into the catch below, so the whole check
                // reports Critical.
                if (!this.isParameterEmpty("maxDaysWithoutABackup")) { maxDaysWithoutABackup = DoubleParser.parseDouble(Parameter["maxDaysWithoutABackup"]); }
                result = funcs.getTerraHyperVInfo(maxDaysWithoutABackup, result);
            }
            catch (Exception ex)
            {
                log4.Error("Terra Cloud HyperV unknownInit", ex);
                result.Message = "Unknown error occured while initialisating the Terra Cloud Hyper-V check!";
                result.State = ResultState.Critical;

                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical)); //Send to engine for HTML view                   
            }

            // Placed after the try/catch so that it is added on both paths and carries whatever
            // state the check ended in.
            result.addValue("summary", new ResultValue(result.State)); //send to engine for config warning/critical limits and historical data

            return result;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> results = new List<AgentConfiguration>();

            try
            {
                // An empty path means the registry key or its ClientDataDir value is missing, so
                // an empty list is returned and no configuration is offered.
                if (!String.IsNullOrEmpty(funcs.getlogPath()))
                {
                    AgentConfiguration configuration = new AgentConfiguration(this.AgentType, "Terra Cloud Backup", 120);
                    // The default "8.0" matches the fallback used in execute.
                    configuration.addSetting("maxDaysWithoutABackup", "8.0");
                    results.Add(configuration);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only at Debug level, and the list returned is still empty.
                log4.Debug("TerraCloud isInstallable", ex);
            }
            return results;
        }
    }
}
