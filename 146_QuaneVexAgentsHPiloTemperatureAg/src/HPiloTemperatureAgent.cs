using System;

namespace QuaneVex.Agents.HPiloTemperatureAgent
{
    using DataTypes.Agents;
    using DataTypes.Enums;
    using Agent;
    using Agent.Common.DetectFunctions;
    using Agent.Generics;
    using QuaneVex.Utilities;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// /// This class is the main class for the HPiloTemperatureAgent. An agent have to extend the GenericAgent class and have to implement the execute method.
    /// C# attributes to describe the agent is required. See AgentAttribute for a explanation.
    /// </summary>
    [DataTypes.Agents.AgentAttribute("HPiloTemperatureAgent", "F646A2F0-A4D6-42c5-BD48-4F346AC80643", true, Author = "Jane Doe", Version = "1.0", CreateDate = "05.08.2011", Category = "Operating System")]
    public class HPiloTemperatureAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(HPiloTemperatureAgent));
        private HPIloTempFuncs funcs = new HPIloTempFuncs();
        
        /// <summary>
        /// This is the main method of the agent. This method returns the agent result and could contain the agent logic.
        /// </summary>
        /// <returns>A Result object which will contain the agent result.</returns>
        public override Result execute()
        {
            // Starts as state OK so an empty or invalid category can be reported before any tool
            // work; later steps only ever lower it to an error or add warnings.
            Result result = new Result("main", 1, base.Guid);

            // Without a category there is nothing to filter on, so the run ends with NO_AGENT_ARG
            // and skips the summary value added below.
            if (no_arguments())
            {
                result.State = ResultState.NO_AGENT_ARG;
                return result;

            }
            try
            {

                string path = string.Empty;
                bool ignoreRedundacy = false;
                // Read before the empty check on the utility path; a missing utility path stays
                // empty and the tool is then looked up at the default install locations.
                string category = base.Parameter["category"];
                if (!base.isParameterEmpty("utilityPath"))
                {
                    path = base.Parameter["utilityPath"];
                }

                try
                {
                    // The parsed flag is kept but never passed on, so redundancy settings have no
                    // effect on the check.
                    if (!base.isParameterEmpty("ignoreRedundancy"))
                    {
                        bool.TryParse(base.Parameter["ignoreRedundancy"], out ignoreRedundacy);
                    }
                }
                catch (Exception)
                {

                }

                // The same Result instance is passed in and returned, so values added here and in
                // the called method all end up in one result.
                result = funcs.getHPILOTempInfo(path, category,base.ContainerLink, result);



            }
            catch (Exception e)
            {
                log4.Error("HP ILO Temp init", e);
                result.State = ResultState.ERROR;
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                result.Message = "--An unknown error occured during the initialisation HP ILO Fan check";
            }
            // Added on every path that reaches here, including failures, so the summary always
            // mirrors the final state.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public Boolean no_arguments()
        {

            // Only the category is required; the utility path and the redundancy flag are
            // optional.
            if (base.isParameterEmpty("category"))
            {
                return true;
            }
            return false;
        }


        public override string getList(string information)
        {
            throw new NotImplementedException();
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> instances = new List<AgentConfiguration>();
            try
            {
                // A configuration is offered only when the detected HP tool list names
                // hponcfg.exe; any failure leaves the list empty.
                List<string> supportedHardware = DetectFunctions.getHPToolInstalled();
                if (supportedHardware.Contains("hponcfg.exe"))
                {

                    AgentConfiguration inst = new AgentConfiguration(base.AgentType, "HPilo Temperature", 5);
                    instances.Add(inst);

                }
            }
            catch (Exception e)
            {
                log4.Error("HPiloTemperatureAgent isInstallable" + e?.ToString());

            }
            return instances;
        }
    }
}
