/*
 * Queries an uninterruptible power supply over SNMP and turns its readings into a health verdict
 * written into the caller's Result object. The longest getAPCHealthInformation overload does all
 * the work; the shorter overloads pass -1 for the thresholds they do not take and port 161. That
 * overload first checks that the device is reachable and answers SNMP, retrying each check once
 * after a 10-second pause. It then reads, in order, battery, replacement, output and self-test
 * states, an optional temperature limit, capacity, voltage and load values, the environmental
 * probe tables and the basic state flag string. Each failed check sets Result.State to Error, and
 * a readable report built in a StringBuilder becomes Result.Message at the end.
 */
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.APCUPSHealthAgent
{
    /// <summary>
    /// Holds no per-call state besides the SNMP instance created inside each call; its only
    /// instance field is ArrayConditions, which is read during the flag-string scan.
    /// </summary>
    public class APCUpsFuncs
    {
        #region Member

        /// <summary>
        /// Scalar OIDs, each ending in .0 to address the single instance of the object, read as
        /// text through getSNMPValue and mostly parsed as integers or cast to enums.
        /// </summary>
        private const String MODEL = ".1.3.6.1.4.1.318.1.1.1.1.1.1.0";

        private const String FIRMWARE_VERSION = ".1.3.6.1.4.1.318.1.1.1.1.2.1.0";

        private const String _BATTERY_STATE = ".1.3.6.1.4.1.318.1.1.1.2.1.1.0";

        private const String _BATTER_CAP = ".1.3.6.1.4.1.318.1.1.1.2.2.1.0";

        private const String _REPLACE_BATTERY = ".1.3.6.1.4.1.318.1.1.1.2.2.4.0";

        private const String _TEMPERATURE = ".1.3.6.1.4.1.318.1.1.1.2.2.2.0";

        private const String _VOLTAGE_AT_OUTPUT = ".1.3.6.1.4.1.318.1.1.1.4.2.1.0";

        private const String _VOLTAGE_AT_INPUT = ".1.3.6.1.4.1.318.1.1.1.3.2.1.0";

        private const String _LOAD = ".1.3.6.1.4.1.318.1.1.1.4.2.3.0";

        private const String _RUNTIME_ON_BATTERY = ".1.3.6.1.4.1.318.1.1.1.2.2.3.0";

        private const String _APC_STATE = ".1.3.6.1.4.1.318.1.1.1.4.1.1.0";

        private const String _REASON_FOR_SWITCH = ".1.3.6.1.4.1.318.1.1.1.3.2.5.0";

        private const String _DATE_LAST_SELFTEST = ".1.3.6.1.4.1.318.1.1.1.7.2.4.0";

        private const String _RESULT_LAST_SELFTEST = ".1.3.6.1.4.1.318.1.1.1.7.2.3.0";

        //This is an array of bits, each bit representing a different state flag
        //see MIB File
        private const String _BASICSTATE_ARRAY = ".1.3.6.1.4.1.318.1.1.1.11.1.1.0";


        /// <summary>
        /// Table OID read through getSNMPTable; each returned row is one sensor and columns are
        /// picked with the 1-based numbers below.
        /// </summary>
        private const String _ENVIRONMENTAL_TABLE = ".1.3.6.1.4.1.318.1.1.10.2.3.2.0";


        /// <summary>
        /// 1-based column numbers within the older environmental table; each use subtracts 1
        /// because the returned Variable[,] is 0-based, so _PROBE_LOCATION 15 reads column index 14
        /// and _NAME 2 reads index 1.
        /// </summary>
        private const int _NAME = 2;
        private const int _STATE = 3;
        private const int _CURRENT_TEMP = 4;
        private const int _TEMP_UNITS = 5;
        private const int _CURRENT_HUMID = 6;
        private const int _PROBE_LOCATION = 15;

        /// <summary>
        /// Scalar holding the sensor count for the newer table; when it cannot be read or parsed,
        /// the row count of the fetched table is used instead.
        /// </summary>
        private const String _AMOUNT_OF_NEW_ENTRIES = ".1.3.6.1.4.1.318.1.1.25.1.1";
        private const String _NEW_ENVIRONMENTAL_TABLE = ".1.3.6.1.4.1.318.1.1.25.1.2";


        /// <summary>
        /// 1-based column numbers within the newer table, again reduced by 1 when indexing;
        /// _NEW_TEMP_C 6 reads index 5, which is why temperatures from this table are reported in
        /// °C.
        /// </summary>
        private const int _NEW_NAME = 3;
        private const int _NEW_LOCATION = 4;
        private const int _NEW_TEMP_F = 5;
        private const int _NEW_TEMP_C = 6;
        private const int _NEW_HUM = 7;
        private const int _NEW_VIOLATION = 8;
        private const int _NEW_ALARM = 9;
        private const int _NEW_COMM_STATE = 10;

        /// <summary>
        /// Static logger shared by all instances; it is obtained for the APCUPSHealthAgent type, so
        /// entries appear under that type's logger name rather than this class's.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(APCUPSHealthAgent));

        #endregion Member

        /// <summary>
        /// Passes -1 for every threshold, which switches those checks off, and uses port 161;
        /// self-test handling still follows ignoreSelfTest.
        /// </summary>
        public Result getAPCHealthInformation(String ip, String community, bool ignoreSelfTest, Result result)
        {
            return this.getAPCHealthInformation(ip, community, ignoreSelfTest, -1, -1, -1, 161, -1, result);
        }

        /// <summary>
        /// Same as the shortest overload but with a temperature limit; any maxTemp below 0 still
        /// switches the temperature check off.
        /// </summary>
        public Result getAPCHealthInformation(String ip, String community, bool ignoreSelfTest, int maxTemp, Result result)
        {
            return this.getAPCHealthInformation(ip, community, ignoreSelfTest, maxTemp, -1, -1, 161, -1, result);
        }

        public Result getAPCHealthInformation(string ip, string community, bool ignoreSelfTest, int maxTemp, int maxLoad, int minCapacity, int port, int minLoad, Result result)
        {
            // Forwards with battery runtime and self-test age checks off, environmental alerts off
            // and battReplDate "-1", which skips the replacement-date logic completely.
            return this.getAPCHealthInformation(ip, community, ignoreSelfTest, maxTemp, maxLoad, minCapacity, -1, port, false, -1, "-1", minLoad, result);
        }

        /// <summary>
        /// Gets health information of apc's ups series, makes health decision and returns it detailed in result object
        /// </summary>
        /// <param name="ip">Host or IP address of the device</param>
        /// <param name="community">Snmp communitly of device</param>
        /// <param name="ignoreSelfTest">Ignore or verify a scheduled self test</param>
        /// <param name="maxTemp">Critical limit of temperature</param>
        /// <param name="maxLoad">Maximum allowed load (output load) in %</param>
        /// <param name="minCapacity">Minimum allowed capacity in %</param>
        /// <param name="minRemBatteryRuntime">Minimum allowed remaining battery runtime on battery (in minutes!)</param>
        /// <param name="port">Snmp agent port</param>
        /// <param name="result">Result from sensor manager turned from xml to result object</param>
        /// <returns>Complete result object for further processing with health information filled in</returns>
        public Result getAPCHealthInformation(String ip, String community, bool ignoreSelfTest, int maxTemp, int maxLoad, int minCapacity, int minRemBatteryRuntime, int port, bool alertEnvironmental, int maxSelfTestDateDays, String battReplDate, int minLoad, Result result)
        {
            // One SNMP instance serves every query in this call; its timeout and port are set
            // before the first request is made.
            SNMP snmp = new SNMP(1);
            snmp.Timeout = 25000;
            snmp.Port = port;
            IPAddress host = null;
            StringBuilder sb = new StringBuilder();
            try
            {
                // The measurement collection is created in Celsius only when missing, so the later
                // setValue calls have a collection to write into; an existing one is reused and
                // added to.
                if (result.MeasurementValues == null)
                { result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Celcius); }

                // The report starts with a fixed header; each check appends its own lines as it
                // runs, and the whole text is copied to result.Message at the end.
                sb = new StringBuilder();
                sb.AppendLine("APC UPS Health");
                sb.AppendLine("------------------------------------");
                // The host name is resolved once and the same IPAddress is reused for every later
                // query.
                host = SNMP.getIPFromHostName(ip);
                // Reachability gets a second attempt after a 10-second pause; only two consecutive
                // failures add pingFail and mark the result Error.
                if (!snmp.isDeviceOnline(host))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(host))
                    {
                        sb.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
                // SNMP access is only probed while the result is still OK, which also covers a
                // caller passing a result already in another state; like reachability it gets one
                // retry after 10 seconds.
                if (result.State == ResultState.OK && !snmp.isPossible(host.ToString(), community))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isPossible(host.ToString(), community))
                    {
                        sb.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
            }
            catch (Exception er)
            {
                // Any exception during setup, for example from name resolution, is logged and
                // recorded as unknownInitErr; the Error state then stops every device check below.
                log4.Error("APCHealth funcs, init", er);
                result.State = ResultState.Error;
                sb.AppendLine("Could not init APC UPS health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // All device checks run only while the result is OK; otherwise the method just stores
            // the header and failure lines as the message and returns.
            if (result.State == ResultState.OK)
            {
                // This outer try catches whatever the inner checks let through, such as a null
                // battReplDate failing at its Equals call, and records it as unknownErr with Error
                // state.
                try
                {
                    //check model
                    try
                    {
                        // Firmware version is informational only; if the read throws, the
                        // exception is swallowed and versionInfo is simply not added.
                        String version = snmp.getSNMPValue(host, FIRMWARE_VERSION, community);
                        ResultValue resultValueVers = new ResultValue(ResultState.Information);
                        resultValueVers.addValue("vers", version);
                        result.addValue("versionInfo", resultValueVers);
                        sb.AppendLine("--Version:" + version);
                    }
                    catch (Exception ex) { }

                    // Model falls back to the text unknown when the read throws, so modInf is
                    // still added and the report still gets a model line.
                    ResultValue resultValue = new ResultValue(ResultState.Information);
                    String model = "unknown";
                    try { model = snmp.getSNMPValue(host, MODEL, community); } catch (Exception ex) { }
                    sb.AppendLine("--Model: " + model);
                    sb.AppendLine();
                    resultValue.addValue("model", model);
                    result.addValue("modInf", resultValue);
                    log4.Debug("prod finished");

                    // resultValueAPC collects the battery, replacement, output and self-test
                    // findings; the Error flag tracks failures within this group only and drives
                    // its overallState, while result.State is set separately at each failure.
                    ResultValue resultValueAPC = new ResultValue(ResultState.Information);
                    bool Error = false;

                    //Check battery
                    BatteryState batteryState = BatteryState.UNKNOWN;
                    try
                    {
                        // The raw integer is cast straight to BatteryState; a value with no
                        // matching enum member still casts, fails the NORMAL test and appears in
                        // the report as its number.
                        batteryState = (BatteryState)Int32.Parse(snmp.getSNMPValue(host, _BATTERY_STATE, community));
                    }
                    catch (Exception e)
                    {
                        batteryState = BatteryState.UNKNOWN;
                        // The second read only logs the raw text and its integer form to help
                        // diagnose why the first attempt failed; its values are not used.
                        try
                        {
                            String debugStr = snmp.getSNMPValue(host, _BATTERY_STATE, community);
                            log4.Debug("Batterystate as raw string: " + debugStr);
                            int i = Int32.Parse(debugStr);
                            log4.Debug("Batterystate as int: " + i);
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("BatteryState not available!", ex);
                        }
                    }
                    // Only NORMAL counts as healthy, so UNKNOWN from a failed read is reported as
                    // an error as well.
                    if (batteryState == BatteryState.NORMAL)
                    {
                        sb.AppendLine("--OK: Battery state is " + batteryState.ToString());
                        resultValueAPC.addValue("batStat", ResultState.OK);
                    }
                    else
                    {
                        result.State = ResultState.Error;
                        sb.AppendLine("--ERROR: Battery state is " + batteryState.ToString());
                        resultValueAPC.addValue("batStat", ResultState.Error);
                        Error = true;
                    }
                    resultValueAPC.addValue("batStatStr", batteryState.ToString());

                    //check remaining battery lifetime
                    bool expiryDateReached = false;
                    // battReplDate "-1" switches this block off; an empty string means read the
                    // date from the device, and any other text is parsed as a user-supplied date.
                    if (!battReplDate.Equals("-1"))
                    {
                        DateTime convertedDate = DateTime.MinValue;
                        if (string.IsNullOrEmpty(battReplDate))
                        {
                            // If the SNMP read below throws, the text not provided stays in
                            // battReplDate only for the log line, and convertedDate stays at
                            // MinValue.
                            battReplDate = "not provided";//default value
                            //try to grab it from SNMP table

                            try
                            {
                                // The device value is tried against three exact invariant-culture
                                // patterns: month/day with a four-digit year, single-digit month
                                // with a two-digit year, and day.month with a four-digit year.
                                battReplDate = snmp.getSNMPValue(host, ".1.3.6.1.4.1.318.1.1.1.2.2.21.0", community);
                                log4.Debug("battReplDate (found in SNMP): " + battReplDate);
                                //Converting via multiple formats, US , DE... 
                                string[] formats = { "MM/dd/yyyy", "M/dd/yy", "dd.MM.yyyy" };
                                bool parseSuccess = DateTime.TryParseExact(battReplDate,
                                                               formats,
                                                               CultureInfo.InvariantCulture,
                                                               DateTimeStyles.None,out convertedDate);
                                // A failed parse leaves convertedDate at MinValue, which the check
                                // below turns into (not available).
                                if (!parseSuccess)
                                {
                                    log4.Debug("Can't convert " + battReplDate + " (parseSuccess false)");
                                }
                            }
                            catch
                            {
                                log4.Debug("Can't convert " + battReplDate);
                            }
                        }
                        else
                        {
                            try
                            {
                                // User input goes through DateTime.Parse, so the accepted formats
                                // follow the current culture; a failure is only logged and leaves
                                // MinValue.
                                convertedDate = DateTime.Parse(battReplDate);
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("Could not parse user input for battReplDate: " + battReplDate, ex);
                            }
                        }
                        // MinValue is the marker for no usable date; resetting battReplDate to
                        // "-1" makes the expiry comparison below skip.
                        if (convertedDate != DateTime.MinValue)
                        {
                            resultValueAPC.addValue("replDateStr", "(" + convertedDate.ToShortDateString() + ")");
                        }
                        else
                        {
                            resultValueAPC.addValue("replDateStr", "(not available)");
                            battReplDate = "-1";
                        }

                        // Only a usable date reaches this comparison; a date earlier than now sets
                        // expiryDateReached, which feeds the replacement verdict that follows.
                        if (!battReplDate.Equals("-1"))
                        {
                            //we have a valid expiry date... let's check
                            if (convertedDate < DateTime.Now)
                            {
                                log4.Debug(string.Format("Expiry date reached, will trigger alarm in state check... {0}", convertedDate));
                                expiryDateReached = true;
                            }
                            else
                            {
                                log4.Debug(string.Format("Expiry date not reached {0}", convertedDate));
                            }
                        }
                    }

                    ReplacementStatus batteryReplacement = ReplacementStatus.BATTERY_REPLACE_UNKNOWN;
                    try
                    {
                        // Same read, cast and diagnostic-fallback pattern as battery state, with
                        // BATTERY_REPLACE_UNKNOWN as the value when reading or parsing fails.
                        batteryReplacement = (ReplacementStatus)Int32.Parse(snmp.getSNMPValue(host, _REPLACE_BATTERY, community));
                    }
                    catch (Exception e)
                    {
                        batteryReplacement = ReplacementStatus.BATTERY_REPLACE_UNKNOWN;
                        try
                        {
                            String debugStr = snmp.getSNMPValue(host, _REPLACE_BATTERY, community);
                            log4.Debug("BatteryReplaceState as raw string: " + debugStr);
                            int i = Int32.Parse(debugStr);
                            log4.Debug("BatteryReplaceState as int: " + i);
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("BatteryReplaceState not available!", ex);
                        }
                    }
                    // Branch order sets precedence: healthy status with an unexpired date is OK;
                    // an unknown status is Information even when the date has passed; a passed
                    // date with a healthy status is Error; any other status is Error. For example,
                    // unknown status plus an expired date yields replUnknown, not replNeed.
                    if (batteryReplacement == ReplacementStatus.BATTERY_OK && expiryDateReached == false)
                    {
                        sb.AppendLine("--OK: No replacement needed");
                        resultValueAPC.addValue("replState", ResultState.OK);
                        resultValueAPC.addValue("replNotNeed", 1);
                    }
                    else if (batteryReplacement == ReplacementStatus.BATTERY_REPLACE_UNKNOWN)
                    {
                        // Each branch adds exactly one of replNotNeed, replUnknown or replNeed
                        // alongside replState.
                        log4.Debug("Could not check battery replacement! ");
                        sb.AppendLine("--Information: Replacement state unknown");
                        resultValueAPC.addValue("replState", ResultState.Information);
                        resultValueAPC.addValue("replUnknown", 1);
                    }
                    else if (expiryDateReached == true)
                    {
                        log4.Debug("Expiry date exceeded: " + battReplDate);
                        resultValueAPC.addValue("replState", ResultState.Error);
                        sb.AppendLine("--ERROR: Replacement needed!");
                        resultValueAPC.addValue("replNeed", 1);
                        result.State = ResultState.Error;
                        Error = true;
                    }
                    else
                    {
                        resultValueAPC.addValue("replState", ResultState.Error);
                        sb.AppendLine("--ERROR: Replacement needed!");
                        resultValueAPC.addValue("replNeed", 1);
                        result.State = ResultState.Error;
                        Error = true;
                    }

                    OutputState outputState = OutputState.unknown;
                    try
                    {
                        // Output state uses the same read-and-cast pattern, falling back to
                        // unknown when reading or parsing fails.
                        outputState = (OutputState)Int32.Parse(snmp.getSNMPValue(host, _APC_STATE, community));
                    }
                    catch (Exception e)
                    {
                        outputState = OutputState.unknown;
                        try
                        {
                            String debugStr = snmp.getSNMPValue(host, _APC_STATE, community);
                            log4.Debug("OutputState as raw string: " + debugStr);
                            int i = Int32.Parse(debugStr);
                            log4.Debug("OutputState as int: " + i);
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("OutputState not available!", ex);
                        }
                    }
                    // These four states count as normal operation and add an OK outState; every
                    // other value is sorted in the else branch.
                    if (outputState == OutputState.online || outputState == OutputState.onBatteryTest ||
                        outputState == OutputState.ecoMode || outputState == OutputState.powerSavingMode)
                    {
                        sb.AppendLine("--OK: Output state is " + outputState.ToString());
                        resultValueAPC.addValue("outState", ResultState.OK);
                    }
                    else
                    {
                        // unknown only informs, onBattery depends on why the device switched, and
                        // every remaining state is an error for both this group and the overall
                        // result.
                        if (outputState == OutputState.unknown)
                        {
                            sb.AppendLine("--Information: Output state is " + outputState.ToString());
                            resultValueAPC.addValue("outState", ResultState.Information);
                        }
                        else if (outputState == OutputState.onBattery)
                        {
                            // The switch reason decides whether running on battery is expected:
                            // selfTest makes it Information, any other reason, including one left
                            // at unknown because the read failed, makes it Error.
                            SwitchReason reason = SwitchReason.unknown;
                            try
                            {
                                reason = (SwitchReason)Int32.Parse(snmp.getSNMPValue(host, _REASON_FOR_SWITCH, community));
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("No switch reason SNMP OID found.");
                            }
                            if (reason == SwitchReason.selfTest)
                            {
                                sb.AppendLine("--Information: Output state is " + outputState.ToString());
                                resultValueAPC.addValue("outState", ResultState.Information);
                            }
                            else
                            {
                                sb.AppendLine("--ERROR: Output state is " + outputState.ToString());
                                resultValueAPC.addValue("outState", ResultState.Error);
                                result.State = ResultState.Error;
                                Error = true;
                            }
                            //Always display reason for switch on battery furthermore
                            sb.AppendLine("----Reason: " + reason.ToString());
                            // The reason is stored and printed for both outcomes, so a self-test
                            // switch is still visible in the report.
                            resultValueAPC.addValue("outReason", reason.ToString());
                        }
                        else
                        {
                            sb.AppendLine("--ERROR: Output state is " + outputState.ToString());
                            resultValueAPC.addValue("outState", ResultState.Error);
                            result.State = ResultState.Error;
                            Error = true;
                        }
                    }
                    resultValueAPC.addValue("outStateStr", outputState.ToString());

                    //check self test date
                    string dateLastSelfTest = string.Empty;
                    // The date and the result are read inside one try, so if either read or the
                    // result parse throws, both fall back: the date to not available and the
                    // result to UNKNOWN.
                    SelfTestResult resultLastSelfTest = SelfTestResult.UNKNOWN;
                    try
                    {
                        dateLastSelfTest = snmp.getSNMPValue(host, _DATE_LAST_SELFTEST, community);
                        resultLastSelfTest = (SelfTestResult)Int32.Parse(snmp.getSNMPValue(host, _RESULT_LAST_SELFTEST, community));
                        log4.Debug("self test date raw " + dateLastSelfTest);
                    }
                    catch (Exception ex)
                    {
                        dateLastSelfTest = "not available";
                        resultLastSelfTest = SelfTestResult.UNKNOWN;
                    }

                    // UNKNOWN only informs; SUCCESS or IN_PROCESS may get a date-age check; any
                    // other result is an error unless ignoreSelfTest is set.
                    if (resultLastSelfTest == SelfTestResult.UNKNOWN)
                    {
                        sb.AppendLine("--INFO: Last self test result is not available");
                        resultValueAPC.addValue("testState", ResultState.Information);
                    }
                    else if (resultLastSelfTest == SelfTestResult.SUCCESS || resultLastSelfTest == SelfTestResult.IN_PROCESS)
                    {
                        sb.AppendLine("--OK: Last self test result is " + resultLastSelfTest.ToString());
                        // With ignoreSelfTest a passed test becomes Information and the raw date
                        // is stored without any age check.
                        if (ignoreSelfTest)
                        {
                            resultValueAPC.addValue("testDate", dateLastSelfTest);
                            resultValueAPC.addValue("testState", ResultState.Information);
                        }
                        else
                        {
                            bool parseResult = false;
                            #region  convert date from UPS
                            // The age check needs a maxSelfTestDateDays other than -1 and a date
                            // that was actually read; otherwise the test counts as OK and the raw
                            // date goes into the report.
                            if (maxSelfTestDateDays != -1 && !dateLastSelfTest.Contains("not available"))
                            {
                                //Immer mehrere Versuche, weil es gibt eben verschiedene Formate im MIB
                                string[] formats = { "M/d/yy", "M/dd/yy", "MM/dd/yy", "M/d/yyyy", "MM/dd/yyyy" };
                                DateTime dateOfTest = new DateTime();
                                try
                                {
                                    log4.Debug("Last Test Date: " + dateLastSelfTest + ", Parsing via format M(M)/d(d)/yy(yy) as defined in PowerNet.MIB");
                                    // Month-first patterns are tried first, so a value whose first
                                    // two fields could both be a month is read month-first; a
                                    // first field above 12 cannot be a month, fails every pattern
                                    // here and is then matched by a day-first pattern.
                                    parseResult = DateTime.TryParseExact(dateLastSelfTest,
                                                                   formats,
                                                                   CultureInfo.InvariantCulture,
                                                                   DateTimeStyles.None,out dateOfTest);
                                    if (!parseResult)
                                    {
                                        log4.Debug("Not successful, inverting test, Last Test Date: " + dateLastSelfTest + ", Parsing via format d(d)/M(M)/yy(yy)");
                                        string[] formats2 = { "d/M/yy", "dd/MM/yy", "d/M/yyyy", "dd/MM/yyyy" };
                                        parseResult = DateTime.TryParseExact(dateLastSelfTest,formats2,
                                               CultureInfo.InvariantCulture,
                                               DateTimeStyles.None,out dateOfTest);
                                        if (!parseResult)
                                        {
                                            log4.Debug("Not successful, trying the simple .NET-Way");
                                            // The last attempt uses culture-dependent
                                            // DateTime.Parse; if it throws, the catch below marks
                                            // the parse as failed.
                                            dateOfTest = DateTime.Parse(dateLastSelfTest);                                            
                                        }
                                    }
                                }
                                catch (Exception _eer)
                                {
                                    log4.Debug("Could not parse date",_eer);
                                    parseResult = false;
                                }
                                if (parseResult)
                                {
                                    // Age is measured from now in fractional days; for example a
                                    // test 10.5 days ago with maxSelfTestDateDays 7 gives
                                    // TotalDays 10.5, which exceeds 7 and is an Error, while 6.2
                                    // days stays OK.
                                    TimeSpan ts = DateTime.Now - dateOfTest;
                                    //Now check
                                    if (ts.TotalDays > maxSelfTestDateDays)
                                    {
                                        resultValueAPC.addValue("testState", ResultState.Error);
                                        // The day count is printed as the full fractional
                                        // TotalDays value together with the raw date text from the
                                        // device.
                                        sb.AppendLine(string.Format("--ERROR: Last self test was {0} days ago ({1})", ts.TotalDays, dateLastSelfTest));
                                        result.State = ResultState.Error;
                                        Error = true;
                                    }
                                    else
                                    {
                                        resultValueAPC.addValue("testState", ResultState.OK);
                                        sb.AppendLine(string.Format("--OK: Last self test was {0} days ago ({1})", ts.TotalDays, dateLastSelfTest));
                                    }
                                    // The stored testDate is rewritten as dd.MM.yyyy whatever
                                    // pattern the device used.
                                    resultValueAPC.addValue("testDate", dateOfTest.ToString("dd.MM.yyyy"));
                                }
                                else
                                {
                                    // An unparseable date keeps the raw text as testDate and is
                                    // flagged with testDateParseErr and an Error testState.
                                    log4.Debug("Datetime could not be parsed - RAW: " + dateLastSelfTest);
                                    resultValueAPC.addValue("testDate", dateLastSelfTest);
                                    resultValueAPC.addValue("testDateParseErr", "1");
                                    resultValueAPC.addValue("testState", ResultState.Error);
                                }
                            }
                            else
                            {
                                resultValueAPC.addValue("testState", ResultState.OK);
                                sb.AppendLine("--INFO: Last self test on " + dateLastSelfTest);
                            }
                            #endregion
                        }
                    }
                    else
                    {
                        // A failed or otherwise unexpected self-test result only informs when
                        // ignoreSelfTest is set; otherwise it fails this group and the overall
                        // result.
                        if (ignoreSelfTest)
                        {
                            sb.AppendLine("--INFO: Last self test result is " + resultLastSelfTest.ToString());
                            resultValueAPC.addValue("testState", ResultState.Information);
                        }
                        else
                        {
                            sb.AppendLine("--ERROR: Last self test result is " + resultLastSelfTest.ToString());
                            resultValueAPC.addValue("testState", ResultState.Error);
                            result.State = ResultState.Error;
                            Error = true;
                        }
                        // In both cases the raw date text, or not available, is printed and stored
                        // as testDate.
                        sb.AppendLine("--INFO: Last self test on " + dateLastSelfTest);
                        resultValueAPC.addValue("testDate", dateLastSelfTest);
                    }
                    // testStateStr is always the enum name of the result, whichever branch above
                    // ran.
                    resultValueAPC.addValue("testStateStr", resultLastSelfTest.ToString());

                    // overallState summarizes only the four checks in this group, through the
                    // Error flag set above.
                    if (Error)
                    {
                        resultValueAPC.addValue("overallState", ResultState.Error);
                    }
                    else
                    {
                        resultValueAPC.addValue("overallState", ResultState.OK);
                    }
                    //Here we put battery and stuff data
                    result.addValue("apcInfo", resultValueAPC);

                    // The temperature check runs for any maxTemp of 0 or more; the -1 from the
                    // shorter overloads skips it. Example: maxTemp 35 and a reading of 38 gives an
                    // Error entry with temp 38 and thresh 35, while 35 itself is still OK.
                    if (maxTemp >= 0)
                    {
                        try
                        {
                            //check temperature
                            int temperature = Int32.Parse(snmp.getSNMPValue(host, _TEMPERATURE, community));
                            sb.AppendLine("");
                            sb.AppendLine("Temperature Check: ");
                            ResultValue rvalue = null;
                            if (temperature > maxTemp)
                            {
                                sb.AppendLine("--ERROR: Temperature: " + temperature + " °C");
                                rvalue = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                            }
                            else
                            {
                                sb.AppendLine("--OK: Temperature: " + temperature + " °C");
                                rvalue = new ResultValue(ResultState.OK);
                            }
                            rvalue.addValue("temp", temperature);
                            rvalue.addValue("thresh", maxTemp);
                            result.addValue("temp", rvalue);
                        }
                        catch (Exception eToParse)
                        {
                            // A failed read or parse here counts as an Error for the whole result,
                            // unlike the informational readings in the next block.
                            log4.Error("APCHealth funcs, execute, temperature", eToParse);
                            result.State = ResultState.Error;
                            sb.AppendLine("Temperature Check could not be performed");
                            result.addValue("tempExErr", new ResultValue(ResultState.Error));
                        }
                    }
                    sb.AppendLine();
                    sb.AppendLine("USV Information");
                    sb.AppendLine("--------------------------------------");
                    #region getValues
                    // All five values are read and parsed before any evaluation, so one failed
                    // read skips the whole perfInfo group and its measurements; the catch only
                    // logs and leaves result.State unchanged.
                    try
                    {
                        ResultValue rvalueUps = new ResultValue(ResultState.Information);
                        bool criticalUpsError = false;

                        int batCap = Int32.Parse(snmp.getSNMPValue(host, _BATTER_CAP, community));
                        int intputVoltage = Int32.Parse(snmp.getSNMPValue(host, _VOLTAGE_AT_INPUT, community));
                        int outputVoltage = Int32.Parse(snmp.getSNMPValue(host, _VOLTAGE_AT_OUTPUT, community));
                        int temper = Int32.Parse(snmp.getSNMPValue(host, _TEMPERATURE, community));
                        int load = Int32.Parse(snmp.getSNMPValue(host, _LOAD, community));

                        #region Capacity
                        // -1 switches the capacity threshold off; otherwise a capacity below
                        // minCapacity is an error, for example 45 % against a minimum of 50 %,
                        // while exactly 50 % is OK.
                        if (minCapacity == -1)
                        {
                            sb.AppendLine("--INFO: Battery Capacity (rem.): " + batCap + " %");
                            rvalueUps.addValue("capState", ResultState.Information);
                        }
                        else if (batCap < minCapacity)
                        {
                            sb.AppendLine("--ERROR: Battery Capacity (rem.): " + batCap + " %");
                            result.State = ResultState.Error;
                            rvalueUps.addValue("capState", ResultState.Error);
                            criticalUpsError = true;
                        }
                        else
                        {
                            sb.AppendLine("--OK: Battery Capacity (rem.): " + batCap + " %");
                            rvalueUps.addValue("capState", ResultState.OK);
                        }
                        #endregion

                        // Input and output voltages are only reported and stored; no threshold
                        // applies to them.
                        sb.AppendLine("--Input Voltage: " + intputVoltage + " V");
                        sb.AppendLine("--Output Voltage: " + outputVoltage + " V");
                        #region OutputLoad
                        // -1 makes the maximum-load check informational; otherwise a load strictly
                        // above maxLoad is an error, so 80 % against a limit of 80 % is still OK.
                        if (maxLoad == -1)
                        {
                            sb.AppendLine("--INFO: OutputLoad: " + load + " %");
                            rvalueUps.addValue("loadState", ResultState.Information);
                        }
                        else if (load > maxLoad)
                        {
                            sb.AppendLine("--ERROR: OutputLoad: " + load + " %");
                            result.State = ResultState.Error;
                            rvalueUps.addValue("loadState", ResultState.Error);
                            criticalUpsError = true;
                        }
                        else
                        {
                            sb.AppendLine("--OK: OutputLoad: " + load + " %");
                            rvalueUps.addValue("loadState", ResultState.OK);
                        }
                        #endregion
                        #region OutputLoad MIN
                        // The minimum-load check mirrors the maximum one: -1 only informs, and a
                        // load strictly below minLoad is an error.
                        if (minLoad == -1)
                        {
                            sb.AppendLine("--INFO: OutputLoad (min): " + load + " %");
                            rvalueUps.addValue("loadStateMin", ResultState.Information);
                        }
                        else if (load < minLoad)
                        {
                            sb.AppendLine("--ERROR: OutputLoad (min): : " + load + " %");
                            result.State = ResultState.Error;
                            rvalueUps.addValue("loadStateMin", ResultState.Error);
                            criticalUpsError = true;
                        }
                        else
                        {
                            sb.AppendLine("--OK: OutputLoad (min): : " + load + " %");
                            rvalueUps.addValue("loadStateMin", ResultState.OK);
                        }
                        #endregion
                        #region OutputLoad both
                        // Combined verdict over both limits: Information only when both are
                        // negative, and a limit takes part here only when above 0. Example:
                        // maxLoad 80, minLoad -1 and load 85 gives Error in both loadState and
                        // loadStateBoth, so the report shows the overload twice.
                        if (minLoad < 0 && maxLoad < 0)
                        {
                            sb.AppendLine("--INFO: OutputLoad: " + load + " %");
                            rvalueUps.addValue("loadStateBoth", ResultState.Information);
                        }
                        else if ((maxLoad > 0 && load > maxLoad) || (minLoad > 0 && load < minLoad))
                        {
                            sb.AppendLine("--ERROR: OutputLoad: " + load + " %");
                            result.State = ResultState.Error;
                            rvalueUps.addValue("loadStateBoth", ResultState.Error);
                            criticalUpsError = true;
                        }
                        else
                        {
                            sb.AppendLine("--OK: OutputLoad: " + load + " %");
                            rvalueUps.addValue("loadStateBoth", ResultState.OK);
                        }
                        #endregion

                        // The temperature read in this block is reported without comparison; the
                        // threshold test happened earlier in its own block.
                        sb.AppendLine("--Temperature: " + temper + " C");

                        rvalueUps.addValue("cap", batCap);
                        rvalueUps.addValue("voltInput", intputVoltage);
                        rvalueUps.addValue("voltOutp", outputVoltage);
                        rvalueUps.addValue("OutputLoad", load);
                        rvalueUps.addValue("temp", temper);

                        // The same five readings are also written to the measurement collection
                        // under fixed text keys, in addition to the perfInfo values.
                        result.MeasurementValues.setValue("Capacity (percent)", batCap);
                        result.MeasurementValues.setValue("Input Voltage(in V)", intputVoltage);
                        result.MeasurementValues.setValue("Output Voltage(in V)", outputVoltage);
                        result.MeasurementValues.setValue("Temperature(in C)", temper);
                        result.MeasurementValues.setValue("Load(percent)", load);

                        #region Runtime
                        try
                        {
                            // Runtime is read as a raw TimeTicks value and turned into whole
                            // minutes from its hours and minutes parts; for example 1 h 25 min 40
                            // s gives 25 + 1 × 60 = 85, the seconds being dropped.
                            TimeTicks ticks = (TimeTicks)snmp.getSNMPValueRAW(host, _RUNTIME_ON_BATTERY, community);
                            int runtme = ticks.ToTimeSpan().Minutes + ticks.ToTimeSpan().Hours * 60;
                            result.MeasurementValues.setValue("Runtime on Battery(minutes)", runtme);
                            // -1 switches the runtime threshold off; a runtime strictly below
                            // minRemBatteryRuntime sets the overall result to Error.
                            if (minRemBatteryRuntime == -1)
                            {
                                rvalueUps.addValue("runtimeState", ResultState.Information);
                            }
                            else if (runtme < minRemBatteryRuntime)
                            {
                                result.State = ResultState.Error;
                                rvalueUps.addValue("runtimeState", ResultState.Error);

                            }
                            else
                            {
                                rvalueUps.addValue("runtimeState", ResultState.OK);
                            }

                            sb.AppendLine("--Runtime on battery: " + runtme + " minutes");
                            rvalueUps.addValue("runtime", runtme);
                        }
                        catch (Exception ex)
                        {
                            // A failed runtime read or cast is logged only; the other perfInfo
                            // values and measurements are still stored.
                            log4.Error("APC USV runtime", ex);
                        }

                        #endregion
                        // criticalUpsError is set by the capacity and load checks of this group
                        // and becomes its overallState.
                        if (criticalUpsError)
                        {
                            rvalueUps.addValue("overallState", ResultState.Error);
                        }
                        else
                        {
                            rvalueUps.addValue("overallState", ResultState.OK);
                        }

                        result.addValue("perfInfo", rvalueUps);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("APC ups health, funcs, just info values", ex);
                    }
                    #endregion
                    #region environment check
                    try
                    {
                        // Set on the shared SNMP instance before both table queries and left that
                        // way for the rest of the call.
                        snmp.RetryOnEmptyTableResult = false;
                        sb.AppendLine();
                        sb.AppendLine("Environmental Information");
                        sb.AppendLine("--------------------------------------");
                        bool envFound = false;
                        // The older environmental table is tried first; when it returns rows, only
                        // those are reported and the newer table is not read.
                        Variable[,] tabl = snmp.getSNMPTable(host, _ENVIRONMENTAL_TABLE, community);
                        int entries = tabl.GetLength(0);
                        if (entries > 0)
                        {
                            //Older UPS and one environmental, latest MIB 1.2.37
                            for (int i = 0; i < entries; i++)
                            {
                                ResultValue resultValuePower = new ResultValue(ResultState.Information);
                                // Columns are read by their 1-based constant minus one, and every
                                // cell is kept as text so non-numeric readings still reach the
                                // report and the result values.
                                String name = tabl[i, _NAME - 1].Data.ToString();
                                String state = tabl[i, _STATE - 1].Data.ToString();
                                String currentTemp = tabl[i, _CURRENT_TEMP - 1].Data.ToString();
                                String tempUnit = tabl[i, _TEMP_UNITS - 1].Data.ToString();
                                String currentHumid = tabl[i, _CURRENT_HUMID - 1].Data.ToString();
                                String probeLoc = tabl[i, _PROBE_LOCATION - 1].Data.ToString();
                                String unitString = " °C";
                                // A unit code of 2 is shown as Fahrenheit and anything else as °C;
                                // a state of 1 is shown as disconnected and every other value as
                                // connected.
                                if (tempUnit.Equals("2"))
                                {
                                    unitString = " F";
                                }
                                String conString = "connected";
                                if (state.Equals("1"))
                                {
                                    //disconnected
                                    conString = "disconnected";
                                }
                                sb.AppendLine("---Sensor " + name + " (" + probeLoc + ", state " + conString + ")");
                                sb.AppendLine("--------- Temperature: " + currentTemp + " " + unitString);
                                sb.AppendLine("--------- Humidity: " + currentHumid);
                                resultValuePower.addValue("name", name);
                                resultValuePower.addValue("conState", conString);
                                resultValuePower.addValue("currentTemp", currentTemp);
                                resultValuePower.addValue("tempUnit", tempUnit);
                                resultValuePower.addValue("currentHumid", currentHumid);
                                resultValuePower.addValue("probeLoc", probeLoc);
                                try
                                {
                                    // The measurement key embeds the raw unit code, so a probe
                                    // named P1 with unit code 1 gives the key Temperature 1 (P1);
                                    // a non-integer reading throws and is ignored, and that probe
                                    // simply gets no measurement.
                                    result.MeasurementValues.setValue("Temperature " + tempUnit + " (" + name + ")", Int32.Parse(currentTemp));
                                    result.MeasurementValues.setValue("Humidity % (" + name + ")", Int32.Parse(currentHumid));
                                }
                                catch
                                {

                                }
                                // Every sensor is added under the same key envInfo, one call per
                                // row.
                                result.addValue("envInfo", resultValuePower);
                                envFound = true;
                            }
                        }
                        else
                        {
                            // The newer table is only read when the older one came back with no
                            // rows.
                            tabl = snmp.getSNMPTable(host, _NEW_ENVIRONMENTAL_TABLE, community);
                            try
                            {
                                // The sensor count prefers the device's own count scalar and falls
                                // back to the number of returned rows; if the count exceeds the
                                // rows, indexing throws and the catch below adds noEnvironment.
                                entries = Int32.Parse(snmp.getSNMPValue(host, _AMOUNT_OF_NEW_ENTRIES, community));
                            }
                            catch
                            {
                                entries = tabl.GetLength(0);
                            }
                            for (int i = 0; i < entries; i++)
                            {                                
                                String name = tabl[i, _NEW_NAME - 1].Data.ToString();
                                String comState = tabl[i, _NEW_COMM_STATE - 1].Data.ToString();
                                String currentTemp = tabl[i, _NEW_TEMP_C - 1].Data.ToString();
                                String currentHumid = tabl[i, _NEW_HUM - 1].Data.ToString();
                                String probeLoc = tabl[i, _NEW_LOCATION - 1].Data.ToString();
                                String alarmState = tabl[i, _NEW_ALARM - 1].Data.ToString();
                                String conString = "unknown";
                                String alarmString = "unknown";
                                bool detectedLoss = false;
                                bool detectedAlarm = false;
                                // Codes are tested with Contains in the order 1, 2, 3, so the
                                // first listed digit found wins; only code 3 counts as a
                                // communication loss, and any other text stays unknown.
                                if (comState.Contains("1"))
                                {
                                    conString = "not installed";
                                }
                                else if (comState.Contains("2"))
                                {
                                    conString = "OK";
                                }
                                else if (comState.Contains("3"))
                                {
                                    conString = "Comms lost";
                                    detectedLoss = true;
                                }

                                // Alarm codes 2 and 3 count as an alarm, 1 and 4 do not, and any
                                // other text stays unknown without raising anything.
                                if(alarmState.Contains("1")){
                                    alarmString = "normal";
                                }
                                else if(alarmState.Contains("2")){
                                    alarmString = "warning";
                                    detectedAlarm = true;
                                }
                                else if (alarmState.Contains("3"))
                                {
                                    alarmString = "critical";
                                    detectedAlarm = true;
                                }
                                else if (alarmState.Contains("4"))
                                {
                                    alarmString = "not applicable";
                                }
                                sb.AppendLine("---Sensor " + name + " (" + probeLoc + ", state " + conString + ", alarmstate " + alarmString + ")");
                                sb.AppendLine("--------- Temperature: " + currentTemp + " °C");
                                sb.AppendLine("--------- Humidity: " + currentHumid);
                                ResultValue resultValuePower;
                                ResultState alarmStateEnv = ResultState.Information;
                                ResultState conLossEnv = ResultState.Information;
                                // Only with alertEnvironmental does a lost sensor or an alarm give
                                // the entry and the overall result an Error state; without it the
                                // entry and both sub-states stay Information.
                                if (alertEnvironmental)
                                {
                                    if (detectedLoss || detectedAlarm)
                                    {
                                        resultValuePower = new ResultValue(ResultState.Error);
                                        result.State = ResultState.Error;
                                    }
                                    else
                                    {
                                        resultValuePower = new ResultValue(ResultState.OK);
                                    }
                                    if (detectedLoss)
                                    {
                                        // The two sub-states are tracked separately, so a sensor
                                        // can show a connection loss without an alarm, or the
                                        // reverse.
                                        conLossEnv = ResultState.Error;
                                    }
                                    else
                                    {
                                        conLossEnv = ResultState.OK;
                                    }
                                    if (detectedAlarm)
                                    {
                                        alarmStateEnv = ResultState.Error;
                                    }
                                    else
                                    {
                                        alarmStateEnv = ResultState.OK;
                                    }
                                }
                                else
                                {
                                    resultValuePower = new ResultValue(ResultState.Information);
                                }
                                resultValuePower.addValue("name", name);
                                resultValuePower.addValue("conState", conString);
                                resultValuePower.addValue("currentTemp", currentTemp);
                                resultValuePower.addValue("currentHumid", currentHumid);
                                resultValuePower.addValue("probeLoc", probeLoc);
                                resultValuePower.addValue("alarmState", alarmString);
                                resultValuePower.addValue("alarmStateCrit", alarmStateEnv);
                                resultValuePower.addValue("conLossState", conLossEnv);                              
                                try
                                {
                                    // Temperature keys always say °C because the Celsius column is
                                    // read; readings that are not integers are skipped without a
                                    // measurement.
                                    result.MeasurementValues.setValue("Temperature °C (" + name + ")", Int32.Parse(currentTemp));
                                    result.MeasurementValues.setValue("Humidity % (" + name + ")", Int32.Parse(currentHumid));
                                }
                                catch
                                {

                                }
                                // Every sensor of the newer table is added under the same key
                                // envInfoNew, one call per row.
                                result.addValue("envInfoNew", resultValuePower);
                                envFound = true;
                            }
                        }
                        // noEnvironment records, as Information, that neither table produced a
                        // sensor.
                        if (!envFound)
                        {
                            result.addValue("noEnvironment", new ResultValue(ResultState.Information));
                            sb.AppendLine("---No environment probes found to list!");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in either table read also adds noEnvironment as
                        // Information and leaves result.State alone; entries already added for
                        // earlier sensors remain in the result.
                        result.addValue("noEnvironment", new ResultValue(ResultState.Information));
                        log4.Debug("No environmental information available.", ex);
                    }
                    #endregion environment check

                    #region ups array item check
                    String stateArray = string.Empty;
                    try
                    {
                        // The basic state arrives as a text string of flag characters; a failed
                        // read leaves it empty, which skips the scan below.
                        stateArray = snmp.getSNMPValue(host, _BASICSTATE_ARRAY, community);
                    }
                    catch
                    {
                        log4.Debug("State Array not available");
                        stateArray = string.Empty;
                    }
                    // A nosuchinstance reply, matched without regard to case, is treated the same
                    // as no data.
                    if(!String.IsNullOrEmpty(stateArray) && !stateArray.ToLower().Contains("nosuchinstance")){
                        int index = 1;
                        List<ResultValue> errors = new List<ResultValue>();
                        // Character i-1 maps to ArrayConditions key index, so the first character
                        // is key 1; for example a 1 in the fifth position looks up key 5, Replace
                        // Battery, which is an alert and is collected, while a 1 in the fourth, On
                        // Line, is only logged. Characters other than 1 are skipped.
                        for (int i = 1; i < stateArray.Length+1; i++)
                        {
                            char c = stateArray[i-1];
                            if (c.Equals('1'))
                            {
                                if (ArrayConditions[index].errorCase)
                                {
                                    log4.Debug("Alert " + ArrayConditions[index].description + " detected");
                                    ResultValue resEntry = new ResultValue(ResultState.Information);
                                    resEntry.addValue("desc", ArrayConditions[index].description);                                    
                                    errors.Add(resEntry);
                                }
                                else
                                {
                                    log4.Debug("NON-Alert " + ArrayConditions[index].description + " detected");
                                }
                            }
                            index++;
                        }
                        // Collected alerts are attached as Information items together with their
                        // count; they do not change result.State.
                        if (errors.Count > 0)
                        {
                            ResultValue stateArrayTotalList = new ResultValue(ResultState.Information);
                            errors.ForEach(item => { stateArrayTotalList.addValue("items",item); });
                            stateArrayTotalList.addValue("stateCnt", errors.Count);
                            result.addValue("stateArrayErrs", stateArrayTotalList);
                        }
                    }
                    #endregion ups array item check

                }
                catch (Exception ex)
                {
                    log4.Error("APCHealth funcs, execute", ex);
                    result.State = ResultState.Error;
                    sb.AppendLine("Could not execute APC UPS health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }
            // The report text is stored on every path, including setup failures, and the same
            // result object that was passed in is returned.
            result.Message = sb.ToString();

            return result;
        }

        /// <summary>
        /// Keyed by the 1-based position in the basic state string; the second constructor argument
        /// is read back as errorCase, which decides whether a set flag is collected as an alert. A
        /// string longer than 64 characters reaches a missing key, throws, and lands in the outer
        /// catch as unknownErr.
        /// </summary>
        public Dictionary<int, APCBaseState> ArrayConditions = new Dictionary<int, APCBaseState>()
        {
            {1, new APCBaseState("Abnormal Condition Present",false)},
            {2, new APCBaseState("On Battery",false)},
            {3, new APCBaseState("Low Battery",false)},
            {4, new APCBaseState("On Line",false)},
            {5, new APCBaseState("Replace Battery",true)},
            {6, new APCBaseState("Serial Communication Established",false)},
            {7, new APCBaseState("AVR Boost Active",false)},
            {8, new APCBaseState("AVR Trim Active",false)},
            {9, new APCBaseState("Overload",false)},
            {10, new APCBaseState("Runtime Calibration",false)},
            {11, new APCBaseState("Batteries Discharged",true)},
            {12, new APCBaseState("Manual Bypass",false)},
            {13, new APCBaseState("Software Bypass",false)},
            {14, new APCBaseState("Bypass due to Internal Fault",false)},
            {15, new APCBaseState("Bypass due to Supply Failure",false)},
            {16, new APCBaseState("Bypass due to Fan Failure",false)},
            {17, new APCBaseState("Sleeping on Timer",false)},
            {18, new APCBaseState("Sleeping until Utility Power Returns",false)},
            {19, new APCBaseState("UPS On",false)},
            {20, new APCBaseState("Rebooting",false)},
            {21, new APCBaseState("Battery Communication Lost",true)},
            {22, new APCBaseState("Graceful Shutdown Initiated",false)},
            {23, new APCBaseState("Smart Boost/Trim Fault",false)},
            {24, new APCBaseState("Bad Output Voltage",false)},
            {25, new APCBaseState("Battery Charger Failure",true)},
            {26, new APCBaseState("High Battery Temperature",false)},
            {27, new APCBaseState("Warning Battery Temperature",true)},
            {28, new APCBaseState("Critical Battery Temperature",true)},
            {29, new APCBaseState("Self Test in Progress",false)},
            {30, new APCBaseState("Low Battery while on Battery",false)},
            {31, new APCBaseState("Shutdown from Upstream Device",false)},
            {32, new APCBaseState("Shutdown from Downstream Device",false)},
            {33, new APCBaseState("No Batteries Attached",true)},
            {34, new APCBaseState("Synchronized Command Active",false)},
            {35, new APCBaseState("Synchronized Sleep Active",false)},
            {36, new APCBaseState("Synchronized Reboot Active",false)},
            {37, new APCBaseState("Inverter DC Imbalance",false)},
            {38, new APCBaseState("Transfer Relay Failure",false)},
            {39, new APCBaseState("Shutdown / Unable to Transfer",false)},
            {40, new APCBaseState("Low Battery Shutdown",false)},
            {41, new APCBaseState("Fan Failure",true)},
            {42, new APCBaseState("Main Relay Failure",false)},
            {43, new APCBaseState("Bypass Relay Failure",false)},
            {44, new APCBaseState("Temporary Bypass",false)},
            {45, new APCBaseState("High Internal Temperature",true)},
            {46, new APCBaseState("Battery Temp Sensor Fault",false)},
            {47, new APCBaseState("Input Out of Range for Bypass",false)},
            {48, new APCBaseState("DC Bus Overvoltage",false)},
            {49, new APCBaseState("PFC Failure",false)},
            {50, new APCBaseState("Critical Hardware Fault",true)},
            {51, new APCBaseState("Green / ECO Mode",false)},
            {52, new APCBaseState("Hot Standby",false)},
            {53, new APCBaseState("Emergency Power Off (EPO)",true)},
            {54, new APCBaseState("Load Alarm Violation",false)},
            {55, new APCBaseState("Bypass Phase Fault",false)},
            {56, new APCBaseState("Internal Communication Failure",true)},
            {57, new APCBaseState("Unused",false)},
            {58, new APCBaseState("Unused",false)},
            {59, new APCBaseState("Unused",false)},
            {60, new APCBaseState("Unused",false)},
            {61, new APCBaseState("Unused",false)},
            {62, new APCBaseState("Unused",false)},
            {63, new APCBaseState("Unused",false)},
            {64, new APCBaseState("Unused",false)}
        };
    }
}
