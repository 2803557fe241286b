/*
 * Runs a health check on an uninterruptible power supply over SNMP and returns the outcome as a
 * Result. UnitUSVAgent.execute reads the agent parameters, fills in defaults and passes them, with
 * a fresh Result, to UnitUSVFuncs.getUnitUSVInfo. That method checks reachability first by ping
 * and then by an SNMP probe, retrying each once after ten seconds. Only while the result is still
 * Ok does it read identity, battery and self-test values from the RFC-1628 UPS MIB. Each section
 * adds its own named ResultValue, may raise the state to Critical, and appends lines to a text
 * report that becomes the result message.
 */
using System;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using log4net;
using QuaneVex.Agent.Common;
using SnmpWrapper = QuaneVex.Agent.Common.SnmpWrapper;
using System.Net;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.UnitUSVAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("UnitUSVAgent", "6D318A55-446A-4373-8291-D6F2E3B1CAAF", true, Author = "Max Sample", Version = "1.0.511.0", CreateDate = "10.05.2017", Category = "Network")]
    public class UnitUSVAgent: GenericAgent
    {
        /// <summary>
        /// Shared by every agent instance; exceptions from execute and its callee are logged here.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(UnitUSVAgent));
        /// <summary>
        /// One helper per agent; the helper keeps no fields between calls, so reusing it across
        /// runs carries no state over.
        /// </summary>
        UnitUSVFuncs funcs = new UnitUSVFuncs();
        public UnitUSVAgent()
        {
        }

        /// <summary>
        /// Entry point for one check. It always returns a Result: a missing ip gives
        /// ParameterMissing at once, and otherwise the result carries a trailing "summary" value
        /// that copies whatever overall state the check ended with.
        /// </summary>
        public override Result execute()
        {
            Result result = new QuaneVex.DataTypes.Agents.Result("main", 100, Guid);

            // Without an ip nothing can be queried, so the result is returned early with no
            // summary value.
            if (no_arguments())
            {
                result.State = ResultState.ParameterMissing;
                return result;
            }

            try
            {
                // Defaults used when a parameter is absent or empty: community "public", self-test
                // evaluated, 30 as the temperature limit and SNMP version 2.
                string ip = string.Empty;
                string community = "public";
                bool ignoreSelftest = false;
                int maxTemp = 30;
                int snmpVersion = 2;

                ip = base.Parameter["ip"];

                if (!base.isParameterEmpty("community"))
                    community = base.Parameter["community"];
                // TryParse writes the type's default into the out variable when parsing fails, so
                // a present but malformed value does not keep the default above. A bad
                // ignoreSelftest becomes false, and a bad maxTemperature or snmpVersion becomes 0;
                // with a limit of 0, any battery temperature above zero is treated as too high.
                if (!base.isParameterEmpty("ignoreSelftest"))
                    bool.TryParse(base.Parameter["ignoreSelftest"], out ignoreSelftest);
                if (!base.isParameterEmpty("maxTemperature"))
                    int.TryParse(base.Parameter["maxTemperature"], out maxTemp);
                if (!base.isParameterEmpty("snmpVersion"))
                    int.TryParse(base.Parameter["snmpVersion"], out snmpVersion);

                // getUnitUSVInfo fills the Result it is given and hands back that same object, so
                // state set here is what the summary below copies.
                result = funcs.getUnitUSVInfo(ip, community, ignoreSelftest, maxTemp, snmpVersion, result);

            }
            catch (Exception ex)
            {
                // Reached only for failures outside getUnitUSVInfo's own handlers, for example
                // reading the parameters; the run is marked Critical with an unknownErr value.
                log4.Error(" UnitUSVAgent exec, in execute", ex);
                result.State = ResultState.Critical;
                result.Message = "No Unit UPS check could be made. Initialisation failed!";
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }

            // Added on every path past the parameter check, so callers can read one overall state
            // under the key "summary".
            ResultValue rv = new ResultValue(result.State);
            result.addValue("summary", rv);

            return result;
        }

        /// <summary>
        /// True when the ip parameter is empty; ip is the only parameter the check cannot default.
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("ip");
        }
        
    }

    public class UnitUSVFuncs
    {
        /// <summary>
        /// Logs under the UnitUSVAgent type, so entries from both classes share one logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(UnitUSVAgent));

        /*
        #MIB RFC-1628
        */

        //System group
        /*
        -- the System group defines objects which are common to all
        -- types of network management systems.  The System group is
        -- mandatory for all UPS agents.  If an agent implements the UPS
        -- MIB, then it must implement the System group.
        */
        private const string MANUFACTURER = ".1.3.6.1.2.1.33.1.1.1.0";
        /// <summary>
        /// Identification objects; their values are shown verbatim in the report and copied into
        /// the baseInfo value.
        /// </summary>
        private const string UPS_IDENT_MODEL = ".1.3.6.1.2.1.33.1.1.2.0";
        private const string UPS_SOFTWARE_VERSION = ".1.3.6.1.2.1.33.1.1.3.0";
        private const string UPS_AGENT_VERSION = ".1.3.6.1.2.1.33.1.1.4.0";
        /// <summary>
        /// This is the MIB-II sysUpTime object rather than a UPS MIB object; it is normally a
        /// timeticks value in hundredths of a second, which is how the parsing below reads a bare
        /// number.
        /// </summary>
        private const string UPS_UPTIME = ".1.3.6.1.2.1.1.3.0";

        //Battery group
        private const string BATTERY_STATUS = ".1.3.6.1.2.1.33.1.2.1.0";                                 // ### MIB: upsBatteryStatus.0
        /// <summary>
        /// Battery readings are all parsed as integers further down; any non-numeric reply aborts
        /// the whole battery section.
        /// </summary>
        private const string SECONDS_ON_BATTERY = ".1.3.6.1.2.1.33.1.2.2.0";                             // ### MIB: upsSecondsOnBattery.0
        private const string ESTIMATE_MINUTES_REMAIN = ".1.3.6.1.2.1.33.1.2.3.0";                        // ### MIB: upsEstimatedMinutesRemaining.0
        private const string ESTIMATE_CHARGE_REMAIN = ".1.3.6.1.2.1.33.1.2.4.0";                         // ### MIB: upsEstimatedChargeRemaining.0
        private const string BATTERY_VOLTAGE = ".1.3.6.1.2.1.33.1.2.5.0";                                // ### MIB: upsBatteryVoltage.0
        private const string BATTERY_MANDATORY = ".1.3.6.1.2.1.33.1.2.6.0";                                // ### MIB: upsBatteryMandatory.0
        private const string BATTERY_TEMPERATURE = ".1.3.6.1.2.1.33.1.2.7.0";

        //Input group
        private const string INPUT_LINE_BADS = ".1.3.6.1.2.1.33.1.3.1.0";
        private const string INPUT_NUM_LINES = ".1.3.6.1.2.1.33.1.3.2.0";

        private const string INPUT_TABLE = ".1.3.6.1.2.1.33.1.3.3";
        private const int INPUT_FREQUENCY = 2;                                         //.2.x
        private const int INPUT_VOLTAGE = 3;                                           //.3.x
        private const int INPUT_MANDATORY = 4;                                         //.4.x
        private const int INPUT_TRUE_POWER = 5;                                        //.5.x

        //Output group
        private const string OUTPUT_SOURCE = ".1.3.6.1.2.1.33.1.4.1.0";
        private const string OUTPUT_FREQUENCY = ".1.3.6.1.2.1.33.1.4.2.0";
        private const string OUTPUT_NUM_LINES = ".1.3.6.1.2.1.33.1.4.3.0";

        private const string OUTPUT_TABLE = ".1.3.6.1.2.1.33.1.4.4";
        private const int OUTPUT_VOLTAGE = 2;                                          //.2.x
        private const int OUTPUT_MANDATORY = 3;                                        //.3.x
        private const int OUTPUT_POWER = 4;                                            //.4.x
        private const int OUTPUT_PERCENT_LOAD = 5;                                     //.5.x

        //Selftest group
        private const string SELFTEST_SUMMARY = ".1.3.6.1.2.1.33.1.7.3.0";
        private const string SELFTEST_DETAIL = ".1.3.6.1.2.1.33.1.7.4.0";               //not really available?
        private const string SELFTEST_STARTTIME = ".1.3.6.1.2.1.33.1.7.5.0";
        private const string SELFTEST_ELAPSED = ".1.3.6.1.2.1.33.1.7.6.0";

        /// <summary>
        /// Numbers match the codes the device returns for upsBatteryStatus; the raw reply is cast
        /// straight to this enum, so only Normal (2) counts as healthy.
        /// </summary>
        public enum BatteryState
        {
            Unknown = 1,
            Normal = 2,
            Low = 3,
            Depleted = 4
        }

        /// <summary>
        /// Numbers match the codes the device returns for the self-test result. An integer outside
        /// 1 to 6 still casts without error and then lands in the failing branch of the self-test
        /// check.
        /// </summary>
        public enum SelfTestState 
        {
            donePass = 1,
            doneWarning = 2,
            doneError = 3,
            aborted = 4,
            inProgress = 5,
            noTestsInitiated = 6
        }


        /// <summary>
        /// Overload that fixes the SNMP version at 2.
        /// </summary>
        public Result getUnitUSVInfo(string ip, string community, bool ignoreSelfTest, int maxTemp, Result result)
        {
            return getUnitUSVInfo(ip, community, ignoreSelfTest, maxTemp, 2, result);
        }

        /// <summary>
        /// Builds the report in sb while updating result in place. Each section has its own
        /// try/catch, so a failure in one is reported and marks the result Critical while the later
        /// sections still run. The returned object is the one passed in.
        /// </summary>
        public Result getUnitUSVInfo(string ip, string community, bool ignoreSelfTest, int maxTemp, int snmpVersion, Result result)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            IPAddress deviceIP = null;
            SnmpWrapper.SNMP snmp = new SnmpWrapper.SNMP(snmpVersion);
            TimeSpan deviceTimeTicks;
            long deviceTimeRAW = 0;

            // Measurement values are written in the battery section, so a container is created
            // when the caller passed none.
            if (result.MeasurementValues == null)
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Wert);

            sb.AppendLine("Unit UPS Health");
            sb.AppendLine("-----------------------------");

            //try to reach the device
            try
            {
                // Host names are resolved here, and the resolved address is used for every later
                // getSNMPValue call. isPossible, however, is given the original ip string.
                deviceIP = SnmpWrapper.SNMP.getIPFromHostName(ip);
                snmp.Timeout = 50000;
                
                // A single failed ping is not trusted; after ten seconds a second ping decides,
                // and only two failures mark the device offline and Critical.
                if (!snmp.isDeviceOnline(deviceIP))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(deviceIP))
                    {
                        sb.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }

                // The SNMP probe runs only while the state is still Ok, so an offline device skips
                // it. It too is retried once after ten seconds before the result is failed.
                if ((result.State == ResultState.Ok) && !snmp.isPossible(ip, community))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        sb.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }
            }
            catch (Exception ex)
            {
                // Resolution or probe errors end up here; the state becomes Critical, so the data
                // section below is skipped entirely.
                log4.Error(" UnitUSVAgent exec, in funcs, snmp-checks", ex);
                result.State = ResultState.Critical;
                result.Message = "No UnitUPS check could be made. Initialisation failed!";
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }

            //*** Now: get data and check *******************
            if (result.State == ResultState.Ok)
            {
                // Outer guard for anything the inner section handlers do not catch.
                try
                {
                    //base informations
                    sb.AppendLine("Model information");
                    sb.AppendLine("-----------------");

                    try
                    {
                        // All five reads share one try block, so if any one of them throws, none
                        // of the identity values is reported and baseInfoErr is added instead.
                        string manufacturer = snmp.getSNMPValue(deviceIP, MANUFACTURER, community);
                        string model = snmp.getSNMPValue(deviceIP, UPS_IDENT_MODEL, community);
                        string version = snmp.getSNMPValue(deviceIP, UPS_SOFTWARE_VERSION, community);
                        string agentVer = snmp.getSNMPValue(deviceIP, UPS_AGENT_VERSION, community);
                        string deviceTime = snmp.getSNMPValue(deviceIP, UPS_UPTIME, community);

                        try
                        {
                            log4.Debug("Parsing "+ deviceTime+" to long");
                            // Uptime can arrive either as a bare number or as a formatted time
                            // span. The number is tried first and read as hundredths of a
                            // second. If both fail, TimeSpan.MinValue is used, and the self-test
                            // age below is then computed from a raw value of 0.
                            deviceTimeRAW = checked(Int64.Parse(deviceTime) * 100000);
                            // Example: a reply of 360000 hundredths gives 36,000,000,000 ticks,
                            // that is one hour. The checked multiply turns an oversized number
                            // into an exception, which then falls through to the TimeSpan parsing.
                            deviceTimeTicks = new TimeSpan(deviceTimeRAW);
                        }
                        catch
                        {
                            try
                            {
                                log4.Debug("Parsing " + deviceTime + " to usable timespan");
                                deviceTimeTicks = TimeSpan.Parse(deviceTime);
                                // deviceTimeRAW is kept in ticks here as well, because the
                                // self-test start time below is subtracted from it in the same
                                // unit.
                                deviceTimeRAW = deviceTimeTicks.Ticks;
                            }
                            catch (Exception)
                            {
                                log4.Debug("Could not parse uptime to timespan: "+deviceTime);
                                // deviceTimeRAW stays 0 on this path.
                                deviceTimeTicks = TimeSpan.MinValue;
                            }
                        }

                        

                        sb.AppendLine("--Manufacturer: " + manufacturer);
                        sb.AppendLine("--Modelname:" + model);
                        sb.AppendLine("--Versions: Software: " + version + ", Agent: " + agentVer);
                        // The uptime line is only written when the span is under 116000 days.
                        if(deviceTimeTicks.TotalDays < 116000)
                            sb.AppendLine("--Uptime: " + deviceTimeTicks.Days.ToString() + " days, " + deviceTimeTicks.Hours.ToString() + " hours, " + deviceTimeTicks.Minutes.ToString() + " minutes");
                        // The stored uptime holds only days and hours, while the report line above
                        // also includes minutes.
                        string ut = deviceTimeTicks.Days.ToString() + " days, " + deviceTimeTicks.Hours.ToString() + " hours";

                        ResultValue rv = new ResultValue(ResultState.Info);
                        rv.addValue("manufacturer", manufacturer);
                        rv.addValue("modelname", model);
                        rv.addValue("softVers", version);
                        rv.addValue("agentVers", agentVer);
                        rv.addValue("uptime", ut);
                        result.addValue("baseInfo", rv);
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine("Error in model information: " + ex.Message);
                        result.State = ResultState.Critical;
                        result.addValue("baseInfoErr", new ResultValue(ResultState.Critical));
                    }

                    sb.AppendLine("");
                    sb.AppendLine("Status overview");
                    sb.AppendLine("-----------------");

                    try
                    {
                        // All seven battery objects are fetched before any parsing, so a read
                        // failure on any one of them skips the whole section.
                        string batStateRAW = snmp.getSNMPValue(deviceIP, BATTERY_STATUS, community);
                        string secOnBatRAW = snmp.getSNMPValue(deviceIP, SECONDS_ON_BATTERY, community);
                        string estMinRAW = snmp.getSNMPValue(deviceIP, ESTIMATE_MINUTES_REMAIN, community);
                        string estPercRAW = snmp.getSNMPValue(deviceIP, ESTIMATE_CHARGE_REMAIN, community);
                        string batVoltRAW = snmp.getSNMPValue(deviceIP, BATTERY_VOLTAGE, community);
                        string batMandRAW = snmp.getSNMPValue(deviceIP, BATTERY_MANDATORY, community);
                        string batTempRAW = snmp.getSNMPValue(deviceIP, BATTERY_TEMPERATURE, community);

                        BatteryState bat = BatteryState.Unknown;
                        int batPerc = 0;
                        int batTemp = 0;
                        int batSec = 0;
                        int batEstMin = 0;
                        double batVolt = 0;
                        int batMan = 0;
                        bool hasError = false;
                        ResultState batStrResState = ResultState.Ok;

                        
                        // The state code is cast without range checks; any code other than 2 is
                        // reported as an error below, printing the enum name or, for unlisted
                        // codes, the bare number.
                        bat = (BatteryState)int.Parse(batStateRAW);
                        batPerc = int.Parse(estPercRAW);
                        batTemp = int.Parse(batTempRAW);
                        batSec = int.Parse(secOnBatRAW);
                        batEstMin = int.Parse(estMinRAW);
                        // The voltage is parsed as an integer and only becomes fractional through
                        // the division by 10 further down.
                        batVolt = int.Parse(batVoltRAW);
                        batMan = int.Parse(batMandRAW);

                        log4.Debug("Raws: |State | Load | Temp | Seconds | Est.Min | batVolt | batMandatory");
                        log4.Debug("      |" + batStateRAW + "|" + estPercRAW + "|" + batTempRAW + "|" + secOnBatRAW + "|" + estMinRAW + "|" + batVoltRAW + "|" + batMandRAW);

                        //calc
                        if (bat == BatteryState.Normal)
                            sb.AppendLine("--OK: Battery state: " + bat.ToString());
                        else
                        {
                            sb.AppendLine("--Error: Battery state: " + bat.ToString());
                            result.State = ResultState.Critical;
                            batStrResState = ResultState.Critical;
                            hasError = true;
                        }

                        // This only flags the report line and hasError; the separate check further
                        // down also stores batTempState and raises the result state.
                        if (batTemp > maxTemp)
                        {
                            hasError = true;
                            sb.AppendLine("--ERROR: Temperature: " + batTemp.ToString() + "°C");
                        }
                        else
                            sb.AppendLine("--OK: Temperature: " + batTemp.ToString() + "°C");

                        sb.AppendLine("--Batteryload (%): " + batPerc.ToString());

                        // A positive value means the device is running on battery, so zero prints
                        // nothing.
                        if (batSec > 0)
                            sb.AppendLine("--Battery Mode: " + batSec.ToString() + " seconds left");

                        // Negative estimates are left out of the report; the stored value shows
                        // "-/-" for them.
                        if (batEstMin >= 0)
                            sb.AppendLine("--Battery depletion in: " + batEstMin.ToString() + " minutes");

                        // The raw voltage is in tenths of a volt: a reply of 273 is shown as
                        // 27.3V.
                        batVolt = batVolt / 10;
                        sb.AppendLine("--Battery Voltage: " + batVolt.ToString() + "V");

                        if (batMan >= 0)
                            sb.AppendLine("--Battery is mandatory (" + batMan.ToString() + ")");
                        else
                            sb.AppendLine("--Battery is not mandatory (" + batMan.ToString() + ")");

                        //calc complete, add sums

                        ResultValue rv;

                        // hasError combines a non-Normal battery state and an over-limit
                        // temperature; either one makes the whole batPerf value Critical.
                        if (hasError)
                        {
                            result.State = ResultState.Critical;
                            rv = new ResultValue(ResultState.Critical);
                        }
                        else
                            rv = new ResultValue(ResultState.Ok);

                        //more and better infos:
                        rv.addValue("batStatStr", bat.ToString());
                        // batStat reflects only the battery state, unlike the batPerf value's own
                        // state, which also covers temperature.
                        rv.addValue("batStat", batStrResState);
                        rv.addValue("batPerc", batPerc.ToString());
                        rv.addValue("batTemp", batTemp);

                        if (batTemp > maxTemp)
                        {
                            result.State = ResultState.Critical;
                            rv.addValue("batTempState", ResultState.Critical);
                        }
                        else
                            rv.addValue("batTempState", ResultState.Ok);

                        rv.addValue("batSec", batSec);

                        if (batEstMin >= 0)
                            rv.addValue("batEstMin", batEstMin);
                        else
                            rv.addValue("batEstMin", "-/-");
                        
                        // Stored under the key "vatVolt" in volts after the division by 10;
                        // consumers of the result read it by that exact key.
                        rv.addValue("vatVolt", batVolt);
                        rv.addValue("batMan", batMan);
                        
                        result.addValue("batPerf", rv);


                        result.MeasurementValues.setValue("Percentage Load", (double)batPerc);
                        // Temperature is recorded together with maxTemp, so the limit travels with
                        // the measurement.
                        result.MeasurementValues.setValue("Temperature", (double)batTemp, (double)maxTemp);
                        result.MeasurementValues.setValue("Seconds on Battery", (double)batSec);
                        // A negative estimate is still recorded here as its raw number, even
                        // though the stored batEstMin shows "-/-".
                        result.MeasurementValues.setValue("Estimate Minutes left", (double)batEstMin);
                    }
                    catch (Exception ex)
                    {
                        // Any parse or read failure in the battery section lands here, so batPerf
                        // and the measurements are not added for this run.
                        sb.AppendLine("Error in status overview: " + ex.Message);
                        result.State = ResultState.Critical;
                        log4.Debug("Error in status", ex);
                        result.addValue("batErr", new ResultValue(ResultState.Critical));
                    }

                    //selftest
                    if (!ignoreSelfTest)
                    {
                        sb.AppendLine("");
                        sb.AppendLine("Selftest overview");
                        sb.AppendLine("-----------------");

                        try
                        {
                            ResultValue rv;

                            SelfTestState str = (SelfTestState)int.Parse(snmp.getSNMPValue(deviceIP, SELFTEST_SUMMARY, community));

                            // noTestsInitiated is only informational and adds noSelfTest without
                            // changing the state. donePass and inProgress count as Ok, and every
                            // other code, including doneWarning, makes the result Critical.
                            if (str != SelfTestState.noTestsInitiated)
                            {
                                if ((str == SelfTestState.donePass) || (str == SelfTestState.inProgress))
                                {
                                    sb.AppendLine("--OK: Selftestresult: " + str.ToString());
                                    rv = new ResultValue(ResultState.Ok);
                                    rv.addValue("selftestResult", str.ToString());
                                }
                                else
                                {
                                    sb.AppendLine("--Error: Selftestresult: " + str.ToString());
                                    result.State = ResultState.Critical;
                                    rv = new ResultValue(ResultState.Critical);
                                    rv.addValue("selftestResult", str.ToString());
                                }

                                string details = string.Empty;
                                // Read failures for the detail object are swallowed, and an empty
                                // reply is replaced by a fixed text.
                                try
                                {
                                    details = snmp.getSNMPValue(deviceIP, SELFTEST_DETAIL, community);
                                }
                                catch { }
                                if (String.IsNullOrEmpty(details))
                                    details = "No further information available";

                                // Start time and elapsed time are read outside any inner try, so
                                // an SNMP failure here goes to the section's catch and discards
                                // the self-test value built so far.
                                string stRaw = snmp.getSNMPValue(deviceIP, SELFTEST_STARTTIME, community);
                                string elRaw = snmp.getSNMPValue(deviceIP, SELFTEST_ELAPSED, community);

                                log4.Debug("selftestStartTimeRaw: " + stRaw);
                                log4.Debug("selfTestElapsed: " + elRaw);


                                // MinValue marks values that could not be parsed; they are still
                                // printed and stored below.
                                TimeSpan selftestStartTime = TimeSpan.MinValue;
                                TimeSpan selfTestElapsed = TimeSpan.MinValue;
                                DateTime selfDateTime = DateTime.MinValue;

                                try
                                {
                                    // A bare number for the start is read as hundredths of a
                                    // second, as the uptime is.
                                    long str2 = Int64.Parse(stRaw);
                                    selftestStartTime = new TimeSpan(checked(str2 * 100000));
                                    // The start time is an uptime reading, so the age of the test
                                    // is uptime minus start. Example: uptime 500000 and start
                                    // 200000 hundredths leave 3000 seconds, so the test began 50
                                    // minutes before now. If the uptime was unparsable,
                                    // deviceTimeRAW is 0 and the span is negative.
                                    selfDateTime = DateTime.Now.Subtract(new TimeSpan(checked(deviceTimeRAW - selftestStartTime.Ticks)));
                                    selfTestElapsed = TimeSpan.Parse(elRaw);
                                }
                                catch
                                {
                                    // This path also runs when only the elapsed time failed to
                                    // parse, so both values are parsed again from their text form.
                                    log4.Debug("Parsing to long not possible, using TimeSpan-parsing");
                                    try
                                    {
                                        selftestStartTime = TimeSpan.Parse(stRaw);
                                        selfTestElapsed = TimeSpan.Parse(elRaw);
                                        long spt = deviceTimeRAW - selftestStartTime.Ticks;
                                        selfDateTime = DateTime.Now.Subtract(new TimeSpan(spt));
                                    }
                                    catch
                                    {
                                        // When neither form parses, the MinValue defaults, or any
                                        // value set before the failure, are reported unchanged.
                                        log4.Debug("Parsing to TimeSpans not possible, abort");
                                    }
                                }


                                sb.AppendLine("--Starttime: " + selfDateTime.ToString("ddd, dd.MM.yyy HH:mm:ss"));
                                // Only the minutes and seconds parts of the duration are shown, so
                                // any hours or days are dropped.
                                sb.AppendLine("--Duration: " + selfTestElapsed.Minutes.ToString() + " minutes, " + selfTestElapsed.Seconds.ToString() + " seconds");
                                rv.addValue("selfTestStatStr", str.ToString());
                                rv.addValue("selfTestStart", selfDateTime.ToString("ddd, dd.MM.yyy HH:mm:ss"));
                                rv.addValue("selfTestDur", selfTestElapsed.Minutes.ToString() + " minutes, " + selfTestElapsed.Seconds.ToString() + " seconds");
                                // The selfTest value is added only after start and duration are
                                // formatted.
                                result.addValue("selfTest", rv);
                            }
                            else
                            {
                                rv = new ResultValue(ResultState.Info);
                                // With no test ever run, the value is Info and the overall state
                                // stays as it was.
                                sb.AppendLine("Info: No tests done so far");
                                result.addValue("noSelfTest", rv);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Covers a failed summary read, a non-numeric summary, and the start
                            // or elapsed reads; the result becomes Critical with selfCheckErr.
                            sb.AppendLine("Error in selftest overview: " + ex.Message);
                            result.addValue("selfCheckErr", new ResultValue(ResultState.Critical));
                            log4.Debug("Error in selftest", ex);
                            result.State = ResultState.Critical;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The message set here, and the one set in the reachability catch, is replaced
                    // by the report text below.
                    log4.Error(" UnitUSVAgent exec, in funcs", ex);
                    result.State = ResultState.Critical;
                    result.Message = "No UnitUPS check could be made. Initialisation failed!";
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }
            }

            // The report is always used as the message, so it includes partial sections and error
            // lines written by the handlers above.
            result.Message = sb.ToString();
            return result;
        }
    }
}
