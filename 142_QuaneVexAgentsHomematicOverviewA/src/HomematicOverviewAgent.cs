/*
 * Reads the configured parameters and hands them to a HomematicFuncs instance. execute converts
 * the limit, age and flag settings, runs the status check and appends a summary value that mirrors
 * the final state. getRemoteData acknowledges a message and returns the element names the device
 * offers for selection. Any exception escaping the status check is turned into a CRIT result.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuaneVex.Agents.HomematicOverviewAgent
{
    [Agent("HomematicOverviewAgent", "187D915A-B612-43CB-8498-378A3DF2A2C3", false, CreateDate = "14.07.2014",
      Author = "Alex Sample", Version = "1.0.511.0", Category = "Network")]
    public class HomematicOverviewAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HomematicOverviewAgent));

        /// <summary>
        /// One instance serves both execute and getRemoteData; the status check resets its report
        /// and list fields on each call.
        /// </summary>
        private HomematicFuncs funcs = new HomematicFuncs();

        /// <summary>
        /// When host or sensors is empty, execute returns UNKNOWN at once, without a summary value.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            if (no_args())
            {
                result.State = ResultState.UNKNOWN;
                return result;
            }
            try
            {
                //--> read all avail parameters here
                string host = Parameter["host"];

                string sensors = Parameter["sensors"];

                // -1 means no configured limit, so the check relies on device MIN and MAX values
                // only.
                double minTreshh = -1;

                double maxTreshh = -1;

                int dateTreshh = 10 /*minute(s)*/;

                string posList;

                bool ignoreDate;


                // A comma decimal is accepted, so "25,5" becomes 25.5. double.TryParse sets its
                // out value to 0 on failure, so an unreadable entry becomes a limit of 0 rather
                // than staying -1.
                if (!isParameterEmpty("max"))
                {
                    string raw = Parameter["max"];
                    // Commas are turned into dots so the invariant parse reads decimals under
                    // any culture.
                    if (raw.Contains(","))
                    {
                        raw = raw.Replace(",", ".");
                    }
                    double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out maxTreshh);
                }

                if (!isParameterEmpty("min"))
                {
                    string raw = Parameter["min"];

                    if (raw.Contains(","))
                    {
                        raw = raw.Replace(",", ".");
                    }
                    double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out minTreshh);
                }


                if (!isParameterEmpty("maxMinutes"))
                {
                    // An unreadable maxMinutes likewise becomes 0, so any update older than the
                    // moment of the check counts as stale.
                    int.TryParse(Parameter["maxMinutes"], out dateTreshh);
                }


                // An empty posStates keeps numeric mode, and a non-empty one switches the check to
                // accepted-word matching.
                posList = string.Empty;

                try
                {
                    if (!isParameterEmpty("posStates"))
                    {
                        posList = Parameter["posStates"];
                    }
                }
                catch (Exception)
                {

                }

                ignoreDate = false;
                try
                {

                    if (!isParameterEmpty("ignoreDate"))
                    {
                        // Only text that bool.TryParse accepts sets the flag; anything else leaves
                        // it false.
                        bool.TryParse(Parameter["ignoreDate"], out ignoreDate);
                    }
                }
                catch (Exception)
                {
                }
                result = funcs.getHomeMaticStatus(host, sensors, minTreshh, maxTreshh, dateTreshh, posList, ignoreDate, result);
            }
            catch (Exception exc)
            {
                log4.Error("Homematic execute", exc);
                result.State = ResultState.CRIT;
                result.Message = "Could not initialize HomeMatic check. Please contact our support!";
                result.addValue("unknownError", new ResultValue(ResultState.CRIT));
            }


            // The summary value carries the final state on both the normal path and the exception
            // path.
            ResultValue summary = new ResultValue(result.State);

            result.addValue("summary", summary);

            return result;
        }

        public override RemoteData getRemoteData(string information, string messageId)
        {
            RemoteData rd = new RemoteData(10 * 60 * 1000);

            try
            {
                base.ContainerLink.ackMessageProcessing(messageId, this.Guid, rd);
                // finished is called once on every exit: the early returns call it themselves, and
                // the end of the method covers both success and exceptions.
                if (no_args_remote())
                {
                    rd.setError("Please enter the host first");
                    rd.finished();
                    return rd;
                }
                string host = Parameter["host"];

                // Exceptions rethrown by getAvailableSensors end in the catch below with a generic
                // error text.
                List<string> availSensors = funcs.getAvailableSensors(host);

                    if (availSensors.Count == 0)
                    {
                        rd.setError("No sensors found!");
                        rd.finished();
                        return rd;
                    }
                    foreach (string item in availSensors)
                    {
                        rd.addValue(item, item);
                    }
            }
            catch (Exception)
            {
                rd.setError("Sensors could not be received..");
            }

            rd.finished();
            return rd;



        }

        /// <summary>
        /// execute needs both host and sensors, while the remote sensor lookup needs only host.
        /// </summary>
        private bool no_args()
        {
            return isParameterEmpty("host") || isParameterEmpty("sensors") ;
        }

        private bool no_args_remote()
        {
            return isParameterEmpty("host");
        }


    }
}
