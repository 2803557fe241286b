/*
 * Checks the health of a UPS through the SNMP data of UPS management software on the local
 * machine, and fills a Result with states, measurement values and a text report. getUPSHealth
 * first uses isInstalled to confirm the software's registry key exists. It then probes the
 * loopback address by ping and by an SNMP community check, retrying each once after a 10-second
 * wait, and any failure there marks the result critical and skips the readings. While the state is
 * still Ok, it reads battery state, charge, self test, runtime, voltages, replacement time and
 * alarms, each able to lower the state to Critical. The report text builds up in the oldMessage
 * field and is copied into result.Message at the end.
 */
using System;
using System.Net;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using log4net;
using QuaneVex.Utilities;
using QuaneVex.DataTypes.Enums;
using System.Threading;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common.SnmpWrapper;


namespace QuaneVex.Agents.UPSHealthOverUPSManAgent
{

    /// <summary>
    /// Numeric battery state read from the device. Any number other than 2 or 3 falls to the
    /// default branch in getUPSHealth and is handled like Unknown.
    /// </summary>
    public enum BatteryStatus
    {
        Unknown = 1,
        Normal = 2,
        Low = 3
    }

    /// <summary>
    /// Output state read from the device and used only for its name in the report. An unlisted
    /// number prints as the bare number, because enum ToString does that for undefined values.
    /// </summary>
    public enum OutputStatus
    {
        Undefined = -999,
        Unknown = 1,
        Online = 2,
        OnBattery = 3,
        OnBypass = 4,
        Shutdown = 5
    }

    /// <summary>
    /// Self-test outcome. Unknown (-999) marks a value that could not be read or parsed, and only
    /// Unknown and Failed can count against health.
    /// </summary>
    public enum TestResult
    {
        Unknown = -999,
        NoTestSinceStartup = 0,
        Success = 1,
        Failed = 2,
        NotSupported = 3
    }

    /// <summary>
    /// Holds the check logic, with the report text kept in a field between the steps of a
    /// getUPSHealth call.
    /// </summary>
    class UPSManHealthFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UPSHealthOverUPSManAgent));
        /// <summary>
        /// Reassigned at the start of every getUPSHealth call, so no text carries over from a
        /// previous run. Two overlapping calls on one instance would write into the same builder.
        /// </summary>
        private StringBuilder oldMessage;

        /// <summary>
        /// ignoreSelfTest turns a failed or unknown self test into an info line, and ignoreAlarms
        /// skips the alarm section. remainingBatteylife is a month threshold that only applies when
        /// it is above zero. The passed result is filled in place and also returned, and this
        /// method only ever sets its State to Critical, never back.
        /// </summary>
        public Result getUPSHealth(bool ignoreSelfTest, bool ignoreAlarms, int remainingBatteylife, Result result)
        {
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("UPS Health over UPSMan Overview");
            oldMessage.AppendLine("--------------------------------");

            SNMP snmp = new SNMP(2);
            IPAddress ip = null;

            try
            {
                // A fresh numeric measurement set replaces whatever the passed result held, so
                // only this run's charge, voltage, runtime and temperature figures are reported.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Number);

                if (isInstalled())
                {
                    // 5-second timeout and 2 retries apply to every SNMP request below, so one
                    // unanswered read can take several seconds.
                    snmp.Timeout = 5000;
                    snmp.RetryCount = 2;

                    // isInstalled looks at this machine's registry, so the UPS data is queried
                    // from the SNMP agent on the loopback address.
                    ip = IPAddress.Parse("127.0.0.1");
                    log4.Debug("Before isPossible");
                    log4.Debug("Retries: " + snmp.RetryCount);



                    // A failed ping gets one more try after 10 seconds. Only two failures in a row
                    // mark the device offline.
                    if (!snmp.isDeviceOnline(ip))
                    {
                        Thread.Sleep(10000);
                        if (!snmp.isDeviceOnline(ip))
                        {
                            oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                            result.addValue("pingFail", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;
                        }

                    }

                    //first one never seems to be working.... sometimes the 2nd but only if 1st was done before....
                    if (result.State == ResultState.Ok && !snmp.isPossible(ip.ToString(), "public"))
                    {
                        // Reached only when the state is still Ok and the first community check
                        // failed, so it is skipped after an offline result. A second check follows
                        // after 10 seconds.
                        log4.Debug("Wait 10 secs");
                        Thread.Sleep(10000);
                        log4.Debug("Before isPossible 2 ");

                        if (!snmp.isPossible(ip.ToString(), "public"))
                        {
                            log4.Debug("manage check");
                            // After both checks fail, the wrapper reports whether the SNMP setup
                            // meets the management software's needs. Each missing part adds a Yes
                            // flag under snmpReqErr; if nothing is missing, the generic snmpFail
                            // entry is used instead.
                            ManagementRequirementResult managementReq = snmp.isSNMPForManagementSoftwareValid("UPSMan");

                            if (managementReq.RequirementFailed)
                            {
                                oldMessage.AppendLine(managementReq.Reason.ToString());
                                result.State = ResultState.Critical;
                                ResultValue snmpMissing = new ResultValue(ResultState.Critical);

                                if (managementReq.CommunityError)
                                {
                                    snmpMissing.addValue("comMiss", "Yes");
                                }
                                if (managementReq.IpConfigMissing)
                                {
                                    snmpMissing.addValue("ipMiss", "Yes");
                                }
                                if (managementReq.SnmpAgentMissing)
                                {
                                    snmpMissing.addValue("agentMiss", "Yes");
                                }
                                if (managementReq.SvcMissing)
                                {
                                    snmpMissing.addValue("svMiss", "Yes");
                                }

                                result.addValue("snmpReqErr", snmpMissing);

                            }
                            else
                            {
                                log4.Debug("SNMP v2 is not working, tried twice. ");
                                oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                                result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                        }
                    }
                }
                else
                {
                    oldMessage.AppendLine("--ERROR: UPSMan not installed");
                    log4.Debug("--ERROR: UPSMan not installed");
                    result.State = ResultState.Critical;
                    result.addValue("notInstalledErr", new ResultValue(ResultState.Critical));
                }
            }
            catch (Exception ex)
            {

                // Any exception above, including from the registry lookup or the SNMP setup, ends
                // here with the same snmpFail report. The state becomes Critical, so the reading
                // block below is skipped.
                log4.Error("UPSMan funcs,main", ex);

                oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            // All device readings run only if every earlier check left the state at Ok.
            if (result.State == ResultState.Ok)
            {
                const string BATTERY_HEALTH = ".1.3.6.1.4.1.1356.1.2.1.0";
                const string BATTERY_CAP = ".1.3.6.1.4.1.1356.1.2.2.0";
                const string TEMPERATURE = ".1.3.6.1.4.1.1356.1.2.4.0";
                const string VOLTAGE = ".1.3.6.1.4.1.1356.1.2.3.0";
                const string RUN_TIME_REM = ".1.3.6.1.4.1.1356.1.2.5.0";
                const string LIFE_TIME_REM = ".1.3.6.1.4.1.1356.1.2.6.0";
                const string MODEL = ".1.3.6.1.4.1.1356.1.1.1.0";
                const string ID = ".1.3.6.1.4.1.1356.1.1.2.0";
                const string LAST_TEST_PERF = ".1.3.6.1.4.1.1356.1.5.2.0";
                const string LAST_TEST_RES = ".1.3.6.1.4.1.1356.1.5.3.0";
                const string LAST_TEST_DATE = ".1.3.6.1.4.1.1356.1.5.4.0";
                const string ALARM_FATAL = ".1.3.6.1.4.1.1356.1.7.1.0";
                const string ALARM_WARNING = ".1.3.6.1.4.1.1356.1.7.2.0";
                const string ALARM_BAD_BAT = ".1.3.6.1.4.1.1356.1.7.5.0";
                const string ALARM_OUT_OVERLOAD = ".1.3.6.1.4.1.1356.1.7.4.0";
                const string ALARM_INP_BAD = ".1.3.6.1.4.1.1356.1.7.3.0";
                const string ALARM_TEMP = ".1.3.6.1.4.1.1356.1.7.6.0";
                const string INPUT_VOLTAGE = ".1.3.6.1.4.1.1356.1.3.1.0";
                const string INPUT_FREQUENCY = ".1.3.6.1.4.1.1356.1.3.2.0";
                const string OUTPUT_STATUS = ".1.3.6.1.4.1.1356.1.4.1.0";
                const string OUTPUT_LOAD = ".1.3.6.1.4.1.1356.1.4.2.0";
                const string OUTPUT_FREQUENCY = ".1.3.6.1.4.1.1356.1.4.3.0";
                const string OUTPUT_VOLTAGE = ".1.3.6.1.4.1.1356.1.4.4.0";



                try
                {


                    // The model value and any exception from reading it are discarded; nothing
                    // below uses them.
                    snmp.getSNMPValue(ip, MODEL);
                }
                catch (Exception) { }

                // batValues collects every battery entry later stored as batInfo. isHealthy turns
                // false on any failed battery, charge, self-test or replacement check, and decides
                // summaryState.
                ResultValue batValues = null;
                bool isHealthy = true;



                //////////////////////////////////////////////
                ////////////Battery informations//////////////
                //////////////////////////////////////////////
                try
                {
                    BatteryStatus batState = BatteryStatus.Unknown;
                    string batStateRaw = string.Empty;


                    try
                    {
                        batStateRaw = snmp.getSNMPValue(ip, BATTERY_HEALTH);
                        // The raw reply is parsed and cast directly: "3" becomes Low and "2"
                        // Normal. A failed read or parse leaves batState at Unknown.
                        batState = (BatteryStatus)(int.Parse(batStateRaw));
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Could not read BatState! RAW: " + batStateRaw + System.Environment.NewLine + ex.Message);
                    }



                    // Normal is the only state that adds no failure. Low, Unknown and any unlisted
                    // number all make the result Critical.
                    switch (batState)
                    {
                        case BatteryStatus.Low:
                            batValues = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR: Battery state is Low");
                            batValues.addValue("stateStr", "Low");
                            isHealthy = false;
                            break;

                        case BatteryStatus.Normal:
                            batValues = new ResultValue(ResultState.Ok);
                            oldMessage.AppendLine("--OK: Battery state is Optimal");
                            batValues.addValue("stateStr", "Optimal");
                            break;

                        case BatteryStatus.Unknown:
                        default:
                            batValues = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR: Battery state is Unknown");
                            batValues.addValue("stateStr", "Unknown");
                            isHealthy = false;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Reached only if something outside the inner read fails. The battery entry is
                    // then recreated as Not available and the result marked Critical.
                    log4.Error("UPSMan funcs,batstate", ex);
                    batValues = new ResultValue(ResultState.Critical);
                    oldMessage.AppendLine("--ERROR: Battery state is Not available");
                    batValues.addValue("stateStr", "Not available");
                    result.State = ResultState.Critical;
                }



                /////////////////////////////////////////
                /////////Charge and self tests///////////
                /////////////////////////////////////////
                try
                {
                    // -9999 marks a charge that could not be read. In that case chargeState is
                    // Unknown and no percentage is recorded.
                    int batCap = -9999;
                    string batCapRaw = string.Empty;

                    try
                    {
                        batCapRaw = snmp.getSNMPValue(ip, BATTERY_CAP);
                        batCap = int.Parse(batCapRaw);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Could not read estimatedCharge! RAW: " + batCapRaw + System.Environment.NewLine + ex.Message);
                    }


                    if (batCap == -9999)
                    {
                        batValues.addValue("chargeState", ResultState.Unknown);
                        oldMessage.AppendLine("--INFO: Estimated charge is not available");
                        batValues.addValue("chargeNA", 1);
                    }
                    else
                    {
                        // Charges below 20 percent fail: 19 is Critical, while 20 is Ok.
                        if (batCap < 20)
                        {
                            result.State = ResultState.Critical;
                            batValues.addValue("chargeState", ResultState.Critical);
                            oldMessage.AppendLine("--ERROR: Estimated charge is " + batCap + "%");
                            isHealthy = false;
                        }
                        else
                        {
                            batValues.addValue("chargeState", ResultState.Ok);
                            oldMessage.AppendLine("--OK: Estimated charge is " + batCap + "%");
                        }

                        batValues.addValue("chargePerc", batCap);
                        // The charge is also stored as a measurement, only when it was read.
                        result.MeasurementValues.setValue("Estimated Charge in %", batCap);
                    }

                    string testStateRaw = string.Empty;
                    TestResult lastTestResult = TestResult.Unknown;

                    try
                    {
                        testStateRaw = snmp.getSNMPValue(ip, LAST_TEST_RES);
                        lastTestResult = (TestResult)(int.Parse(testStateRaw));
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Could not read lastSelfTest! RAW: " + testStateRaw + System.Environment.NewLine + ex.Message);
                        // An unreadable result is kept as Unknown so the remaining battery and
                        // alarm readings still run.
                        lastTestResult = TestResult.Unknown;
                    }

                    // With ignoreSelfTest set, Unknown or Failed results become an info line with
                    // testState Unknown. NoTestSinceStartup, NotSupported and any unlisted value
                    // count as Ok.
                    switch (lastTestResult)
                    {
                        case TestResult.Unknown:
                        case TestResult.Failed:
                            if (!ignoreSelfTest)
                            {
                                result.State = ResultState.Critical;
                                oldMessage.AppendLine("--ERROR: Last self test result is " + lastTestResult.ToString());
                                batValues.addValue("testState", ResultState.Critical);
                                isHealthy = false;
                            }
                            else
                            {
                                oldMessage.AppendLine("--INFO: Last self test result is " + lastTestResult.ToString());
                                batValues.addValue("testState", ResultState.Unknown);
                            }
                            break;

                        case TestResult.Success:
                        case TestResult.NoTestSinceStartup:
                        case TestResult.NotSupported:
                        default:
                            oldMessage.AppendLine("--OK: Last self test result is " + lastTestResult.ToString());
                            batValues.addValue("testState", ResultState.Ok);
                            break;
                    }

                    batValues.addValue("testStateStr", lastTestResult.ToString());




                    /////////////////////////////////////////
                    //Run time, voltage and temp informations
                    /////////////////////////////////////////
                    int runtimeSec = int.Parse(snmp.getSNMPValue(ip, RUN_TIME_REM));
                    // These three reads have no handler of their own. A failed read or a
                    // non-numeric reply jumps to the outer catch at the end, so neither batInfo
                    // nor the alarm section is added.
                    int volt = int.Parse(snmp.getSNMPValue(ip, VOLTAGE));
                    int temp = int.Parse(snmp.getSNMPValue(ip, TEMPERATURE));
                    // Seconds are turned into whole minutes with Math.Round's default
                    // round-half-to-even. For example, 1850 s gives 30.83 and rounds to 31, while
                    // 1830 s gives 30.5 and rounds to 30.
                    double runtimeMin = Math.Round((runtimeSec / 60.0), 0);


                    oldMessage.AppendLine("--INFO: Estimated runtime is " + runtimeMin + " minutes");
                    batValues.addValue("runtimeMin", runtimeMin);


                    oldMessage.AppendLine("--INFO: Voltage is " + volt + "V");
                    batValues.addValue("voltage", volt);

                    oldMessage.AppendLine("--INFO: Temperature is " + temp + "C");
                    batValues.addValue("temp", temp);

                    // Voltage, runtime and temperature also go into the measurement set next to
                    // the charge.
                    result.MeasurementValues.setValue("Voltage in V", volt);
                    result.MeasurementValues.setValue("Estimated Time in minutes", runtimeMin);
                    result.MeasurementValues.setValue("Temperature in C", temp);

                    try
                    {
                        int inVolt = int.Parse(snmp.getSNMPValue(ip, INPUT_VOLTAGE));
                        int inFreq = int.Parse(snmp.getSNMPValue(ip, INPUT_FREQUENCY));
                        // A negative frequency reply is shown as 0 Hz; the same rule applies to
                        // the output frequency below.
                        if (inFreq < 0)
                        {
                            inFreq = 0;
                        }
                        int outVolt = int.Parse(snmp.getSNMPValue(ip, OUTPUT_VOLTAGE));
                        int outFreq = int.Parse(snmp.getSNMPValue(ip, OUTPUT_FREQUENCY));
                        if (outFreq < 0)
                        {
                            outFreq = 0;
                        }

                        // An unlisted status number is still cast, and its name in the report is
                        // then the number itself.
                        OutputStatus outState = (OutputStatus)(int.Parse(snmp.getSNMPValue(ip, OUTPUT_STATUS)));

                        oldMessage.AppendLine("--INFO: Input voltage " + inVolt + "V, " + inFreq + "Hz");
                        batValues.addValue("inVolt", inVolt);
                        batValues.addValue("inFreq", inFreq);

                        oldMessage.AppendLine("--INFO: Output voltage " + outVolt + "V, " + outFreq + "Hz");
                        batValues.addValue("outVolt", outVolt);
                        batValues.addValue("outFreq", outFreq);

                        oldMessage.AppendLine("--INFO: Output state is " + outState.ToString());
                        batValues.addValue("outState", outState.ToString());
                    }
                    catch (Exception ex)
                    {
                        // All five reads happen before any entry is added, so one failure leaves
                        // the whole input/output group out. The failure is only logged and does
                        // not change the state.
                        log4.Error("UPSMan, funcs, voltage and output Info ", ex);
                    }

                    //replacement
                    try
                    {
                        int batLifeInMonths = int.Parse(snmp.getSNMPValue(ip, LIFE_TIME_REM));
                        // The replacement date is the current time plus the reported months of
                        // battery life left.
                        DateTime batReplacementDate = DateTime.Now.AddMonths(batLifeInMonths);

                        // With a threshold of 6 months, a reported 7 is Ok, but 6 or less is
                        // Critical because the check is strictly greater. A threshold of zero or
                        // below only prints the recommended date.
                        if (remainingBatteylife > 0)
                        {
                            if (batLifeInMonths > remainingBatteylife)
                            {
                                oldMessage.AppendLine("--OK: No replacement needed " + batReplacementDate);
                                batValues.addValue("replacementState", ResultState.Ok);
                            }
                            else
                            {
                                oldMessage.AppendLine("--ERROR: Replacement needed soon" + batReplacementDate);
                                batValues.addValue("replacementState", ResultState.Critical);
                                isHealthy = false;
                            }
                        }
                        else
                        {
                            oldMessage.AppendLine("--INFO: Replacement recommended before: " + batReplacementDate);
                            batValues.addValue("replacementState", ResultState.Unknown);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed replacement read is only logged; no replacementState is added
                        // and health is unaffected.
                        log4.Error("UPSMan, funcs, replacement Info ", ex);
                    }



                    // Any earlier failed battery check makes the summary Critical. The result
                    // state is set again here even if a branch above already did so.
                    if (isHealthy)
                    {
                        batValues.addValue("summaryState", ResultState.Ok);
                    }
                    else
                    {

                        batValues.addValue("summaryState", ResultState.Critical);
                        result.State = ResultState.Critical;
                    }


                    result.addValue("batInfo", batValues);




                    /////////////////////////////////////////
                    ///////////////Alerts////////////////////
                    /////////////////////////////////////////
                    if (!ignoreAlarms)
                    {
                        // The alarm section appends its own heading to the same report text.
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("Alert Overview");
                        oldMessage.AppendLine("--------------------------------");

                        string fatalRaw = string.Empty;
                        string warningRaw = string.Empty;
                        string badBattRaw = string.Empty;
                        string badInputRaw = string.Empty;
                        string badTempRaw = string.Empty;
                        string outOverloadRaw = string.Empty;

                        try
                        {
                            // Each alarm is read once into its raw string and read again for the
                            // debug log. If one read throws, the rest are skipped and keep their
                            // empty raw strings.
                            fatalRaw = snmp.getSNMPValue(ip, ALARM_FATAL);
                            log4.Debug("UPS FATAL : " + snmp.getSNMPValue(ip, ALARM_FATAL));

                            warningRaw = snmp.getSNMPValue(ip, ALARM_WARNING);
                            log4.Debug("UPS WARN : " + snmp.getSNMPValue(ip, ALARM_WARNING));

                            badBattRaw = snmp.getSNMPValue(ip, ALARM_BAD_BAT);
                            log4.Debug("UPS BAD BAT : " + snmp.getSNMPValue(ip, ALARM_BAD_BAT));

                            badInputRaw = snmp.getSNMPValue(ip, ALARM_INP_BAD);
                            log4.Debug("UPS INPUT BAD : " + snmp.getSNMPValue(ip, ALARM_INP_BAD));

                            badTempRaw = snmp.getSNMPValue(ip, ALARM_TEMP);
                            log4.Debug("UPS TEMP : " + snmp.getSNMPValue(ip, ALARM_TEMP));

                            outOverloadRaw = snmp.getSNMPValue(ip, ALARM_OUT_OVERLOAD);
                            log4.Debug("UPS OUT OVERLOAD : " + snmp.getSNMPValue(ip, ALARM_OUT_OVERLOAD));

                        }
                        catch (Exception) { }


                        // An unread or non-numeric alarm value makes its parse throw here. The
                        // outer catch then reports an unknown error and the alertVal entry is
                        // never added.
                        int fatal = int.Parse(fatalRaw);
                        int warning = int.Parse(warningRaw);
                        int badBat = int.Parse(badBattRaw);
                        int badInput = int.Parse(badInputRaw);
                        int badTemp = int.Parse(badTempRaw);
                        int badOutOverload = int.Parse(outOverloadRaw);

                        ResultValue alertValue = new ResultValue(ResultState.Ok);
                        bool issuePresent = false;

                        // Only the value 1 counts as an active alarm. A fatal alarm takes
                        // precedence, so the warning is checked only when fatal is not set.
                        if (fatal == 1)
                        {
                            alertValue = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR: Fatal UPS alarm detected. Please check your UPSMan software for further details.");
                            alertValue.addValue("fatal", 1);
                            issuePresent = true;
                        }
                        else if (warning == 1)
                        {
                            alertValue = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR: Minor UPS alarm detected. Please check your UPSMan software for further details.");
                            alertValue.addValue("minor", 1);
                            issuePresent = true;
                        }

                        if (badBat == 1)
                        {
                            alertValue = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR: Bad battery alarm detected. Please check your UPSMan software for further details.");
                            alertValue.addValue("badBat", 1);
                            issuePresent = true;
                        }

                        if (badInput == 1)
                        {
                            // For a bad-input alarm, the current input voltage is read again and
                            // stored as the entry's value.
                            int voltInput = int.Parse(snmp.getSNMPValue(ip, INPUT_VOLTAGE));

                            alertValue = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR: Bad input alarm detected. Please check your UPSMan software for further details.");
                            oldMessage.AppendLine("----Current input voltage is " + voltInput.ToString() + "Volt");
                            alertValue.addValue("BadIn", voltInput);
                            issuePresent = true;
                        }

                        if (badTemp == 1)
                        {
                            alertValue = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR: Bad temp alarm detected. Please check your UPSMan software for further details.");
                            alertValue.addValue("BadTemp", 1);
                            issuePresent = true;
                        }

                        if (badOutOverload == 1)
                        {
                            alertValue = new ResultValue(ResultState.Critical);
                            int voltOutput = int.Parse(snmp.getSNMPValue(ip, OUTPUT_LOAD));

                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR: Output overload alarm detected. Please check your UPSMan software for further details.");
                            oldMessage.AppendLine("----Current output voltage is " + voltOutput.ToString() + "Volt");
                            alertValue.addValue("BadOut", voltOutput);
                            issuePresent = true;

                        }


                        // noAlarm is recorded only when none of the six checks fired.
                        if (!issuePresent)
                        {
                            alertValue.addValue("noAlarm", 1);
                            oldMessage.AppendLine("--OK: No active alarms found!");
                        }

                        result.addValue("alertVal", alertValue);
                    }
                }
                catch (Exception ex)
                {

                    log4.Error("UPSMan, funcs, unknown error", ex);

                    // Catches failures from the charge, self-test, runtime and alarm steps that
                    // have no handler of their own.
                    oldMessage.AppendLine("An unknown error occured during the execution of our UPS Health over UPSMan check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
            }

            // The report text is copied on every path, including when the readings were skipped
            // after an early failure.
            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Returns true only if the management software's CurrentVersion key opens under
        /// HKEY_LOCAL_MACHINE. Any exception is logged and counts as not installed.
        /// </summary>
        public bool isInstalled()
        {

            bool installed = false;


            RegistryKey testRK = null;
            try
            {
                // On 64-bit systems, the key is looked up under Wow6432Node, where 32-bit programs
                // keep their registry entries.
                if (OSTools.getArchitecture() == 64)
                {
                    testRK = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Generex\UPSMan\CurrentVersion");
                }
                else
                {
                    testRK = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Generex\UPSMan\CurrentVersion");
                }



                if (testRK != null)
                {
                    installed = true;
                }

            }
            catch (Exception ex)
            {
                log4.Error("UPSMan funcs, installed", ex);
            }
            finally
            {
                // The key is closed whether or not the lookup threw, and an error while closing is
                // ignored.
                try
                {
                    if (testRK != null)
                    {
                        testRK.Close();
                    }
                }
                catch (Exception) { }
            }

            return installed;
        }
    }
}
