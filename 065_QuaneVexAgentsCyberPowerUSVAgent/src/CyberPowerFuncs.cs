/*
 * Checks the health of a CyberPower UPS in one of two ways and records the findings in a Result.
 * The network check queries the unit over SNMP, using standard UPS-MIB values plus vendor OIDs.
 * The local check reads the SQLite database of the PowerPanel Personal service, whose folder comes
 * from the Windows service's executable path. Both checks share one shape: an init stage that may
 * set result.State to Error, then a main stage that runs only while State is still Ok and appends
 * text to a StringBuilder and named ResultValue entries (versionInfo, batSummary, batOpt,
 * alertTable, envData) to the result. Most optional readings sit in their own try block, so a
 * missing value is logged and skipped without failing the check. Alarm identifiers from both
 * sources go through translateAlarmOIDToName, and the summary text ends up in result.Message.
 */
using Lextm.SharpSnmpLib;
using log4net;
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Net;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System.Data.SQLite;
using System.Collections.Generic;
using System.IO.Ports;
using Microsoft.Win32;
using QuaneVex.Agents.Helpers.Software;
using QuaneVex.Agents.Helpers;
using System.Globalization;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Threading;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.CyberPowerUSVAgent
{
    /// <summary>
    /// Holds no instance fields, only constants and a static logger, so its public methods can be
    /// called in any order or repeatedly; each SNMP check builds its own SNMP client.
    /// </summary>
    public class CyberPowerFuncs
    {
        /// <summary>
        /// The logger is keyed to the CyberPowerUSVAgent type, so entries written here appear under
        /// that class's logger name and not under CyberPowerFuncs.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(CyberPowerUSVAgent));

        //for SNMP
        private const string VERSION = ".1.3.6.1.2.1.33.1.1.3.0"; //firmware version
        /// <summary>
        /// Read only when the query for VERSION_CPS throws; if this one throws too, the surrounding
        /// try drops the versionInfo entry.
        /// </summary>
        private const string VERSION_ALT = ".1.3.6.1.2.1.33.1.1.2.0"; //alternative OID for old ones without support of HOST-RESOURCES-MIBS       

        //specific CPS
        private const string VERSION_CPS = ".1.3.6.1.4.1.3808.1.1.1.1.1.1.0"; //fw version
        /// <summary>
        /// The serial is optional: a failed query is logged at debug level, and an empty value is
        /// left out of versionInfo.
        /// </summary>
        private const string SERIAL_CPS = ".1.3.6.1.4.1.3808.1.1.1.1.2.3.0"; //serial number

        /// <summary>
        /// The reply is parsed as an int and cast to BatteryState; any value that does not cast to
        /// BatteryState.Normal is reported as an error.
        /// </summary>
        private const string BATTERY_STATUS = ".1.3.6.1.2.1.33.1.2.1.0"; //INTEGER { unknown(1), batteryNormal(2), batteryLow(3) }
        /// <summary>
        /// The reply is cast to OutputState; the check treats None, Bypass and Battery as errors
        /// and every other value as fine.
        /// </summary>
        private const string UPS_OUTPUT_SOURCE = ".1.3.6.1.2.1.33.1.4.1.0"; //INTEGER { unknown(1), other(2), none(3), normal(4), bypass(5), battery(6), booster(7), reducer(8) }
        /// <summary>
        /// The integer reply is written both to MeasurementValues ("Estimated Time in minutes") and
        /// to the batOpt entry as estTime.
        /// </summary>
        private const string ESTIMATED_TIME_REM = ".1.3.6.1.2.1.33.1.2.3.0"; //in minutes
        /// <summary>
        /// Stored the same way as the time, under "Estimated Charge in %" and estCharge.
        /// </summary>
        private const string ESTIMATED_CHARGE_REM = ".1.3.6.1.2.1.33.1.2.4.0"; // in procent
        private const string VOLTAGE = ".1.3.6.1.2.1.33.1.2.5.0"; //battery voltage
        private const string TEMPERATURE = ".1.3.6.1.2.1.33.1.2.7.0"; //batteryTemperature

        /// <summary>
        /// The alarm table is fetched and walked only when this count parses to a value greater
        /// than zero.
        /// </summary>
        private const string ALARMS_PRESENT = ".1.3.6.1.2.1.33.1.6.1.0"; //upsAlarmsPresent
        /// <summary>
        /// Fetched as a two-dimensional Variable array: the first index picks an alarm row, the
        /// second a column.
        /// </summary>
        private const string ALARM_TABLE = ".1.3.6.1.2.1.33.1.6.2"; //upsAlarmTable
        /// <summary>
        /// The current uptime is used to work out how long each alarm has been active, since alarm
        /// times are stored as uptime ticks.
        /// </summary>
        private const string SYS_UPTIME = ".1.3.6.1.2.1.1.3.0"; //sysUpTime

        // indices to the values in the upsAlarmTable
        private const int ALARM_DESC = 2;
        /// <summary>
        /// Both indices are 1-based column numbers and the code subtracts 1 before indexing; for
        /// example ALARM_TIME 3 reads column index 2 of each row.
        /// </summary>
        private const int ALARM_TIME = 3;

        //alarm descriptions
        private const string BAD_BATTERY = "1.3.6.1.2.1.33.1.6.3.1";
        /// <summary>
        /// These description constants, starting at BAD_BATTERY just above, carry no leading dot,
        /// unlike the query OIDs. translateAlarmOIDToName compares them with exact string equality,
        /// so the description text must match them character for character.
        /// </summary>
        private const string ON_BATTERY = "1.3.6.1.2.1.33.1.6.3.2";
        private const string LOW_BATTERY = "1.3.6.1.2.1.33.1.6.3.3";
        private const string DEPLETED_BATTERY = "1.3.6.1.2.1.33.1.6.3.4";
        private const string BAD_TEMP = "1.3.6.1.2.1.33.1.6.3.5";
        private const string INPUT_BAD = "1.3.6.1.2.1.33.1.6.3.6";
        private const string OUTPUT_BAD = "1.3.6.1.2.1.33.1.6.3.7";
        private const string OUTPUT_OVERLOAD = "1.3.6.1.2.1.33.1.6.3.8";
        private const string BATTERY_ON_BYPASS = "1.3.6.1.2.1.33.1.6.3.9";
        private const string BATTERY_ON_BYPASS_BAD = "1.3.6.1.2.1.33.1.6.3.10";
        private const string OUTPUT_OFF_AS_REQUESTED = "1.3.6.1.2.1.33.1.6.3.11";
        private const string UPS_OFF_AS_REQUESTED = "1.3.6.1.2.1.33.1.6.3.12";
        private const string CHARGER_FAIL = "1.3.6.1.2.1.33.1.6.3.13";
        private const string UPS_OUTPUT_OFF = "1.3.6.1.2.1.33.1.6.3.14";
        private const string UPS_SYSTEM_OFF = "1.3.6.1.2.1.33.1.6.3.15";
        private const string FAN_FAIL = "1.3.6.1.2.1.33.1.6.3.16";
        private const string FUSE_FAILURE = "1.3.6.1.2.1.33.1.6.3.17";
        private const string GENERAL_FAULT = "1.3.6.1.2.1.33.1.6.3.18";
        private const string DIAGNOSTIC_TEST_FAILED = "1.3.6.1.2.1.33.1.6.3.19";
        private const string COMM_LOST = "1.3.6.1.2.1.33.1.6.3.20";
        private const string AWAITING_POWER = "1.3.6.1.2.1.33.1.6.3.21";
        private const string SHUTDOWN_PENDING = "1.3.6.1.2.1.33.1.6.3.22";
        private const string SHUTDOWN_IMMINENT = "1.3.6.1.2.1.33.1.6.3.23";
        private const string TEST_IN_PROGRESS = "1.3.6.1.2.1.33.1.6.3.24";

        //TEST
        private const string TEST_SUMMARY = ".1.3.6.1.2.1.33.1.7.3.0"; //  INTEGER { donePass(1), doneWarning(2), doneError(3), aborted(4), inProgress(5), noTestsInitiated(6) }
        /// <summary>
        /// Queried only after a self test is judged failed; its text is appended to the summary
        /// line and stored as selfTestDet.
        /// </summary>
        private const string TEST_DETAIL = ".1.3.6.1.2.1.33.1.7.4.0"; // STRING
        //specific CPS selftest results - more reasonable to check here - self test result wrong in standard OID .1.3.6.1.2.1.33.1.7.3.0
        private const string CPS_TEST_RESULT = ".1.3.6.1.4.1.3808.1.1.1.7.2.3.0"; //INTEGER { ok(1), badBattery(2), noLoad(3), overload(4), testInProgress(5), schedulerNotSet(6), otherFault(7), test2StepsNotStart(8), checkInfoinMIB(9) }

        /// <summary>
        /// The reply is trimmed and parsed against DATE_FORMATS; on success it becomes a "
        /// (dd.MM.yyyy)" suffix on the self-test text.
        /// </summary>
        private const string CPS_TEST_DATE = ".1.3.6.1.4.1.3808.1.1.1.7.2.4.0"; //DisplayString (last self test date)

        //INPUT
        private const string INPUT_TABLE = ".1.3.6.1.2.1.33.1.3.3"; //upsInputTable
        //indices to the values in the upsInputTable
        private const int INPUT_VOLTAGE = 3;


        //OUTPUT
        private const string OUTPUT_TABLE = ".1.3.6.1.2.1.33.1.4.4"; //upsOutputTable
        //indices to the values in the upsOutputTable
        private const int OUTPUT_VOLTAGE = 2;

        private const int OUTPUT_PERCENT_LOAD = 5;

        //Environmental Monitoring Unit
        private const string ENV_TEMPERATURE = ".1.3.6.1.4.1.3808.1.1.8.2.3.1.3.1";  //cpsoEMUTempCurValue
        /// <summary>
        /// Both EMU readings are integers that the code divides by 100; for example a raw 2350
        /// becomes 23.5.
        /// </summary>
        private const string ENV_HUMIDITY = ".1.3.6.1.4.1.3808.1.1.8.3.2.1.3.1";     //cpsoEMUHumiCurValue

        //Environmental Monitoring Unit only available with externel device
        private const string ENV_TEMPERATURE_MAX = ".1.3.6.1.4.1.3808.1.1.8.2.3.1.4.1";     //cpsoEMUTempMax alert thresholds - specfic CPS ups
        /// <summary>
        /// The four thresholds are read only when checkEnvironment is set; if one fails to parse,
        /// it and any later ones keep built-in defaults.
        /// </summary>
        private const string ENV_TEMPERATURE_MIN = ".1.3.6.1.4.1.3808.1.1.8.2.3.1.5.1";     //cpsoEMUTempMin
        private const string ENV_HUMIDITY_MAX = ".1.3.6.1.4.1.3808.1.1.8.3.2.1.4.1";    //cpsoEMUHumiMax
        private const string ENV_HUMIDITY_MIN = ".1.3.6.1.4.1.3808.1.1.8.3.2.1.5.1";    //cpsoEMUHumiMin

        /// <summary>
        /// Runs the SNMP health check on the caller's Result and returns that same instance. The
        /// checks run only if result.State is Ok on entry, and every state assignment in this
        /// method sets Error, so the state can only get worse. ignoreSelfTest turns a failed self
        /// test into info, timeSpanAlerts limits alarms by age, and checkEnvironment grades the
        /// temperature and humidity readings instead of only reporting them.
        /// </summary>
        public Result getCyberPowerUPSStatus(string ip, bool ignoreSelfTest, string community, int snmpVers, int snmpPort, string timeSpanAlerts, bool checkEnvironment, Result result)
        {

            // Every branch appends to this builder, and it is copied into result.Message at the
            // end even when init failed, so the caller always gets some text.
            StringBuilder summaryBuilder = new StringBuilder();
            summaryBuilder.AppendLine("CyberPower Overview");
            summaryBuilder.AppendLine("-------------------------------");

            //snmp conn
            SNMP snmp = new SNMP(snmpVers);
            snmp.Port = snmpPort;
            // The timeout value is handed to the SNMP wrapper as is; its unit is defined by that
            // wrapper.
            snmp.Timeout = 25000;

            //ip
            IPAddress ipAddr = null;
            try
            {

                // A RAW MeasurementValues is created only when the caller supplied none, so the
                // later setValue calls for time and charge always have a target; one that was
                // passed in is kept and added to.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.RAW);

                }
                // The host name is resolved once, and later value queries use ipAddr; isPossible,
                // however, is given the original ip string.
                ipAddr = SNMP.getIPFromHostName(ip);
                // A failed ping is retried once after a 10-second Thread.Sleep, so only two failed
                // pings in a row mark the device offline with pingFail.
                if (!snmp.isDeviceOnline(ipAddr))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ipAddr))
                    {
                        summaryBuilder.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
                // The SNMP probe runs only if State is still Ok, so it is skipped after a failed
                // ping; it uses the same retry after 10 seconds before adding snmpFail.
                if ((result.State == ResultState.Ok) && (!snmp.isPossible(ip, community)))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        summaryBuilder.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }

            }
            catch (Exception e)
            {
                // Catches failures in host resolution, ping or probe. ipAddr may still be null
                // here, but State is now Error, so the main stage that uses it does not run.
                log4.Error("CyberPower UPS Health, init funcs", e);
                result.State = ResultState.Error;
                summaryBuilder.AppendLine("--An unknown error occured during the initialization of our CyberPower UPS check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));

            }

            // The main stage runs only when nothing in init, or in the caller's Result, has set a
            // non-Ok state.
            if (result.State == ResultState.Ok)
            {
                // resBatSummary collects the battery, output and self-test verdicts. errorState is
                // set only by a bad battery state or a counted self-test failure, and it alone
                // decides summaryState.
                ResultValue resBatSummary = new ResultValue(ResultState.Off); //value for the summary table
                bool errorState = false;
                try
                {
                    //firmware version


                    try
                    {
                        // Tries the vendor firmware OID first; when that throws, the standard
                        // fallback OID is queried.
                        string version = string.Empty;
                        try
                        {
                            version = snmp.getSNMPValue(ipAddr, VERSION_CPS, community);
                        }
                        catch (Exception)
                        {
                            version = snmp.getSNMPValue(ipAddr, VERSION_ALT, community);
                        }

                        ResultValue resVers = new ResultValue(ResultState.Off);
                        resVers.addValue("vers", version);

                        string serialNumber = string.Empty;
                        try
                        {
                            serialNumber = snmp.getSNMPValue(ipAddr, SERIAL_CPS, community);
                        }
                        catch (Exception e)
                        {
                            //some UPS have no serial - no problem 
                            log4.Debug("CyberPower USV, serial not avail", e);
                        }
                        // An empty serial, whether the query threw or the unit returned nothing,
                        // is left out of versionInfo entirely.
                        if (!string.IsNullOrEmpty(serialNumber))
                        {
                            resVers.addValue("serial", serialNumber);
                        }

                        result.addValue("versionInfo", resVers);
                    }
                    catch (Exception e)
                    {
                        // A failure of both version queries is only logged at debug level, and the
                        // check goes on without versionInfo.
                        log4.Debug("CyberPower USV, vers not avail", e);
                    }

                    //battery now (internal battery)
                    BatteryState batteryState = (BatteryState)int.Parse(snmp.getSNMPValue(ipAddr, BATTERY_STATUS, community));
                    // The battery status read just above sits outside any inner try. If that query
                    // or int.Parse fails, control jumps to the outer catch, which records
                    // unknownErr and skips batSummary, alarms, battery options and environment
                    // data.
                    if (batteryState != BatteryState.Normal) //batState others than "ok" should cause issues 
                    {
                        summaryBuilder.AppendLine("--ERROR: Battery state is " + batteryState.ToString());
                        resBatSummary.addValue("batState" /*nicht im table */, ResultState.Error);
                        result.State = ResultState.Error;
                        errorState = true;
                    }
                    else
                    {
                        summaryBuilder.AppendLine("--OK: Battery state is " + batteryState.ToString());
                        resBatSummary.addValue("batState" /*nicht im table */, ResultState.Ok);
                    }
                    // The enum name is stored as batStateStr in both branches, next to the Ok or
                    // Error verdict stored as batState.
                    resBatSummary.addValue("batStateStr", batteryState.ToString());

                    try
                    {
                        // A failed query or parse here is swallowed by the empty catch, which
                        // leaves out both outputState entries.
                        OutputState outputState = (OutputState)int.Parse(snmp.getSNMPValue(ipAddr, UPS_OUTPUT_SOURCE, community));
                        if (outputState == OutputState.None ||
                            outputState == OutputState.Bypass ||
                            outputState == OutputState.Battery)
                        {
                            // This sets result.State and the outputState verdict but not
                            // errorState, so running on battery alone leaves batSummary's
                            // summaryState at Ok.
                            result.State = ResultState.Error;
                            resBatSummary.addValue("outputState" /*not in table*/, ResultState.Error);
                            summaryBuilder.AppendLine("--ERROR: Operation Mode is " + outputState.ToString());
                        }
                        else
                        {
                            resBatSummary.addValue("outputState", ResultState.Ok);
                            summaryBuilder.AppendLine("--OK: Operation Mode is " + outputState.ToString());
                        }
                        resBatSummary.addValue("outputStateStr", outputState.ToString());


                    }
                    catch (Exception)
                    {
                        ///not available
                    }

                    //battery selftest
                    try
                    {
                        // If the standard summary cannot be read or parsed, the whole self-test
                        // block is skipped: no selfTestState is added and errorState is not
                        // changed.
                        TestResult testRes = (TestResult)int.Parse(snmp.getSNMPValue(ipAddr, TEST_SUMMARY, community));
                        NewTestResult testResSpec = NewTestResult.NOT_DEFINED;
                        try
                        {
                            // The vendor result stays NOT_DEFINED when its query or parse throws,
                            // and the standard summary is then used as the fallback.
                            testResSpec = (NewTestResult)int.Parse(snmp.getSNMPValue(ipAddr, CPS_TEST_RESULT, community));
                        }
                        catch { }
                        DateTime testDate = DateTime.MinValue;
                        string testSuffix = "";
                        try
                        {
                            // The ?. operator passes null on when the query returns null;
                            // TryParseExact then returns false, and the suffix stays empty.
                            if (DateTime.TryParseExact(snmp.getSNMPValue(ipAddr, CPS_TEST_DATE, community)?.Trim(),
                                DATE_FORMATS,
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.None,
                                out testDate))
                            {
                                // The date is re-rendered day first with dots, whatever order
                                // DATE_FORMATS parsed it from.
                                testSuffix = " (" + testDate.ToString("dd.MM.yyyy") + ")";
                            }
                        }
                        catch (Exception)
                        {
                            log4.Debug("No CPS test date available");
                        }


                        string testResStr = string.Empty;
                        bool testFailed = false;
                        // The vendor result takes priority whenever it was read.
                        if (testResSpec != NewTestResult.NOT_DEFINED)
                        {
                            testResStr = testResSpec.ToString();
                            // With the vendor result, every value except OK and TestInProgress
                            // counts as a failure; for example NoLoad fails the test.
                            testFailed = testResSpec != NewTestResult.OK && testResSpec != NewTestResult.TestInProgress;
                        }
                        else
                        {
                            testResStr = testRes.ToString();
                            // With the standard summary, Passed, InProgress and NoTestInitiated
                            // all count as not failed, so a unit that never ran a test reports OK.
                            testFailed = testRes != TestResult.Passed && testRes != TestResult.InProgress && testRes != TestResult.NoTestInitiated;

                        }


                        if (testFailed)
                        {
                            // If this detail query throws, the outer self-test catch logs it, and
                            // none of the selfTestState, selfTestDet or selfTestStateStr entries
                            // is added.
                            string detailedInfo = snmp.getSNMPValue(ipAddr, TEST_DETAIL, community);
                            // When ignoreSelfTest is set, a failure is shown as INFO with state
                            // Off and does not raise result.State or errorState.
                            if (!ignoreSelfTest)
                            {
                                summaryBuilder.AppendLine("--ERROR: Last self test result is " + testResStr + testSuffix + " Detailed Report: " + detailedInfo);
                                result.State = ResultState.Error;
                                resBatSummary.addValue("selfTestState", ResultState.Error);
                                errorState = true;
                            }
                            else
                            {
                                summaryBuilder.AppendLine("--INFO: Last self test result is " + testResStr + testSuffix + " Detailed Report: " + detailedInfo);
                                resBatSummary.addValue("selfTestState", ResultState.Off);
                            }
                            resBatSummary.addValue("selfTestDet", detailedInfo);
                        }
                        else
                        {
                            summaryBuilder.AppendLine("--OK: Last self test result is " + testResStr + testSuffix);
                            resBatSummary.addValue("selfTestState", ResultState.Ok);
                        }
                        // The stored string always carries the date suffix when one was parsed,
                        // whether the test passed or failed.
                        resBatSummary.addValue("selfTestStateStr", testResStr + testSuffix);
                    }
                    catch (Exception e)
                    {
                        log4.Error("CyberPower lastSelfTest, not available", e);
                    }

                    // summaryState reflects only battery state and self test; the alarms and
                    // environment checks below can still set result.State to Error independently.
                    if (errorState)
                    {
                        resBatSummary.addValue("summaryState", ResultState.Error);
                    }
                    else
                    {
                        resBatSummary.addValue("summaryState", ResultState.Ok);
                    }
                    result.addValue("batSummary", resBatSummary);

                    //errors / alarms
                    try
                    {
                        // When the unit does not support this OID, the parse throws; the catch at
                        // the end of the alarm block logs it and the alarm section is left out.
                        int alarms_present = int.Parse(snmp.getSNMPValue(ipAddr, ALARMS_PRESENT, community)); //will throw nosuchinstance -  no host resources support
                        if (alarms_present > 0)
                        {
                            summaryBuilder.AppendLine();
                            summaryBuilder.AppendLine("Alarm Overview");
                            summaryBuilder.AppendLine("--------------------------------");
                            Variable[,] alarmTable = snmp.getSNMPTable(ipAddr, ALARM_TABLE, community);

                            // A zero-length window means no age filtering: the check at the row
                            // loop skips rows only when the window is non-zero.
                            GenericTime timeSpanTime = new GenericTime(0, MeasurementUnit.SECONDS_US);
                            // "-1|MIN" is the sentinel for no limit; any other string is handed to
                            // GenericTime to parse.
                            if (timeSpanAlerts != "-1|MIN")
                            {
                                timeSpanTime = new GenericTime(timeSpanAlerts);
                            }

                            // upTime stays null when sysUpTime cannot be read. The .Value inside
                            // the row loop then throws, and each alarm is kept without
                            // minutesActive.
                            TimeSpan? upTime = null;
                            try
                            {
                                upTime = ((TimeTicks)snmp.getSNMPValueRAW(ipAddr, SYS_UPTIME, community)).ToTimeSpan();
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("CyberPower sysUpTime, not available", ex);
                            }

                            // Each row of the table is one present alarm; a row is either skipped
                            // by the age filter or recorded as its own alertTable entry.
                            for (int e = 0; e < alarmTable.GetLength(0); e++)
                            {
                                ResultValue alert = new ResultValue(ResultState.Error);
                                // The description cell is converted to text and translated; a
                                // value that matches none of the constants is shown as "Unknown".
                                string description = alarmTable[e, ALARM_DESC - 1].Data.ToString();
                                summaryBuilder.AppendLine("--Description: " + translateAlarmOIDToName(description));
                                try
                                {
                                    // The alarm time is the sysUpTime at detection, so the time
                                    // active is the current sysUpTime minus it, converted to
                                    // minutes and rounded to one decimal.
                                    double minutes = Math.Round((upTime.Value - ((TimeTicks)alarmTable[e, ALARM_TIME - 1].Data).ToTimeSpan()).TotalMinutes, 1);

                                    // Example: uptime 2 h and alarm time 1 h 30 min give 30.0
                                    // minutes. A 15-minute window skips the alarm, while a
                                    // 60-minute window keeps it with minutesActive 30. A skipped
                                    // row never reaches the line that sets result.State to Error.
                                    if (timeSpanTime.getAsMilliseconds() != 0 && minutes > timeSpanTime.getAsMinutes())
                                    {
                                        log4.Debug("Skipped alert due to time: " + minutes);
                                        continue;
                                    }
                                    else if (minutes != 0)
                                    {
                                        // An age of exactly 0 minutes, after rounding to one
                                        // decimal, is not recorded, and the alarm is still added
                                        // without it.
                                        alert.addValue("minutesActive", minutes);
                                        summaryBuilder.AppendLine("------Minutes active: " + minutes.ToString());
                                    }
                                }
                                catch (Exception e1)
                                {
                                    // some ups do simply not have a time
                                    log4.Debug("Exception", e1);
                                }
                                // Every alarm that is kept forces Error, whatever its type,
                                // including informational ones such as a test in progress.
                                result.State = ResultState.Error;
                                alert.addValue("desc", translateAlarmOIDToName(description));
                                // The alertTable key is added once per kept row, so several alarms
                                // produce several entries under the same key.
                                result.addValue("alertTable", alert);
                                summaryBuilder.AppendLine();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Error("CyberPower alert table info, not available", e);
                    }
                    summaryBuilder.AppendLine();
                    //battery state

                    ResultValue resOpt = new ResultValue(ResultState.Off);
                    // The time and the charge below are read independently, so one can fail
                    // without losing the other.
                    try
                    {
                        int minLeft = int.Parse(snmp.getSNMPValue(ipAddr, ESTIMATED_TIME_REM, community));
                        summaryBuilder.AppendLine("--INFO: Estimated Time is  " + minLeft.ToString() + " minutes!");
                        result.MeasurementValues.setValue("Estimated Time in minutes", minLeft);
                        resOpt.addValue("estTime", minLeft);
                    }
                    catch (Exception e)
                    {
                        log4.Error("CyberPower Estimated Time, not available!", e);
                    }

                    try
                    {
                        int charge = int.Parse(snmp.getSNMPValue(ipAddr, ESTIMATED_CHARGE_REM, community));
                        summaryBuilder.AppendLine("--INFO: Estimated Charge is  " + charge.ToString() + " %!");
                        result.MeasurementValues.setValue("Estimated Charge in %", charge);
                        resOpt.addValue("estCharge", charge);
                    }
                    catch (Exception e)
                    {
                        log4.Error("CyberPower Estimated charge, not available", e);
                    }

                    // batOpt is always added, even when both readings failed and it holds no
                    // values.
                    result.addValue("batOpt", resOpt);
                    //actual batter volt, not needed, alarms are enough / actually misleading - charging state has voltages from ~23-25

                    //environment data


                    /////////////////////////////////////////
                    /// EMU

                    try
                    {
                        // The heading is appended before any reading, so it appears in the summary
                        // even when the environment queries fail.
                        summaryBuilder.AppendLine();
                        summaryBuilder.AppendLine("Environment data");
                        summaryBuilder.AppendLine("--------------------------------");
                        bool badTesults = false;
                        ResultValue resEnv = null;
                        ResultState tempState;
                        ResultState humState;


                        // Without an external sensor these queries or the parses below throw, and
                        // the catch at the end of the block drops envData with only a debug log.
                        string envTemp = snmp.getSNMPValue(ipAddr, ENV_TEMPERATURE, community);
                        string envHum = snmp.getSNMPValue(ipAddr, ENV_HUMIDITY, community);

                        int envTempInt = int.Parse(envTemp);
                        int envHumInt = int.Parse(envHum);

                        // The division is in float and then rounded to two decimals; for example
                        // 4567 becomes 45.67.
                        double envTempDouble = Math.Round(envTempInt / 100f, 2);
                        double envHumDouble = Math.Round(envHumInt / 100f, 2);

                        if (checkEnvironment)
                        {
                            // These four fetches sit outside the parse try, so a failed fetch
                            // throws to the environment catch and drops envData entirely.
                            string tempMin = snmp.getSNMPValue(ipAddr, ENV_TEMPERATURE_MIN, community);
                            string tempMax = snmp.getSNMPValue(ipAddr, ENV_TEMPERATURE_MAX, community);
                            string humMin = snmp.getSNMPValue(ipAddr, ENV_HUMIDITY_MIN, community);
                            string humMax = snmp.getSNMPValue(ipAddr, ENV_HUMIDITY_MAX, community);

                            // Defaults used whenever a threshold cannot be parsed.
                            int tempMinInt = 2;
                            int tempMaxInt = 50;
                            int humMinInt = 5;
                            int humMaxInt = 80;

                            // The thresholds are parsed in order, and the first failure stops the
                            // sequence. If humMin fails, for example, the temperature thresholds
                            // come from the device while humidity keeps 5 and 80.
                            try
                            {
                                tempMinInt = int.Parse(tempMin);
                                tempMaxInt = int.Parse(tempMax);
                                humMinInt = int.Parse(humMin);
                                humMaxInt = int.Parse(humMax);
                            }
                            catch
                            { }

                            log4.Debug(string.Format("Using thresholds: TempMin: {0}, TempMax: {1}, HumMin: {2}, HumMax: {3}", tempMinInt, tempMaxInt, humMinInt, humMaxInt));

                            // Both bounds are exclusive: a reading equal to either threshold is an
                            // error, so 50.0 against a maximum of 50 fails.
                            if (envTempDouble <= tempMinInt || envTempDouble >= tempMaxInt)
                            {
                                summaryBuilder.AppendLine(string.Format("--ERROR: Temperature: {0} °C", envTempDouble));
                                tempState = ResultState.Error;
                                badTesults = true;
                            }
                            else
                            {
                                summaryBuilder.AppendLine(string.Format("--OK: Temperature: {0} °C", envTempDouble));
                                tempState = ResultState.Ok;
                            }

                            if (envHumDouble <= humMinInt || envHumDouble >= humMaxInt)
                            {
                                summaryBuilder.AppendLine(string.Format("--ERROR: Humidity: {0} %RH", envHumDouble));
                                humState = ResultState.Error;
                                badTesults = true;
                            }
                            else
                            {
                                summaryBuilder.AppendLine(string.Format("--OK: Humidity: {0} %RH", envHumDouble));
                                humState = ResultState.Ok;
                            }
                            // One bad reading marks the whole envData entry and result.State as
                            // Error; the per-value states show which reading failed.
                            if (badTesults)
                            {
                                resEnv = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;

                            }
                            else
                            {
                                resEnv = new ResultValue(ResultState.Ok);
                            }
                        }
                        else
                        {
                            // With checkEnvironment off, the readings are still stored, but every
                            // state is Off and result.State is left alone.
                            resEnv = new ResultValue(ResultState.Off);
                            humState = ResultState.Off;
                            tempState = ResultState.Off;
                        }
                        resEnv.addValue("temperature", envTempDouble);
                        resEnv.addValue("temperatureState", tempState);
                        resEnv.addValue("humidity", envHumDouble);
                        resEnv.addValue("humidityState", humState);

                        result.addValue("envData", resEnv);
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Neither humidity nor temperatur available", e);
                    }



                }
                catch (Exception e)
                {
                    log4.Error("CyberPower, unknown error", e);
                    result.State = ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    summaryBuilder.AppendLine("--An unknown error has occured during the execution of our CyberPower UPS check!");


                }

            }
            // Runs on every path, including after init errors or an unknown error, so the summary
            // built so far is always returned.
            result.Message = summaryBuilder.ToString();
            return result;

        }

        /// <summary>
        /// Runs the local check against the PowerPanel Personal database on the caller's Result and
        /// returns the same instance. As in the SNMP check, the main stage runs only while
        /// result.State is Ok, and this method only ever sets states to Error.
        /// </summary>
        public Result getCyberPowerPersonalUPSStatus(bool ignoreSelfTest, Result result)
        {
            StringBuilder summaryBuilder = new StringBuilder();
            summaryBuilder.AppendLine("CyberPower Personal Overview");
            summaryBuilder.AppendLine("-------------------------------");


            try
            {
                // A missing service sets Error with notInstalled, which skips the whole database
                // stage because of the state check below.
                if (!isPersonalEditionInstalled())
                {
                    result.State = ResultState.Error;
                    result.addValue("notInstalled", new ResultValue(ResultState.Error));
                    summaryBuilder.AppendLine("--ERROR: The PowerPanel Personal Edition is not installed on the system!");
                }

                // MeasurementValues is created only if absent, so the estimated time and charge
                // from the device row can be stored.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.RAW);
                }

            }
            catch (Exception e)
            {
                log4.Error("CyberPower UPS Personal Health, init funcs", e);
                result.State = ResultState.Error;
                summaryBuilder.AppendLine("--An unknown error occured during the initialization of our CyberPower UPS (Personal Edition) check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));

            }

            if (result.State == ResultState.Ok)
            {
                try
                {

                    //read from db                       


                    string pathName = getPersonalEditionPath();
                    string dbPath = string.Empty;
                    bool dbError = true;

                    // An empty path, returned when the service lookup failed, leaves dbError true
                    // and gives the noDB error without opening anything.
                    if (!string.IsNullOrEmpty(pathName))
                    {
                        // The database is expected at assets\PPPE_Db.db under the service
                        // executable's folder, and it must already exist on disk.
                        dbPath = Path.Combine(pathName, @"assets\PPPE_Db.db");
                        if (!string.IsNullOrEmpty(dbPath) && File.Exists(dbPath))
                        {
                            dbError = false;
                        }

                    }

                    if (dbError)
                    {
                        result.State = ResultState.Error;
                        result.addValue("noDB", new ResultValue(ResultState.Error));
                        summaryBuilder.AppendLine("--ERROR: No access to the Power Panel (Personal Edition) database possible!");

                    }
                    else
                    {
                        // The commands and readers are declared outside the using blocks so they
                        // can be closed explicitly, and the same reader variable is reused for the
                        // alarm query.
                        SQLiteCommand command = null;
                        SQLiteCommand commandEvents = null;
                        SQLiteDataReader reader = null;
                        SQLiteDataReader readerEvents = null;
                        // Stays 0 unless the device row carries a non-null Event, and the alarm
                        // lookup runs only for a non-zero id.
                        int eventID = 0;
                        try
                        {
                            // New=False opens an existing file; the File.Exists check above
                            // already made sure it is present.
                            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;New=False;Compress=True;"))
                            {
                                conn.Open();


                                // The query returns only the newest DeviceLog row, so the loop
                                // body runs at most once.
                                using (command = new SQLiteCommand(POWER_PANEL_DEV_LOG, conn))
                                {
                                    reader = command.ExecuteReader();
                                    // Stays true if there is no row, if the model is empty, or if
                                    // reading fails before the upsState parse; that leads to
                                    // noData, or to connErr on an exception.
                                    bool deviceStatusEmpty = true;
                                    while (reader.Read())
                                    {
                                        ResultValue resPersVers = new ResultValue(ResultState.Off);
                                        string model = reader["Model"].ToString();
                                        if (string.IsNullOrEmpty(model))
                                        {
                                            // An empty Model ends the loop before
                                            // deviceStatusEmpty is cleared, so the run reports
                                            // noData.
                                            break; //no valid status data
                                        }
                                        resPersVers.addValue("vers", model);

                                        string fw = reader["FV"].ToString(); //don't think it is fw version
                                        if (!string.IsNullOrEmpty(fw))
                                        {
                                            resPersVers.addValue("fw", fw);
                                        }

                                        result.addValue("versionInfo", resPersVers);
                                        ResultValue resBatSummary = new ResultValue(ResultState.Off);
                                        bool errorState = false;

                                        if (!reader.IsDBNull(reader.GetOrdinal("Event")))
                                        {
                                            eventID = int.Parse(reader["Event"].ToString());
                                        }


                                        // A LocalTime value that is not a date throws out of the
                                        // whole connection block, and the catch records connErr.
                                        DateTime dateLastUpdate = reader.GetDateTime(reader.GetOrdinal("LocalTime"));
                                        // Any upsState other than Personal_UpsState.OK is an
                                        // error, and the enum name is stored as batStateStr.
                                        Personal_UpsState upsState = (Personal_UpsState)int.Parse(reader["upsState"].ToString());
                                        deviceStatusEmpty = false;
                                        if (upsState != Personal_UpsState.OK)
                                        {
                                            summaryBuilder.AppendLine("--ERROR: Battery state is " + upsState.ToString());
                                            resBatSummary.addValue("batState" /*not in table */, ResultState.Error);
                                            result.State = ResultState.Error;
                                            errorState = true;
                                        }
                                        else
                                        {
                                            summaryBuilder.AppendLine("--OK: Battery state is " + Personal_UpsState.OK.ToString());
                                            resBatSummary.addValue("batState" /*not in table */, ResultState.Ok);
                                        }
                                        resBatSummary.addValue("batStateStr", upsState.ToString());

                                        // The BatSta value is stored under the outputState keys,
                                        // the same keys the SNMP check uses for output source.
                                        // Unlike there, a non-NORMAL value here also sets
                                        // errorState.
                                        Personal_BatState batState = (Personal_BatState)int.Parse(reader["BatSta"].ToString());
                                        if (batState != Personal_BatState.NORMAL)
                                        {
                                            result.State = ResultState.Error;
                                            resBatSummary.addValue("outputState" /*not in table*/, ResultState.Error);
                                            errorState = true;
                                            summaryBuilder.AppendLine("--ERROR: Operation Mode is " + batState.ToString());

                                        }
                                        else
                                        {
                                            resBatSummary.addValue("outputState", ResultState.Ok);
                                            summaryBuilder.AppendLine("--OK: Operation Mode is " + batState.ToString());
                                        }
                                        resBatSummary.addValue("outputStateStr", batState.ToString());

                                        //selftest                                 
                                        try
                                        {
                                            // This second query reads the newest EventLog row with
                                            // EventId 66 or 67 on the same connection while the
                                            // device reader is still open.
                                            using (commandEvents = new SQLiteCommand(POWER_PANEL_SELFTEST, conn))
                                            {
                                                readerEvents = commandEvents.ExecuteReader();
                                                DateTime testDate = DateTime.MinValue;
                                                bool testResult = false;
                                                while (readerEvents.Read())
                                                {
                                                    int eventTest = int.Parse(readerEvents["EventId"].ToString());
                                                    testDate = readerEvents.GetDateTime(readerEvents.GetOrdinal("CreateTime"));

                                                    // Only EventId 66 sets testResult. A 67 row, or no
                                                    // row at all, leaves it false, so a device with no
                                                    // self-test record reports an Error unless
                                                    // ignoreSelfTest is set.
                                                    if (eventTest == 66)
                                                    {
                                                        testResult = true;
                                                    }
                                                }

                                                if (!testResult)
                                                {
                                                    if (!ignoreSelfTest)
                                                    {
                                                        summaryBuilder.AppendLine("--ERROR: Last self test result was Error");
                                                        result.State = ResultState.Error;
                                                        resBatSummary.addValue("selfTestState", ResultState.Error);
                                                        errorState = true;
                                                    }
                                                    else
                                                    {
                                                        summaryBuilder.AppendLine("--INFO: Last self test result was Error");
                                                        resBatSummary.addValue("selfTestState", ResultState.Off);
                                                    }
                                                    resBatSummary.addValue("selfTestStateStr", "Error");

                                                }
                                                else
                                                {
                                                    summaryBuilder.AppendLine("--OK: Last self test was successful");
                                                    resBatSummary.addValue("selfTestState", ResultState.Ok);
                                                    resBatSummary.addValue("selfTestStateStr", "Passed");
                                                }

                                                // testDate changes from MinValue only when a row was
                                                // read, so selfTestDateStr is added only when a test
                                                // record exists.
                                                if (testDate != DateTime.MinValue)
                                                {
                                                    resBatSummary.addValue("selfTestDateStr", testDate.ToString());
                                                }
                                            }
                                            // The event reader is closed and nulled after use so
                                            // that it is not left open on the connection.
                                            if (readerEvents != null)
                                            {
                                                readerEvents.Close();
                                                readerEvents = null;
                                            }

                                        }
                                        catch (Exception e)
                                        {
                                            log4.Error("CyberPower lastSelfTest, not available", e);
                                        }
                                        // lastDate records the LocalTime of the device row, so the
                                        // caller can see how old the status data is.
                                        resBatSummary.addValue("lastDate", dateLastUpdate.ToString());

                                        if (errorState)
                                        {
                                            resBatSummary.addValue("summaryState", ResultState.Error);
                                        }
                                        else
                                        {
                                            resBatSummary.addValue("summaryState", ResultState.Ok);
                                        }
                                        result.addValue("batSummary", resBatSummary);
                                        summaryBuilder.AppendLine();
                                        //optional

                                        ResultValue resOpt = new ResultValue(ResultState.Off);
                                        try
                                        {
                                            // BatRun and BatCap are parsed independently; a
                                            // missing column or a bad value is logged and leaves
                                            // out only that one figure.
                                            int minLeft = int.Parse(reader["BatRun"].ToString());
                                            summaryBuilder.AppendLine("--INFO: Estimated Time is  " + minLeft.ToString() + " minutes!");
                                            result.MeasurementValues.setValue("Estimated Time in minutes", minLeft);
                                            resOpt.addValue("estTime", minLeft);
                                        }
                                        catch (Exception e)
                                        {
                                            log4.Error("CyberPower Estimated Time, not available!", e);
                                        }

                                        try
                                        {
                                            int charge = int.Parse(reader["BatCap"].ToString());
                                            summaryBuilder.AppendLine("--INFO: Estimated Charge is  " + charge.ToString() + " %!");
                                            result.MeasurementValues.setValue("Estimated Charge in %", charge);
                                            resOpt.addValue("estCharge", charge);
                                        }
                                        catch (Exception e)
                                        {
                                            log4.Error("CyberPower Estimated charge, not available", e);
                                        }

                                        result.addValue("batOpt", resOpt);
                                    }
                                    // The device reader must be closed before the alarm query
                                    // below assigns a new reader to the same variable.
                                    if (reader != null)
                                    {
                                        reader.Close();
                                        reader = null;
                                    }

                                    if (deviceStatusEmpty)
                                    {
                                        result.State = ResultState.Error;
                                        summaryBuilder.AppendLine("--ERROR: No status data available! Communication to the UPS not possible");
                                        result.addValue("noData", new ResultValue(ResultState.Error));
                                    }



                                    try
                                    {
                                        //alert table
                                        if (eventID != 0)
                                        {
                                            summaryBuilder.AppendLine();
                                            summaryBuilder.AppendLine("Alarm Overview");
                                            summaryBuilder.AppendLine("--------------------------------");

                                            // The eventID is an int formatted into the query text,
                                            // and each EventEnum row with a non-zero status is
                                            // treated as an active alarm.
                                            using (command = new SQLiteCommand(string.Format(POWER_PANEL_GET_ACTIVE_EVENT, eventID), conn))
                                            {
                                                reader = command.ExecuteReader();
                                                while (reader.Read())
                                                {
                                                    //Active
                                                    if (int.Parse(reader["status"].ToString()) != 0)
                                                    {
                                                        ResultValue alert = new ResultValue(ResultState.Error);
                                                        result.State = ResultState.Error;
                                                        string description = reader["description"].ToString();
                                                        // The database description goes through the same OID
                                                        // translator as the SNMP alarms, so any text that
                                                        // does not equal one of the OID constants is shown
                                                        // as "Unknown".
                                                        summaryBuilder.AppendLine("--Description: " + translateAlarmOIDToName(description));

                                                        alert.addValue("desc", translateAlarmOIDToName(description));
                                                        result.addValue("alertTable", alert);
                                                        summaryBuilder.AppendLine();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        log4.Error("CyberPower PP alert table info, not available", e);
                                    }                               
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception in opening, querying or parsing lands here: it adds
                            // connErr and sets Error, keeping whatever entries were already added.
                            log4.Debug("CyberPower PP, db not available: ", e);
                            summaryBuilder.AppendLine("--ERROR: No connection to PowerPanel db possible!");
                            ResultValue resEx = new ResultValue(ResultState.Error);
                            result.addValue("connErr", resEx);
                            result.State = ResultState.Error;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches failures outside the database block, such as in locating the
                    // database path.
                    log4.Error("CyberPower UPS Personal Health, exec funcs", e);
                    result.State = ResultState.Error;
                    summaryBuilder.AppendLine("--An unknown error occured during the execution of our CyberPower UPS (Personal Edition) check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }

            result.Message = summaryBuilder.ToString();
            return result;
        }


        /// <summary>
        /// Reads the input two hex digits at a time, one byte per pair, and decodes the bytes as
        /// ASCII. The input must have even length, or the last Substring throws. Bytes above 0x7F
        /// decode to the ASCII replacement character '?'.
        /// </summary>
        internal string HextoString(string InputText)
        {
            byte[] Bytes = Enumerable.Range(0, InputText.Length)
                                 .Where(x => x % 2 == 0)
                                 .Select(x => Convert.ToByte(InputText.Substring(x, 2), 16))
                                 .ToArray();
            return System.Text.Encoding.ASCII.GetString(Bytes);
        }
        /// <summary>
        /// Splits the input on single spaces, parses each token as a hexadecimal number and appends
        /// the char with that code value. Values above 0xFFFF are truncated by the char cast.
        /// </summary>
        internal string HexToString2(string inputText)
        {
            var bytes = new StringBuilder();
            foreach (var hexChar in inputText.Split(' '))
            {
                int value = Convert.ToInt32(hexChar, 16);
                char charValue = Char.ConvertFromUtf32(value)[0];
                char charValue2 = (char)value;
                bytes.Append(charValue2);
            }
            return bytes.ToString();
        }



        /// <summary>
        /// The installed check looks only for the Windows service by name, not for any program
        /// files.
        /// </summary>
        public bool isPersonalEditionInstalled()
        {
            return Helpers.ServiceInfo.Services.IsServiceInstalled(POWER_PANEL_PERSONAL_SVC);
        }

        /// <summary>
        /// Returns the folder of the service executable, or an empty string when the service cannot
        /// be opened or its path cannot be read.
        /// </summary>
        private string getPersonalEditionPath()
        {
            string pathName = string.Empty;
            try
            {
                using (ServiceControllerEx svc = new ServiceControllerEx(POWER_PANEL_PERSONAL_SVC))
                {
                    // Quotes are stripped from the service's PathName before taking the directory,
                    // so a quoted executable path yields its folder.
                    pathName = Path.GetDirectoryName(svc.PathName.Replace("\"", ""));
                }
            }
            catch (Exception e)
            {
                log4.Debug("CyberPower PP path error", e);
            }
            return pathName;
        }

        /// <summary>
        /// Scans the installed programs and returns true at the first DisplayName containing
        /// "CyberPower PowerPanel"; the match is a case-sensitive substring test.
        /// </summary>
        public bool isManagementSuiteInstalled()
        {
            Dictionary<string, ProductInfo> list = InstalledPrograms.GetInstalledPrograms(true);
            bool available = false;
            foreach (KeyValuePair<string, ProductInfo> pair in list)
            {
                if (pair.Value.DisplayName.Contains("CyberPower PowerPanel"))
                {
                    available = true;
                    break;
                }
            }
            return available;
        }
        private string translateAlarmOIDToName(string description)
        {
            log4.Debug("Raw description received from translator method: " + description);
            // "Unknown" is returned for any text that equals none of the alarm constants,
            // including OIDs written with a leading dot.
            string descriptionDecoded = "Unknown";
            switch (description)
            {
                case BAD_BATTERY:
                    descriptionDecoded = "Bad battery";
                    break;
                case ON_BATTERY:
                    descriptionDecoded = "On battery";
                    break;
                case LOW_BATTERY:
                    descriptionDecoded = "Low battery";
                    break;
                case DEPLETED_BATTERY:
                    descriptionDecoded = "battery depleted";
                    break;
                case BAD_TEMP:
                    descriptionDecoded = "Bad temperature";
                    break;
                case INPUT_BAD:
                    descriptionDecoded = "Bad input";
                    break;
                case OUTPUT_BAD:
                    descriptionDecoded = "Bad output";
                    break;
                case OUTPUT_OVERLOAD:
                    descriptionDecoded = "Output overload";
                    break;
                case BATTERY_ON_BYPASS:
                    descriptionDecoded = "battery on bypass";
                    break;
                case BATTERY_ON_BYPASS_BAD:
                    descriptionDecoded = "battery on bypass, bad";
                    break;
                case OUTPUT_OFF_AS_REQUESTED:
                    descriptionDecoded = "output off as requested";
                    break;
                case UPS_OFF_AS_REQUESTED:
                    descriptionDecoded = "UPS off as requested";
                    break;
                case CHARGER_FAIL:
                    descriptionDecoded = "Charger fail";
                    break;
                case UPS_OUTPUT_OFF:
                    descriptionDecoded = "UPS output off";
                    break;
                case UPS_SYSTEM_OFF:
                    descriptionDecoded = "UPS system off";
                    break;
                case FAN_FAIL:
                    descriptionDecoded = "Fan fail";
                    break;
                case FUSE_FAILURE:
                    descriptionDecoded = "fuse failure";
                    break;
                case GENERAL_FAULT:
                    descriptionDecoded = "General fault";
                    break;
                case DIAGNOSTIC_TEST_FAILED:
                    descriptionDecoded = "diagnostic test failed";
                    break;
                case COMM_LOST:
                    descriptionDecoded = "Communication lost";
                    break;
                case AWAITING_POWER:
                    descriptionDecoded = "awaiting power";
                    break;
                case SHUTDOWN_PENDING:
                    descriptionDecoded = "shutdown pending";
                    break;
                case SHUTDOWN_IMMINENT:
                    descriptionDecoded = "shutdown imminent";
                    break;
                case TEST_IN_PROGRESS:
                    descriptionDecoded = "test in progress";
                    break;

            }
            return descriptionDecoded;
        }

        //PowerPanel Personal Service
        const string POWER_PANEL_PERSONAL_SVC = "PowerPanel Personal Service";
        /// <summary>
        /// DESC with LIMIT 1 returns only the newest row by ID, which the device loop relies on to
        /// run at most once.
        /// </summary>
        const string POWER_PANEL_DEV_LOG = "SELECT * FROM DeviceLog ORDER BY ID DESC LIMIT 1;";
        /// <summary>
        /// SQLite treats == and = both as equality, so this selects the newest row with EventId 66
        /// or 67.
        /// </summary>
        const string POWER_PANEL_SELFTEST = "SELECT * FROM EventLog where EventId == 66 or EventId = 67 ORDER BY ID DESC LIMIT 1 ;";
        /// <summary>
        /// Filled in with string.Format using the numeric event id read from the device row.
        /// </summary>
        const string POWER_PANEL_GET_ACTIVE_EVENT = "SELECT * FROM EventEnum where Id == {0};";

        /// <summary>
        /// TryParseExact tries these month-first patterns in turn; the two-digit-year forms take
        /// their century from the invariant culture's calendar.
        /// </summary>
        private static readonly string[] DATE_FORMATS = new[] { "MM/dd/yyyy", "MM/dd/yy", "M/d/yyyy", "M/d/yy" };
    }
}
