/*
 * Runs a scheduled agent check that reads Windows event log records matching a configured query
 * and reports them as a Result. It can also list the host's event logs for selection. Both entry
 * points hand the work to one shared EventLogXMLFuncs instance, and this class only validates and
 * forwards the parameters.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Diagnostics.Eventing.Reader;
using System.Xml.XPath;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System.Collections.Generic;
using QuaneVex.Agents.Helpers.OCC;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace QuaneVex.Agents.EventLogXMLCheckAgent
{
    [Agent("EventLogXMLCheckAgent",
     "AAFE0D0A-7832-46F2-8922-AEA1060A6FC8",
     true,
     Author = "Alex Example",
    Version = "1.0.0.367",
    CreateDate = "02.09.2014",
    Category = "Operating System"
    )]
    public class EventLogXMLCheckAgent : GenericAgent
    {
        /// <summary>
        /// One helper instance serves every call to execute and getRemoteData, so its fields live
        /// as long as this agent object.
        /// </summary>
        EventLogXMLFuncs funcs = new EventLogXMLFuncs();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(EventLogXMLCheckAgent));

        ///<summary>
        ///Executes our log agent entries.
        ///</summary>
        public override Result execute()
        {
            // The number 101 and the agent Guid label this result. Every path below returns either
            // this object or the one the helper hands back.
            Result return_val = new Result("main", 101, Guid);

            // Both logNames and query are required. Without either one, the check stops with Error
            // and gets no summary value.
            if (no_arguments())
            {
                return_val.State = ResultState.Error;
                return return_val;
            }

            try
            {

                string logNames = Parameter["logNames"];
                string query = Parameter["query"];

                // Defaults to false, which means "finding events is bad". TryParse also writes
                // false when the text does not parse, so a bad value acts like an empty one.
                bool reverse = false;
                try
                {
                    if (!isParameterEmpty("reverse"))
                    {
                        bool.TryParse(Parameter["reverse"], out reverse);
                    }
                }
                catch (Exception)
                {
                }

                string tagListRaw = Parameter["tagList"];

                // The helper sets state, values and message on the same Result it is given and
                // returns it, so the result built above is carried through.
                return_val = funcs.getEventLogXMLInfo(logNames, query, reverse, Interval, tagListRaw, return_val);
            }
            catch (Exception ex)
            {
                log4.Error("EventLog XML execute", ex);
                // Only exceptions that escape before or around the helper end up here. The run is
                // then reported as a warning rather than an error.
                return_val.addValue("unknownInitErr", new ResultValue(ResultState.Warning));
                return_val.Message = "--An unknown error occured during the initialisation of our EventLog check";
            }

            // The summary value copies whatever final state the result reached, including the
            // state set in the catch above.
            ResultValue check_sum = new ResultValue(return_val.State);
            return_val.addValue("summary", check_sum);
            return return_val;
        }

        /// <summary>
        /// Returns the names of all event logs found on the host
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData return_val = new RemoteData();

            try
            {
                List<string> logs = new List<string>();
                logs = funcs.getEventLogNames();

                // An empty list means that no log passed the helper's checks or that its session
                // query failed and was logged. An unsupported OS throws instead and is reported by
                // the catch below.
                if (logs.Count == 0)
                {
                    return_val.setError("No event logs found!");
                }
                else
                {
                    foreach (string log in logs)
                    {
                        // Each log name becomes a key with an empty value, so callers can offer
                        // the names for selection.
                        return_val.addValue(log, "");
                    }
                }

            }
            catch (Exception ex)
            {
                return_val.setError(ex.Message);
            }

            return return_val;
        }

        private bool no_arguments()
        {
            return ((isParameterEmpty("logNames")) || (isParameterEmpty("query")));
        }
    }
}
