/*
 * Builds a text report and structured result values describing recovery health from the Windows
 * Application event log and service states. getSymantecSystemResult first checks that one of three
 * event source names exists, then reads the last 24 hours of that source's entries. It passes them
 * through filterEvents and counts successes and failures with the same test hasFailureCode
 * applies. When the 24 hours hold nothing, an optional longer window is checked. Matching services
 * are then inspected. The Result passed in is shared throughout: any failing step sets its state
 * to Error, and its Message is replaced with the accumulated report at the end.
 */
using QuaneVex.Agents.Helpers.ServiceInfo;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using log4net;

namespace QuaneVex.Agents.SymantecSystemRecoveryAgent
{
    public class SystemRecoveryFunctions
    {       
        /// <summary>
        /// Event source names, covering three product names. Any one of them counts as installed.
        /// </summary>
        private const String SOURCE = "Symantec System Recovery";
        private const String OLD_SOURCE = "Backup Exec System Recovery";
        private const String VERITAS_SOURCE = "Veritas System Recovery";

        private static readonly ILog log4 = LogManager.GetLogger(typeof(SystemRecoveryFunctions));


        /// <summary>
        /// maxDaysWithoutARecovery is a day count, or -1 to skip the age check. The given result is
        /// changed in place and returned, and its starting State decides whether the checks run.
        /// </summary>
        public Result getSymantecSystemResult(double maxDaysWithoutARecovery, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Symantec System Recovery Overview");
            sb.AppendLine("---------------------------------------");
            try
            {
                //Read  from Eventlog
                if (!EventLog.SourceExists(SOURCE) && !EventLog.SourceExists(OLD_SOURCE) && !EventLog.SourceExists(VERITAS_SOURCE))
                {
                    result.addValue("notInstalled", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                    sb.AppendLine("System Recovery is not installed or logging to event log not enabled");
                    
                }

            }
            catch (Exception ex)
            {
                log4.Error("System Recovery ifSourceExists", ex);
                sb.AppendLine("System Recovery is not installed or logging to event log not enabled");
                result.State = ResultState.Error;
                result.addValue("notInstalled", new ResultValue(ResultState.Error));
            }


            // Runs the log and service checks only while the state is still Ok, so notInstalled
            // skips them and the report keeps just its header and that line.
            if (result.State == ResultState.Ok)
            {
                try
                {

                    // When several sources exist, the Veritas name wins, then the current name,
                    // then the old one. Only one source is read.
                    string logSource = SOURCE;
                    if (EventLog.SourceExists(VERITAS_SOURCE))
                    {
                        logSource = VERITAS_SOURCE;
                    }
                    else if (EventLog.SourceExists(SOURCE))
                    {
                        logSource = SOURCE;
                    }
                    else if (EventLog.SourceExists(OLD_SOURCE))
                    {
                        logSource = OLD_SOURCE;
                    }


                    // Reads a fixed 24-hour window of the chosen source. Its filtered entries are
                    // all counted below as successes or failures.
                    List<QuaneVex.Agents.Helpers.EventLog.EventData> events24h = Agents.Helpers.EventLog.EventLog.getEventEntries("Application", logSource, new TimeSpan(24, 0, 0));

                    events24h = filterEvents(events24h);

                    // No entries in 24 hours is recorded as Ok by itself. It becomes an error only
                    // through the optional age check below.
                    if (events24h.Count == 0)
                    {
                        sb.AppendLine("--INFO: No recovery operations done in the last 24 hours");
                        result.addValue("no24Rec", new ResultValue(ResultState.Ok));

                        if (maxDaysWithoutARecovery != -1)
                        {
                            // A second, longer query uses the configured days. For example, 3
                            // becomes a 72-hour window, and if that window also yields no entries
                            // after filtering, the state becomes Error and the limit is stored
                            // under days. A value below 1, such as 0.5, gives a window no longer
                            // than the empty 24-hour one, so it always fails.
                            List<QuaneVex.Agents.Helpers.EventLog.EventData> eventsWithin = Agents.Helpers.EventLog.EventLog.getEventEntries("Application", logSource, TimeSpan.FromDays(maxDaysWithoutARecovery));
                            eventsWithin = filterEvents(eventsWithin);

                            if (eventsWithin.Count == 0)
                            {

                                result.State = ResultState.Error;
                                sb.AppendLine("--ERROR: The last recovery is older than " + maxDaysWithoutARecovery + " days!");
                                ResultValue lRV = new ResultValue(ResultState.Error);
                                lRV.addValue("days", maxDaysWithoutARecovery);
                                result.addValue("lRecErr", lRV);

                            }
                        }                       
                    }
                    else
                    {
                        int successCount = 0;
                        int failureCount = 0;
                        StringBuilder failureBuilder = new StringBuilder();
                        foreach (QuaneVex.Agents.Helpers.EventLog.EventData evtdata in events24h)
                        {
                            log4.Debug("evtdata: " + evtdata.EventLevelState.ToString());
                            // This test must match the one in filterEvents. Informational events
                            // that filterEvents kept for a failure code count as failures, as do
                            // those whose text contains "Fehler" or "Error".
                            if (evtdata.EventLevelState == Helpers.EventLog.EventLevel.Information && !hasFailureCode(evtdata) && !evtdata.FullMsg.Contains("Fehler") && !evtdata.FullMsg.Contains("Error"))
                            {
                                successCount++;
                            }
                            else
                            {
                                failureCount++;
                                result.State = ResultState.Error;
                                failureBuilder.AppendLine("--Date: " + evtdata.EventWritten.ToString() + " Message: " + evtdata.FullMsg);

                                ResultValue failRecVal = new ResultValue(ResultState.Error);
                                failRecVal.addValue("date", evtdata.EventWritten.ToString());
                                failRecVal.addValue("msg", evtdata.FullMsg);
                                // Called once per failed event with the same failEvnts key, so
                                // each failure is passed to the result separately.
                                result.addValue("failEvnts", failRecVal);
                            }
                        }
                        // Holds success, failed and total counts. The total is the filtered
                        // 24-hour list, so success plus failed always equals total.
                        ResultValue overviewVal = new ResultValue(ResultState.Info);
                        sb.AppendLine("--INFO: " + successCount + " successfull recoverys");
                        overviewVal.addValue("success", successCount);
                        if (failureCount > 0)
                        {
                            sb.AppendLine("--ERROR: " + failureCount + " failed recoverys");
                            overviewVal.addValue("failState", ResultState.Error);
                            sb.AppendLine();
                            sb.AppendLine("Failed Recoverys");
                            sb.AppendLine("----------------------------------------------");
                            sb.AppendLine(failureBuilder.ToString());
                        }
                        else
                        {
                            overviewVal.addValue("failState", ResultState.Ok);
                        }
                        overviewVal.addValue("failed", failureCount);
                        overviewVal.addValue("total", events24h.Count);

                        result.addValue("overview", overviewVal);
                    }

                    sb.AppendLine();
                    sb.AppendLine("Service Overview");
                    sb.AppendLine("-------------------------------------------");
                    // Asks the services helper for services matching the primary source name only.
                    // The meaning of the false argument is left to that helper.
                    List<ServiceController> services = Helpers.ServiceInfo.Services.getAutomaticServices(new List<string>() { SOURCE }, false);
                    List<ResultValue> svcResults = new List<ResultValue>();
                    int startCnt = 0;
                    foreach (System.ServiceProcess.ServiceController service in services)
                    {
                        ResultValue currVal = null;
                        // Any state other than Running, including StartPending, counts as an error
                        // and sets the overall state to Error.
                        if (service.Status == ServiceControllerStatus.Running)
                        {
                            currVal = new ResultValue(ResultState.Ok);
                            sb.AppendLine("--OK: Service " + service.DisplayName + " is running");
                            startCnt++;
                        }
                        else
                        {
                            currVal = new ResultValue(ResultState.Error);
                            sb.AppendLine("--Error: Service " + service.DisplayName + " state is " + service.Status.ToString());
                            result.State = ResultState.Error;
                        }

                        currVal.addValue("dispName", service.DisplayName);
                        currVal.addValue("svcName", service.ServiceName);
                        currVal.addValue("svcState", service.Status.ToString());

                        svcResults.Add(currVal);
                        // Closes the controller after its name and status have been copied into
                        // currVal, which releases its handle.
                        service.Close();
                    }

                    // When no services are returned, no svcInfo value is added and nothing here
                    // sets an error.
                    if (svcResults.Count > 0)
                    {
                        ResultValue svcOVVal = null;
                        // For example, with two services of which one runs, startCnt is 1 and
                        // differs from 2, so the overview is Error. The stopped service already
                        // set the overall state to Error in the loop.
                        if (startCnt != svcResults.Count)
                        {
                            result.State = ResultState.Error;
                            svcOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            svcOVVal = new ResultValue(ResultState.Ok);
                        }
                        svcOVVal.addValue("startCnt", startCnt);
                        // Each service result is added under the same items key, one call per
                        // service.
                        svcResults.ForEach(item => svcOVVal.addValue("items", item));
                        result.addValue("svcInfo", svcOVVal);
                    }


                }
                catch (Exception ex)
                {
                    // Any exception in the log or service checks lands here. The Message set in
                    // this block is overwritten by the report text below, so unknownErr remains
                    // the structured marker of the failure.
                    log4.Error("Symantec system recovery err", ex);
                    result.State = ResultState.Error;
                    result.Message = "Could not execute System Recovery check";
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }
            // The report always replaces Message, whatever the outcome, and keeps the header and
            // any lines appended before a failure.
            result.Message = sb.ToString();
            return result;
        }

        // These Eventlogs would make the Systems non-backuped
        // 6C8F1F7E MBSC_JOB_FAILED
        // 6C8F1F7F MBSC_JOB_RCVRY_OFFLINE
        // 6C8F1F7B MBSC_JOB_INTERRUPTED
        // 6C8F1F7D MBSC_JOB_LAUNCH_FAILED
        // 6C8F1FF3 MBSC_BP_PROCESSING_FAILED
        // 6C8F1FF2 MBSC_BP_CANCELED with error
        // 6C8F043D Event ID --> Could not load advanced device driver,   MBSC_DEVICE_DRIVER_FAILED_TO_LOAD   
        // E98F000A exceptions of canceled events with no error

        public List<QuaneVex.Agents.Helpers.EventLog.EventData> filterEvents(List<QuaneVex.Agents.Helpers.EventLog.EventData> events)
        {
            // Returns a new list and leaves the input list unchanged. Events are kept or dropped
            // one by one, in their original order.
            List<QuaneVex.Agents.Helpers.EventLog.EventData> filteredLog = new List<QuaneVex.Agents.Helpers.EventLog.EventData>();
            foreach (QuaneVex.Agents.Helpers.EventLog.EventData evtdata in events)
            {
                // Events whose text names either product's service with the word Dienst are
                // dropped entirely, whatever their level.
                if (!evtdata.FullMsg.Contains("Symantec System Recovery Dienst") && !evtdata.FullMsg.Contains("Veritas System Recovery Dienst"))
                {
                    if (evtdata.EventLevelState == Helpers.EventLog.EventLevel.Information)
                    {
                        // An informational event carrying one of the failure codes is kept, to be
                        // counted later as a failure.
                        if (hasFailureCode(evtdata))
                        {
                            // The check is case-insensitive because of ToUpper. The event is
                            // dropped only when 6C8F043D and E98F000A both appear. With only one
                            // of them it is still kept as a failure.
                            if (evtdata.FullMsg.ToUpper().Contains("6C8F043D") && evtdata.FullMsg.ToUpper().Contains("E98F000A"))
                            {
                                log4.Debug("Misleading error in informational message");
                                continue;
                            }
                            log4.Debug("event categorized and added: " + evtdata.FullMsg);
                            filteredLog.Add(evtdata);
                            continue;
                        }
                    }

                    // Informational events without a code and without error words are counted
                    // as successful recovery operations.
                    if (evtdata.EventLevelState != Helpers.EventLog.EventLevel.Information || evtdata.FullMsg.Contains("Fehler") || evtdata.FullMsg.Contains("Error"))
                    {
                        log4.Debug("event categorized as error and added: " + evtdata.FullMsg);
                        filteredLog.Add(evtdata);
                    }
                    else
                    {
                        log4.Debug("event categorized as success and added: " + evtdata.FullMsg);
                        filteredLog.Add(evtdata);
                    }
                }
            }
            return filteredLog;
        }

        /// <summary>
        /// Upper-cases the message so that lower-case hex in the text still matches. Returns true
        /// if any of the seven listed codes appears anywhere in the text. E98F000A is not among
        /// them.
        /// </summary>
        private static bool hasFailureCode(QuaneVex.Agents.Helpers.EventLog.EventData evtdata)
        {
            String msg = evtdata.FullMsg.ToUpper();
            return msg.Contains("6C8F1F7F") || msg.Contains("6C8F1F7E") || msg.Contains("6C8F1F7B") ||
                msg.Contains("6C8F1F7D") || msg.Contains("6C8F1FF3") || msg.Contains("6C8F1FF2") ||
                msg.Contains("6C8F043D");
        }
    }
}
