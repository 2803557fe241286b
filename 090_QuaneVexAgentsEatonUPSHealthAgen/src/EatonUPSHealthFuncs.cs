/*
 * Polls a UPS over SNMP and turns the readings into one Result: a state, named ResultValues, raw
 * measurements and a multi-line text report. getEatonUSVHealth first checks reachability by ping
 * and SNMP probe, retrying each once. It then reads, in order, model, battery state, runtime,
 * charge, voltage and temperature, then the last self test, then the active alarm table. Each
 * section can only raise result.State to Critical and never lowers it. Read failures in optional
 * sections are absorbed locally, while a failed mandatory battery read aborts all later sections.
 * The OID constants and the enums give the raw SNMP integers and addresses their meaning.
 */
using System;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common.SnmpWrapper;
using Lextm.SharpSnmpLib;
using log4net;
using Lextm.SharpSnmpLib.Security;
using QuaneVex.DataTypes.Enums;
using System.Net;

namespace QuaneVex.Agents.EatonUPSHealthAgent
{
    public enum PulsarBatteryTest
    {
        ManualTestSuccess = 1,
        ManualTestFailed = 2,
        ScheduleTestSuccess = 3,
        ScheduleTestFailed = 4,
    }
    public enum PulsarInputLineFailure
    {
        No = 1,
        OutOfToleranceVolt = 2,
        OutOfToleranceFrequency = 3,
        UtilityOff = 4
    }
    public enum PulsarOnOff
    {
        Yes = 1,
        No = 2,
    }
    public enum PulsarTestResult
    {
        Success = 1,
        Failed = 2,
        None = 3
    }

    /// <summary>
    /// Values are cast from the integer read at BAT_STATE. Only BatteryNormal counts as healthy.
    /// </summary>
    public enum RFCBatteryState
    {
        Unknown = 1,
        BatteryNormal = 2,
        BatteryLow = 3,
        BatteryDepleted = 4
    }

    /// <summary>
    /// Values are cast from the integer read at LAST_TEST_RESULT. inProgress is used twice: it
    /// suppresses the low-charge error, and it counts as an OK self-test result.
    /// </summary>
    public enum RFCTestResult
    {
        donePass = 1,
        doneWarning = 2,
        doneError = 3,
        aborted = 4,
        inProgress = 5,
        noTestsInitiated = 6
    }

    public class EatonUSVHealthFuncs
    {
        //LOGGER
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EatonUPSHealthAgent));

        //OIDS
        public const string MODEL_NAME = ".1.3.6.1.2.1.33.1.1.2.0";
        public const string MANUFACTURER = ".1.3.6.1.2.1.33.1.1.1.0";

        public const string BAT_STATE = ".1.3.6.1.2.1.33.1.2.1.0";
        public const string ESTIMATED_MINUTES = ".1.3.6.1.2.1.33.1.2.3.0";
        public const string ESTIMATED_CHARGE = ".1.3.6.1.2.1.33.1.2.4.0";
        public const string BAT_VOLTAGE = ".1.3.6.1.2.1.33.1.2.5.0";
        public const string BAT_TEMP = ".1.3.6.1.2.1.33.1.2.7.0";

        public const string LAST_TEST_RESULT = ".1.3.6.1.2.1.33.1.7.3.0";
        public const string LAST_TEST_REASON = ".1.3.6.1.2.1.33.1.7.4.0";

        public const string PRESENT_ALARMS = ".1.3.6.1.2.1.33.1.6.1.0";
        /// <summary>
        /// The table root has no trailing .0 because it is fetched whole with getSNMPTable rather
        /// than as a single value.
        /// </summary>
        public const string ALARM_TABLE = ".1.3.6.1.2.1.33.1.6.2";
        /// <summary>
        /// Read once per alarm row, so that the row's raise time can be turned into minutes active.
        /// </summary>
        private const string SYS_UPTIME = ".1.3.6.1.2.1.1.3.0";
        public const int ALARM_DESC = 2;
        private const int ALARM_TIME = 3;

        /// <summary>
        /// These alarm-type OIDs are matched by translateAlarmOIDToName to give readable names.
        /// </summary>
        private const string BAD_BATTERY = ".1.3.6.1.2.1.33.1.6.3.1";
        private const string LOW_BATTERY = ".1.3.6.1.2.1.33.1.6.3.3";
        private const string BAD_TEMP = ".1.3.6.1.2.1.33.1.6.3.5";
        private const string INPUT_BAD = ".1.3.6.1.2.1.33.1.6.3.6";
        private const string OUTPUT_BAD = ".1.3.6.1.2.1.33.1.6.3.7";
        private const string OUTPUT_OVERLOAD = ".1.3.6.1.2.1.33.1.6.3.8";
        private const string CHARGER_FAIL = ".1.3.6.1.2.1.33.1.6.3.13";
        private const string FAN_FAIL = ".1.3.6.1.2.1.33.1.6.3.16";
        private const string GENERAL_FAULT = ".1.3.6.1.2.1.33.1.6.3.18";
        private const string COMM_LOST = ".1.3.6.1.2.1.33.1.6.3.20";

        /// <summary>
        /// Passes -1 as the threshold, which fails the batThresh &gt; 0 test, so charge is reported
        /// as Information only.
        /// </summary>
        public Result getEatonUSVHealth(string ip, int snmpVers, string community, bool ignoreSelfTest, Result result)
        {
            return getEatonUSVHealth(ip, snmpVers, community, ignoreSelfTest, -1, result);
        }

        public Result getEatonUSVHealth(string ip, int snmpVers, string community, bool ignoreSelfTest, int batThresh, Result result)
        {
            // The report text is built up across every section. It is assigned to result.Message
            // only at the end, including after errors.
            StringBuilder strBldr = new StringBuilder();

            strBldr.AppendLine("Eaton USV Overview");
            strBldr.AppendLine("-------------------------------------");

            SNMP snmp = null;
            IPAddress IPADDR = null;

            try
            {
                // Replaces any earlier measurement collection. Estimated minutes and charge are
                // stored here as raw numbers.
                result.MeasurementValues = new DataTypes.Agents.MeasurementValues(MeasurementUnit.Raw);
                snmp = new SNMP(snmpVers);
                IPADDR = SNMP.getIPFromHostName(ip);
                // Set before the first request so that the reachability probes below use it too.
                snmp.Timeout = 15000;
                // A failed ping is retried once after a 10-second pause. A second failure marks
                // Critical but does not return, so the SNMP probe and all reads still run.
                if (!snmp.isDeviceOnline(IPADDR))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(IPADDR))
                    {
                        strBldr.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }

                // Same retry pattern as the ping. With both checks failing, the run waits at least
                // 20 seconds in sleeps, plus the request timeouts.
                if (!snmp.isPossible(ip, community))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        strBldr.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }
            }
            catch (Exception ex)
            {
                // If this is reached before snmp or IPADDR is assigned, the first read below
                // throws on null. The outer catch then also adds unknownErr.
                log4.Error("Eaton USV , init ", ex);
                strBldr.AppendLine("An unknown error occured during the initialisation of our Eaton USV check.");
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // Exceptions not caught inside, such as a failed parse of battery state, minutes,
            // charge or voltage, land in the outer catch. They skip the self-test and alarm
            // sections entirely.
            try
            {
                //Status
                ResultValue resVal = new ResultValue(ResultState.Information);

                //Model Information
                try
                {
                    // The model and manufacturer reads share one try, so either failing reports
                    // the model as Unknown without affecting state.
                    string modName = snmp.getSNMPValue(IPADDR, MODEL_NAME, community);
                    string man = snmp.getSNMPValue(IPADDR, MANUFACTURER, community);

                    resVal.addValue("model", modName + "/" + man);
                    strBldr.AppendLine("--Model: " + modName + "/" + man);
                }
                catch (Exception)
                {
                    resVal.addValue("model", "Unknown");
                    strBldr.AppendLine("--Model: Unknown");
                }
                result.addValue("modInf", resVal);

                //Battery Information
                resVal = null;
                // stateBad tracks only battery problems, separately from result.State, which the
                // reachability checks may already have set. It feeds summaryState in batInfo.
                bool stateBad = false;
                //STATE
                RFCBatteryState bs = (RFCBatteryState)Int32.Parse(snmp.getSNMPValue(IPADDR, BAT_STATE, community));
                // Any value other than BatteryNormal, including Unknown, is Critical. A number
                // outside the enum prints as the bare number.
                if (bs != RFCBatteryState.BatteryNormal)
                {
                    strBldr.AppendLine("--ERROR: Battery State is " + bs.ToString());
                    resVal = new ResultValue(ResultState.Critical);
                    result.State = ResultState.Critical;
                    stateBad = true;
                }
                else
                {
                    resVal = new ResultValue(ResultState.ok);
                    strBldr.AppendLine("--OK: Battery State is " + bs.ToString());
                }

                //Time
                int estMin = Int32.Parse(snmp.getSNMPValue(IPADDR, ESTIMATED_MINUTES, community));
                // Minutes appear only as information and in measurements; no threshold is applied
                // to them.
                result.MeasurementValues.setValue("Estimated Time in Minutes", estMin);
                strBldr.AppendLine("--INFO: Estimated time is " + estMin.ToString() + " minutes");

                //Charge
                int estCharg = Int32.Parse(snmp.getSNMPValue(IPADDR, ESTIMATED_CHARGE, community));
                result.MeasurementValues.setValue("Estimated Charge", estCharg);

                // Example: with batThresh 80, a charge of 65 goes on to the self-test check. A
                // charge of 80 is not below 80, so it is OK.
                if (batThresh > 0)
                {
                    if (estCharg < batThresh)
                    {
                        bool doError = false;
                        try
                        {
                            // If the last test result reads inProgress, low charge is reported OK
                            // and chargeIgnored is set to "active". Any other result, or a failed
                            // read, makes low charge an error.
                            if (Int32.Parse(snmp.getSNMPValue(IPADDR, LAST_TEST_RESULT, community)) == (int)RFCTestResult.inProgress)
                            {
                                doError = false;
                            }
                            else
                            {
                                doError = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("[NOT CRITICAL] No idea if test is running or not: ", ex);
                            doError = true;
                        }

                        if (doError)
                        {
                            strBldr.AppendLine("--ERROR: Estimated Charge is " + estCharg.ToString() + " %. ");
                            stateBad = true;
                            result.State = ResultState.Critical;
                            resVal.addValue("chargeState", ResultState.Critical);
                        }
                        else
                        {
                            strBldr.AppendLine("--OK: Estimated Charge is " + estCharg.ToString() + " %, Selftest active. ");
                            resVal.addValue("chargeState", ResultState.ok);
                            resVal.addValue("chargeIgnored", "active");
                        }
                    }
                    else
                    {
                        strBldr.AppendLine("--OK: Estimated Charge is " + estCharg.ToString() + " %.");
                        resVal.addValue("chargeState", ResultState.ok);
                    }
                }
                else
                {
                    strBldr.AppendLine("--INFO: Estimated Charge is " + estCharg.ToString() + " %");
                    resVal.addValue("chargeState", ResultState.Information);
                }

                // Recorded in every branch, whatever chargeState became.
                resVal.addValue("estCharg", estCharg);


                //Volt
                double volt = Int32.Parse(snmp.getSNMPValue(IPADDR, BAT_VOLTAGE, community)) / 10.0;
                // The raw voltage is divided by 10.0, so a reading of 273 gives 27.3 V. Voltage is
                // reported only and never changes state.
                strBldr.AppendLine("--INFO: Current Voltage: " + volt.ToString() + " V");


                //Temp
                try
                {
                    // Temperature is optional. A failed read or parse, or a value of 0 or below,
                    // leaves it out of both the text and batInfo.
                    int temp = Int32.Parse(snmp.getSNMPValue(IPADDR, BAT_TEMP, community));
                    if (temp > 0)
                    {
                        strBldr.AppendLine("--INFO: Current Temperature: " + temp.ToString() + " C");
                        resVal.addValue("temp", temp);
                    }
                }
                catch (Exception) { }



                resVal.addValue("volt", volt);
                resVal.addValue("estMin", estMin);

                resVal.addValue("batStateStr", bs.ToString());


                // Reflects only battery state and the charge threshold, not the reachability
                // checks or alarms.
                if (stateBad)
                {
                    resVal.addValue("summaryState", ResultState.Critical);
                }
                else
                {
                    resVal.addValue("summaryState", ResultState.ok);
                }

                result.addValue("batInfo", resVal);

                //SelfTest
                if (!ignoreSelfTest)
                {
                    // If the LAST_TEST_RESULT read or parse fails, ignoreSelfTest is set to true.
                    // The section then prints only a no-data note and adds no selfInfo.
                    strBldr.AppendLine("");

                    strBldr.AppendLine("Last Self Test Overview");
                    strBldr.AppendLine("----------------------------------");

                    RFCTestResult testResult = RFCTestResult.noTestsInitiated;
                    try
                    {
                        testResult = (RFCTestResult)Int32.Parse(snmp.getSNMPValue(IPADDR, LAST_TEST_RESULT, community));
                    }
                    catch (Exception ex)
                    {
                        ignoreSelfTest = true;
                        log4.Debug("No selftest available, you should ignore it. ");
                    }
                    if (!ignoreSelfTest)
                    {
                        ResultValue resultVal = null;
                        switch (testResult)
                        {
                            // A passed test, a test still running and no test ever run are all
                            // treated as healthy.
                            case RFCTestResult.donePass:
                            case RFCTestResult.inProgress:
                            case RFCTestResult.noTestsInitiated:
                                resultVal = new ResultValue(ResultState.ok);
                                strBldr.AppendLine("--OK: Last self test result is " + testResult.ToString());
                                break;

                            // An aborted test stays OK, but its reason text is attached. An empty
                            // or unreadable reason gets a fixed placeholder instead.
                            case RFCTestResult.aborted:
                                resultVal = new ResultValue(ResultState.ok);
                                string abortReason = string.Empty;
                                try
                                {
                                    abortReason = snmp.getSNMPValue(IPADDR, LAST_TEST_REASON, community);
                                }
                                catch { }
                                strBldr.AppendLine("--OK: Last self test result is " + testResult.ToString());
                                if (!string.IsNullOrEmpty(abortReason))
                                {
                                    strBldr.AppendLine("--------Reason: " + abortReason);
                                    resultVal.addValue("reas", abortReason);
                                }
                                else
                                {
                                    strBldr.AppendLine("--------Reason: [SE: Not available]");
                                    resultVal.addValue("reas", "[SE: Not available]");
                                }
                                break;

                            // This covers doneWarning, doneError and any number outside the enum.
                            // All of them make the whole result Critical.
                            default:
                                result.State = ResultState.Critical;
                                resultVal = new ResultValue(ResultState.Critical);
                                string failReason = string.Empty;
                                try
                                {
                                    failReason = snmp.getSNMPValue(IPADDR, LAST_TEST_REASON, community);
                                }
                                catch { }
                                strBldr.AppendLine("--ERROR: Last self test result is " + testResult.ToString());
                                if (!string.IsNullOrEmpty(failReason))
                                {
                                    strBldr.AppendLine("--------Reason: " + failReason);
                                    resultVal.addValue("reas", failReason);
                                }
                                else
                                {
                                    strBldr.AppendLine("--------Reason: [SE: Not available]");
                                    resultVal.addValue("reas", "[SE: Not available]");
                                }
                                resultVal.addValue("reas", failReason);
                                break;
                        }

                        // The result name is stored as text so it can be read without the enum.
                        resultVal.addValue("res", testResult.ToString());

                        result.addValue("selfInfo", resultVal);
                    }
                    else
                    {
                        strBldr.AppendLine("--Information: No self test data available.");
                    }
                }

                //Alarm Information
                try
                {
                    strBldr.AppendLine();
                    strBldr.AppendLine("Alert Overview");
                    strBldr.AppendLine("---------------------------------");

                    // A parse or read failure here is caught below. It is only logged and leaves
                    // state unchanged.
                    int numOfAlarms = Int32.Parse(snmp.getSNMPValue(IPADDR, PRESENT_ALARMS, community));
                    strBldr.AppendLine(numOfAlarms.ToString() + " alarms detected");

                    // Any nonzero count makes the whole result Critical, independent of the
                    // battery and self-test findings.
                    if (numOfAlarms > 0)
                    {
                        Variable[,] alarmtable = snmp.getSNMPTable(IPADDR, ALARM_TABLE, community);

                        // The first dimension of the fetched table is the row count. Each row adds
                        // its own ResultValue under the key "alerts".
                        int length = alarmtable.GetLength(0);
                        result.State = ResultState.Critical;
                        for (int i = 0; i < length; i++)
                        {
                            ResultValue resulVal = new ResultValue(ResultState.Critical);

                            // The description is taken as text from column index 1 as fetched; it
                            // is not translated.
                            string message = alarmtable[i, 1].Data.ToString();

                            try
                            {
                                // The time column holds the sysUpTime at which the alarm was
                                // raised, so the time active is the current sysUpTime minus it.
                                // A value of 0 is not shown.
                                TimeSpan upTime = ((TimeTicks)snmp.getSNMPValueRAW(IPADDR, SYS_UPTIME, community)).ToTimeSpan();
                                // Example: if uptime is 2 h and the row shows 1 h 30 min, the
                                // alarm has been active for 30.0 minutes. A failed uptime read or
                                // cast silently omits the value.
                                double minutes = Math.Round((upTime - ((TimeTicks)alarmtable[i, 2].Data).ToTimeSpan()).TotalMinutes, 1);
                                if (minutes != 0)
                                {
                                    resulVal.addValue("minutesActive", minutes);
                                    strBldr.AppendLine("------Minutes active: " + minutes.ToString());
                                }
                            }
                            catch (Exception ex)
                            { }

                            strBldr.AppendLine("Alarm " + i.ToString() + ": " + message);
                            resulVal.addValue("desc", message);
                            result.addValue("alerts", resulVal);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The section header lines were already appended before any failure, so the
                    // report still shows "Alert Overview".
                    log4.Error("EatonUPS Health standard values alarms", ex);
                }
            }
            catch (Exception ex)
            {
                // Reached mainly when a battery read fails. Earlier report lines are kept and this
                // note follows them.
                log4.Error("Eaton USV , in exec ", ex);
                strBldr.AppendLine("An unknown error occured during the execution of our Eaton USV check.");
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }

            // Runs on every path, so the message always holds all text gathered so far, whichever
            // sections completed.
            result.Message = strBldr.ToString();

            return result;
        }

        /// <summary>
        /// Compares the whole string against the alarm-type OIDs and returns a readable name.
        /// Anything unmatched, such as a trailing suffix or an unlisted OID, gives "Unknown".
        /// </summary>
        private string translateAlarmOIDToName(string description)
        {
            string retVal = "Unknown";
            switch (description)
            {
                case BAD_BATTERY:
                    retVal = "Bad battery";
                    break;
                case LOW_BATTERY:
                    retVal = "Low battery";
                    break;
                case BAD_TEMP:
                    retVal = "Bad temperature";
                    break;
                case INPUT_BAD:
                    retVal = "Bad input";
                    break;
                case OUTPUT_BAD:
                    retVal = "Bad output";
                    break;
                case OUTPUT_OVERLOAD:
                    retVal = "Output overload";
                    break;
                case CHARGER_FAIL:
                    retVal = "Charger fail";
                    break;
                case FAN_FAIL:
                    retVal = "Fan fail";
                    break;
                case GENERAL_FAULT:
                    retVal = "General fault";
                    break;
                case COMM_LOST:
                    retVal = "Communication lost";
                    break;
                default:
                    break;
            }
            return retVal;
        }
    }
}
