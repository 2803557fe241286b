/*
 * Agent entry point for the GPU temperature check: execute reads the maxTemp parameter, hands it
 * with a fresh Result to a shared GPUTempFuncs instance and then adds a summary entry carrying the
 * final state. getConfigurations offers a single configuration only when GPU sensors are detected.
 * The same GPUTempFuncs instance serves every call, so its retry counter carries over between
 * executions.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.Common.Temperature;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.GPUTemperatureAgent
{
    [Agent("GPUTemperatureAgent", "F48DC9B8-9CF3-4470-885E-D9C73A4D24EA", false, Author = "Alex Example", Version = "2.0", CreateDate = "14.08.2019", Category = "Operating System")]
    public class GPUTemperatureAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(GPUTemperatureAgent));

        /// <summary>
        /// Kept for the agent's lifetime because it holds the empty-reading retry count between
        /// execute calls.
        /// </summary>
        GPUTempFuncs funcs = new GPUTempFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);

            // Without maxTemp the agent returns Uninitialized and adds no summary entry.
            if (no_arguments())
            {
                result.State = ResultState.Uninitialized;
                return result;
            }

            try
            {
                // Get the parameters
                double maxTemp = DoubleParser.parseDouble(this.Parameter["maxTemp"]);
                // If parsing maxTemp or the check itself throws, the catch below replaces the
                // message and marks the result as Error.
                result = funcs.getGPUTemperatureData(maxTemp, result);
            }
            catch (Exception ex)
            {
                log4.Debug("GPU Temp init", ex);
                result.State = ResultState.Error;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our GPU temperature check!";

                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // The summary copies whatever state the check ended in, including Uninitialized on a
            // retry.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        // ######################################################################################################################
        public bool no_arguments()
        {
            if (isParameterEmpty("maxTemp"))
            {
                return true;
            }
            return false;
        }

        // ######################################################################################################################
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> items = new List<AgentConfiguration>();

            try
            {
                // May block for the sensor warm-up wait on first use; any failure leaves the list
                // empty, so no configuration is offered.
                if (funcs.hasTempsAvailable())
                {
                    AgentConfiguration config = new AgentConfiguration(
                        this.AgentType,
                        "GPU Temp",
                        10);
                    items.Add(config);
                }
            }
            catch (Exception ex)
            {
                log4.Error("GPUTemp configuration", ex);
            }

            return items;
        }
    }
}
