/*
 * Checks a Dell server's health through the local OpenManage SNMP agent and folds the readings
 * into one Result. getDellHealthInfo first reads the global status once as a probe; only if that
 * succeeds and the result is still OK does it read each status value, parse the integer into
 * DellState or DellRedundancyState and map it to OK, Info or Failed. ignoreDueReportLevel decides
 * whether a non-OK DellState is downgraded to Info, while redundancy readings are downgraded only
 * by the redundancyIgnored flag. Readings are grouped under globInfo, powerInfo and tempInfo, each
 * with a summaryState, and a text report built alongside becomes the message.
 */
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agents.DellOpenManageStatusAgent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using System;
using System.Net;
using System.Text;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.DellOpenManageStatusAgent
{
    /// <summary>
    /// 
    /// This class parse's all OIDS from the OMSA and generates a
    /// consolidated result message.
    /// 
    /// </summary>
    public class DellStatusFuncs
    {
        #region LOG4NET
        /// <summary>
        /// The logger is keyed to the DellOpenManageStatusAgent type rather than this class, so its
        /// messages appear under that logger name. Most sections of the global group log at Debug
        /// when they fail, while the memory unit section and every power and temperature section
        /// log at Error with the exception.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DellOpenManageStatusAgent));
        #endregion
        /// <summary>
        /// Public, and read twice below: once raw as the reachability probe and once parsed as the
        /// global DellState. Every OID here is a single scalar read with getSNMPValue; constants
        /// ending in _RED are parsed as DellRedundancyState and all others as DellState.
        /// </summary>
        public static readonly String GLOBAL_SYSTEM_STATUS = ".1.3.6.1.4.1.674.10892.1.200.10.1.2.1";
        // chassis oids
        private const string CHASSIS_STATUS = ".1.3.6.1.4.1.674.10892.1.200.10.1.4.1";
        /// <summary>
        /// Read right after CHASSIS_STATUS inside the same try block, so if the chassis status read
        /// or parse throws, this value is never read.
        /// </summary>
        private const string CHASSIS_INSTRUSION = ".1.3.6.1.4.1.674.10892.1.200.10.1.30.1";
        // memory oids
        private const string MEMORY_DEVICE_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.27.1";
        /// <summary>
        /// A throw while reading or parsing this value skips MEMORY_UNIT_RED too, since both share
        /// one try block; a throw on MEMORY_UNIT_RED leaves the memory unit keys already written.
        /// </summary>
        private const string MEMORY_UNIT_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.48.1";
        private const string MEMORY_UNIT_RED = ".1.3.6.1.4.1.674.10892.1.200.10.1.39.1";
        // ESM eventlog
        private const string ESM_EVENTLOG = ".1.3.6.1.4.1.674.10892.1.200.10.1.41.1";
        // proc OID
        private const string PROCESSOR_DEV_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.50.1";
        // batt
        private const string BATT_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.52.1";
        // power and supply
        private const string POWER_SUPPLY_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.9.1";
        private const string VOLTAGE_STATUS_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.12.1";
        /// <summary>
        /// Shares a try block with VOLTAGE_STATUS_CMB and is read second, so it is skipped whenever
        /// the voltage read throws.
        /// </summary>
        private const string AMPERAGE_STATUS_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.15.1";
        /// <summary>
        /// POWERSWITCH_AC_CMB, POWERSWITCH_AC_RED and POWERCORD_AC_CMB are read in that order in a
        /// single try block; a throw on any one of them skips the ones after it.
        /// </summary>
        private const string POWERSWITCH_AC_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.46.1";
        private const string POWERSWITCH_AC_RED = ".1.3.6.1.4.1.674.10892.1.200.10.1.33.1";
        private const string POWERCORD_AC_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.36.1";
        private const string POWERUNIT_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.42.1";
        /// <summary>
        /// Read after POWERUNIT_CMB in the same try block and skipped if that read throws.
        /// </summary>
        private const string POWERUNIT_RED = ".1.3.6.1.4.1.674.10892.1.200.10.1.6.1";
        // cooling
        private const string COOLING_UNIT_RED = ".1.3.6.1.4.1.674.10892.1.200.10.1.18.1";
        private const string COOLING_DEV_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.21.1";
        private const string TEMP_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.24.1";
        /// <summary>
        /// Read before COOLING_UNIT_RED in one try block, so a throw here also skips the cooling
        /// redundancy reading; COOLING_DEV_CMB and TEMP_CMB each have a block of their own.
        /// </summary>
        private const string COOLING_UNIT_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.44.1";
        /// <summary>
        /// Instance state that survives between calls: it turns true only after a run gets through
        /// every section without an uncaught error, and from then on a probe failure is reported as
        /// temporary unavailability instead of being checked against installation requirements.
        /// Nothing here sets it back to false, so it only has an effect when the same instance is
        /// reused across checks.
        /// </summary>
        private bool snmpSuccessfull= false;


        /// <summary>
        /// This methods connects to our own device via SNMP. For each OID defined
        /// in OMSA, we check the states and report if
        /// there is a problem.
        /// </summary>
        /// <param name="redundancyIgnored"></param>
        /// <param name="reportLevel"></param>
        /// <param name="community"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public Result getDellHealthInfo( bool redundancyIgnored, String reportLevel, string community, Result result)
        {
            // The report text and the Result are built side by side; each reading adds one OK,
            // INFO or ERROR line plus a state key and a matching ...Str key holding the enum name.
            // The text is stored in result.Message at the end on every path through the method.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Dell OpenManage Server Overview");
            sb.AppendLine("--------------------------------------------------");

            // A single SNMP v2 client is set up once and used for every reading; 161 is the
            // standard SNMP agent port.
            SNMP Snmp = new SNMP(SNMP.VERSION.V2);
            Snmp.Port = 161;
            Snmp.Timeout = 25000;
            IPAddress ipAddr = null;

            try
            {
                // The agent is always queried on the local machine. If resolving the address
                // throws, control goes to the outer catch, which marks an initialisation error
                // instead of running the requirement checks.
                ipAddr = SNMP.getIPFromHostName("127.0.0.1");                
                try
                {                    
                    // MeasurementValues is set before the probe so it is present on the result
                    // even when the probe fails.
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.None);
                    // This raw read acts as a probe of the agent: its value is not used further,
                    // only whether the call throws. A throw sends control to the catch below,
                    // which marks the result Failed and so skips every later reading.
                    var octetValue = new OctetString(Snmp.getSNMPValueRAW(ipAddr, GLOBAL_SYSTEM_STATUS,community).ToString());                    
                }
                catch (Exception e)
                {
                    log4.Error("Dell OverallStatus funcs, init", e);
                    // On a failure before any successful run, the code asks why SNMP could not
                    // answer; once a run on this instance has succeeded, the failure is treated as
                    // transient and the requirement check is skipped.
                    if (!this.snmpSuccessfull)
                    {
                        // The requirement check returns flags describing what is missing; when it
                        // does not report a failed requirement, the generic message in the else
                        // branch is used instead.
                        ManagementRequirementResult requirementResult = Snmp.isSNMPForManagementSoftwareValid("DELL Open Manage"); //check if dell openmanage is installed
                        if (requirementResult.RequirementFailed)
                        {
                            sb.AppendLine(requirementResult.Reason.ToString());
                            ResultValue rv = new ResultValue(ResultState.Failed);
                            // Each missing piece adds its own flag, so several can be set at once,
                            // e.g. comMiss and agentMiss together when both CommunityError and
                            // SnmpAgentMissing are true.
                            if (requirementResult.CommunityError) rv.addValue("comMiss", "Yes");
                            if (requirementResult.IpConfigMissing) rv.addValue("ipMiss", "Yes");
                            if (requirementResult.SnmpAgentMissing) rv.addValue("agentMiss", "Yes");
                            if (requirementResult.SvcMissing) rv.addValue("svMiss", "Yes");
                            // All flags are grouped under the single snmpReqErr key, whose own
                            // state is Failed.
                            result.addValue("snmpReqErr", rv);                            
                        }
                        else
                        {
                            // Reached when the requirement check passes but the probe still
                            // failed, so the cause is not known; only the unknSnmpErr key is
                            // recorded.
                            sb.AppendLine("Could not read Global status. Are the Dell OpenManage SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://support.example/solutions/articles/14000037614-snmp-dienst-einstellungen-f%C3%BCr-verschiedene-snmp-hersteller-tools");
                            result.addValue("unknSnmpErr", new ResultValue(ResultState.Failed));
                        }
                    }
                    else
                    {
                        // Same unknSnmpErr key as the branch above, but with a message pointing to
                        // a temporary outage because an earlier run on this instance succeeded.
                        sb.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                        result.addValue("unknSnmpErr", new ResultValue(ResultState.Failed));
                    }
                    // Setting Failed here is what makes the State check below skip all readings
                    // after a failed probe.
                    result.State = ResultState.Failed;
                }
            }
            catch(Exception e)
            {
                // Catches errors outside the probe, such as address resolution; it records
                // unknownInitErr and marks the result Failed, which also skips all readings.
                log4.Error("Dell Overall Health, funcs, init", e);
                sb.AppendLine("An unknown error occured during the initialisation of our Dell OpenManage Server Health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
                result.State = ResultState.Failed;
            }

            // Readings run only if the result is still OK here, so a Result passed in with any
            // other State gets no readings, only the header and whatever the probe stage wrote.
            if (result.State == ResultState.OK)
            {
            
                try
                {

                    // Unlike the section reads below, this one has no try of its own, so a failure
                    // here jumps to the exec catch and skips every section. Int32.Parse throws on
                    // a non-numeric reply; a numeric reply outside the enum still casts, and its
                    // ToString is the bare number, e.g. 7 becomes "7" and is judged as not OK.
                    DellState state = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.GLOBAL_SYSTEM_STATUS,community));
                    ResultValue rsGS = new ResultValue(ResultState.Info);
                    // summaryFailed gathers only non-ignored failures of the global group; INFO
                    // results leave it false, and a section whose read throws does not change it.
                    Boolean summaryFailed = false;
                    // For the global status only OK counts as healthy, so Unknown (2) goes to the
                    // report level check, and at every level that check does not ignore it, making
                    // the result Failed.
                    if (state != DellState.OK)
                    {
                        // Example: with reportLevel "Critical" and state NonCritical (4) the
                        // reading becomes an INFO line and the result stays OK; with state
                        // Critical (5) it is an ERROR and the result becomes Failed.
                        if (ignoreDueReportLevel(reportLevel, state))
                        {
                            rsGS.addValue("globState", ResultState.Info);
                            sb.AppendLine("--INFO: Global Overall Status is " + state.ToString());
                        }
                        else
                        {
                            summaryFailed = true;
                            rsGS.addValue("globState", ResultState.Failed);
                            result.State = ResultState.Failed;
                            sb.AppendLine("--ERROR: Global Overall Status is " + state.ToString());
                        }
                    }
                    else
                    {
                        rsGS.addValue("globState", ResultState.OK);
                        sb.AppendLine("--OK: Global Overall Status is " + state.ToString());
                    }
                    // The ...Str key records the enum name whichever branch was taken, so
                    // consumers can show the raw state next to the mapped one.
                    rsGS.addValue("globStateStr", state.ToString());

                    // chassis status
                    ResultValue rs;
                    // rs with chassisFailed collects the power group and rsmem with memFailed the
                    // temperature group; all four are assigned later, after the global group is
                    // finished.
                    Boolean chassisFailed;
                    ResultValue rsmem;
                    Boolean memFailed;
                    // Each section has its own try, so a missing or non-numeric value drops only
                    // that section; the catch records nothing in the result and does not touch
                    // summaryFailed.
                    try
                    {
                        
                        DellState stateChassis = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.CHASSIS_STATUS,community));

                        // Chassis status treats both OK and Unknown as healthy, so an agent
                        // reporting Unknown (2) here yields an OK line, whereas the same value for
                        // the global status would fail.
                        if (stateChassis != DellState.OK && stateChassis != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateChassis))
                            {
                                rsGS.addValue("chasState",ResultState.Info);
                                sb.AppendLine("--INFO: Chassis status is " + stateChassis.ToString());
                            }
                            else
                            {
                                rsGS.addValue("chasState", ResultState.Failed);
                                sb.AppendLine("--ERROR: Chassis status is " + stateChassis.ToString());
                                result.State = ResultState.Failed;
                                summaryFailed = true;
                            }
                        }
                        else
                        {
                            rsGS.addValue("chasState", ResultState.OK);
                            sb.AppendLine("--OK: Chassis status is " + stateChassis.ToString());
                        }
                        rsGS.addValue("chasStateStr", stateChassis.ToString());


                        // The intrusion value is mapped with the same DellState rules and report
                        // level as the chassis status.
                        DellState stateChassisInt = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.CHASSIS_INSTRUSION,community));

                        if (stateChassisInt != DellState.OK && stateChassisInt != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateChassisInt))
                            {
                                sb.AppendLine("--INFO: Chassis Instrution status is " + stateChassisInt.ToString());
                                rsGS.addValue("chasInsState", ResultState.Info);
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                sb.AppendLine("--ERROR: Chassis Instrution status is " + stateChassisInt.ToString());
                                rsGS.addValue("chasInsState", ResultState.Failed);
                                summaryFailed = true;
                            }
                        }
                        else
                        {
                            sb.AppendLine("--OK: Chassis Instrution status is " + stateChassisInt.ToString());
                            rsGS.addValue("chasInsState", ResultState.OK);
                        }
                        rsGS.addValue("chasInsStateStr", stateChassisInt.ToString());
                        
                    }
                    catch (Exception)
                    {
                        log4.Debug("Dell Overall, chassis no info");
                    }

                    // modules
                    try
                    {

                        // Memory readings accept Other (1) as healthy instead of Unknown, so
                        // Unknown (2) here goes to the report level check and, at every level,
                        // ends as an ERROR.
                        DellState stateMemDevice = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.MEMORY_DEVICE_CMB,community));

                        if (stateMemDevice != DellState.OK && stateMemDevice != DellState.Other)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateMemDevice))
                            {
                                sb.AppendLine("--INFO: Memory device status is " + stateMemDevice.ToString());
                                rsGS.addValue("memDevState",ResultState.Info);
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                sb.AppendLine("--ERROR: Memory device status is " + stateMemDevice.ToString());
                                rsGS.addValue("memDevState", ResultState.Failed);
                                summaryFailed = true;
                            }
                        }
                        else
                        {
                            sb.AppendLine("--OK: Memory device status is " + stateMemDevice.ToString());
                            rsGS.addValue("memDevState", ResultState.OK);
                        }
                        rsGS.addValue("memDevStateStr", stateMemDevice.ToString());
                        
                    }
                    catch (Exception)
                    {
                        log4.Debug("Dell Overall, no mem device info");
                    }

                    // memory info
                    try
                    {
                        // Same acceptance rule as the memory device: OK or Other pass, everything
                        // else is judged by report level.
                        DellState stateMemUnit = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.MEMORY_UNIT_CMB,community));


                        if (stateMemUnit != DellState.OK && stateMemUnit != DellState.Other)
                        {

                            if (ignoreDueReportLevel(reportLevel, stateMemUnit))
                            {
                                sb.AppendLine("--INFO: Memory unit status is " + stateMemUnit.ToString());
                                rsGS.addValue("memUnState",ResultState.Info);

                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                sb.AppendLine("--ERROR: Memory unit status is " + stateMemUnit.ToString());
                                rsGS.addValue("memUnState", ResultState.Failed);
                                summaryFailed = true;
                            }
                        }
                        else
                        {
                            sb.AppendLine("--OK: Memory unit status is " + stateMemUnit.ToString());
                            rsGS.addValue("memUnState", ResultState.OK);
                        }
                        rsGS.addValue("memUnStateStr", stateMemUnit.ToString());

                        // Redundancy values use the separate DellRedundancyState scale and are not
                        // passed through the report level check.
                        DellRedundancyState stateMemRed = (DellRedundancyState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.MEMORY_UNIT_RED,community));


                        // Full (3) and Unknown (2) count as healthy; Other, Degraded, Lost,
                        // NotRedundant and RedundancyOffline fail the result unless
                        // redundancyIgnored is set, in which case they are only INFO. Example:
                        // Degraded (4) with redundancyIgnored false gives an ERROR line and sets
                        // summaryFailed.
                        if (stateMemRed != DellRedundancyState.Full && stateMemRed != DellRedundancyState.Unknown)
                        {
                            if (!redundancyIgnored)
                            {
                                result.State = ResultState.Failed;
                                rsGS.addValue("memRedState", ResultState.Failed);
                                sb.AppendLine("--ERROR: Memory unit redundancy is " + stateMemRed.ToString());
                                summaryFailed = true;
                            }
                            else
                            {
                                sb.AppendLine("--INFO: Memory unit redundancy is " + stateMemRed.ToString());
                                rsGS.addValue("memRedState", ResultState.Info);
                            }
                        }
                        else
                        {
                            rsGS.addValue("memRedState", ResultState.OK);
                            sb.AppendLine("--OK: Memory unit redundancy is " + stateMemRed.ToString());
                        }
                        rsGS.addValue("memRedStateStr", stateMemRed.ToString());

                    }
                    catch (Exception e)
                    {
                        log4.Error("Dell OpenManage, no mem unit state available", e);
                    }

                    // esm eventlog
                    try
                    {
                        // The ESM event log state follows the chassis rules: OK and Unknown pass,
                        // other values go through the report level check.
                        DellState stateESM = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.ESM_EVENTLOG,community));

                        if (stateESM != DellState.OK && stateESM != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateESM))
                            {
                                rsGS.addValue("esmState", ResultState.Info);
                                sb.AppendLine("--INFO: ESM eventlog status is " + stateESM.ToString());
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                rsGS.addValue("esmState", ResultState.Failed);
                                sb.AppendLine("--ERROR: ESM eventlog status is " + stateESM.ToString());
                                summaryFailed = true;
                            }
                        }
                        else
                        {
                            rsGS.addValue("esmState", ResultState.OK);
                            sb.AppendLine("--OK: ESM eventlog status is " + stateESM.ToString());
                        }
                        rsGS.addValue("esmStateStr", stateESM.ToString());                        
                    }
                    catch (Exception)
                    {
                        log4.Debug("Dell Overall, no ESM status");
                    }

                    // batt info
                    try
                    {
                        // Battery state, judged with the same OK/Unknown rule as the ESM event
                        // log.
                        DellState stateBatt = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.BATT_CMB,community));

                        if (stateBatt != DellState.OK && stateBatt != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateBatt))
                            {
                                rsGS.addValue("battState", ResultState.Info);
                                sb.AppendLine("--INFO: Battery status is " + stateBatt.ToString());
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                rsGS.addValue("battState", ResultState.Failed);
                                sb.AppendLine("--ERROR: Battery status is " + stateBatt.ToString());
                                summaryFailed = true;
                            }
                        }
                        else
                        {
                            rsGS.addValue("battState", ResultState.OK);
                            sb.AppendLine("--OK: Battery status is " + stateBatt.ToString());
                        }
                        rsGS.addValue("battStateStr", stateBatt.ToString());
                    }
                    catch (Exception)
                    {
                        log4.Debug("Dell Overall no battery status");
                    }

                    // proc 
                    try
                    {
                        // Processor state, same rule; this is the last reading that feeds
                        // summaryFailed.
                        DellState stateProc = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.PROCESSOR_DEV_CMB,community));

                        if (stateProc != DellState.OK && stateProc != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateProc))
                            {
                                rsGS.addValue("procState", ResultState.Info);
                                sb.AppendLine("--INFO: Processer device status is " + stateProc.ToString());
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                rsGS.addValue("procState", ResultState.Failed);
                                sb.AppendLine("--ERROR: Processer device status is " + stateProc.ToString());
                                summaryFailed = true;
                            }
                        }
                        else
                        {
                            rsGS.addValue("procState", ResultState.OK);
                            sb.AppendLine("--OK: Processer device status is " + stateProc.ToString());
                        }
                        rsGS.addValue("procStateStr", stateProc.ToString());
                    }
                    catch (Exception)
                    {
                        log4.Debug("Dell Overall no proc Info");
                    }


                    // summaryState is OK whenever no reading was both non-OK and not ignored,
                    // including when every section threw and nothing was read.
                    if (summaryFailed)
                    {                        
                        rsGS.addValue("summaryState", ResultState.Failed);
                    }
                    else
                    {                        
                        rsGS.addValue("summaryState", ResultState.OK);
                    }

                    // The global group is attached here under globInfo, before the power group is
                    // built.
                    result.addValue("globInfo", rsGS);
                    sb.AppendLine();

                #region supply
                    sb.AppendLine("Power Supply Overview");
                    sb.AppendLine("------------------------------------------------");          

                    // The power group starts with state Info, like the other two groups; whether
                    // it failed is carried by the summaryState key set from chassisFailed, not by
                    // this initial state.
                    rs = new ResultValue(ResultState.Info);
                    chassisFailed = false;

                    // power supply
                    try
                    {
                       
                        // Power supply uses the OK/Unknown pass rule; a non-ignored failure sets
                        // chassisFailed, which here tracks the power group rather than the chassis
                        // readings.
                        DellState stateSupply = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.POWER_SUPPLY_CMB,community));

                        if (stateSupply != DellState.OK && stateSupply != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateSupply))
                            {
                                sb.AppendLine("--INFO: Power supply status is " + stateSupply.ToString());
                                rs.addValue("psState", ResultState.Info);
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                sb.AppendLine("--ERROR: Power supply status is " + stateSupply.ToString());
                                rs.addValue("psState", ResultState.Failed);
                                chassisFailed = true;
                            }
                        }
                        else
                        {
                            sb.AppendLine("--OK: Power supply status is " + stateSupply.ToString());
                            rs.addValue("psState", ResultState.OK);
                        }
                        rs.addValue("psStateStr", stateSupply.ToString());
                    }
                    catch (Exception e)
                    {
                        log4.Error("Dell OpenManage Server, ps not available", e);
                    }

                    // power ac switch
            
                    try
                    {

                        DellState stateSwitch = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.POWERSWITCH_AC_CMB,community));

                        if (stateSwitch != DellState.OK && stateSwitch != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateSwitch))
                            {
                                sb.AppendLine("--INFO: AC Power switch status is " + stateSwitch.ToString());
                                rs.addValue("acpsState", ResultState.Info);
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                sb.AppendLine("--ERROR: AC Power switch status is " + stateSwitch.ToString());
                                rs.addValue("acpsState", ResultState.Failed);
                                chassisFailed = true;
                            }
                        }
                        else
                        {
                            sb.AppendLine("--OK: AC Power switch status is " + stateSwitch.ToString());
                            rs.addValue("acpsState", ResultState.OK);
                        }
                        rs.addValue("acpsStateStr", stateSwitch.ToString());
                        // A non-full redundancy here sets chassisFailed rather than summaryFailed,
                        // so it counts toward the power group's summaryState.
                        DellRedundancyState stateSwitchRed = (DellRedundancyState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.POWERSWITCH_AC_RED,community));

                        if (stateSwitchRed != DellRedundancyState.Full && stateSwitchRed != DellRedundancyState.Unknown)
                        {
                            if (!redundancyIgnored)
                            {
                                result.State = ResultState.Failed;
                                rsGS.addValue("acRedState", ResultState.Failed);
                                sb.AppendLine("--ERROR: AC Power switch unit redundancy is " + stateSwitchRed.ToString());
                                chassisFailed = true;
                            }
                            else
                            {
                                rsGS.addValue("acRedState", ResultState.Info);
                                sb.AppendLine("--INFO: AC Power switch unit redundancy is " + stateSwitchRed.ToString());
                            }
                        }
                        else
                        {
                            rsGS.addValue("acRedState", ResultState.OK);
                            sb.AppendLine("--OK: AC Power switch unit redundancy is " + stateSwitchRed.ToString());
                        }
                        rs.addValue("acRedStateStr", stateSwitchRed.ToString());
                        // The AC power cord state is mapped with the DellState OK/Unknown rule and
                        // also counts toward chassisFailed.
                        DellState stateswitchCord = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.POWERCORD_AC_CMB,community));

                        if (stateswitchCord != DellState.OK && stateswitchCord != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateswitchCord))
                            {
                                rsGS.addValue("acpcState", ResultState.Info);
                                sb.AppendLine("--INFO: AC Power cord status is " + stateswitchCord.ToString());
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                rsGS.addValue("acpcState", ResultState.Failed);
                                sb.AppendLine("--ERROR: AC Power cord status is " + stateswitchCord.ToString());
                                chassisFailed = true;
                            }
                        }
                        else
                        {
                            rsGS.addValue("acpcState", ResultState.OK);
                            sb.AppendLine("--OK: AC Power cord status is " + stateswitchCord.ToString());
                        }
                        rs.addValue("acpcStateStr", stateswitchCord.ToString());
                    }
                    catch (Exception e)
                    {
                        log4.Error("Dell OpenManage Server, ps ac switch not available", e);
                    }

                    // voltage
                    try
                    {
                        // Voltage uses the same mapping; a non-ignored failure sets both
                        // chassisFailed and the overall result to Failed.
                        DellState stateVoltage = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.VOLTAGE_STATUS_CMB,community));

                        if (stateVoltage != DellState.OK && stateVoltage != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateVoltage))
                            {
                                rs.addValue("volState", ResultState.Info);
                                sb.AppendLine("--INFO: Voltage status is " + stateVoltage.ToString());
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                rs.addValue("volState", ResultState.Failed);
                                sb.AppendLine("--ERROR: Voltage status is " + stateVoltage.ToString());
                                chassisFailed = true;
                            }
                        }
                        else
                        {
                            rs.addValue("volState", ResultState.OK);
                            sb.AppendLine("--OK: Voltage status is " + stateVoltage.ToString());
                        }
                        rs.addValue("volStateStr", stateVoltage.ToString());

                        // amperage
                        DellState stateAmperage = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.AMPERAGE_STATUS_CMB,community));

                        // As in every section, a non-ignored failure sets result.State to Failed
                        // directly, so the overall state can be Failed even when only the power
                        // group, not the global one, reports a failure.
                        if (stateAmperage != DellState.OK && stateAmperage != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateAmperage))
                            {
                                rsGS.addValue("ampState", ResultState.Info);
                                sb.AppendLine("--INFO: Amperage status is " + stateAmperage.ToString());
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                rsGS.addValue("ampState", ResultState.Failed);
                                sb.AppendLine("--ERROR: Amperage status is " + stateAmperage.ToString());
                                chassisFailed = true;
                            }
                        }
                        else
                        {
                            rsGS.addValue("ampState", ResultState.OK);
                            sb.AppendLine("--OK: Amperage status is " + stateAmperage.ToString());
                        }
                        rs.addValue("ampStateStr", stateAmperage.ToString());
                    }
                    catch (Exception e)
                    {
                        log4.Error("Dell OpenManage Server, voltage not available", e);
                    }

                    // power units

                    try
                    {
                        // Power unit status: OK and Unknown pass, other values go through the
                        // report level check.
                        DellState statePower = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.POWERUNIT_CMB,community));

                        if (statePower != DellState.OK && statePower != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, statePower))
                            {
                                rsGS.addValue("pwState", ResultState.Info);
                                sb.AppendLine("--INFO: Power Unit status is " + statePower.ToString());
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                rsGS.addValue("pwState", ResultState.Failed);
                                sb.AppendLine("--ERROR: Power Unit status is " + statePower.ToString());
                                chassisFailed = true;
                            }
                        }
                        else
                        {
                            rsGS.addValue("pwState", ResultState.OK);
                            sb.AppendLine("--OK: Power Unit status is " + statePower.ToString());
                        }
                        rs.addValue("pwStateStr", statePower.ToString());
                        // Power unit redundancy follows redundancyIgnored; with it true, a Lost
                        // (5) value becomes an INFO line and leaves chassisFailed false.
                        DellRedundancyState statePowerRed = (DellRedundancyState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.POWERUNIT_RED,community));

                        if (statePowerRed != DellRedundancyState.Full && statePowerRed != DellRedundancyState.Unknown)
                        {
                            if (!redundancyIgnored)
                            {
                                result.State = ResultState.Failed;
                                rs.addValue("pwRedState", ResultState.Failed);
                                sb.AppendLine("--ERROR: Power Unit redundancy is " + statePowerRed.ToString());
                                chassisFailed = true;
                            }
                            else
                            {
                                rs.addValue("pwRedState", ResultState.Info);
                                sb.AppendLine("--INFO: Power Unit redundancy is " + statePowerRed.ToString());
                            }
                        }
                        else
                        {
                            rsGS.addValue("pwRedState", ResultState.OK);
                            sb.AppendLine("--OK: Power Unit redundancy is " + statePowerRed.ToString());
                        }
                        rs.addValue("pwRedStateStr", statePowerRed.ToString());
                    }
                    catch (Exception e)
                    {
                        log4.Error("Dell OpenManage Server, power unit not available", e);
                    }

                    // The power group's summaryState reflects chassisFailed only; INFO readings
                    // and skipped sections leave it OK.
                    if (chassisFailed)
                    {
                        rs.addValue("summaryState", ResultState.Failed);
                    }
                    else
                    {
                        rs.addValue("summaryState", ResultState.OK);
                    }

                    // Attached as powerInfo; the blank line then separates the power text from the
                    // temperature text.
                    result.addValue("powerInfo", rs);
                    sb.AppendLine();

                #endregion

                #region temp


                    sb.AppendLine("Temperature Overview");
                    sb.AppendLine("------------------------------------------------");

                    // rsmem and memFailed hold the temperature and cooling group; memFailed is set
                    // by any non-ignored temperature or cooling failure.
                    rsmem = new ResultValue(ResultState.Info);
                    memFailed = false;

                    try
                    {
                        // Temperature state: OK or Unknown pass, others go through the report
                        // level check.
                        DellState stateTemp = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.TEMP_CMB,community));

                        if (stateTemp != DellState.OK && stateTemp != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateTemp))
                            {
                                sb.AppendLine("--INFO: Temperature status is " + stateTemp.ToString());
                                rsmem.addValue("tempState", ResultState.Info);
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                sb.AppendLine("--ERROR: Temperature status is " + stateTemp.ToString());
                                rsmem.addValue("tempState", ResultState.Failed);
                                memFailed = true;
                            }
                        }
                        else
                        {
                            sb.AppendLine("--OK: Temperature status is " + stateTemp.ToString());
                            rsmem.addValue("tempState", ResultState.OK);
                        }
                        rsmem.addValue("tempStateStr", stateTemp.ToString());
                    }
                    catch (Exception e)
                    {
                        log4.Error("Dell OpenManage Server, temp not available", e);
                    }

                    // cooling
                    try
                    {

                        // Cooling unit status is read before its redundancy, and both feed
                        // memFailed.
                        DellState stateUnit = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.COOLING_UNIT_CMB,community));

                        if (stateUnit != DellState.OK && stateUnit != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateUnit))
                            {
                                sb.AppendLine("--INFO: Coolung unit status is " + stateUnit.ToString());
                                rsmem.addValue("coolState", ResultState.Info);
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                sb.AppendLine("--ERROR: Coolung unit status is " + stateUnit.ToString());
                                rsmem.addValue("coolState", ResultState.Failed);
                                memFailed = true;
                            }
                        }
                        else
                        {
                            sb.AppendLine("--OK: Coolung unit status is " + stateUnit.ToString());
                            rsmem.addValue("coolState", ResultState.OK);
                        }
                        rsmem.addValue("coolStateStr", stateUnit.ToString());

                        // With redundancyIgnored false, any value except Full or Unknown fails
                        // here, e.g. NotRedundant (6) gives an ERROR line and sets memFailed.
                        DellRedundancyState stateUnitRed = (DellRedundancyState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.COOLING_UNIT_RED,community));


                        if (stateUnitRed != DellRedundancyState.Full && stateUnitRed != DellRedundancyState.Unknown)
                        {
                            if (!redundancyIgnored)
                            {
                                result.State = ResultState.Failed;
                                sb.AppendLine("--ERROR: Coolung unit redundancy is " + stateUnitRed.ToString());
                                rsmem.addValue("coolRedState", ResultState.Failed);
                                memFailed = true;
                            }
                            else
                            {
                                sb.AppendLine("--INFO: Coolung unit redundancy is " + stateUnitRed.ToString());
                                rsmem.addValue("coolRedState", ResultState.Info);
                            }
                        }
                        else
                        {
                            sb.AppendLine("--OK: Coolung unit redundancy is " + stateUnitRed.ToString());
                            rsmem.addValue("coolRedState", ResultState.OK);
                        }
                        rsmem.addValue("coolRedStateStr", stateUnitRed.ToString());

                    }
                    catch (Exception e)
                    {
                        log4.Error("Dell OpenManage Server, cool unit not available", e);
                    }

                    try
                    {

                        // The cooling device state has its own try, so it is still read when the
                        // cooling unit block throws.
                        DellState stateDev = (DellState)Int32.Parse(Snmp.getSNMPValue(ipAddr, DellStatusFuncs.COOLING_DEV_CMB,community));

                        if (stateDev != DellState.OK && stateDev != DellState.Unknown)
                        {
                            if (ignoreDueReportLevel(reportLevel, stateDev))
                            {
                                sb.AppendLine("--INFO: Coolung device status is " + stateDev.ToString());
                                rsmem.addValue("coolDevState", ResultState.Info);
                            }
                            else
                            {
                                result.State = ResultState.Failed;
                                sb.AppendLine("--ERROR: Coolung device status is " + stateDev.ToString());
                                rsmem.addValue("coolDevState", ResultState.Failed);
                                memFailed = true;
                            }
                        }
                        else
                        {
                            sb.AppendLine("--OK: Coolung device status is " + stateDev.ToString());
                            rsmem.addValue("coolDevState", ResultState.OK);
                        }
                        rsmem.addValue("coolDevStateStr", stateDev.ToString());
                    }
                    catch (Exception e)
                    {
                        log4.Error("Dell OpenManage Server, cool device not available", e);
                    }

                    // Same summary rule as the other groups, based on memFailed.
                    if (memFailed)
                    {
                        rsmem.addValue("summaryState", ResultState.Failed);
                    }
                    else
                    {
                        rsmem.addValue("summaryState", ResultState.OK);
                    }

                    // No blank line is appended after this group, so the report ends with its last
                    // reading line.
                    result.addValue("tempInfo", rsmem);
               #endregion
                    // Reached only when no exception escaped the sections, such as a failure of
                    // the global status parse; later probe failures on this instance are then
                    // worded as temporary.
                    snmpSuccessfull = true;
                }
                catch(Exception e)
                {
                    // Records unknownErr and sets Failed; any groups added before the throw stay
                    // in the result, and snmpSuccessfull keeps its previous value.
                    log4.Error("Dell Overall Health, funcs, exec", e);
                    sb.AppendLine("An unknown error occured during the execution of our Dell OpenManage Server Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Failed));
                    result.State = ResultState.Failed;
                }
            }
            // The accumulated text becomes the message, and the same Result instance that was
            // passed in is returned.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Ignore an event.
        /// </summary>
        /// <param name="reportLevel"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        private Boolean ignoreDueReportLevel(String reportLevel, DellState status)
        {
            // Returns true when a non-OK DellState is below the configured threshold and should be
            // reported as INFO instead of failing. It starts as false, so any reportLevel not
            // matched below, null included, ignores nothing.
            Boolean ignore = false;

            switch (reportLevel)
            {
                // At "NonCritical" both branches give false, so every non-OK state counts as a
                // failure.
                case "NonCritical":
                    if (status == DellState.OK)
                    {
                        ignore = false;
                    }
                    else
                    {
                        ignore = false;
                    }
                    break;
                // At "Critical" only NonCritical (4) is ignored; Critical (5), NonRecoverable (6),
                // Unknown (2), Other (1) and out-of-range values still fail.
                case "Critical":
                    if (status == DellState.NonCritical)
                    {
                        ignore = true;
                    }
                    else
                    {
                        ignore = false;
                    }
                    break;
                // At "NonRecoverable" NonCritical (4) and Critical (5) are ignored, leaving
                // NonRecoverable (6) and all remaining values as failures.
                case "NonRecoverable":
                    if (status == DellState.NonCritical || status == DellState.Critical)
                    {
                        ignore = true;
                    }
                    else
                    {
                        ignore = false;
                    }
                    break;
            }
            // String matching in the switch is exact and case-sensitive, so "critical" or "
            // Critical" matches no case and the method returns false.
            return ignore;
        }
    }

    /// <summary>
    /// Dell Status Notation.
    /// </summary>
    public enum DellState
    {
        /// <summary>
        /// Integers parsed from the agent are cast straight to this enum; sections treat OK as
        /// healthy, plus Unknown or Other depending on the section, and NonCritical through
        /// NonRecoverable are the levels reportLevel compares against.
        /// </summary>
        Other = 1,
        Unknown = 2,
        OK = 3,
        NonCritical = 4,
        Critical = 5,
        NonRecoverable = 6
    }

    /// <summary>
    /// Dell Redundancy Status Notation.
    /// </summary>
    public enum DellRedundancyState
    {
        /// <summary>
        /// Redundancy readings count only Full and Unknown as healthy; every other member, and any
        /// unlisted integer, is a failure unless redundancyIgnored is set.
        /// </summary>
        Other = 1,
        Unknown = 2,
        Full = 3,
        Degraded = 4,
        Lost = 5,
        NotRedundant = 6,
        RedundancyOffline = 7
    }
}
