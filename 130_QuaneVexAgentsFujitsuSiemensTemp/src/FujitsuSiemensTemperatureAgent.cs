#region Usings

using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

#endregion

namespace QuaneVex.Agents.FujitsuSiemensTemperatureAgent
{
    /// <summary>
    /// Agent design with the functional programming pattern
    /// </summary>
    [Agent("FujitsuSiemensTemperatureAgent", "E73348D2-F1D2-4a93-A416-289F8979488D", true, Author = "Jane Doe", Version = "1.0", CreateDate = "17.10.2011", Category = "Operating System")]
    public class FujitsuSiemensTemperatureAgent : GenericAgent
    {
        private FujitsuTemperatureFuncs funcs = new FujitsuTemperatureFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FujitsuSiemensTemperatureAgent));

        /*this method will execute the configured check
        * if any error occurs it will terminate the fujitsu status and
        * write some log information
        */
        public override Result execute()
        {
            // The result starts in state OK under the key "main"; every later failure path lowers
            // it to Bad, so the core check only runs while nothing has failed yet.
            Result finalRes = new Result("main", 100, Guid);
            try
            {
                // Defaults used when the caller sends no parameter: community "public", and an
                // empty ip, which the SNMP helper turns into the local host.
                string community = "public";
                string ip = string.Empty;

                //load the parameter which has been sent
                try
                {
                    // A missing or unreadable parameter is swallowed here so the default stays in
                    // force rather than aborting the whole check.
                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    if (!isParameterEmpty("ip"))
                    {
                        ip = Parameter["ip"];
                    }
                }
                catch (Exception)
                {
                }

                // The helper fills and returns the same result object, including its Message, so
                // finalRes keeps everything written before the call.
                finalRes = funcs.getFujitsuTemperatureInformation(ip, community, finalRes);

            }
            catch (Exception e)
            {
                log4.Error("Fujitsu Temp Health,  init", e);
                finalRes.Message = "An unknown error occured during the initialisation of our Fujitsu Temp Health check";
                finalRes.addValue("unknownInitErr", new ResultValue(ResultState.Bad));
            }

            // Added last so the summary reflects the final state after every success or failure
            // path above.
            finalRes.addValue("summary", new ResultValue(finalRes.State));

            return finalRes;
        }

        /*
         * is required interface implementation for test execution.
         */
        public override string getList(string information)
        {
            throw new NotImplementedException();
        }

        /**
         * returns supported agent configurations
         */
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> retVal = new List<AgentConfiguration>();

            try
            {
                //check if the server can actually support this agent - if so return a configuration
                if (DetectFunctions.hasFujitsuServerViewSuiteInstalled())
                {
                    // Returns a single configuration; the number passed here is not explained by
                    // the shown code.
                    AgentConfiguration temp = new AgentConfiguration(AgentType, "Fujitsu Temperature Status", 5);
                    retVal.Add(temp);
                }
            }
            catch (Exception e)
            {
                log4.Error("FujitsuSiemensTemperatureAgent isInstallable" + e);
            }

            return retVal;
        }
    }
}
