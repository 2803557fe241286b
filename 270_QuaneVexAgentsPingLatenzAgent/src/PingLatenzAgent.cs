/*
 * Agent entry point that reads the host, latency limit, error limit and optional reverseCheck
 * parameters. It hands them to a PingLatencyFuncs instance held in a field and adds a summary
 * value mirroring the final state to the returned Result.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;


namespace QuaneVex.Agents.PingLatenzAgent
{
    [Agent("PingLatenzAgent", "F72C7D5B-C9EB-4294-AFC3-97FD2FB5482F", true, Author = "Alex Sample", Version = "1.0.511.0", CreateDate = "13.08.2008", Category = "Network")]
    public class PingLatenzAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(PingLatenzAgent));

        /// <summary>
        /// One instance per agent, so the timer and collected pings survive between execute calls:
        /// the first call starts monitoring and each later call reports on the pings since the
        /// previous one.
        /// </summary>
        private PingLatencyFuncs funcs = new PingLatencyFuncs();

        public PingLatenzAgent()
        {
            // Concatenates to the text 3022, which is parsed into UniqueNumber.
            string unique = 3.ToString() + "022";
            
            this.UniqueNumber = int.Parse(unique);
            
        }

        /// <summary>
        /// Returns Illegal_Argument at once when a required parameter is missing; any exception
        /// while parsing or checking becomes an Error result with a fixed message.
        /// </summary>
        public override Result execute()
        {
            Result MainResult = new Result("main", 101, this.Guid);
            MainResult.OnlyMainStateRelevant = true;


            //check arguments	
            if (no_arguments())
            {
                MainResult.State = ResultState.Illegal_Argument;
                return MainResult;
            }

            //Do the health calculation
            try
            {
                string host = Parameter["ip"];
                string maxErrors = Parameter["MaxErrors"];
                // LatenzMax must be an integer; a non-numeric value throws to the outer catch.
                int maxLatency = int.Parse(Parameter["LatenzMax"]);

                bool reverseCheck = false;
                try
                {
                    // reverseCheck is optional; a missing or unparsable value leaves it false.
                    if (!isParameterEmpty("reverseCheck"))
                    {
                        reverseCheck = bool.Parse(Parameter["reverseCheck"]);
                    }
                }
                catch
                {
                    reverseCheck = false;
                }

                // Interval is passed on as minutes, setting how long failures are kept.
                MainResult = funcs.getPingLatencyHealth(host, maxErrors, maxLatency, this.Interval, reverseCheck, MainResult);

                try
                {
                    StringBuilder logMeasure = new StringBuilder();
                    logMeasure.AppendLine("--IP: " + host);
                    foreach (KeyValuePair<string, MeasurementParameter> kvp in MainResult.MeasurementValues.Values)
                    {
                        logMeasure.AppendLine("--Measure: " + kvp.Key + ", " + kvp.Value);
                    }
                }
                catch (System.Exception e)
                {
                    log4.Debug("measurements error", e);
                }
            }
            catch (System.Exception e)
            {
                log4.Error("Ping execute", e);
                MainResult.Message = "Could not initialize ping check";
                MainResult.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                MainResult.State = ResultState.Error;
            }

            //Error Analyse and message creation
            ResultValue VResult = new ResultValue(MainResult.State);
            // The summary value carries the final main state, whichever path set it.
            MainResult.addValue("summary", VResult);


            //----------------------------------------------	
            return MainResult;
        }
        public override string getList(string information)
        {
            throw new System.Exception("The method or operation is not implemented.");
        }
        /// <summary>
        /// True when any of ip, LatenzMax or MaxErrors is empty.
        /// </summary>
        public bool no_arguments()
        {

            if (isParameterEmpty("ip"))
            {
                return true;
            }
            else if (isParameterEmpty("LatenzMax"))
            {
                return true;
            }
            else if (isParameterEmpty("MaxErrors"))
            {
                return true;
            }
            return false;

        }

        public override List<AgentConfiguration> getConfigurations()
        {
            throw new System.Exception("The method or operation is not implemented.");
        }
    }
}
