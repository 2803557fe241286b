/*
 * Performs the syslog check itself. It turns the time period and filter strings into a TimeSpan
 * and integer lists, queries the container link for matching messages, and judges the count
 * against the reverse flag. A StringBuilder collects a readable report through every step and
 * becomes result.Message at the end. Structured ResultValues (syslog, dbInfo and error markers)
 * are added as each step finishes. The query runs only if parameter handling left the state free
 * of Error. A failed query is retried once after a one-minute pause. A database overview follows,
 * and its failures are only logged.
 */
using log4net;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.SyslogServer;
using QuaneVex.Interfaces.SyslogServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.SyslogCheckAgent {
    /// <summary>
    /// Holds the check logic used by SyslogCheckAgent.execute, which passes in the parsed
    /// parameters, the container link and the result to fill.
    /// </summary>
    class SyslogCheckAgentfuncs {

        /// <summary>
        /// Logs under the SyslogCheckAgent type, so entries from this helper appear under the
        /// agent's logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SyslogCheckAgent));
        /// <summary>
        /// Upper bound on how many matching messages are listed in the report and in the "items"
        /// values.
        /// </summary>
        private readonly int MAXMESSAGES = 10;

        /// <summary>
        /// Returns the passed-in result with State, Message, MeasurementValues and values set. If
        /// the caller already marked it Error, only the report header and an empty body are
        /// written.
        /// </summary>
        public Result getSyslogInformations(string timePeriod, string severityList, string facilityList, string sourceName, string sourceIP, string priorityList, string messageKeywords, bool reverse, bool explicitEntry, IContainerLink link, Result result) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Syslog Check");
            sb.AppendLine("-----------------------------------");
            result.MeasurementValues = new MeasurementValues(1, MeasurementUnit.Number);
            try {
                // pl, sl and fl hold the numeric priority, severity and facility filters. Empty
                // lists are passed to the query when the matching parameter is empty.
                var pl = new List<int>();
                var sl = new List<int>();
                var fl = new List<int>();
                List<string> msgList = new List<string>();
                var messages = new List<ISyslogMessage>();
                // Stays zero if the time unit is not one of the four handled cases; the query then
                // runs with a zero window.
                TimeSpan timespan = TimeSpan.Zero;
                int amount = 0;

                if (result.State != ResultState.Error) {
                    try {
                        // "0|undefined" becomes the one-hour default "1|H". Other counts keep
                        // their number with the unit set to hours, e.g. "5|undefined" becomes
                        // "5|H".
                        if (timePeriod.Equals("0|undefined")) {
                            timePeriod = timePeriod.Replace("0|undefined", "1|H");
                        }
                        if (timePeriod.Contains("undefined")) {
                            timePeriod = timePeriod.Replace("undefined", "H");
                        }

                        sb.AppendLine();
                        try {
                            var genTime = new GenericTime(timePeriod);
                            switch (genTime.Unit) {
                                case MeasurementUnit.Minutes:
                                    // The checked cast throws OverflowException when the period
                                    // exceeds int range. The catch below reports that as a time
                                    // format error.
                                    amount = checked((int)genTime.getAsMinutes());
                                    timespan = new TimeSpan(0, 0, amount, 0);
                                    break;
                                case MeasurementUnit.Months:
                                    amount = checked((int)genTime.getAsMonths());
                                    // Months are counted as 30 days each, e.g. "2" months gives 60
                                    // days.
                                    amount = amount * 30;
                                    timespan = new TimeSpan(amount, 0, 0, 0);
                                    break;
                                case MeasurementUnit.Hours:
                                    amount = checked((int)genTime.getAsHours());
                                    // The default "1|H" reaches this case and yields a one-hour
                                    // window.
                                    timespan = new TimeSpan(0, amount, 0, 0);
                                    break;
                                case MeasurementUnit.Days:
                                    amount = checked((int)genTime.getAsDays());
                                    timespan = new TimeSpan(amount, 0, 0, 0);
                                    break;
                                default:
                                    log4.Debug("could not identify the Measurement Unit.");
                                    break;
                            }

                        }
                        catch (Exception e) {
                            log4.Debug("Wrong time format: " + e.Message);
                            sb.AppendLine("--ERROR: Wrong time " + timePeriod + " format. Please enter a number");
                            result.State = ResultState.Error;
                            result.addValue("timeErr", new ResultValue(ResultState.Error));
                        }
                        try {
                            if (!string.IsNullOrEmpty(priorityList)) {
                                // Priorities are comma-separated integers, e.g. "1,5" gives [1,
                                // 5]. A non-numeric entry throws and is reported as paramErr.
                                var prios = priorityList.Split(',');
                                foreach (var p in prios) {
                                    pl.Add(int.Parse(p));
                                }

                            }
                            if (!string.IsNullOrEmpty(severityList)) {
                                // Severity entries come back from OCCRemoteListParser as names.
                                // Enum.Parse turns each into its enum value, which is stored as an
                                // int; an unknown name throws into the paramErr catch.
                                var sevs = OCCRemoteListParser.parseRemoteList(severityList);

                                foreach (var sev in sevs) {
                                    sl.Add(((int)(SyslogMessageEnumeration.severity)Enum.Parse(typeof(SyslogMessageEnumeration.severity), sev)));
                                }

                            }

                            if (!string.IsNullOrEmpty(facilityList)) {
                                var facs = OCCRemoteListParser.parseRemoteList(facilityList);
                                foreach (var fac in facs) {
                                    fl.Add(((int)(SyslogMessageEnumeration.facility)Enum.Parse(typeof(SyslogMessageEnumeration.facility), fac)));
                                }
                            }

                            if (!string.IsNullOrEmpty(messageKeywords)) {
                                // Keywords are passed to the query as parsed, without further
                                // conversion.
                                msgList = OCCRemoteListParser.parseRemoteList(messageKeywords);
                            }
                        }
                        catch (Exception e) {
                            log4.Debug("Error while parsing data: " + e.Message);
                            result.State = ResultState.Error;
                            sb.AppendLine("--ERROR: an error occured during handling your parameters. Please make sure you filled them correctly.");
                            result.addValue("paramErr", new ResultValue(ResultState.Error));
                        }
                    }
                    catch (Exception e) {
                        log4.Error("Syslog check, init funcs. ", e);
                        sb.AppendLine("Could not init Syslog check.");
                        result.State = ResultState.Error;
                        result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                    }


                    // The query and the database overview are skipped once any preparation step
                    // has set the Error state.
                    if (result.State != ResultState.Error) {

                        try {
                            try {
                                // Either exception path waits 60 seconds on the calling thread and
                                // retries the identical query once. Only a failed retry marks the
                                // result as syslogErr, and messages then remains the empty list
                                // created above.
                                messages = link.syslogQuery(sourceName, sourceIP, timespan, msgList, explicitEntry, pl, fl, sl);
                            }
                            catch (SyslogException e) {
                                log4.Debug("SyslogException, Retry in 1 minute. Reason: ", e);
                                Thread.Sleep(60000);

                                try {
                                    messages = link.syslogQuery(sourceName, sourceIP, timespan, msgList, explicitEntry, pl, fl, sl);
                                }
                                catch (Exception es) {
                                    log4.Debug("SyslogException, Retry failed: ", es);
                                    sb.AppendLine("--ERROR: Error occured during syslog check! Please contact support for more information.");
                                    result.State = ResultState.Error;
                                    result.addValue("syslogErr", new ResultValue(ResultState.Error));
                                }

                            }
                            catch (Exception e) {

                                log4.Debug("Exception, Retry in 1 minute. Reason: ", e);
                                Thread.Sleep(60000);

                                try {
                                    messages = link.syslogQuery(sourceName, sourceIP, timespan, msgList, explicitEntry, pl, fl, sl);
                                }
                                catch (Exception es) {
                                    log4.Debug("Exception, Retry failed: ", es);
                                    sb.AppendLine("--ERROR: Error occured during syslog check! Please contact support for more information.");
                                    result.State = ResultState.Error;
                                    result.addValue("syslogErr", new ResultValue(ResultState.Error));
                                }

                            }


                            if (result.State != ResultState.Error) {
                                ResultValue syslogOVVal = null;

                                // Without reverse, any match is an error; with reverse, finding
                                // none is an error. For example, reverse false with 3 matches
                                // gives "--ERROR: 3 Messages found!", while reverse true with 3
                                // matches gives OK.
                                if ((messages.Count == 0 && reverse != false) || (messages.Count > 0 && reverse == false)) {
                                    result.State = ResultState.Error;

                                    syslogOVVal = new ResultValue(ResultState.Error);
                                    sb.AppendLine("--ERROR: " + messages.Count + " Messages found!");
                                }
                                else {
                                    syslogOVVal = new ResultValue(ResultState.Ok);
                                    sb.AppendLine("--OK: " + messages.Count + " Messages found!");
                                }
                                sb.AppendLine();
                                if (messages.Count > 0) {

                                    // Sorted newest first, so the listed messages are the most
                                    // recent ones.
                                    List<ISyslogMessage> messageS3L = messages.OrderByDescending(date => date.Date).ToList();
                                    sb.AppendLine("Last messages are: ");
                                    sb.AppendLine("-----------------------------------");

                                    int maxItemCount = 0;
                                    // Lists at most 10 messages, e.g. 25 matches gives 10 and 4
                                    // matches gives 4.
                                    if (messages.Count < MAXMESSAGES) {
                                        maxItemCount = messages.Count;
                                    }
                                    else {
                                        maxItemCount = 10;
                                    }
                                    List<ResultValue> listsl3 = new List<ResultValue>();
                                    int itemCount = 0;

                                    for (int i = 0; i < maxItemCount; i++) {
                                        sb.AppendLine();
                                        sb.AppendLine("Message " + (i + 1) + ": ");
                                        var lineValueRes = new ResultValue(ResultState.Unknown);

                                        // The stored numeric severity and facility are cast to the
                                        // enums so ToString yields their names.
                                        SyslogMessageEnumeration.severity sev = (SyslogMessageEnumeration.severity)messageS3L[i].Severity;
                                        SyslogMessageEnumeration.facility fac = (SyslogMessageEnumeration.facility)messageS3L[i].Facility;


                                        string message_s = messageS3L[i].Message;
                                        string message_temp = message_s;

                                        // Only the structured "msg" value is cut to 200 characters
                                        // plus "...". The text report below prints the full
                                        // message_temp.
                                        if (message_s.Length > 200) {

                                            message_s = message_s.Substring(0, 200);
                                            message_s += "...";
                                        }

                                        lineValueRes.addValue("date", messageS3L[i].Date);
                                        lineValueRes.addValue("prio", messageS3L[i].Priority);
                                        lineValueRes.addValue("sev", sev.ToString());
                                        lineValueRes.addValue("fac", fac.ToString());
                                        lineValueRes.addValue("srcName", messageS3L[i].SourceName);
                                        lineValueRes.addValue("srcIP", messageS3L[i].Source);
                                        lineValueRes.addValue("msg", message_s);

                                        sb.Append("--date: " + messageS3L[i].Date.ToString());
                                        sb.Append(", priority: " + messageS3L[i].Priority);

                                        sb.Append(" (severity: " + sev.ToString());
                                        sb.Append(", facility: " + fac.ToString() + ")");
                                        sb.AppendLine();
                                        sb.Append("--source Name: " + messageS3L[i].SourceName);
                                        sb.Append(", source IP: " + messageS3L[i].Source);
                                        sb.AppendLine();
                                        sb.Append("--Message: " + message_temp);
                                        sb.AppendLine();
                                        itemCount++;


                                        listsl3.Add(lineValueRes);
                                    }

                                    // With 25 matches, 10 are listed and leftCount is 15, which
                                    // exceeds 10, so msgMore is "15". With 15 matches leftCount is
                                    // 5 and msgMore stays "0". From 9000 matches on it is reported
                                    // as "> 9000".
                                    String msgMore = "0";

                                    if (messages.Count >= 9000) {
                                        msgMore = "> 9000";
                                    }
                                    else {
                                        int leftCount = messages.Count - itemCount;
                                        if (leftCount > maxItemCount) {
                                            msgMore = leftCount.ToString();
                                        }
                                    }

                                    syslogOVVal.addValue("msgMore", msgMore);

                                    // Each listed message is added under the same "items" key, one
                                    // call per message, in newest-first order.
                                    listsl3.ForEach(item => {
                                        syslogOVVal.addValue("items", item);
                                    });
                                }

                                // The "syslog" value and the "Message count" measurement are set
                                // only when the query succeeded.
                                syslogOVVal.addValue("maxCount", MAXMESSAGES);
                                syslogOVVal.addValue("msgTotal", messages.Count);
                                result.addValue("syslog", syslogOVVal);
                                result.MeasurementValues.setValue("Message count", messages.Count);
                            }
                            // The overview runs even when the query or the count check set Error.
                            // Its own failures are only logged, leaving the state unchanged and
                            // leaving out "dbInfo".
                            try {
                                sb.AppendLine();
                                sb.AppendLine("Syslog database Overview");
                                sb.AppendLine("-----------------------------------------");


                                var totalCount = link.getSyslogTotalMessageCount();
                                sb.AppendLine("---Total messages in db: " + totalCount);

                                var lastMessages = link.getLast5SyslogMessages();
                                List<ResultValue> lineValues = new List<ResultValue>();

                                sb.AppendLine("---Last 5 messages found: ");
                                // Builds the same fields as the matching-message list for each
                                // recent message, again shortening only the structured "msg"
                                // value.
                                foreach (var x in lastMessages) {

                                    var lineValueRes = new ResultValue(ResultState.Unknown);
                                    string messageS = x.Message;

                                    if (messageS.Length > 200) {

                                        messageS = messageS.Substring(0, 200);
                                        messageS += "...";
                                    }

                                    lineValueRes.addValue("date", x.Date);
                                    lineValueRes.addValue("prio", x.Priority);
                                    lineValueRes.addValue("sev", ((SyslogMessageEnumeration.severity)x.Severity).ToString());
                                    lineValueRes.addValue("fac", ((SyslogMessageEnumeration.facility)x.Facility).ToString());
                                    lineValueRes.addValue("srcName", x.SourceName);
                                    lineValueRes.addValue("srcIP", x.Source);
                                    lineValueRes.addValue("msg", messageS);

                                    sb.Append("--date: " + x.Date.ToString());
                                    sb.Append(", priority: " + x.Priority);

                                    // The text lines here show the raw Severity and Facility
                                    // values, while the structured values above use the enum
                                    // names.
                                    sb.Append(" (severity: " + x.Severity);
                                    sb.Append(", facility: " + x.Facility + ")");
                                    sb.AppendLine();
                                    sb.Append("--source Name: " + x.SourceName);
                                    sb.Append(", source IP: " + x.Source);
                                    sb.AppendLine();
                                    sb.Append("--Message: " + x.Message);
                                    sb.AppendLine();


                                    lineValues.Add(lineValueRes);
                                }
                                ResultValue sysLogVal = new ResultValue(ResultState.Unknown);
                                sysLogVal.addValue("totalCnt", totalCount);
                                lineValues.ForEach(item => {
                                    sysLogVal.addValue("items", item);
                                });
                                result.addValue("dbInfo", sysLogVal);
                            }
                            catch (Exception e) {
                                log4.Debug("Syslog statistics, error", e);
                            }
                        }
                        catch (Exception e) {
                            log4.Error("Syslog Check, exec: ", e);
                            sb.AppendLine("--ERROR: Unknown error occured while executing our Syslog check!");
                            result.State = ResultState.Error;
                            result.addValue("unknownErr", new ResultValue(ResultState.Error));
                        }
                    }
                }
            }
            catch (Exception e) {
                log4.Error("Syslog Check, exec (probably while allocating lists): ", e);
                sb.AppendLine("--ERROR: Unknown error occured while executing our Syslog check!");
                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }
            // Replaces any earlier message with the collected report, so the text written on every
            // path, including the error notes, ends up on the result.
            result.Message = sb.ToString();
            return result;
        }
    }

}
