/*
 * Runs one Sophos email appliance check each time execute is called. It reads the ip, community
 * and maxQueue parameters, using "public" and 50 when the last two are empty. It passes them with
 * a fresh Result to SophosEmailFuncs and then appends a summary value that carries the final
 * state. Any exception that escapes the check is logged and turns the result into a SystemError.
 */
using System;
using BC = QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using log4net;
using QuaneVex.DataTypes;
using DT = QuaneVex.DataTypes;

namespace QuaneVex.Agents.SophosEmailApplianceAgent
{
[AgentAttribute("SophosEmailApplianceAgent", "BC5CDB05-52B6-4211-BABD-AE3AF2BACACC", true, Author = "Jane Doe", Version = "1.0", CreateDate = "18.03.2014", Category = "Email")]
public class SophosEmailApplianceAgent : GenericAgent
{
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SophosEmailApplianceAgent));
        // get instance of the function class
        private  SophosEmailFuncs funcs = new SophosEmailFuncs();
        public override Result execute()
        {
            Result result = new Result("main", 1, Guid);
            // Without an ip the check cannot run, so it returns Unknown at once and no summary
            // value is added.
            if (no_args())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try 
            {
                // get parameter
                string ip = Parameter["ip"];
                string community = "public";
                if (!isParameterEmpty("community"))
                {
                    community = Parameter["community"];
                }

                int maxQueue = 50;
                if (!isParameterEmpty("maxQueue"))
                {
                    // If the text is not an integer, TryParse leaves maxQueue at 0, so any message
                    // in the queue then counts as too many.
                    int.TryParse(Parameter["maxQueue"],out maxQueue);
                }

                // execute plugin
                result = funcs.getSophosEmailStatus(ip, community, maxQueue, result);
            }
            catch (Exception e)
            {
                log4.Error("Sophos Email Appliance execute", e);
                result.State = ResultState.SystemError;
                result.Message = "Initialization of Sophos Email Appliance check has failed!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.SystemError));
            }
            // set summary
            ResultValue ret = new ResultValue(result.State);
            // The summary copies whatever state the check or the catch block left, so it has to be
            // added last.
            result.addValue("summary", ret);
            return result;
        }
        /// <summary>
        /// checks for parameter
        /// </summary>
        private bool no_args()
        {
            return (isParameterEmpty("ip"));
        }
}
}
