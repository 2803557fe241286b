/*
 * Agent entry point that reads its parameters, runs the MediStar health check and offers a
 * configuration when detection succeeds. execute fills in defaults, passes them with the agent
 * Interval to MediStarFuncs.getMediStarHealth, and appends a summary value with the final state.
 * getConfigurations returns one configuration only when DetectFunctions.isMovieStarInstalled
 * returns true.
 */
using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent;

namespace QuaneVex.Agents.MediStarHealthAgent
{
    [Agent("MediStarHealthAgent", "E49D5631-47C2-498f-9BA4-5BAB3A82FD6A", true,
        Author = "Alex Sample",
        Version = "1.0",
        CreateDate = "30.04.2013",
        Category = "Operating System")]
    public class MediStarHealthAgent : GenericAgent
    {
        /// <summary>
        /// A single funcs instance is reused by every execute call, so installInfo carries over
        /// between runs.
        /// </summary>
        MediStarFuncs funcs = new MediStarFuncs();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(MediStarHealthAgent));

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            try
            {
                string listenerN = "MEDISTAR";
                if (!isParameterEmpty("listenerName"))
                {
                    listenerN = Parameter["listenerName"];
                }

                bool ignoreDDE = false;
                if (!isParameterEmpty("ignoreDDE"))
                {
                    // An unparsable value leaves ignoreDDE false, because TryParse sets its out
                    // value to false on failure.
                    bool.TryParse(Parameter["ignoreDDE"], out ignoreDDE);
                }

                int maxLoad = 90;
                try
                {
                    if (!isParameterEmpty("maxLoad"))
                    {
                        // On failure TryParse sets maxLoad to 0, not 90; for example, "abc" gives
                        // 0 and a RAM limit string of "100|%".
                        int.TryParse(Parameter["maxLoad"], out maxLoad);
                    }
                }
                catch (Exception) { }
                
                result = funcs.getMediStarHealth(listenerN, ignoreDDE, maxLoad, Interval, result);


            }
            catch (Exception ex)
            {
                log4.Debug("MediStar Health, execute", ex);
                result.Message = "An unknown error occured during the initalisation of our MediStar Health check";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }


            // The summary value is added on both the normal path and the error path.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }


        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> erg = new List<AgentConfiguration>();

            try
            {
                // Any exception during detection is swallowed, and an empty list is returned.
                if (DetectFunctions.isMovieStarInstalled())
                {
                    AgentConfiguration acs = new AgentConfiguration(AgentType, "MediStar Health", 120);
                    erg.Add(acs);
                }
            }
            catch (Exception) { }

            return erg;
        }
    }
}
