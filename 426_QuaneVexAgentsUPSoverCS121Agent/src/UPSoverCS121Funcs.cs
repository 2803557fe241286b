/*
 * Queries a UPS over SNMP and turns the answers into a Result holding a state, a text report,
 * named values and measurements. The entry point first checks reachability by ping and then by an
 * SNMP probe, retrying each once after ten seconds. Only while the result is still Ok does it read
 * battery state, self-test, alarms, runtime, charge, voltage, temperature and the input and output
 * line tables. Most readings have their own try/catch, so a missing value is logged and skipped
 * without ending the check. The report built along the way becomes the Result's Message at the
 * end.
 */
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.UPSoverCS121Agent
{
    /// <summary>
    /// Cast directly from the integer the device returns for BATTERY_STATUS. Only Normal counts as
    /// healthy, and a value outside 1 to 4 stays an unnamed enum value.
    /// </summary>
    public enum BatteryState
    {
        Unknown = 1, Normal = 2, Low = 3, Depleted = 4
    }

    /// <summary>
    /// Cast from the TEST_SUMMARY integer: Passed is 1 and the rest follow in order, up to
    /// NoTestInitiated at 6.
    /// </summary>
    public enum TestResult
    {
        Passed = 1, Warning, Error, Aborted, InProgress, NoTestInitiated
    }

    class UPSoverCS121Funcs
    {
        /// <summary>
        /// Uses typeof(UPSoverCS121Agent), so these entries go to the same logger as the agent's
        /// own.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UPSoverCS121Agent));

        /// <summary>
        /// Constants ending in .0 are scalar instances read with a single get. The table roots are
        /// read with getSNMPTable.
        /// </summary>
        private const string VERSION = ".1.3.6.1.2.1.33.1.1.3.0";
        private const string BATTERY_STATUS = ".1.3.6.1.2.1.33.1.2.1.0";
        private const string ESTIMATED_TIME_REM = ".1.3.6.1.2.1.33.1.2.3.0";
        private const string ESTIMATED_CHARGE_REM = ".1.3.6.1.2.1.33.1.2.4.0";
        private const string VOLTAGE = ".1.3.6.1.2.1.33.1.2.5.0";
        private const string TEMPERATURE = ".1.3.6.1.2.1.33.1.2.7.0";

        private const string ALARMS_PRESENT = ".1.3.6.1.2.1.33.1.6.1.0";
        private const string ALARM_TABLE = ".1.3.6.1.2.1.33.1.6.2";
        private const string SYS_UPTIME = ".1.3.6.1.2.1.1.3.0";
        //row is alarm entry
        private const int ALARM_DESC = 2;
        private const int ALARM_TIME = 3;
        /// <summary>
        /// Alarm type OIDs, matched as text against an alarm row's description column by
        /// translateAlarmOIDToName.
        /// </summary>
        private const string BAD_BATTERY = ".1.3.6.1.2.1.33.1.6.3.1";
        private const string ON_BATTERY = ".1.3.6.1.2.1.33.1.6.3.2";
        private const string LOW_BATTERY = ".1.3.6.1.2.1.33.1.6.3.3";
        private const string DEPLETED_BATTERY = ".1.3.6.1.2.1.33.1.6.3.4";
        private const string BAD_TEMP = ".1.3.6.1.2.1.33.1.6.3.5";
        private const string INPUT_BAD = ".1.3.6.1.2.1.33.1.6.3.6";
        private const string OUTPUT_BAD = ".1.3.6.1.2.1.33.1.6.3.7";
        private const string OUTPUT_OVERLOAD = ".1.3.6.1.2.1.33.1.6.3.8";
        private const string ON_BYPASS = ".1.3.6.1.2.1.33.1.6.3.9";
        private const string BAD_BYPASS = ".1.3.6.1.2.1.33.1.6.3.10";
        private const string OUTPUT_OFF = ".1.3.6.1.2.1.33.1.6.3.11";
        private const string UPS_OFF = ".1.3.6.1.2.1.33.1.6.3.12";
        private const string CHARGER_FAIL = ".1.3.6.1.2.1.33.1.6.3.13";
        private const string UPS_OUTPUT_OFF = ".1.3.6.1.2.1.33.1.6.3.14";
        private const string UPS_SYSTEM_OFF = ".1.3.6.1.2.1.33.1.6.3.15";
        private const string FAN_FAIL = ".1.3.6.1.2.1.33.1.6.3.16";
        private const string FUSE_FAIL = ".1.3.6.1.2.1.33.1.6.3.17";
        private const string GENERAL_FAULT = ".1.3.6.1.2.1.33.1.6.3.18";
        private const string COMM_LOST = ".1.3.6.1.2.1.33.1.6.3.20";

        private const string TEST_SUMMARY = ".1.3.6.1.2.1.33.1.7.3.0";
        private const string TEST_DETAIL = ".1.3.6.1.2.1.33.1.7.4.0";


        /// <summary>
        /// Each input and output table has one row per line. Array index 0 is read as the line
        /// number, and the constants give 1-based column numbers.
        /// </summary>
        private const string INPUT_TABLE = ".1.3.6.1.2.1.33.1.3.3";
        private const int INPUT_VOLTAGE = 3;
        private const string OUTPUT_TABLE = ".1.3.6.1.2.1.33.1.4.4";
        private const int OUTPUT_VOLTAGE = 2;
        private const int OUTPUT_PERCENT_LOAD = 5;


        /// <summary>
        /// Runs the same check with the port fixed at 161.
        /// </summary>
        public Result getUPSInfoOverCS121Adapter(string ip, bool ignoreSelfTest, string community, int snmpVers, Result result)
        {
            return getUPSInfoOverCS121Adapter(ip, ignoreSelfTest, community, snmpVers, 161, result);
        }

        /// <summary>
        /// Adds to the Result passed in and returns it without replacing what the caller put there.
        /// In this method the state only moves to Error, never back to Ok.
        /// </summary>
        public Result getUPSInfoOverCS121Adapter(string ip, bool ignoreSelfTest, string community, int snmpVers, int port, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("UPS Overview");
            message.AppendLine("-------------------------------");
            // A new SNMP client is made for each call and carries the version, port, timeout and
            // retry settings for every request below.
            SNMP snmp = new SNMP(snmpVers);
            snmp.Port = port;
            snmp.Timeout = 35000;
            snmp.RetryCount = 4;

            #region init
            // ip2 stays null if resolution throws. The catch then sets Error, so no reading uses
            // it.
            IPAddress ip2 = null;
            try
            {
                // MeasurementValues is created only when absent, so the later setValue calls on it
                // have an object to write to.
                if (result.MeasurementValues == null) result.MeasurementValues = new MeasurementValues(MeasurementUnit.Number);
                ip2 = SNMP.getIPFromHostName(ip);
                // A failed ping is retried once after a 10-second sleep, and only two failures
                // mark the device offline. One check can therefore block for that wait.
                if (!snmp.isDeviceOnline(ip2))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ip2))
                    {
                        message.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
                // The SNMP probe runs only if the ping stage left the state Ok, so an offline
                // device reports pingFail without snmpFail.
                if (result.State == ResultState.Ok)
                {

                    // Same retry pattern: a second failed probe after 10 seconds sets snmpFail and
                    // Error.
                    if (!snmp.isPossible(ip, community))
                    {
                        Thread.Sleep(10000);
                        if (!snmp.isPossible(ip, community))
                        {
                            message.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(ResultState.Error));
                            result.State = ResultState.Error;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception in the init stage marks the result Error, which skips every
                // reading below.
                log4.Error("UPS over CS121 Health, init funcs", e);
                result.State = ResultState.Error;
                message.AppendLine("Could not init UPS over CS121 health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            #endregion
            // Readings run only after a successful init. Otherwise only the init message is
            // returned.
            if (result.State == ResultState.Ok)
            {
                // Collects the battery state and the self-test outcome, and is added to the result
                // once both are known.
                ResultValue batSummary = new ResultValue(ResultState.Info);
                try
                {
                #region values

                #region version
                try
                {
                    // The version is informational only, and a failure to read it is ignored
                    // without logging.
                    string vers = snmp.getSNMPValue(ip2, VERSION, community);
                    ResultValue versionInfo = new ResultValue(ResultState.Info);
                    versionInfo.addValue("vers", vers);
                    result.addValue("versionInfo", versionInfo);
                }
                catch (Exception)
                { }
                #endregion
                #region battStateParse
                // The value -1 never reaches the cast below. A failing fallback throws out to the
                // outer catch instead of leaving state unset.
                int state = -1;
                try
                {
                    string rawState = snmp.getSNMPValue(ip2, BATTERY_STATUS, community);
                    log4.Debug("BattStateRaw: " + rawState);
                    // The text form is tried first. int.Parse throws on anything that is not a
                    // plain integer, which starts the fallback.
                    state = int.Parse(rawState);
                    log4.Debug("BattStateInt: " + state);
                }
                catch (Exception e)
                {
                    log4.Debug("Error in resolving data, starting fallback", e);
                    // The fallback reads the raw value again, casts it to Integer32 and parses its
                    // text.
                    ISnmpData data = snmp.getSNMPValueRAW(ip2, BATTERY_STATUS, community);
                    log4.Debug("rawValue: " + data);
                    Integer32 integerVal = (Integer32)data;
                    log4.Debug("integerValue: " + integerVal);
                    state = int.Parse(integerVal.ToString());
                    log4.Debug("battStateInt(catch): " + state);
                }
                BatteryState battState = (BatteryState)state;
                log4.Debug("BattState: " + battState);

                // Tracks the battery state and the self-test together, and becomes summState
                // below.
                bool generalSumState = true;
                // Anything but Normal, including Unknown, sets Error. A reading of 3 gives Low and
                // the line "--ERROR: Battery state is Low".
                if (battState != BatteryState.Normal)
                {
                    message.AppendLine("--ERROR: Battery state is " + battState);
                    batSummary.addValue("batState", ResultState.Error);
                    result.State = ResultState.Error;
                    generalSumState = false;
                }
                else
                {
                    message.AppendLine("--OK: Battery state is " + battState);
                    batSummary.addValue("batState", ResultState.Ok);
                }
                // Holds the enum name, or just the number for a value outside the enum, e.g. "7".
                batSummary.addValue("batStateStr", battState.ToString());
                //should be considered in general state of battery (batState)
                try
                {
                    // If the summary can't be read or parsed, the catch only logs. selfTestState
                    // is then absent and generalSumState is unaffected.
                    TestResult lastTestResult = (TestResult)int.Parse(snmp.getSNMPValue(ip2, TEST_SUMMARY, community));
                    switch (lastTestResult)
                    {
                        // Passed, InProgress and NoTestInitiated count as OK. Warning, Error,
                        // Aborted and any value outside the enum take the default branch.
                        case TestResult.Passed: //gut
                        case TestResult.InProgress:
                        case TestResult.NoTestInitiated:
                            {
                                message.AppendLine("--OK: Last self test result is " + lastTestResult);
                                batSummary.addValue("selfTestState", ResultState.Ok);
                                break;
                            }
                        default: //error or unknown
                            {
                                string rep = snmp.getSNMPValue(ip2, TEST_DETAIL, community);
                                // ignoreSelfTest turns a failed test into Info and leaves the
                                // overall state and summState untouched. The detailed report is
                                // fetched either way.
                                if (!ignoreSelfTest)
                                {
                                    message.AppendLine("--ERROR: Last self test result is " + lastTestResult + " Detailed Report: " + rep);
                                    result.State = ResultState.Error;
                                    generalSumState = false;
                                    batSummary.addValue("selfTestState", ResultState.Error);
                                }
                                else
                                {
                                    message.AppendLine("--INFO: Last self test result is " + lastTestResult + " Detailed Report: " + rep);
                                    batSummary.addValue("selfTestState", ResultState.Info);
                                }
                                batSummary.addValue("selfTestDet", rep);
                                break;
                            }
                    }
                    batSummary.addValue("selfTestStateStr", lastTestResult.ToString());
                }
                catch (Exception e1)
                {
                    log4.Error("UPSoverCS121 lastSelfTest, not available", e1);
                }
                // summState is Error when either the battery state or a self-test that isn't
                // ignored failed.
                if (generalSumState) batSummary.addValue("summState", ResultState.Ok);
                else batSummary.addValue("summState", ResultState.Error);
                result.addValue("batSummary", batSummary);
                #endregion
                #region alarmTable
                try
                {
                    // The table is read only when ALARMS_PRESENT is positive. An unreadable count
                    // skips the whole alarm section.
                    int alertsPres = int.Parse(snmp.getSNMPValue(ip2, ALARMS_PRESENT, community));
                    if (alertsPres > 0)
                    {
                        message.AppendLine();
                        message.AppendLine("Alarm Overview");
                        message.AppendLine("--------------------------------");
                        Lextm.SharpSnmpLib.Variable[,] alarms = snmp.getSNMPTable(ip2, ALARM_TABLE, community);
                        // Each alarm row forces the overall state to Error, whatever its type.
                        for (int i = 0; i < alarms.GetLength(0); i++)
                        {
                            ResultValue rvA = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                            // The description column holds an alarm type OID, compared as text
                            // against the constants in translateAlarmOIDToName, which start with
                            // a dot that the OID's text lacks.
                            string description = "." + alarms[i, ALARM_DESC - 1].Data.ToString();
                            message.AppendLine("--Description: " + translateAlarmOIDToName(description));
                            #region time
                            //extract time
                            try
                            {
                                // TimeTicks give the uptime at which the alarm was raised, so the
                                // time active is the current sysUpTime minus it, rounded to one
                                // decimal minute. A zero result is left out.
                                TimeSpan upTime = ((Lextm.SharpSnmpLib.TimeTicks)snmp.getSNMPValueRAW(ip2, SYS_UPTIME, community)).ToTimeSpan();
                                double minutesActive = Math.Round((upTime - ((Lextm.SharpSnmpLib.TimeTicks)alarms[i, ALARM_TIME - 1].Data).ToTimeSpan()).TotalMinutes, 1);
                                if (minutesActive != 0)
                                {
                                    rvA.addValue("minutesActive", minutesActive);
                                    message.AppendLine("------Minutes active: " + minutesActive);
                                }
                            }
                            catch (Exception) { }
                            #endregion

                            // The alarm is recorded even when its time could not be read.
                            rvA.addValue("desc", translateAlarmOIDToName(description));
                            // Every row is added under the same key, alertTable.
                            result.addValue("alertTable", rvA);
                            message.AppendLine();
                        }
                    }
                }
                catch (Exception e)
                {
                    log4.Error("UPSoverCS121 alert table info, not available", e);
                }
                #endregion
                message.AppendLine();
                #region estTime
                // Gathers the optional readings. Each block below fails on its own, so this holds
                // whichever values could be read.
                ResultValue rvOpt = new ResultValue(ResultState.Info);
                try
                {
                    // In minutes: a reading of 45 gives "--INFO: Estimated Time is  45 minutes!".
                    int estTime = int.Parse(snmp.getSNMPValue(ip2, ESTIMATED_TIME_REM, community));
                    message.AppendLine("--INFO: Estimated Time is  " + estTime + " minutes!");
                    result.MeasurementValues.setValue("Estimated Time in minutes", estTime);
                    rvOpt.addValue("estTime", estTime);
                }
                catch (Exception e2)
                {
                    log4.Error("UPSoverCS121 Estimated Time, not available!", e2);
                }
                #endregion
                #region charge
                try
                {
                    int estCharge = int.Parse(snmp.getSNMPValue(ip2, ESTIMATED_CHARGE_REM, community));
                    message.AppendLine("--INFO: Estimated Charge is  " + estCharge + " %!");
                    result.MeasurementValues.setValue("Estimated Charge in %", estCharge);
                    rvOpt.addValue("estCharge", estCharge);
                }
                catch (Exception e3)
                {
                    log4.Error("UPSoverCS121 Estimated charge, not available", e3);
                }
                #endregion
                #region voltageAndTemp
                try
                {
                    // Both values are parsed before either is used, so a failure on either one
                    // drops voltage and temperature together.
                    int voltRaw = int.Parse(snmp.getSNMPValue(ip2, VOLTAGE));
                    int temp = int.Parse(snmp.getSNMPValue(ip2, TEMPERATURE));
                    // The raw reading is in tenths of a volt, so 546 becomes 54.6. A zero or
                    // negative reading stays out of the measurements and the message but is still
                    // added to rvOpt.
                    double volt = voltRaw / 10.0;
                    if (voltRaw > 0)
                    {
                        result.MeasurementValues.setValue("Voltage in V", volt);
                        message.AppendLine("--INFO: Voltage is: " + volt + " Volt");
                    }
                    if (temp > 0)
                    {
                        result.MeasurementValues.setValue("Temperature in C", temp);
                        message.AppendLine("--INFO: Temperature is: " + temp + " C");
                    }
                    rvOpt.addValue("volt", volt);
                    rvOpt.addValue("temp", temp);
                }
                catch (Exception e3)
                {
                    log4.Error("UPSoverCS121 temp/voltage, not available", e3);
                }

                #endregion
                // Added even when every optional reading failed, in which case it holds no values.
                result.addValue("batOpt", rvOpt);
                #region voltageInputTable
                
                try
                {
                    Lextm.SharpSnmpLib.Variable[,] tableData = snmp.getSNMPTable(ip2, INPUT_TABLE, community);
                    for (int i = 0; i < tableData.GetLength(0); i++)
                    {
                        int index = int.Parse(tableData[i,0].Data.ToString());
                        int voltage = int.Parse(tableData[i, INPUT_VOLTAGE - 1].Data.ToString());
                        result.MeasurementValues.setValue("Input Voltage (Line " + index + ") in V", voltage);
                    }
                }
                catch (Exception e4)
                {
                    log4.Error("UPSoverCS121 input voltage error", e4);
                }
                #endregion
                #region voltageOutputTable               
                try
                {
                    // Same layout as the input table, with the voltage at column OUTPUT_VOLTAGE -
                    // 1. A parse failure on one row stops the rows after it.
                    Lextm.SharpSnmpLib.Variable[,] tableData = snmp.getSNMPTable(ip2, OUTPUT_TABLE, community);
                    for (int i = 0; i < tableData.GetLength(0); i++)
                    {
                        int index = int.Parse(tableData[i,0].Data.ToString());
                        int p1 = int.Parse(tableData[i, OUTPUT_VOLTAGE - 1].Data.ToString());
                        // Reports the line output voltage as read, e.g. 230 V gives 230.
                        double voltage = p1;
                        result.MeasurementValues.setValue("Output (Line " + index + ") in V", voltage);
                    }
                }
                catch (Exception e4)
                {
                    log4.Error("UPSoverCS121 output voltage error", e4);
                }
                #endregion
                #endregion
                }
                #region genError
                catch (Exception e10)
                {
                    // Reached only by exceptions that no section catches, such as a failed
                    // battery-state fallback. Readings recorded before it remain.
                    log4.Error("UPS over CS121, unknown error", e10);
                    result.State = ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    message.AppendLine("--An unknown error has occured during the execution of our UPS over CS121 check!");
                }
                #endregion
            }
            // The report text replaces any earlier Message on the result.
            result.Message = "" + message;
            return result;
        }

        /// <summary>
        /// Maps an alarm type OID, given with its leading dot, to a readable name by exact text
        /// match. Any other string, including one without the dot, gives "Unknown".
        /// </summary>
        private string translateAlarmOIDToName(string description)
        {
            string desc = "Unknown";
            switch (description)
            {
                case BAD_BATTERY:
                    {
                        desc = "Bad battery";
                        break;
                    }
                case ON_BATTERY:
                    {
                        desc = "Alarm on battery";
                        break;
                    }
                case LOW_BATTERY:
                    {
                        desc = "Low battery";
                        break;
                    }
                case DEPLETED_BATTERY:
                    {
                        desc = "Depleted battery";
                        break;
                    }
                case BAD_TEMP:
                    {
                        desc = "Bad temperature";
                        break;
                    }
                case INPUT_BAD:
                    {
                        desc = "Bad input";
                        break;
                    }
                case OUTPUT_BAD:
                    {
                        desc = "Bad output";
                        break;
                    }
                case OUTPUT_OVERLOAD:
                    {
                        desc = "Output overload";
                        break;
                    }
                case ON_BYPASS:
                    {
                        desc = "Alarm on bypass";
                        break;
                    }
                case BAD_BYPASS:
                    {
                        desc = "Bad bypass";
                        break;
                    }
                case OUTPUT_OFF:
                    {
                        desc = "Output off as requested";
                        break;
                    }
                case UPS_OFF:
                    {
                        desc = "UPS off as requested";
                        break;
                    }
                case CHARGER_FAIL:
                    {
                        desc = "Charger fail";
                        break;
                    }
                case UPS_OUTPUT_OFF:
                    {
                        desc = "UPS output off";
                        break;
                    }
                case UPS_SYSTEM_OFF:
                    {
                        desc = "UPS system off";
                        break;
                    }
                case FAN_FAIL:
                    {
                        desc = "Fan fail";
                        break;
                    }
                case FUSE_FAIL:
                    {
                        desc = "Fuse fail";
                        break;
                    }
                case GENERAL_FAULT:
                    {
                        desc = "General fault";
                        break;
                    }
                case COMM_LOST:
                    {
                        desc = "Communication lost";
                        break;
                    }
            }
            return desc;
        }
    }
}
