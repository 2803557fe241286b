/*
 * Reads four optional parameters, hoursToCheck, maxTemp, ignoreWarnings and battReplDate, and
 * falls back to a default when a value is missing or cannot be parsed. It passes them with a new
 * result to APCUSVFuncs.getAPCUPSInformation, which fills in states, values and the message. Any
 * other failure marks the result Critical and replaces the message. A summary value carrying the
 * final state is added afterwards. getConfigurations offers one event monitoring configuration,
 * and only when the APCPBEAgent event log source is registered.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.APCUPSAgent
{
    [global::QuaneVex.DataTypes.Agents.AgentAttribute("APCUPSAgent", "61802604-D3BD-455b-84DF-6B5691C9B0CB", false, Author = "Sam Example", Version = "1.0", CreateDate = "19.10.2009", Category = "Operating System")]
    public class APCUPSAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(APCUPSAgent));
        /// <summary>
        /// A single helper per agent instance, which also carries the list of event codes treated
        /// as negative.
        /// </summary>
        APCUSVFuncs funcs = new APCUSVFuncs();

        public override Result execute()
        {

            // The helper changes this same object and returns it, so states set here can gate its
            // checks.
            Result result = new Result("main", 101, Guid);

            try
            {
                double hoursToCheck = 24;
                try
                {
                    if (!isParameterEmpty("hoursToCheck"))
                    {
                        // TryParse writes 0 on failure, so text like "abc" gives a zero-hour
                        // window rather than keeping the 24-hour default.
                        double.TryParse(Parameter["hoursToCheck"], out hoursToCheck);
                    }
                }
                catch (Exception) { }


                // A value of -1, or any value of 0 or below, disables the temperature limit in the
                // helper.
                int maxTemp = -1;
                try
                {
                    if (!isParameterEmpty("maxTemp"))
                    {
                        maxTemp = int.Parse(Parameter["maxTemp"]);
                    }
                }
                catch
                {
                }


                bool ignoreWarnings = false;
                try
                {
                    if (!isParameterEmpty("ignoreWarnings"))
                    {
                        // bool.Parse accepts only true or false, in any letter case; any other
                        // text throws and leaves the default of false.
                        ignoreWarnings = bool.Parse(Parameter["ignoreWarnings"]);
                    }
                }
                catch
                {
                }


                string battReplDate = string.Empty;
                try
                {
                    if (!isParameterEmpty("battReplDate"))
                    {
                        // Passed on as text; the helper skips its battery checks only for the
                        // exact text -1 and otherwise parses the value as a date.
                        battReplDate = Parameter["battReplDate"];
                    }
                }
                catch (Exception) { }

                result = funcs.getAPCUPSInformation(hoursToCheck, maxTemp, ignoreWarnings, battReplDate, result);
            }
            catch (Exception ex)
            {
                log4.Error("APC UPS health init", ex);
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.Message = "--An unknown error occured during the initialisation of our APC UPS check";
            }

            result.addValue("summary", new ResultValue(result.State));

            log4.Debug("result " + result);

            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> agents = new List<AgentConfiguration>();
            try
            {
                // The configuration depends on the same source the helper requires. If
                // SourceExists throws, the error is logged and an empty list is returned.
                if (System.Diagnostics.EventLog.SourceExists("APCPBEAgent"))
                {
                    var agent = new AgentConfiguration(AgentType, "APCUPS Event Monitoring", 5);
                    agents.Add(agent);
                }
            }
            catch (Exception ex)
            {
                log4.Error("APCUPSAgent isInstallable" + ex);
            }

            return agents;
        }
    }
}
