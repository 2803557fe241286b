/*
 * Runs a syslog check as a monitoring agent. execute reads the filter parameters, falling back to
 * a one-hour window and empty filters. It hands them with the container link to
 * SyslogCheckAgentfuncs.getSyslogInformations, which fills in and returns the Result. An exception
 * while reading parameters or during that call turns the result into an error. In either case a
 * summary value carrying the final state is added afterwards. getRemoteData answers lookups for
 * the selectable severity and facility lists, built from the syslog enumerations as name-to-number
 * pairs.
 */
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Interfaces;
using log4net;
using QuaneVex.DataTypes;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.SyslogServer;
using QuaneVex.Interfaces.SyslogServer;

namespace QuaneVex.Agents.SyslogCheckAgent {
    [Agent("SyslogCheckAgent", "5E065B1E-2840-4794-BAED-D49544EC475C", true, Author = "Jane Doe, John Roe", Version = "1.0", CreateDate = "01.12.2015", Category = "Network")]
    public class SyslogCheckAgent : GenericAgent {

        private static readonly ILog log4 = LogManager.GetLogger(typeof(SyslogCheckAgent));
        /// <summary>
        /// One helper instance is reused across execute calls. Its only fields are a logger and a
        /// readonly message limit, so no per-call state carries over between runs.
        /// </summary>
        private SyslogCheckAgentfuncs funcs = new SyslogCheckAgentfuncs();
        

        /// <summary>
        /// Executes the agent.
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {

            // This result is passed into the helper and replaced by the object it returns. The
            // "summary" value is added only at the end of execute.
            var result = new Result("main", 100, Guid);
            string sevList = string.Empty;
            string facList = string.Empty;
            string prioList = string.Empty;
            string sourceName = string.Empty;
            string sourceIP = string.Empty;
            // Default window of one hour, in the count|unit form that GenericTime parses. It is
            // used when the timePeriod parameter is empty.
            string timePeriod = "1|H";
            string keywords = string.Empty;
            bool explicitEntry = false;
            bool reverse = false;

            if (no_arguments()) {
                result.State = ResultState.Undefined;
                return result;
            }
            try {
                if (!isParameterEmpty("sourceName")) {
                    sourceName = Parameter["sourceName"];
                }

                if (!isParameterEmpty("sourceIP")) {
                    sourceIP = Parameter["sourceIP"];
                }

                if (!isParameterEmpty("timePeriod")) {
                    timePeriod = Parameter["timePeriod"];
                }

                if (!isParameterEmpty("messageKeywords")) {
                    keywords = Parameter["messageKeywords"];
                }

                if (!isParameterEmpty("severityList")) {
                    sevList = Parameter["severityList"];
                }

                if (!isParameterEmpty("facilityList")) {
                    facList = Parameter["facilityList"];
                }

                if (!isParameterEmpty("priorityList")) {
                    prioList = Parameter["priorityList"];
                }

                // Boolean.Parse throws on anything other than true/false (case-insensitive). That
                // lands in the outer catch and turns the whole run into an error.
                if (!isParameterEmpty("reverse")) {
                    reverse = Boolean.Parse(Parameter["reverse"]);

                }
                // explicitEntry is read without an emptiness check. Any failure here, including an
                // unparseable value, is swallowed and leaves it false.
                try {
                    explicitEntry = Boolean.Parse(Parameter["explicitEntry"]);
                }
                catch (Exception) { }
                // The helper returns the same result with state, values and message filled in.
                // Exceptions it lets escape fall into the catch below.
                result = funcs.getSyslogInformations(timePeriod, sevList, facList, sourceName, sourceIP, prioList, keywords, reverse, explicitEntry, ContainerLink, result);
            }
            catch (Exception e) {
                log4.Error("Could not initialize", e);
                result.Message = "Could not initialize"
                            + Environment.NewLine;
                result.State = ResultState.Error;
                result.addValue("unknowniniterr", new ResultValue(result.State));
            }


            // Added after both the success and the catch path, so "summary" mirrors the final
            // state, whether it came from the helper or from the catch.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);
            log4.Debug("SYSLOG JSON: " + result.ToString());

            return result;
        }

        /// <summary>
        /// Checks if arguments are empty.
        /// </summary>
        /// <returns>Always false.</returns>
        private bool no_arguments()
        {

            return false;
        }
        /// <summary>
        /// Fills the returned data only for "severityList" or "facilityList". Any other request
        /// yields an empty RemoteData, and exceptions are reported through setError instead of
        /// being thrown.
        /// </summary>
        public override RemoteData getRemoteData(string information) {
            var data = new RemoteData();
            try {

                if (information.Equals("severityList")) {
                    var severities = getSeverities();
                    foreach (var s in severities) {
                        // Key.ToString() gives the enum member name and the value its number, so
                        // the caller receives name-to-number pairs.
                        data.addValue(s.Key.ToString(), s.Value.ToString());
                    }
                }

                if (information.Equals("facilityList")) {
                    var facilities = getFacilities();
                    foreach (var f in facilities) {
                        data.addValue(f.Key.ToString(), f.Value.ToString());
                    }
                }

            }
            catch (Exception e) {
                log4.Error("unknown exception", e);
                data.setError("an unknown exception has occured.");
            }
            return data;

        }

        /// <summary>
        /// Maps each value returned by Enum.GetValues to its integer, giving the severity choices
        /// offered to the caller.
        /// </summary>
        private Dictionary<SyslogMessageEnumeration.severity, int> getSeverities() {
            var list = new Dictionary<SyslogMessageEnumeration.severity, int>();
            foreach (var s in Enum.GetValues(typeof(SyslogMessageEnumeration.severity))) {
                list.Add((SyslogMessageEnumeration.severity)s, (int)s);
            }
            return list;
        }
        private Dictionary<SyslogMessageEnumeration.facility, int> getFacilities() {
            var list = new Dictionary<SyslogMessageEnumeration.facility, int>();
            foreach (var f in Enum.GetValues(typeof(SyslogMessageEnumeration.facility))) {
                list.Add((SyslogMessageEnumeration.facility)f, (int)f);
            }
            return list;
        }
    }



}
