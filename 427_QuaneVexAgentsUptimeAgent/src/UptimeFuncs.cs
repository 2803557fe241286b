/*
 * Takes the uptime from OSTools, compares it in days against a limit, and reports it three ways:
 * as a ResultValue, as a measurement and as a text message. Details of the last shutdown, found in
 * the System event log, are appended when present. RebootInformation carries those details as four
 * strings. A failure while reading the event log is only logged and leaves those strings empty,
 * while any other failure marks the Result as ERROR.
 */
using System;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using log4net;

namespace QuaneVex.Agents.UptimeAgent {
    /// <summary>
    /// Each field starts empty, so a value that was never read is skipped by the IsNullOrEmpty
    /// checks in getUpTimeInformation.
    /// </summary>
    public class RebootInformation {
        private string rebootReason = string.Empty;
        private string rebootAction = string.Empty;
        private string rebootComment = string.Empty;
        private string rebootUser = string.Empty;

        public string RebootReason {
            get {
                return rebootReason;
            }
            set {
                rebootReason = value;
            }
        }

        public string RebootAction {
            get {
                return rebootAction;
            }
            set {
                rebootAction = value;
            }
        }

        public string RebootComment {
            get {
                return rebootComment;
            }
            set {
                rebootComment = value;
            }
        }

        public string RebootUser {
            get {
                return rebootUser;
            }
            set {
                rebootUser = value;
            }
        }
    }

    public class UptimeFuncs {
        /// <summary>
        /// Typed to UptimeAgent, so these entries share the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UptimeAgent));

        public Result getUpTimeInformation(double maxDaysSinceLastRestart, Result result) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Uptime Overview");
            sb.AppendLine("-----------------------------------");
            try {
                TimeSpan uptime = OSTools.GetUpTime();
                // The boot time is the current time minus the uptime; at 10:00 with an uptime of 2
                // h 30 min it is 07:30.
                DateTime upTimeDateTime = DateTime.Now - uptime;
                result.MeasurementValues = new MeasurementValues(maxDaysSinceLastRestart, MeasurementUnit.days);
                ResultValue rV = null;

                // The comparison is strict: with a limit of 7, an uptime of exactly 7.0 days is OK
                // and 7.01 is ERROR. The OK branch leaves result.State as it was passed in.
                if (uptime.TotalDays > maxDaysSinceLastRestart) {
                    rV = new ResultValue(ResultState.ERROR);
                    result.State = ResultState.ERROR;
                    sb.AppendLine("--ERROR: Uptime is " + string.Format("{0} days, {1} hours, {2} minutes", uptime.Days, uptime.Hours, uptime.Minutes));
                }
                else {
                    rV = new ResultValue(ResultState.OK);
                    sb.AppendLine("--OK: Uptime is " + string.Format("{0} days, {1} hours, {2} minutes", uptime.Days, uptime.Hours, uptime.Minutes));
                }

                // Rounded to one decimal, so 3.46 days becomes 3.5; this rounded figure feeds both
                // totalDays and the measurement.
                double totalDays = Math.Round(uptime.TotalDays, 1);
                // Days, Hours and Minutes are components rather than totals, so 1 day 5 h gives
                // days 1 and hours 5.
                rV.addValue("days", uptime.Days);
                rV.addValue("hours", uptime.Hours);
                rV.addValue("minutes", uptime.Minutes);
                rV.addValue("totalDays", totalDays);

                result.MeasurementValues.setValue("Uptime in days", totalDays);

                // ToString uses the current culture, so the date format depends on the host.
                sb.AppendLine("--INFO: Last reboot was done on " + upTimeDateTime.ToString());
                rV.addValue("onlineDate", upTimeDateTime.ToString());

                // The returned object is never null; anything that could not be read stays empty
                // and is left out below.
                RebootInformation rInfo = getLastRebootInformation();
                if (!string.IsNullOrEmpty(rInfo.RebootAction)) {
                    sb.AppendLine("------Action: " + rInfo.RebootAction);
                    rV.addValue("rebAct", rInfo.RebootAction);
                }
                if (!string.IsNullOrEmpty(rInfo.RebootReason)) {
                    sb.AppendLine("------Reason: " + rInfo.RebootReason);
                    rV.addValue("rebRes", rInfo.RebootReason);
                }
                if (!string.IsNullOrEmpty(rInfo.RebootUser)) {
                    sb.AppendLine("------User: " + rInfo.RebootUser);
                    rV.addValue("rebUser", rInfo.RebootUser);
                }
                if (!string.IsNullOrEmpty(rInfo.RebootComment)) {
                    sb.AppendLine("------Comment: " + rInfo.RebootComment);
                    rV.addValue("rebComm", rInfo.RebootComment);
                }

                // The uptime data is attached only when every step above has succeeded.
                result.addValue("uptimeData", rV);
            }
            catch (Exception ex) {
                log4.Error("Uptime execute", ex);
                result.State = ResultState.ERROR;
                result.Message = "--ERROR: An unknown error has occured during the execution of our Uptime check!";
                result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
            }

            result.Message = sb.ToString();
            return result;
        }

        private RebootInformation getLastRebootInformation() {
            RebootInformation rInfo = new RebootInformation();
            try {
                // XPath filter on the System log for User32 event 1074, which is written when a
                // process or user starts a shutdown or restart.
                string rebootQuery = "*[System[Provider[@Name='User32'] and (EventID=1074)]]";
                EventLogReader elr = new EventLogReader(new EventLogQuery("System", PathType.LogName, rebootQuery));
                // A single record is read after seeking to the end of the matching events; a null
                // record leaves all four fields empty.
                elr.Seek(SeekOrigin.End, 0);
                EventRecord er = elr.ReadEvent();

                if (er != null) {
                    // Each Count check guards the index it reads, so a record with 5 properties
                    // fills reason and action but not comment or user.
                    if (er.Properties.Count >= 3)
                        rInfo.RebootReason = er.Properties[2].Value.ToString();
                    if (er.Properties.Count >= 5)
                        rInfo.RebootAction = er.Properties[4].Value.ToString();
                    if (er.Properties.Count >= 6)
                        rInfo.RebootComment = er.Properties[5].Value.ToString();
                    if (er.Properties.Count >= 7)
                        rInfo.RebootUser = er.Properties[6].Value.ToString();
                }
            }
            catch (Exception ex) {
                // The error is logged and swallowed, so the uptime check still finishes, just
                // without reboot details.
                log4.Error("Could not get last reboot reason", ex);
            }
            return rInfo;
        }
    }
}
