/*
 * Runs one health check of the installed product. It reads optional limits from the agent
 * parameters and hands them to an RDXManagerFuncs instance, which fills in and returns the result.
 * A summary value holding the final state is then added. A configuration is offered only when the
 * product is present at the required version.
 */
namespace QuaneVex.Agents.TandbergRDXManagerAgent
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using log4net;
    using QuaneVex.Agent;
    using QuaneVex.Agent.Generics;
    using QuaneVex.DataTypes.Agents;

    [DataTypes.Agents.Agent("TandbergRDXManagerAgent", "802D2B86-A24F-46FE-859A-2FD79B256B3B", true, Author = "Alex Sample", Version = "6.0.0.0", CreateDate = "26.09.2018", Category = "Hardware")]
    public class TandbergRDXManagerAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(TandbergRDXManagerAgent));
        /// <summary>
        /// Errors inside getRDXManagerStatus are caught and reported there. Anything that escapes
        /// it, or fails while reading parameters, lands in the catch below and replaces the message
        /// with a generic error.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result result = new Result("main", 101, this.Guid);

            try
            {
                // A value of -1 means "no limit" for each threshold, and "noCheck" skips the
                // write-protection comparison. These defaults stay when a parameter is empty.
                int maxDrvLoadCnt = -1;
                int maxCartLoadCnt = -1;
                int minFreeSpace = -1;
                string write = "noCheck";
                if (!this.isParameterEmpty("writeProtectionMode"))
                {
                    write = this.Parameter["writeProtectionMode"];
                }

                if (!this.isParameterEmpty("maxDriveLoadCnt"))
                {
                    // TryParse sets the out value to 0 when the text is not an integer, so a
                    // non-numeric value replaces the -1 default with a limit of 0.
                    int.TryParse(this.Parameter["maxDriveLoadCnt"], out maxDrvLoadCnt);
                }

                if (!this.isParameterEmpty("maxCartLoadCnt"))
                {
                    int.TryParse(this.Parameter["maxCartLoadCnt"], out maxCartLoadCnt);
                }

                if (!this.isParameterEmpty("minFreeSpace"))
                {
                    int.TryParse(this.Parameter["minFreeSpace"], out minFreeSpace);
                }

                result = funcs.getRDXManagerStatus(maxDrvLoadCnt,maxCartLoadCnt,write,minFreeSpace,result);
            }
            catch (Exception e)
            {
                log4.Debug("Tandberg RDX Manager, execute", e);
                result.State = QuaneVex.DataTypes.Agents.ResultState.critical;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our RDX Manager check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.critical));
            }
            // This is added after both the normal and the error path, so it records the state as
            // finally set.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("TANDBERG RAW OUTPUT: " + result.ToString());
            return result;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> agentConfigurations = new List<QuaneVex.Agent.AgentConfiguration>();
            // Passing null makes the check look up the product itself. When there is no product or
            // the version is too old, the list stays empty.
            if (funcs.isRequiredVersionInstalled(null))
            {
                QuaneVex.Agent.AgentConfiguration config = new QuaneVex.Agent.AgentConfiguration(this.AgentType,"Tandberg RDX Manager Health",30);
                agentConfigurations.Add(config);
            }
            return agentConfigurations;
        }
        /// <summary>
        /// Created with each agent instance and used by both execute and getConfigurations.
        /// </summary>
        private RDXManagerFuncs funcs = new RDXManagerFuncs();
    }
}
