/*
 * Runs one SNMP health check of a printer and fills a Result with a state, structured values and a
 * readable report. getPrinterAlarmInfo pings the host and reads the device name. If the state is
 * still Ok after that, it gathers the optional device status, the cover state and the alerts. Each
 * step appends to the shared oldMessage builder and may set the state to Critical. The private
 * helpers read the community field and oldMessage as set at the start of that call, so they only
 * work when run from inside it. lastRes, lastCheck and lastKnownIP persist across calls, so a
 * failed run can fall back to the last successful result for the same host.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Agents.PrinterAlarmStatusAgent;
using Lextm.SharpSnmpLib;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.PrinterAlarmStatusAgent
{
    public class PrinterAlarmFuncs
    {
        /// <summary>
        /// The logger is named after the agent type, so entries from these helpers are filed under
        /// the agent.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PrinterAlarmStatusAgent));

        private const string _OID_DEVICE_NAME = ".1.3.6.1.2.1.25.3.2.1.3.1";
        /// <summary>
        /// Separator between level names in the problemLevel argument; getUsedLevelList splits on
        /// it.
        /// </summary>
        private const string SPLIT_STRING = "|,|";
        /// <summary>
        /// Used in place of an alert description that is empty or only whitespace.
        /// </summary>
        private const string NO_DESCRIPTION = "QUANEVEX: No alert description or alert message available in SNMP!";

        /// <summary>
        /// Report text for one call: reset at the start of getPrinterAlarmInfo, appended to by both
        /// private helpers, and copied into result.Message at the end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Table OIDs paired with one-based column numbers; column n is read at index n - 1 of the
        /// returned array.
        /// </summary>
        private string HARDWARE_TABLE = ".1.3.6.1.2.1.25.3.2";
        private int HARDWARE_DESC = 3;
        private int HARDWARE_STATUS = 5;
        private int HARDWARE_ERRORS = 6;

        private string PRINTER_TABLE = ".1.3.6.1.2.1.25.3.5";
        private int PRINTER_ERRORSTATE = 2;

        /// <summary>
        /// Each cover value has two OIDs; the second is queried only when reading the first throws.
        /// </summary>
        private string COVER_DESC = ".1.3.6.1.2.1.43.6.1.1.2.1.1";
        private string COVER_DESC2 = ".1.3.6.1.2.1.43.6.1.1.2.0.1";
        private string COVER_STATE = ".1.3.6.1.2.1.43.6.1.1.3.1.1";
        private string COVER_STATE2 = ".1.3.6.1.2.1.43.6.1.1.3.0.1";

        private string ALERT_TABLE = ".1.3.6.1.2.1.43.18.1";
        private int ALERT_DESC = 8;
        private int ALERT_SEV = 2;
        private int ALERT_TRAINING_LEVEL = 3;

        /// <summary>
        /// Last fully successful result and when it was taken. Used as a fallback for execution
        /// errors within seven days, and cleared when the host changes.
        /// </summary>
        private Result lastRes;
        private DateTime lastCheck = DateTime.MinValue;
        private string lastKnownIP = string.Empty;
        /// <summary>
        /// Community for the current call, set by getPrinterAlarmInfo and read by both helpers.
        /// </summary>
        private string community = "public";

        /// <summary>
        /// Same check using the community "public".
        /// </summary>
        public Result getPrinterAlarmInfo(string ip, bool deviceCheckEnabled, string problemLevel, bool offlineTimer, Result result)
        {
            return getPrinterAlarmInfo(ip, deviceCheckEnabled, problemLevel, offlineTimer, "public", result);
        }

        /// <summary>
        /// Returns the passed result filled in, or the cached last result when execution fails. The
        /// SNMP sections run only if result arrives with state Ok and the ping and name read leave
        /// it unchanged.
        /// </summary>
        public Result getPrinterAlarmInfo(string ip, bool deviceCheckEnabled, string problemLevel, bool offlineTimer, string community, Result result)
        {
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Printer Alarm Overview");
            oldMessage.AppendLine("------------------------------------");
            SNMP snmp = new SNMP(1);
            snmp.Timeout = 20000;
            List<string> chosenLevels = new List<string>();
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Count);
            IPAddress targetIP = null;
            string deviceName = string.Empty;
            this.community = community;

            // Switching hosts drops the cache, so a result from one printer is never returned for
            // another.
            if (lastKnownIP != string.Empty && lastKnownIP != ip)
            {
                lastRes = null;
                lastCheck = DateTime.MinValue;
            }
            lastKnownIP = ip;

            try
            {
                targetIP = SNMP.getIPFromHostName(ip);
                // The ping is retried once after 5 s before the device counts as unreachable. With
                // offlineTimer false that yields Unknown, otherwise Critical; either way the
                // non-Ok state skips the SNMP sections below.
                Ping ping = new Ping();
                PingReply reply = null;
                reply = ping.Send(targetIP);
                if (reply.Status != IPStatus.Success)
                {
                    Thread.Sleep(5000);
                    reply = ping.Send(targetIP);
                    if (reply.Status != IPStatus.Success)
                    {
                        log4.Debug("Printer ALarmtstatus IP result: " + reply.Status.ToString());

                        if (!offlineTimer)
                        {
                            result.State = ResultState.Unknown;
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--Device seems to be offline (Ping failed twice)");
                            result.addValue("pingFail", new ResultValue(ResultState.Critical));
                        }
                    }
                }

                try
                {
                    // The name read also serves as the SNMP probe; on failure deviceName stays
                    // empty and the Critical state skips the later checks.
                    deviceName = snmp.getSNMPValue(targetIP, _OID_DEVICE_NAME, community);
                }
                catch (Exception e)
                {
                    log4.Debug("PrinterAlarm oidDevice", e);
                    oldMessage.AppendLine("Device doesn't support snmp or snmp is not activated");
                    result.State = ResultState.Critical;
                    result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                }

                // An empty list turns off training-level filtering in checkAlerts.
                if (string.IsNullOrEmpty(problemLevel))
                {
                    chosenLevels = new List<string>();
                }
                else
                {
                    chosenLevels = getUsedLevelList(problemLevel);
                }
            }
            catch (Exception e)
            {
                // Reached when name resolution, the ping or level parsing throws.
                log4.Error("PrinterAlarm funcs device init", e);
                result.Message = "Unknown error occured during the initialisation of our printer alarm check";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // Everything below is gated on the state still being Ok after initialisation.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    oldMessage.AppendLine("--Printer: " + deviceName);
                    ResultValue devInfo = new ResultValue(ResultState.Info);
                    devInfo.addValue("name", deviceName);
                    result.addValue("devInfo", devInfo);

                    if (deviceCheckEnabled)
                    {
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("Device Status Information");
                        oldMessage.AppendLine("------------------------------------");
                        result = getPrinterDeviceStatus(snmp, targetIP, result);
                    }

                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Cover Information");
                    oldMessage.AppendLine("------------------------------------");
                    string coverDesc = string.Empty;
                    ResultValue coverInfo = null;
                    // A failed cover read does not fail the check; it adds an Info entry marked
                    // "not available", with coverDesc possibly still empty.
                    try
                    {
                        try
                        {
                            coverDesc = snmp.getSNMPValue(targetIP, COVER_DESC, community);
                        }
                        catch (Exception)
                        {
                            coverDesc = snmp.getSNMPValue(targetIP, COVER_DESC2, community);
                        }

                        CoverStatus coverStatus;
                        try
                        {
                            coverStatus = (CoverStatus)int.Parse(snmp.getSNMPValue(targetIP, COVER_STATE, community));
                        }
                        catch (Exception)
                        {
                            coverStatus = (CoverStatus)int.Parse(snmp.getSNMPValue(targetIP, COVER_STATE2, community));
                        }

                        // Only coverClosed counts as OK; every other value, including
                        // interlockClosed or a number outside the enum, sets Critical.
                        if (coverStatus != CoverStatus.coverClosed)
                        {
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("-ERROR: " + coverDesc + " status: " + coverStatus.ToString());
                            coverInfo = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            oldMessage.AppendLine("-OK: " + coverDesc + " status: " + coverStatus.ToString());
                            coverInfo = new ResultValue(ResultState.Ok);
                        }
                        coverInfo.addValue("desc", coverDesc);
                        coverInfo.addValue("covStatus", coverStatus.ToString());
                        result.addValue("coverInfo", coverInfo);
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Cover information not available: " + e.Message);
                        oldMessage.AppendLine("-Information: " + coverDesc + " status: not available");
                        coverInfo = new ResultValue(ResultState.Info);
                        coverInfo.addValue("desc", coverDesc);
                        coverInfo.addValue("covStatus", "not available");
                        result.addValue("coverInfo", coverInfo);
                    }

                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Alarm Overview");
                    oldMessage.AppendLine("------------------------------------");
                    result = checkAlerts(snmp, targetIP, chosenLevels, result);

                    // The cache is stored only after every section finishes without throwing;
                    // lastRes is the same object that is returned.
                    lastCheck = DateTime.Now;
                    lastRes = result;
                    lastRes.Message = oldMessage.ToString();
                }
                catch (Exception e)
                {
                    log4.Error("PrinterAlarm funcs exec", e);
                    // With no cached result, or one at least 7 days old, a generic Critical error
                    // is reported. Otherwise the cached result is returned with a dated note, for
                    // example when the last success was 3 days ago.
                    if ((DateTime.Now - lastCheck).TotalDays >= 7 || lastRes == null)
                    {
                        result.Message = "Unknown error occured during the execution of our printer alarm check";
                        result.State = ResultState.Critical;
                        result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        result = lastRes;
                        // The report is rebuilt from the cached text so the final Message
                        // assignment keeps it and adds the out-of-date note.
                        oldMessage = new StringBuilder(result.Message);
                        oldMessage.AppendLine("--INFO: This information is out dated and from the last successfull check from " + lastCheck.ToString());
                        ResultValue lastInf = new ResultValue(ResultState.Info);
                        lastInf.addValue("date", lastCheck.ToString());
                        result.addValue("lastInf", lastInf);
                    }
                }
            }

            // Every path ends here, so Message always holds the accumulated report.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Reads status and error count from the first hardware-table row, then treats the first
        /// byte of the printer error-state value as a bit field. Each failing check sets Critical
        /// and adds a devStatus or devErrInfo value. Parse or table-access exceptions propagate to
        /// the caller's catch.
        /// </summary>
        private Result getPrinterDeviceStatus(SNMP snmp, IPAddress targetIP, Result result)
        {
            Variable[,] hardwareTable = snmp.getSnmpTableViaWalk(targetIP, HARDWARE_TABLE, community, 1, 6);
            DeviceStatus status = DeviceStatus.unknown;
            int deviceErrors = 0;

            // Only row 0 is examined.
            for (int row = 0; row < 1; row++)
            {
                string description = hardwareTable[row, HARDWARE_DESC - 1].Data.ToString();
                status = (DeviceStatus)int.Parse(hardwareTable[row, HARDWARE_STATUS - 1].Data.ToString());
                // A non-numeric error count is ignored and leaves deviceErrors at 0.
                try
                {
                    deviceErrors += int.Parse(hardwareTable[row, HARDWARE_ERRORS - 1].Data.ToString());
                }
                catch (Exception)
                {
                }

                ResultValue devStatus = null;
                // running and testing are healthy; unknown, warning and down set Critical.
                if (status == DeviceStatus.running || status == DeviceStatus.testing)
                {
                    oldMessage.AppendLine("--OK: Device Status: " + status.ToString());
                    devStatus = new ResultValue(ResultState.Ok);
                }
                else
                {
                    oldMessage.AppendLine("--ERROR: Device Status: " + status.ToString());
                    result.State = ResultState.Critical;
                    devStatus = new ResultValue(ResultState.Critical);
                }
                devStatus.addValue("devErrs", deviceErrors);
                devStatus.addValue("devStatus", status.ToString());
                result.addValue("devStatus", devStatus);
            }

            // Recorded even when zero.
            result.MeasurementValues.setValue("Device errors", deviceErrors);

            Variable[,] printerTable = snmp.getSNMPTable(targetIP, PRINTER_TABLE, community);
            for (int row = 0; row < 1; row++)
            {
                string errorState = printerTable[row, PRINTER_ERRORSTATE - 1].Data.ToString();
                // Only the first raw byte is used. Name i matches mask 2^i, with bit 0 the least
                // significant; a byte of 0x05 reports "service requested" and "paper jammed".
                uint errorBits = ((OctetString)printerTable[row, PRINTER_ERRORSTATE - 1].Data).GetRaw()[0];
                string[] errorNames = new string[8];
                errorNames[0] = "service requested";
                errorNames[1] = "offline";
                errorNames[2] = "paper jammed";
                errorNames[3] = "door open";
                errorNames[4] = "no toner";
                errorNames[5] = "toner low";
                errorNames[6] = "out of paper";
                errorNames[7] = "low paper";

                int mask = 1;
                int errorCount = 0;
                // Each set bit adds its own devErrInfo value under the same key.
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((errorBits & mask) == mask)
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--Error detected: " + errorNames[bit]);
                        errorCount++;
                        ResultValue devErrInfo = new ResultValue(ResultState.Critical);
                        devErrInfo.addValue("msg", errorNames[bit]);
                        result.addValue("devErrInfo", devErrInfo);
                    }
                    mask *= 2;
                }
            }

            return result;
        }

        /// <summary>
        /// Walks the alert table and considers rows with severity above 1. When levels are chosen,
        /// alerts whose training level is not among them are listed as ignored Info values. The
        /// rest are added as Critical alerts and counted. Any counted alert makes the state
        /// Critical; none adds an Ok noAlerts value.
        /// </summary>
        private Result checkAlerts(SNMP snmp, IPAddress targetIP, List<string> chosenLevels, Result result)
        {
            int alertCount = 0;
            StringBuilder ignoredAlerts = new StringBuilder();
            snmp.RetryOnEmptyTableResult = false;
            Variable[,] alertTable = snmp.getSnmpTableViaWalk(targetIP, ALERT_TABLE, community, 2, 9);
            int rows = alertTable.GetLength(0);

            for (int row = 0; row < rows; row++)
            {
                // Rows with severity 1 are skipped; any higher value is treated as an alert.
                if (int.Parse(alertTable[row, ALERT_SEV - 1].Data.ToString()) > 1)
                {
                    string desc = alertTable[row, ALERT_DESC - 1].Data.ToString();
                    // Blank text gets the placeholder. Text containing any of the three listed
                    // substrings drops the row entirely, so it is neither counted nor shown as
                    // ignored.
                    if (string.IsNullOrEmpty(desc.Trim()))
                    {
                        desc = NO_DESCRIPTION;
                    }
                    else if (desc.Contains("Sleep Code") || desc.Contains("Aufw?rmen") || desc.Contains("Calibrating"))
                    {
                        continue;
                    }

                    // The training level comes from column 3. ToString gives the member name, or
                    // the bare number for undefined values, and a bare number never matches a
                    // chosen level name.
                    AlertTrainingLevel level = (AlertTrainingLevel)int.Parse(alertTable[row, ALERT_TRAINING_LEVEL - 1].Data.ToString());
                    // With chosenLevels ["Trained", "FieldService"], a level 3 alert is ignored
                    // while a level 5 alert is counted.
                    if (chosenLevels.Count != 0 && !chosenLevels.Contains(level.ToString()))
                    {
                        ignoredAlerts.AppendLine("--Alert " + desc + " found , can be fixed by " + level.ToString());
                        ResultValue ignored = new ResultValue(ResultState.Info);
                        ignored.addValue("desc", desc);
                        ignored.addValue("level", level.ToString());
                        result.addValue("ignoredAlerts", ignored);
                    }
                    else
                    {
                        alertCount++;
                        try
                        {
                            oldMessage.AppendLine("-ERROR: Alert " + desc + " found!");
                            oldMessage.AppendLine("--------Can be fixed by: " + level.ToString());
                            ResultValue alert = new ResultValue(ResultState.Critical);
                            alert.addValue("desc", desc);
                            alert.addValue("level", level.ToString());
                            result.addValue("alerts", alert);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // With no counted alerts the state is left as it was, so earlier Critical findings
            // still stand.
            if (alertCount == 0)
            {
                oldMessage.AppendLine("--OK: No warning/critical alerts found");
                result.addValue("noAlerts", new ResultValue(ResultState.Ok));
            }
            else
            {
                result.State = ResultState.Critical;
            }

            // The ignored section is printed after the alerts, only when at least one alert was
            // ignored.
            if (ignoredAlerts.ToString() != string.Empty)
            {
                oldMessage.AppendLine();
                oldMessage.AppendLine("Ignored alerts due to training level");
                oldMessage.Append(ignoredAlerts.ToString());
            }

            return result;
        }

        /// <summary>
        /// "Untrained|,|Trained" gives ["Untrained", "Trained"]. Without the separator the whole
        /// string becomes a single entry, commas included. Empty pieces such as those in "A|,||,|B"
        /// are dropped only when a split happens.
        /// </summary>
        private List<string> getUsedLevelList(string levelString)
        {
            string[] levels;
            if (levelString.Contains(SPLIT_STRING))
            {
                levels = levelString.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                levels = new string[] { levelString };
            }
            return new List<string>(levels);
        }
    }
}
