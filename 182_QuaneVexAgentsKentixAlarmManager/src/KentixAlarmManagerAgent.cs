using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using System;
using log4net;

namespace QuaneVex.Agents.KentixAlarmManagerAgent
{
    /// <summary>
    /// The Kentix Alarm Manager agent
    /// An Agent to check a Kentix Alarm Manager's state
    /// </summary>
    [Agent("KentixAlarmManagerAgent", "82C38433-B3DB-4055-A55A-86E6B729563F", true, Author = "Alex Example", Version = "1.0", CreateDate = "16.10.2013", Category = "Network")]
    public class KentixAlarmManagerAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(KentixAlarmManagerAgent));

        #region internals

        private KentixAlarmManagerFuncs funcs = new KentixAlarmManagerFuncs();

        /// <summary>
        /// Get the Result of the agents call.
        /// </summary>
        /// <returns>Specialized Result Class</returns>
        public override Result execute()
        {
            // Seeded with "main" and 100 so that every return path, including the early unknown
            // one, hands back a populated Result.
            Result result = new Result("main", 100, Guid);
            if (no_args())
            {
                // A missing "ip" is treated as unconfigured, not as a failure, so no summary value
                // is added here.
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                string ipAddr = Parameter["ip"];
                string community = "public";
                // Any lookup failure leaves the default community in place instead of aborting the
                // check.
                try { if (!isParameterEmpty("community")) community = Parameter["community"]; }
                catch (Exception) { }

                result = funcs.getAlarmManagerHealth(ipAddr, community, Interval, result);
            }
            catch (Exception ex)
            {
                log4.Error("-- Kentix Alarm Manager information was not available", ex);
                result.Message = "-- Kentix Alarm Manager information was not available";
                ResultValue temp_res = new ResultValue(ResultState.UnknownInitializingError);
                result.addValue("unknownInitErr", temp_res);
                result.State = ResultState.UnknownInitializingError;
            }

            // The summary mirrors whatever overall state the health check or the catch block left
            // behind.
            ResultValue state = new ResultValue(result.State);
            result.addValue("summary", state);
            return result;
        }

        /// <summary>
        /// Checks if the needed Parameters are empty or null
        /// </summary>
        /// <returns>return true if empty or null, return false if not</returns>
        private bool no_args()
        {
            try
            {
                return isParameterEmpty("ip");
            }
            catch (Exception)
            {
                // A parameter store that throws counts as no address, giving Unknown rather than
                // an error.
                return true;
            }
        }
        #endregion
    }
}
