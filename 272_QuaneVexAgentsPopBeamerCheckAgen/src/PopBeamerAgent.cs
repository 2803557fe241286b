/*
 * Plugin entry point that reads its run parameters, passes them to PopBeamerFuncs for the actual
 * checks and returns the filled Result. Parameters that are absent keep their defaults: a 6-hour
 * log window, a 5-minute minimum age before an open connection is reported, no connection check
 * and no explicit log path. Any exception thrown during the run is logged and turned into an Error
 * result. A summary value carrying the final state is added last.
 */
using System;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.PopBeamerCheckAgent
{
    /// <summary>
    /// PopBeamer-Check-Plugin
    /// </summary>
    [AgentAttribute("PopBeamerAgent", "3C2E8C3B-EF00-4AC6-89A2-E55239AC7BC9", true, Author = "Jane Doe", Version = "1.0",
        CreateDate = "19.05.2015", Category = "Operating System")]
    public class PopBeamerAgent : GenericAgent
    {
        /// <summary>
        /// logger für LG4.NET
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(PopBeamerAgent));

        /// <summary>
        /// Funktionen für den INI/Log-Check
        /// </summary>
        private PopBeamerFuncs funcs = new PopBeamerFuncs();

        /// <summary>
        /// Standard-Konstruktor
        /// </summary>
        public PopBeamerAgent()
        {

        }


        /// <summary>
        /// Hauptausführungsfunktion des Plugins
        /// </summary>
        /// <returns>Result-Objekt des Agents</returns>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {

            // Created before the try so the catch and the summary step can still use it if the
            // checks throw.
            QuaneVex.DataTypes.Agents.Result res = new QuaneVex.DataTypes.Agents.Result("main", 100, base.Guid);

            try
            {
                int hoursToCheck = 6;
                int minConnectionCheckTime = 5;
                bool checkConnectionState = false;
                string logpath = string.Empty;

                if (!base.isParameterEmpty("checkHours"))
                {
                    // TryParse writes 0 on failure, so an unparsable checkHours becomes 0, which
                    // the check later raises to one hour.
                    int.TryParse(base.Parameter["checkHours"], out hoursToCheck);
                }

                if (!base.isParameterEmpty("connectionState"))
                {
                    // A value that is neither true nor false leaves the connection check off,
                    // because TryParse then yields false.
                    bool.TryParse(base.Parameter["connectionState"], out checkConnectionState);
                }

                if (!base.isParameterEmpty("logpath"))
                {
                    logpath = base.Parameter["logpath"];
                }

                if (!base.isParameterEmpty("minCheckTimeMin"))
                {
                    int minutes;
                    // Unlike checkHours, an unparsable value here keeps the default of 5 minutes,
                    // because it is only assigned on success.
                    if (int.TryParse(base.Parameter["minCheckTimeMin"], out minutes))
                    {
                        minConnectionCheckTime = minutes;
                    }
                }

                // The same Result instance is passed in and returned, so the checks add their
                // values to it directly.
                res = funcs.getPopBeamerState(hoursToCheck, minConnectionCheckTime, logpath, checkConnectionState, res);

            }
            catch (Exception ex)
            {
                log4.Error("Unknown Error occured." + Environment.NewLine + ex.Message, ex);
                res.Message = "Unknown Error occured.";
                res.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                res.addValue("unknownInitErr", new ResultValue(res.State));
            }


            // Added on both the normal path and the error path, so it always mirrors the state the
            // run ended in.
            ResultValue rv = new ResultValue(res.State);
            res.addValue("summary", rv);

            return res;

        }

    }
}
