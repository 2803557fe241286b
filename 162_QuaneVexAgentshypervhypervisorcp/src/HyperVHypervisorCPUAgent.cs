/*
 * Exposes the Hyper-V hypervisor CPU check as an agent: execute checks that the maxCPU and
 * checkCores settings are present, parses them, and hands them to the shared funcs object, which
 * samples and evaluates usage. It then tags the outcome with a summary value. getConfigurations
 * proposes a default task when the hypervisor counters exist.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.hypervhypervisorcpuagent
{
    [Agent("HyperVHypervisorCPUAgent", "89E1F2A1-5F7E-454D-B0AE-4FCBC843D11C", true,
        Author = "John Doe", Version = "6.0.0.0", CreateDate = "22.07.2019", Category = "Operating System")]
    public class HyperVHypervisorCPUAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HyperVHypervisorCPUAgent));
        /// <summary>
        /// Kept for the agent's lifetime because it holds the sampling timer and the readings
        /// accumulated between execute calls.
        /// </summary>
        private HyperVHypervisorCPUFuncs funcs = new HyperVHypervisorCPUFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            if (no_arguments())
            {
                result.State = ResultState.UnknownInit;
                return result;
            }


            try
            {
                // Missing keys were already screened out above; a value that does not parse throws
                // into the catch below and yields an error result.
                double maxCPUUsage = double.Parse(Parameter["maxCPU"]);
                bool checkCores = bool.Parse(Parameter["checkCores"]);

                result = funcs.getHypervisorCPUInformation(maxCPUUsage, checkCores, result);

            }
            catch (Exception e)
            {
                log4.Debug("Hyper-V Hypervisor CPU execute", e);
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.Message = "An unknown error has occured during the initialisation of our Hyper-V Hypervisor CPU check!";
            }

            // Added after the try/catch so it mirrors the final state whether the check succeeded
            // or failed.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        private bool no_arguments()
        {
            return isParameterEmpty("maxCPU") || isParameterEmpty("checkCores");
        }

        public override List<Agent.AgentConfiguration> getConfigurations()
        {
            List<Agent.AgentConfiguration> tasks = new List<Agent.AgentConfiguration>();

            try
            {
                // The task is offered only when the WMI query returns rows; any exception,
                // including a failing query, leaves the list empty.
                if (funcs.areHypervisorLogicalProcessorsAvailable())
                {
                    Agent.AgentConfiguration hypervisorTask = new Agent.AgentConfiguration(AgentType, "Hyper-V-Hypervisor CPU Usage", 5);
                    hypervisorTask.addSetting("maxCPU", "50");
                    hypervisorTask.addSetting("checkCores", "true");
                    tasks.Add(hypervisorTask);
                }
            }
            catch (Exception) { }

            return tasks;
        }
    }
}
