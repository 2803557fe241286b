/*
 * Queries the local Dell OpenManage SNMP agent for the status of power supplies, AC switches, AC
 * cords, power units, voltage and amperage. It turns the answers into a Result with a readable
 * message, nested ResultValue entries and voltage and amperage measurements.
 * getPowerSupplyInformation first probes the combined power-supply status, and if that read fails
 * it diagnoses the SNMP setup and stops with an error. Only while the result state is still OK
 * does it read each area, each in its own try block, so a failing area is logged and skipped while
 * the others still report. Any value that does not pass sets the whole result to Error, and one
 * instance field records whether a full pass has ever finished, which changes how later probe
 * failures are worded.
 */
using System;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Enums;
using System.Net;
using QuaneVex.Agent.Common;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.DellOpenManagePowerSupplyAgent
{
    /// <summary>
    /// The values follow from the explicit start of 1: Other 1, Unknown 2, Full 3, Degraded 4, Lost
    /// 5, NotRedundant 6, RedundancyOffline 7. Raw SNMP integers are cast straight to this type, so
    /// a number outside 1 to 7 gives an unnamed value whose ToString is the bare number. Only Full
    /// and Unknown count as passing redundancy in the checks below.
    /// </summary>
    public enum DellRedundancyState
    {
        Other = 1,
        Unknown,
        Full,
        Degraded,
        Lost,
        NotRedundant,
        RedundancyOffline
    }

    /// <summary>
    /// Holds the SNMP ids and column positions the check reads, plus a success flag that lives as
    /// long as the instance, so the outcome of one call depends on whether an earlier call on the
    /// same instance finished.
    /// </summary>
    public class DellPowerSupplyFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type, so these entries appear under the agent's logger
        /// name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(DellOpenManagePowerSupplyAgent));

        /// <summary>
        /// Scalar ids for the combined voltage and amperage states, each read with a single get
        /// request in the voltage section.
        /// </summary>
        private const string VOLTAGE_STATUS_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.12.1"; 
        private const string AMPERAGE_STATUS_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.15.1"; 
        
        /// <summary>
        /// Combined state and combined redundancy of the AC power switches; the first is cast to
        /// DellState, the second to DellRedundancyState.
        /// </summary>
        private const string POWERSWITCH_AC_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.46.1"; 
        private const string POWERSWITCH_AC_RED = ".1.3.6.1.4.1.674.10892.1.200.10.1.33.1"; 

        private const string POWERCORD_AC_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.36.1";
        private const string POWERUNIT_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.42.1";
        private const string POWERUNIT_RED = ".1.3.6.1.4.1.674.10892.1.200.10.1.6.1";

        /// <summary>
        /// Table roots are read as two-dimensional arrays of rows by columns. The integer constants
        /// after each root are 1-based column numbers, so the code indexes with the constant minus
        /// one; for example PS_LOC 8 reads array column 7.
        /// </summary>
        private const string PS_TABLE = ".1.3.6.1.4.1.674.10892.1.600.12";
        /// <summary>
        /// Public because the agent also probes this id when it decides whether to offer its
        /// configuration; here it is both the initial probe and the first combined state read.
        /// </summary>
        public static readonly string POWER_SUPPLY_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.9.1";

        /// <summary>
        /// With the minus-one indexing, power-supply status is array column 4, watts 5, location 7
        /// and sensor status 10.
        /// </summary>
        private const int PS_STATUS = 5; // .1.3.6.1.4.1.674.10892.1.600.12.1.5
        private const int PS_WATTS = 6; // .1.3.6.1.4.1.674.10892.1.600.12.1.6
        private const int PS_LOC = 8; // .1.3.6.1.4.1.674.10892.1.600.12.1.8
        private const int PS_SENSOR_STATUS = 11; //.1.3.6.1.4.1.674.10892.1.600.12.1.11

        private const string PSWITCH_TABLE = ".1.3.6.1.4.1.674.10892.1.600.40";
        private const int PSWI_NAME = 7; // .1.3.6.1.4.1.674.10892.1.600.40.1.7
        private const int PSWI_RED = 5; // .1.3.6.1.4.1.674.10892.1.600.40.1.5
        private const int PSWI_STATUS = 9; // .1.3.6.1.4.1.674.10892.1.600.40.1.9

        private const string PSCORD_TABLE = ".1.3.6.1.4.1.674.10892.1.600.42";
        private const int PSCO_LOC = 7; // .1.3.6.1.4.1.674.10892.1.600.42.1.7
        private const int PSCO_STATUS = 5; // .1.3.6.1.4.1.674.10892.1.600.42.1.5

        private const string PUNIT_TABLE = ".1.3.6.1.4.1.674.10892.1.600.10";
        private const int PUNIT_RED = 5; // .1.3.6.1.4.1.674.10892.1.600.10.1.5
        private const int PUNIT_NAME = 7; // .1.3.6.1.4.1.674.10892.1.600.10.1.7
        private const int PUNIT_STATUS = 8; // .1.3.6.1.4.1.674.10892.1.600.10.1.8

        /// <summary>
        /// The voltage and amperage tables share one layout: status at column 5, reading at 6,
        /// location at 8 and discrete reading at 16, which are array indices 4, 5, 7 and 15.
        /// </summary>
        private const string VOLTAGE_TABLE = ".1.3.6.1.4.1.674.10892.1.600.20";
        private const int VOLT_STATUS = 5; // .1.3.6.1.4.1.674.10892.1.600.20.1.5
        private const int VOLT_LOC = 8; // .1.3.6.1.4.1.674.10892.1.600.20.1.8
        private const int VOLT_READING = 6; // .1.3.6.1.4.1.674.10892.1.600.20.1.6
        private const int VOLT_DISCRETE_READING = 16; // .1.3.6.1.4.1.674.10892.1.600.20.1.16

        private const string AMPERAGE_TABLE = ".1.3.6.1.4.1.674.10892.1.600.30";
        private const int AMP_STATUS = 5; // .1.3.6.1.4.1.674.10892.1.600.30.1.5
        private const int AMP_LOC = 8; // .1.3.6.1.4.1.674.10892.1.600.30.1.8
        private const int AMP_READING = 6; // .1.3.6.1.4.1.674.10892.1.600.30.1.6
        private const int AMP_DISCRETE_READING = 16; // .1.3.6.1.4.1.674.10892.1.600.30.1.16


        /// <summary>
        /// Set to true only when the whole reading block reaches its end, and never set back to
        /// false. After one full pass, a failed probe is reported as a temporary outage instead of
        /// running the SNMP requirement diagnostics.
        /// </summary>
        private bool snmpSuccessfull = false;

        /// <summary>
        /// Fills the result that is passed in and returns that same object. The reading block runs
        /// only if result.State is OK after initialisation. The message is built in one
        /// StringBuilder and written to result.Message at the end of every path, replacing any
        /// earlier message.
        /// </summary>
        public Result getPowerSupplyInformation(bool redundancyIgnored, string community, Result result)
        {
            // Every section appends here in reading order: combined supply, supply table, AC
            // switch, switch table, cord table, power unit, unit table, voltage and amperage
            // combined, voltage table, amperage table.
            StringBuilder message = new StringBuilder();
            message.AppendLine("Dell OpenManage Power Supply Overview");
            message.AppendLine("--------------------------------------------------");

            SNMP snmp = new SNMP(2); // snmp v2
            snmp.Timeout = 25000;
            // If resolving the host throws, the outer catch marks an init error and the state
            // check skips the reading block, so this address is not used.
            IPAddress ip = null;

            try
            {
                ip = SNMP.getIPFromHostName("127.0.0.1");
                try
                {
                    // Created before the probe, so the container for later voltage and amperage
                    // readings exists on every path; it is replaced on each call.
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);

                    // Probe read of the combined power-supply id. Its value is not used further;
                    // what matters is whether the raw read throws, which sends control to the
                    // diagnostics below.
                    var testErr = new Lextm.SharpSnmpLib.OctetString(snmp.getSNMPValueRAW(ip, POWER_SUPPLY_CMB, community).ToString());

                }
                catch (Exception eSnmpInit)
                {
                    log4.Error("Dell PS funcs, init", eSnmpInit);

                    // Until a full pass has succeeded, the failure is treated as a possible setup
                    // problem and the SNMP requirements for the management software are checked.
                    if (!snmpSuccessfull)
                    {
                        // we assume that the first one (without history) is the one we want to try again :)
                        ManagementRequirementResult requirements = snmp.isSNMPForManagementSoftwareValid("DELL Open Manage");

                        // Each failed requirement adds its own Yes flag under snmpReqErr, so
                        // several flags can be present at once, and the reason text goes into the
                        // message.
                        if (requirements.RequirementFailed)
                        {
                            message.AppendLine(requirements.Reason.ToString());
                            ResultValue tmpRes = new ResultValue(ResultState.Error);

                            if (requirements.CommunityError)
                            {
                                tmpRes.addValue("comMiss", "Yes");
                            }

                            if (requirements.IpConfigMissing)
                            {
                                tmpRes.addValue("ipMiss", "Yes");
                            }

                            if (requirements.SnmpAgentMissing)
                            {
                                tmpRes.addValue("agentMiss", "Yes");
                            }

                            if (requirements.SvcMissing)
                            {
                                tmpRes.addValue("svMiss", "Yes");
                            }

                            result.addValue("snmpReqErr", tmpRes);
                        }
                        else
                        {
                            // The requirements report no failure but the probe still failed, so a
                            // generic help text and the unknSnmpErr entry are used.
                            message.AppendLine("Could not read Global status. Are the Dell OpenManage SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://support.example/solutions/snmp-settings");
                            result.addValue("unknSnmpErr", new ResultValue(ResultState.Error));
                        }
                    }
                    else
                    {
                        message.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                        result.addValue("unknSnmpErr", new ResultValue(ResultState.Error));
                    }
                    // Set on every probe-failure path, which makes the state check below skip all
                    // data reading.
                    result.State = ResultState.Error;

                }
            }
            catch (Exception e)
            {
                // Reached when resolving the address or creating the measurement container throws,
                // and also when the diagnostics in the inner catch throw; the result is marked as
                // an init error.
                log4.Error("Dell PS Health, funcs, init", e);
                message.AppendLine("An unknown error occured during the initialisation of our Dell OpenManage PS Health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            // Continues only if the state is still OK. An incoming result with any other state
            // also skips the reading, and then only the header and diagnostic lines end up in the
            // message.
            if (result.State == ResultState.OK)
            {
                #region Try to get Informations
                try
                {
                    // The container starts as Nothing; pass or fail is carried by named entries
                    // such as powerCMB and summaryState.
                    ResultValue powerSupOverview = new ResultValue(ResultState.Nothing);
                    // A non-numeric answer makes Int32.Parse throw. Control jumps to the outermost
                    // catch, so no later section is read and unknownErr is added.
                    DellState pwState = (DellState)Int32.Parse(snmp.getSNMPValue(ip, POWER_SUPPLY_CMB, community));

                    bool stateErrorFound = false;
                    
                    // Here only OK passes and Unknown counts as an error, unlike the other
                    // combined and row states below, which accept both OK and Unknown.
                    if (pwState != DellState.OK) 
                    {
                        powerSupOverview.addValue("powerCMB", ResultState.Error);
                        result.State = ResultState.Error;
                        message.AppendLine("--ERROR: Power Supply combined Status is " + pwState.ToString());
                        stateErrorFound = true;
                    }
                    else
                    {
                        powerSupOverview.addValue("powerCMB", ResultState.OK);
                        message.AppendLine("--OK: Power Supply combined Status is " + pwState.ToString());
                    }

                    // The text form goes beside the pass or fail entry; for a value outside the
                    // enum it is the bare number.
                    powerSupOverview.addValue("powerCMBStr", pwState.ToString());

                    try
                    {
                        // Fetched with a walk instead of getSNMPTable. A failure anywhere in this
                        // try is only logged: rows handled before it stay in powerSupOverview,
                        // later rows are skipped, and the combined entry and the summary are still
                        // added.
                        Lextm.SharpSnmpLib.Variable[,] table = snmp.getSnmpTableViaWalk(ip, PS_TABLE, community, 2, 14);

                        int rows = table.GetLength(0);

                        if (rows > 0)
                        {
                            message.AppendLine();
                            message.AppendLine("Power Supplies");
                            message.AppendLine("--------------------------------------");

                            for (int n = 0; n < rows; n++) // just in case we get others
                            {
                                // Any cell here that does not parse as an integer, the watts cell
                                // included, throws and ends the whole table loop.
                                string name = (table[n, PS_LOC - 1]).Data.ToString();
                                DellState state = (DellState)Int32.Parse(table[n, PS_STATUS - 1].Data.ToString());
                                DellSensorState sensorStatus = (DellSensorState)Int32.Parse(table[n, PS_SENSOR_STATUS - 1].Data.ToString());

                                int pwrUsage = Int32.Parse(table[n, PS_WATTS - 1].Data.ToString());

                                ResultValue tmp = new ResultValue(ResultState.Nothing);
                                message.AppendLine("--Name: " + name);
                                tmp.addValue("loc", name);

                                // A row state passes when it is OK or Unknown; any other value
                                // sets the whole result to Error and flags the power-supply
                                // summary.
                                if (state != DellState.OK && state != DellState.Unknown)
                                {
                                    result.State = ResultState.Error;
                                    message.AppendLine("----ERROR: State is " + state.ToString());
                                    tmp.addValue("psState", ResultState.Error);
                                    stateErrorFound = true;
                                }
                                else
                                {
                                    message.AppendLine("----OK: State is " + state.ToString());
                                    tmp.addValue("psState", ResultState.OK);
                                }

                                tmp.addValue("psStateStr", state.ToString());

                                // The sensor must report exactly presenceDetected; every other
                                // sensor value makes this row an error.
                                if (sensorStatus != DellSensorState.presenceDetected)
                                {
                                    result.State = ResultState.Error;
                                    message.AppendLine("----RROR: Sensor state is " + sensorStatus.ToString());
                                    tmp.addValue("psSensState", ResultState.Error);
                                    stateErrorFound = true;
                                }
                                else
                                {
                                    message.AppendLine("----OK: Sensor state is " + sensorStatus.ToString());
                                    tmp.addValue("psSensState", ResultState.OK);
                                }

                                tmp.addValue("psSensStateStr", sensorStatus.ToString());
                                powerSupOverview.addValue("psTable", tmp);
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        log4.Error("Power Supply table, whole" , e);
                    }

                    // The summary covers the combined state and every row state and sensor state
                    // read before any table failure.
                    if (stateErrorFound)
                    {
                        powerSupOverview.addValue("summaryState", ResultState.Error);
                    }
                    else
                    {
                        powerSupOverview.addValue("summaryState", ResultState.OK);
                    }

                    // Added after the table try, so the power-supply overview is present whenever
                    // the combined state parsed.
                    result.addValue("psOverview", powerSupOverview);

                    #region Power Switch Overview

                    // Each section below has its own try. A failure is only logged, that section's
                    // overview is not added to the result, any Error already set on the result
                    // stays, and the following sections still run.
                    try
                    {
                        ResultValue powerSwitchOverview = new ResultValue(ResultState.Nothing);

                        bool powerSwitchStateErrorFound = false;
                        // Power Switch Overview
                        DellState swState = (DellState)Int32.Parse(snmp.getSNMPValue(ip, POWERSWITCH_AC_CMB, community));

                        message.AppendLine("");
                        message.AppendLine("AC Power Switch Overall");
                        message.AppendLine("--------------------------------------");
                        // Unlike the combined power-supply state, Unknown passes here along with
                        // OK.
                        if (swState != DellState.OK && swState != DellState.Unknown)
                        {
                            result.State = ResultState.Error;
                            message.AppendLine("--ERROR: AC Power switch combined status is " + swState.ToString());
                            powerSwitchOverview.addValue("swState", ResultState.Error);
                            powerSwitchStateErrorFound = true;
                        }
                        else
                        {
                            message.AppendLine("--OK: AC Power switch combined status is " + swState.ToString());
                            powerSwitchOverview.addValue("swState", ResultState.OK);
                        }

                        powerSwitchOverview.addValue("swStateStr", swState.ToString());

                        // Redundancy passes only as Full (3) or Unknown (2). Any other value, for
                        // example 4 Degraded, is an error unless redundancyIgnored is set. In that
                        // case it is reported as INFO with state Nothing, and neither the section
                        // flag nor the result state is changed.
                        DellRedundancyState swRed = (DellRedundancyState)Int32.Parse(snmp.getSNMPValue(ip, POWERSWITCH_AC_RED, community));

                        if (swRed != DellRedundancyState.Full && swRed != DellRedundancyState.Unknown)
                        {
                            if (!redundancyIgnored)
                            {

                                powerSwitchStateErrorFound = true;
                                result.State = ResultState.Error;
                                powerSwitchOverview.addValue("swRedState", ResultState.Error);
                                message.AppendLine("--ERROR: Power switch redundancy is " + swRed.ToString());
                            }
                            else
                            {
                                powerSwitchOverview.addValue("swRedState", ResultState.Nothing);
                                message.AppendLine("--INFO: Power switch redundancy is " + swRed.ToString());
                            }
                        }
                        else
                        {
                            powerSwitchOverview.addValue("swRedState", ResultState.OK);
                            message.AppendLine("--OK: Power switch redundancy is " + swRed.ToString());
                        }

                        powerSwitchOverview.addValue("swRedStateStr", swRed.ToString());

                        // The combined AC cord state is reported inside the power-switch overview
                        // and counts toward its summary.
                        DellState swCordState = (DellState)Int32.Parse(snmp.getSNMPValue(ip, POWERCORD_AC_CMB, community));

                        if (swCordState != DellState.OK && swCordState != DellState.Unknown)
                        {
                            powerSwitchStateErrorFound = true;
                            result.State = ResultState.Error;
                            message.AppendLine("--ERROR: AC Power cord combined status is " + swCordState.ToString());
                            powerSwitchOverview.addValue("cordState", ResultState.Error);
                        }
                        else
                        {
                            message.AppendLine("--OK: AC Power cord combined status is " + swCordState.ToString());
                            powerSwitchOverview.addValue("cordState", ResultState.OK);
                        }

                        powerSwitchOverview.addValue("cordStateStr", swCordState.ToString());


                        // Columns read: name from index 6, redundancy from 4, status from 8.
                        Lextm.SharpSnmpLib.Variable[,] table = snmp.getSNMPTable(ip, PSWITCH_TABLE, community);

                        int rows = table.GetLength(0);

                        if (rows > 0)
                        {
                            message.AppendLine();
                            message.AppendLine("AC Power Switch Overview");
                            message.AppendLine("--------------------------------------");

                            for (int n = 0; n < rows; n++) // just in case we get others
                            {
                                ResultValue psTMP = new ResultValue(ResultState.Nothing);
                                string name = (table[n, PSWI_NAME - 1]).Data.ToString();
                                psTMP.addValue("name", name);
                                message.AppendLine("--Name: " + name);
                                DellState state = (DellState)Int32.Parse(table[n, PSWI_STATUS - 1].Data.ToString());
                                // The cast has no range check; a number outside the enum fails the
                                // Full-or-Unknown test below and is an error unless redundancy is
                                // ignored.
                                DellRedundancyState resState = (DellRedundancyState)Int32.Parse(table[n, PSWI_RED - 1].Data.ToString());

                                if (state != DellState.OK && state != DellState.Unknown)
                                {
                                    powerSwitchStateErrorFound = true;
                                    result.State = ResultState.Error;
                                    message.AppendLine("----ERROR: State is " + state.ToString());
                                    psTMP.addValue("acState", ResultState.Error);
                                }
                                else
                                {
                                    message.AppendLine("----OK: State is " + state.ToString());
                                    psTMP.addValue("acState", ResultState.OK);
                                }

                                psTMP.addValue("acStateStr", state.ToString());

                                // Same rule as the combined redundancy: only a value other than
                                // Full or Unknown, when not ignored, makes the row an error.
                                if (resState != DellRedundancyState.Full && resState != DellRedundancyState.Unknown)
                                {
                                    if (!redundancyIgnored)
                                    {
                                        powerSwitchStateErrorFound = true;
                                        result.State = ResultState.Error;
                                        message.AppendLine("----RROR: Redundancy is " + resState.ToString());
                                        psTMP.addValue("acRedState", ResultState.Error);
                                    }
                                    else 
                                    {
                                        message.AppendLine("----INFO: Redundancy is " + resState.ToString());
                                        psTMP.addValue("acRedState", ResultState.Nothing);
                                    }
                                }
                                else
                                {
                                    message.AppendLine("----OK: Redundancy is " + resState.ToString());
                                    psTMP.addValue("acRedState", ResultState.OK);
                                }

                                psTMP.addValue("acRedStateStr", resState.ToString());
                                powerSwitchOverview.addValue("acTable", psTMP);
                            }
                        }

                        // The cord table reuses the table and rows variables. Its rows go into the
                        // power-switch overview, so a cord error also turns that section's summary
                        // to Error.
                        table = snmp.getSNMPTable(ip, PSCORD_TABLE, community);

                        rows = table.GetLength(0);
                        if (rows > 0)
                        {
                            message.AppendLine();
                            message.AppendLine("AC Power Cord Overview");
                            message.AppendLine("--------------------------------------");

                            for (int n = 0; n < rows; n++) // just in case we get others
                            {
                                // Cord rows carry their state in the ResultValue itself rather
                                // than in a named state entry; both branches assign it before it
                                // is used.
                                ResultValue cordTmp = null;

                                // Location comes from index 6 and status from index 4.
                                string name = (table[n, PSCO_LOC - 1]).Data.ToString();
                                DellState state = (DellState)Int32.Parse(table[n, PSCO_STATUS - 1].Data.ToString());

                                message.AppendLine("--Name: " + name);
                                if (state != DellState.OK && state != DellState.Unknown)
                                {
                                    powerSwitchStateErrorFound = true;
                                    result.State = ResultState.Error;
                                    cordTmp = new ResultValue(ResultState.Error);
                                    message.AppendLine("----ERROR: State is" + state.ToString());
                                }
                                else
                                {
                                    message.AppendLine("----OK: State is" + state.ToString());
                                    cordTmp = new ResultValue(ResultState.OK);
                                }

                                cordTmp.addValue("name", name);
                                cordTmp.addValue("stateStr", state.ToString());

                                powerSwitchOverview.addValue("cordTable", cordTmp);
                            }
                        }

                        // The summary covers the combined switch state, switch redundancy, the
                        // cord state and every switch and cord row.
                        if (powerSwitchStateErrorFound)
                        {
                            powerSwitchOverview.addValue("summaryState", ResultState.Error);
                        }
                        else
                        {
                            powerSwitchOverview.addValue("summaryState", ResultState.OK );
                        }


                        result.addValue("powerSwitch", powerSwitchOverview);
                    }
                    catch (Exception e)
                    {
                        log4.Error("DellOpenManagePowerSupply power switch info", e);
                    }

                    #endregion Power Switch Overview

                    #region Power Unit Overview

                    try
                    {
                        ResultValue powerUnitOverview = new ResultValue(ResultState.Nothing);

                        bool powerUnitStateErrorFound = false;
                        // A parse failure here or in the redundancy read ends the power-unit
                        // section before its table is read, and its overview is then not added.
                        DellState pwUnitState = (DellState)Int32.Parse(snmp.getSNMPValue(ip, POWERUNIT_CMB, community));

                        message.AppendLine("");
                        message.AppendLine("Power Unit Overall");
                        message.AppendLine("--------------------------------------");
                        // The combined unit state and redundancy follow the same OK-or-Unknown and
                        // Full-or-Unknown rules as the power-switch section.
                        if (pwUnitState != DellState.OK && pwUnitState != DellState.Unknown)
                        {
                            powerUnitStateErrorFound = true;
                            result.State = ResultState.Error;
                            message.AppendLine("--ERROR: Power unit combined status is " + pwUnitState.ToString());
                            powerUnitOverview.addValue("pwUnitState", ResultState.Error);
                        }
                        else
                        {
                            message.AppendLine("--OK: Power unit combined status is " + pwUnitState.ToString());
                            powerUnitOverview.addValue("pwUnitState", ResultState.OK);
                        }

                        powerUnitOverview.addValue("pwUnitStateStr", pwUnitState.ToString());

                        DellRedundancyState pwUnitRed = (DellRedundancyState)Int32.Parse(snmp.getSNMPValue(ip, POWERUNIT_RED, community));

                        if (pwUnitRed != DellRedundancyState.Full && pwUnitRed != DellRedundancyState.Unknown)
                        {
                            if(!redundancyIgnored)
                            {
                                powerUnitStateErrorFound = true;
                                result.State = ResultState.Error;
                                message.AppendLine("--ERROR: Power unit redundancy is " + pwUnitRed.ToString());
                                powerUnitOverview.addValue("pwUnitRedState", ResultState.Error);
                            }
                            else 
                            {
                                message.AppendLine("--INFO: Power unit redundancy is " + pwUnitRed.ToString());
                                powerUnitOverview.addValue("pwUnitRedState", ResultState.Nothing);
                            }
                        }
                        else
                        {
                            message.AppendLine("--OK: Power unit redundancy is " + pwUnitRed.ToString());
                            powerUnitOverview.addValue("pwUnitRedState", ResultState.OK);
                        }

                        powerUnitOverview.addValue("pwUnitRedStateStr", pwUnitRed.ToString());


                        // Columns read: name from index 6, status from 7, redundancy from 4.
                        Lextm.SharpSnmpLib.Variable[,] table = snmp.getSNMPTable(ip, PUNIT_TABLE, community);

                        int rows = table.GetLength(0);

                        if (rows > 0)
                        {
                            message.AppendLine("");
                            message.AppendLine("Power Unit Overview");
                            message.AppendLine("--------------------------------------");

                            for (int n = 0; n < rows; n++) // just in case we get others
                            {
                                ResultValue pwUnitTmp = new ResultValue(ResultState.Nothing);
                                string name = (table[n, PUNIT_NAME - 1]).Data.ToString();
                                pwUnitTmp.addValue("name", name);
                                message.AppendLine("--Name: " + name);

                                DellState state = (DellState)Int32.Parse(table[n, PUNIT_STATUS - 1].Data.ToString());
                                DellRedundancyState resState = (DellRedundancyState)Int32.Parse(table[n, PUNIT_RED - 1].Data.ToString());

                                if (state != DellState.OK && state != DellState.Unknown)
                                {
                                    result.State = ResultState.Error;
                                    powerUnitStateErrorFound = true;
                                    message.AppendLine("----ERROR: State is " + state.ToString());
                                    pwUnitTmp.addValue("unitState", ResultState.Error);
                                }
                                else
                                {
                                    message.AppendLine("----OK: State is " + state.ToString());
                                    pwUnitTmp.addValue("unitState", ResultState.OK);
                                }

                                pwUnitTmp.addValue("unitStateStr", state.ToString());

                                // Row redundancy follows the same rule; with redundancyIgnored, a
                                // degraded row is reported as INFO with Nothing.
                                if (resState != DellRedundancyState.Full && resState != DellRedundancyState.Unknown)
                                {
                                    if (!redundancyIgnored)
                                    {
                                        powerUnitStateErrorFound = true;
                                        result.State = ResultState.Error;
                                        message.AppendLine("----ERROR: Reduncancy is " + resState.ToString());
                                        pwUnitTmp.addValue("unitRedState", ResultState.Error);
                                    }
                                    else
                                    {
                                        message.AppendLine("----INFO: Reduncancy is " + resState.ToString());
                                        pwUnitTmp.addValue("unitRedState", ResultState.Nothing);
                                    }
                                }
                                else
                                {
                                    message.AppendLine("----OK: Reduncancy is " + resState.ToString());
                                    pwUnitTmp.addValue("unitRedState", ResultState.OK);
                                }

                                pwUnitTmp.addValue("unitRedStateStr", resState.ToString());
                                powerUnitOverview.addValue("unitTable", pwUnitTmp);
                            }
                        }

                        if (powerUnitStateErrorFound)
                        {
                            powerUnitOverview.addValue("summaryState", ResultState.Error);
                        }
                        else
                        {
                            powerUnitOverview.addValue("summaryState", ResultState.OK);
                        }

                        result.addValue("unitOverall", powerUnitOverview);
                    }
                    catch (Exception e)
                    {
                        log4.Error("DellOpenManagePowerSupply power unit info", e);
                    }

                    #endregion Power Unit Overview

                    #region voltage and amperage

                    // Voltage and amperage share one overview, voltOverall, and one error flag, so
                    // an amperage problem also turns the voltage summary to Error.
                    try
                    {
                        // Voltage Overview
                        DellState overallVoltState = (DellState)Int32.Parse(snmp.getSNMPValue(ip, VOLTAGE_STATUS_CMB, community));
                        message.AppendLine("");
                        message.AppendLine("Voltage Overall");
                        message.AppendLine("--------------------------------------");

                        ResultValue voltOverallTmp = new ResultValue(ResultState.Nothing);

                        bool anyErrorOccured = false;
                        // anyErrorOccured collects the combined voltage and amperage states and
                        // every voltage and amperage row.
                        if (overallVoltState != DellState.OK && overallVoltState != DellState.Unknown)
                        {
                            anyErrorOccured = true;
                            result.State = ResultState.Error;
                            message.AppendLine("--ERROR: Voltage status combined is " + overallVoltState.ToString());
                            voltOverallTmp.addValue("volState", ResultState.Error);
                        }
                        else
                        {
                            message.AppendLine("--OK: Voltage status combined is " + overallVoltState.ToString());
                            voltOverallTmp.addValue("volState", ResultState.OK);
                        }

                        voltOverallTmp.addValue("volStateStr", overallVoltState.ToString());

                        // Amperage Overview
                        DellState overallAmpState = (DellState)Int32.Parse(snmp.getSNMPValue(ip, AMPERAGE_STATUS_CMB, community));

                        if (overallAmpState != DellState.OK && overallAmpState != DellState.Unknown)
                        {
                            anyErrorOccured = true;
                            result.State = ResultState.Error;
                            message.AppendLine("--ERROR: Amperage status combined is " + overallAmpState.ToString());
                            voltOverallTmp.addValue("ampState", ResultState.Error);
                        }
                        else
                        {
                            message.AppendLine("--OK: Amperage status combined is " + overallAmpState.ToString());
                            voltOverallTmp.addValue("ampState", ResultState.OK);
                        }

                        voltOverallTmp.addValue("ampStateStr", overallAmpState.ToString());

                        // Voltage Table
                        Lextm.SharpSnmpLib.Variable[,] table = snmp.getSNMPTable(ip, VOLTAGE_TABLE, community);

                        int rows = table.GetLength(0);

                        if (rows > 0)
                        {
                            message.AppendLine("");
                            message.AppendLine("Voltage Overview");
                            message.AppendLine("--------------------------------------");

                            for (int n = 0; n < rows; n++) // just in case we get others
                            {
                                // Each voltage row gets its own container, added under the shared
                                // key volTable.
                                ResultValue voltTmp = new ResultValue(ResultState.Nothing);

                                // The location is found by id instead of by a fixed column. Each
                                // cell's id is tested for the location column prefix, the first
                                // match wins, cells that throw are skipped, and the name stays
                                // empty when nothing matches.
                                int cols = table.GetLength(1);
                                string name = string.Empty;
                                DellState state;

                                for (int c = 0; c < cols; c++)
                                {
                                    try
                                    {
                                        if (table[n, c].Id.ToString().Contains(".1.3.6.1.4.1.674.10892.1.600.20.1.8"))
                                        {
                                            name = table[n, c].Data.ToString();
                                            break;
                                        }
                                    }
                                    catch (Exception) { }
                                }

                                voltTmp.addValue("name", name);
                                message.AppendLine("--Name: " + name);

                                // Status comes from the fixed index 4, even though the name was
                                // searched by id.
                                state = (DellState)Int32.Parse(table[n, VOLT_STATUS - 1].Data.ToString());

                                if (state != DellState.OK && state != DellState.Unknown)
                                {
                                    anyErrorOccured = true;
                                    result.State = ResultState.Error;
                                    message.AppendLine("----ERROR: State is" + state.ToString());
                                    voltTmp.addValue("volState", ResultState.Error);
                                }
                                else
                                {
                                    message.AppendLine("----OK: State is" + state.ToString());
                                    voltTmp.addValue("volState", ResultState.OK);
                                }

                                voltTmp.addValue("volStateStr", state.ToString());


                                try
                                {
                                    // When the discrete-reading cell equals the raw reading, no
                                    // analogue value is taken and volRead keeps its -1 marker.
                                    // Example: discrete 2 and raw 125 store 12.5 in the
                                    // measurement values; two equal cells leave -1.
                                    int isDiscreteReading = Int32.Parse(table[n, VOLT_DISCRETE_READING - 1].Data.ToString());
                                    int tmpValue = Int32.Parse(table[n, VOLT_READING - 1].Data.ToString());
                                    // The cast accepts any integer; only a value equal to
                                    // DiscreteReading.IsGood passes the check below.
                                    DiscreteReading ds = (DiscreteReading)isDiscreteReading;

                                    double volRead = -1;

                                    if (isDiscreteReading != tmpValue)
                                    {

                                        // The raw value is in tenths. A raw 125 gives 12.5.
                                        volRead = tmpValue / 10.0;
                                        result.MeasurementValues.setValue("Voltage(" + name + ") in W", volRead);

                                    }

                                    // A discrete reading that is not good is an error. The message
                                    // shows the scaled reading when one was taken; otherwise,
                                    // tested through -1, it says the reading is not supported.
                                    if (ds != DiscreteReading.IsGood)
                                    {
                                        anyErrorOccured = true;
                                        result.State = ResultState.Error;
                                        voltTmp.addValue("volReadSt", ResultState.Error);
                                        if (volRead != -1)
                                        {
                                            message.AppendLine("----ERROR: Reading is " + volRead.ToString() + " Watts");
                                        }
                                        else
                                        {
                                            message.AppendLine("----ERROR: Reading is not supported");
                                        }
                                    }
                                    else
                                    {
                                        voltTmp.addValue("volReadSt", ResultState.OK);
                                    }

                                    // Stores the scaled reading, or -1 when none was taken.
                                    voltTmp.addValue("volReadStStr", volRead);
                                }
                                catch (Exception) 
                                {
                                    // A missing or non-numeric reading cell marks the reading as
                                    // Nothing; the row is still added with its status.
                                    voltTmp.addValue("volReadSt", ResultState.Nothing);
                                }

                                voltOverallTmp.addValue("volTable", voltTmp);
                            }
                        }

                        // A nested try, so a failure in the amperage table is only logged and
                        // voltOverall with the voltage data is still added.
                        try
                        {
                            table = snmp.getSNMPTable(ip, AMPERAGE_TABLE, community);

                            rows = table.GetLength(0);

                            if (rows > 0)
                            {
                                message.AppendLine("");
                                message.AppendLine("Amperage Overview");
                                message.AppendLine("--------------------------------------");

                                for (int n = 0; n < rows; n++) // just in case we get others
                                {
                                    // Location comes from index 7 and status from index 4; for an
                                    // amperage row, only a failing state flags an error.
                                    string name = (table[n, AMP_LOC - 1]).Data.ToString();
                                    message.AppendLine("--Name: " + name);

                                    ResultValue ampTmp = null;

                                    DellState state = (DellState)Int32.Parse(table[n, AMP_STATUS - 1].Data.ToString());

                                    if (state != DellState.OK && state != DellState.Unknown)
                                    {
                                        anyErrorOccured = true;
                                        result.State = ResultState.Error;
                                        message.AppendLine("----ERROR: State is" + state.ToString());
                                        ampTmp = new ResultValue(ResultState.Error);
                                    }
                                    else
                                    {
                                        message.AppendLine("----OK: State is" + state.ToString());
                                        ampTmp = new ResultValue(ResultState.OK);
                                    }
                                    ampTmp.addValue("stateStr", state.ToString());
                                    ampTmp.addValue("name", name);

                                    try
                                    {
                                        // The reading only feeds the measurement values; a parse
                                        // failure is ignored and the row is still added with its
                                        // state.
                                        int isDiscreteReading = Int32.Parse(table[n, AMP_DISCRETE_READING - 1].Data.ToString());
                                        int tmpValue = Int32.Parse(table[n, AMP_READING - 1].Data.ToString());

                                        // Equal discrete and raw values mean no reading is stored,
                                        // as in the voltage table.
                                        if (isDiscreteReading != tmpValue)
                                        {
                                            // The raw value is in tenths; a raw 37 is stored as
                                            // 3.7.
                                            double amper = tmpValue / 10.0;
                                            result.MeasurementValues.setValue("Amperage(" + name + ") in Amp", amper);
                                        }
                                    }
                                    catch (Exception) {/* no data*/ }

                                    // Amperage rows go into the voltage overview under ampTable,
                                    // not into a section of their own.
                                    voltOverallTmp.addValue("ampTable", ampTmp);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log4.Error("DellPowerSupply Amperage Table,", e);
                        }

                        if (anyErrorOccured)
                        {
                            voltOverallTmp.addValue("summaryState", ResultState.Error);
                        }
                        else
                        {
                            voltOverallTmp.addValue("summaryState", ResultState.OK);
                        }

                        // Added only if both combined reads parse and the voltage table loop
                        // finishes. Otherwise voltage readings already stored in the measurement
                        // values stay, but this overview is missing.
                        result.addValue("voltOverall", voltOverallTmp);

                    }
                    catch (Exception e)
                    {
                        log4.Error("DellOpenManagePowerSupply voltage info", e);
                    }
                    #endregion voltage and amperage

                    // Reached even when sections failed, because their catches only log; only an
                    // exception that reaches the catch below leaves the flag unchanged.
                    snmpSuccessfull = true;

                }
                catch (Exception e)
                {
                    // Reached when the combined power-supply read fails or when code outside the
                    // per-section try blocks throws; sections already added to the result stay.
                    log4.Error("Dell PS Health, funcs, exec", e);
                    message.AppendLine("An unknown error occured during the execution of our Dell OpenManage PS Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
                #endregion Try to get informations
            }


            // Written on every path, so even an init failure returns the header lines followed by
            // the diagnostic text.
            result.Message = message.ToString();
            return result;
        }
    }
}
