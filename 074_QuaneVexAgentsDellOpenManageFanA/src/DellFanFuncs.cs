/*
 * Queries the local SNMP agent for Dell OpenManage cooling data and turns it into a Result holding
 * a text report and nested ResultValues. getFanHealth first probes the cooling-device combined
 * status. If that read throws, it asks the SNMP wrapper why and records diagnostic flags instead
 * of running checks. Otherwise it reads the device combined status and the cooling-device table,
 * then, in a separately guarded block, the cooling-unit combined status, redundancy and
 * cooling-unit table. Each problem found sets the result state to Unknown, and the snmpSuccessfull
 * field, kept on the instance between calls, changes how a later probe failure is reported.
 */
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.DellOpenManageFanAgent
{
    public class DellFanFuncs
    {
        /// <summary>
        /// current Redundancy 
        /// Possible : DEGRADED : 4 | FULL : 3 | LOST : 5 |  NOT_REDUNDANT : 6 |  OTHER : 1 |  REDUNDANCY_OFFLINE : 7 | UNKNOWN : 2; get
        /// </summary>
        private const string COOLING_UNIT_RED = ".1.3.6.1.4.1.674.10892.1.200.10.1.18.1";

        /// <summary>
        /// cooling Unit Combined Status 
        /// Possible : CRITICAL : 5 |  NON CRITICAL : 4 | NON RECOVERABLE : 6 | OK : 3 | OTHER : 1 | UNKNOWN : 2 ; get
        /// </summary>
        private const string COOLING_UNIT_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.44.1";
        /// <summary>
        /// Table walked with getSNMPTable; the COOLUNIT_* values below are 1-based column positions
        /// in each row and are read at index value minus one.
        /// </summary>
        private const string COOLING_UNIT_TABLE = ".1.3.6.1.4.1.674.10892.1.700.10";
        private const int COOLUNIT_STATUS = 8;
        private const int COOLUNIT_NAME = 7;
        private const int COOLUNIT_RED = 5;

        /// <summary>
        /// cooling Device Combined Status 
        /// Possible : CRITICAL : 5 |  NON CRITICAL : 4 | NON RECOVERABLE : 6 | OK : 3 | OTHER : 1 | UNKNOWN : 2 ; get
        /// </summary>
        public static readonly string COOLING_DEV_CMB = ".1.3.6.1.4.1.674.10892.1.200.10.1.21.1";
        /// <summary>
        /// Cooling-device table; the COOLDEV_* values are 1-based column positions, read at index
        /// value minus one.
        /// </summary>
        private const string COOLING_DEVICE_TABLE = ".1.3.6.1.4.1.674.10892.1.700.12";
        private const int COOLDEV_STATUS = 5;
        private const int COOLDEV_READING = 6;
        private const int COOLDEV_LOC = 8;
        private const int COOLDEV_DISC_READING = 18;

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(DellOpenManageFanAgent));

        /// <summary>
        /// Set true only once the device section finishes without an exception. The agent holds
        /// this instance in a field, so the flag carries over to later runs. After that, a failed
        /// probe is reported as a temporary outage instead of triggering a configuration diagnosis.
        /// </summary>
        private bool snmpSuccessfull = false;

        /// <summary>
        /// Fills the caller's Result and returns that same object with Message set to the
        /// accumulated report. Device-level problems set State to Unknown; it is never set to any
        /// other state here. When redundancyIgnored is true, redundancy problems are reported as
        /// Info and leave State unchanged.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getFanHealth(bool redundancyIgnored, string community, QuaneVex.DataTypes.Agents.Result result)
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("Dell OpenManage Fan Overview");
            b.AppendLine("--------------------------------------------------");
            QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(SnmpVersion.Ver2);
            snmp.Timeout = 25000;
            IPAddress ip = null;
            try
            {
                // Resolves the loopback address, so every query goes to the local machine's SNMP
                // agent.
                ip = QuaneVex.Agent.Common.SnmpWrapper.SNMP.getIPFromHostName("127.0.0.1");

                try
                {
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);
                    // This read acts as a probe. If it throws, the catch below sets State to
                    // Unknown, and the check at the OK test then skips every later read.
                    OctetString state = new OctetString(snmp.getSNMPValueRAW(ip, COOLING_DEV_CMB, community).ToString());
                }
                catch (Exception snmpError)
                {
                    log4.Error("Dell Fan funcs, init", snmpError);
                    // Before any successful run, the failure is diagnosed through the
                    // management-software requirements check rather than treated as a passing
                    // outage.
                    if (snmpSuccessfull == false)
                    {
                        ManagementRequirementResult snmpRequirements = snmp.isSNMPForManagementSoftwareValid("DELL Open Manage");
                        if (snmpRequirements.RequirementFailed)
                        {
                            b.AppendLine(snmpRequirements.Reason.ToString());
                            var snmpRes = new ResultValue(ResultState.Unknown);
                            // Each failed requirement becomes its own "Yes" flag inside the
                            // snmpReqErr value, so several causes can be reported together.
                            if (snmpRequirements.CommunityError)
                                snmpRes.addValue("comMiss", "Yes");
                            if (snmpRequirements.IpConfigMissing)
                                snmpRes.addValue("ipMiss", "Yes");
                            if (snmpRequirements.SnmpAgentMissing)
                                snmpRes.addValue("agentMiss", "Yes");
                            if (snmpRequirements.SvcMissing)
                                snmpRes.addValue("svMiss", "Yes");
                            result.addValue("snmpReqErr", snmpRes);
                        }
                        else
                        {
                            b.AppendLine("Could not read Fan status. Are the Dell OpenManage SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://helpdesk.example/support/solutions/articles/14000037614-snmp-dienst-einstellungen-f%C3%BCr-verschiedene-snmp-hersteller-tools");
                            result.addValue("unknSnmpErr", new ResultValue(ResultState.Unknown));
                        }
                    }
                    else
                    {
                        b.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
                        result.addValue("unknSnmpErr", new ResultValue(ResultState.Unknown));
                    }
                    result.State = ResultState.Unknown;
                }
            }
            catch (Exception ex)
            {
                // Reached when address resolution or the requirement diagnosis itself throws,
                // since those calls sit outside the inner try.
                log4.Error("Dell Fan Health, funcs, init", ex);
                b.AppendLine("An unknown error occured during the initialisation of our Dell OpenManage Fan Health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
                result.State = ResultState.Unknown;
            }

            // The checks run only if State is still OK at this point. Any failure above, or a
            // Result handed in with another state, leaves the report with just its header and
            // error lines.
            if (result.State == ResultState.OK)
            {
                try
                {
                    ResultValue summaryFan = new ResultValue(ResultState.Info);

                    // Parse, then cast: a reply of "3" becomes OK. A non-numeric reply throws, and
                    // the outer catch turns that into unknownErr.
                    DellState cmb_state = (DellState)Int32.Parse(snmp.getSNMPValue(ip, COOLING_DEV_CMB, community));
                    bool overallFanError = false;
                    // Unlike the per-row check below, this combined status fails on anything but
                    // OK, so Unknown (2) also counts as an error here.
                    if (cmb_state != DellState.OK)
                    {
                        summaryFan.addValue("fanCMB", ResultState.Unknown);
                        result.State = ResultState.Unknown;
                        b.AppendLine("--ERROR: Cooling device combined Status is " + cmb_state.ToString());
                        overallFanError = true;
                    }
                    else
                    {
                        summaryFan.addValue("fanCMB", ResultState.OK);
                        b.AppendLine("--OK: Cooling device combined Status is " + cmb_state.ToString());
                    }

                    summaryFan.addValue("fanCMBStr", cmb_state.ToString());

                    // With zero rows the device section is skipped, but the summaryState and
                    // fanOveral entries are still added.
                    Variable[,] variables = snmp.getSNMPTable(ip, COOLING_DEVICE_TABLE, community);
                    int rowCount = variables.GetLength(0);
                    if (rowCount > 0)
                    {
                        b.AppendLine();
                        b.AppendLine("Cooling devices");
                        b.AppendLine("--------------------------------------");
                        for (int i = 0; i < rowCount; i++)
                        {
                            // COOLDEV_LOC is 8, so the name is read at array index 7.
                            string name = variables[i, COOLDEV_LOC - 1].Data.ToString();
                            ResultValue deviceSummary = new ResultValue(ResultState.Info);
                            DellState state = (DellState)Int32.Parse(variables[i, COOLDEV_STATUS - 1].Data.ToString());

                            b.AppendLine("--Name: " + name);
                            deviceSummary.addValue("name", name);

                            // Row states OK (3) and Unknown (2) pass. For example, NonCritical (4)
                            // or Other (1) gives an ERROR line and sets State to Unknown.
                            if (state != DellState.OK && state != DellState.Unknown)
                            {
                                result.State = ResultState.Unknown;
                                overallFanError = true;
                                b.AppendLine("----ERROR: State is " + state.ToString());
                                deviceSummary.addValue("fanState", ResultState.Unknown);
                            }
                            else
                            {
                                b.AppendLine("----OK: State is " + state.ToString());
                                deviceSummary.addValue("fanState", ResultState.OK);
                            }
                            deviceSummary.addValue("fanStateStr", state.ToString());
                            // Each row's summary is added under the same key, coolDevTable.
                            summaryFan.addValue("coolDevTable", deviceSummary);
                        }
                    }
                    // Reflects either a failed combined status or any failing row.
                    if (overallFanError)
                        summaryFan.addValue("summaryState", ResultState.Unknown);
                    else
                        summaryFan.addValue("summaryState", ResultState.OK);
                    result.addValue("fanOveral", summaryFan);

                    //Overall Cooling Unit combined state
                    try
                    {
                        // Failures anywhere in this cooling-unit block are only logged. State, the
                        // report and the fanOveral entry keep their values, and snmpSuccessfull is
                        // still set afterwards.
                        DellState coolUnitCmb = (DellState)Int32.Parse(snmp.getSNMPValue(ip, COOLING_UNIT_CMB, community));

                        ResultValue summaryUnit = new ResultValue(ResultState.Info);

                        b.AppendLine("");
                        b.AppendLine("Cooling Unit Overall");
                        b.AppendLine("--------------------------------------");

                        bool overallUnitError = false;

                        if (coolUnitCmb != DellState.OK)
                        {
                            summaryUnit.addValue("unitCMB", ResultState.Unknown);
                            result.State = ResultState.Unknown;
                            b.AppendLine("--ERROR: Cooling unit combined Status is " + coolUnitCmb.ToString());
                            overallUnitError = true;
                        }
                        else
                        {
                            summaryUnit.addValue("unitCMB", ResultState.OK);
                            b.AppendLine("--OK: Cooling unit combined Status is " + coolUnitCmb.ToString());
                        }

                        summaryUnit.addValue("unitCMBStr", coolUnitCmb.ToString());


                        DellRedundancyState coolUnitRed = (DellRedundancyState)Int32.Parse(snmp.getSNMPValue(ip, COOLING_UNIT_RED, community));



                        // Full (3) and Unknown (2) pass. For example, Degraded (4) gives ERROR and
                        // State Unknown when redundancyIgnored is false, and only an INFO line
                        // when it is true.
                        if (coolUnitRed != DellRedundancyState.Full && coolUnitRed != DellRedundancyState.Unknown)
                        {
                            if (!redundancyIgnored)
                            {
                                result.State = ResultState.Unknown;
                                summaryUnit.addValue("unitRedCMB", ResultState.Unknown);
                                b.AppendLine("--ERROR: Cooling unit redundancy is " + coolUnitRed.ToString());
                                overallUnitError = true;
                            }
                            else
                            {
                                summaryUnit.addValue("unitRedCMB", ResultState.Info);
                                b.AppendLine("--INFO: Cooling unit redundancy is " + coolUnitRed.ToString());
                            }
                        }
                        else
                        {
                            summaryUnit.addValue("unitRedCMB", ResultState.OK);
                            b.AppendLine("--OK: Cooling unit redundancy is " + coolUnitRed.ToString());
                        }

                        // Reuses variables and rowCount from the device table; the earlier rows
                        // are no longer needed at this point.
                        variables = snmp.getSNMPTable(ip, COOLING_UNIT_TABLE, community);
                        rowCount = variables.GetLength(0);
                        if (rowCount > 0)
                        {
                            b.AppendLine("");
                            b.AppendLine("Cooling Units");
                            b.AppendLine("--------------------------------------");
                            for (int i = 0; i < rowCount; i++)
                            {
                                string name = variables[i, COOLUNIT_NAME - 1].Data.ToString();
                                DellState state = (DellState)Int32.Parse(variables[i, COOLUNIT_STATUS - 1].Data.ToString());
                                ResultValue unitSummary = new ResultValue(ResultState.Info);
                                b.AppendLine("--Name: " + name);

                                // COOLUNIT_RED is 5, so redundancy is read at array index 4, while
                                // the name (7) and status (8) are read at indexes 6 and 8 minus
                                // one.
                                DellRedundancyState redundancy = (DellRedundancyState)Int32.Parse(variables[i, COOLUNIT_RED - 1].Data.ToString());

                                if (state != DellState.OK && state != DellState.Unknown)
                                {
                                    unitSummary.addValue("unitState", ResultState.Unknown);
                                    b.AppendLine("----ERROR: State is " + state.ToString());
                                    result.State = ResultState.Unknown;
                                    overallUnitError = true;
                                }
                                else
                                {
                                    unitSummary.addValue("unitState", ResultState.OK);
                                    b.AppendLine("----OK: State is " + state.ToString());
                                }

                                unitSummary.addValue("unitStateStr", state.ToString());
                                // Uses the same rule as the unit-level redundancy above: only
                                // codes other than Full and Unknown are checked against
                                // redundancyIgnored.
                                if (redundancy != DellRedundancyState.Full && redundancy != DellRedundancyState.Unknown)
                                {
                                    if (!redundancyIgnored)
                                    {
                                        result.State = ResultState.Unknown;
                                        unitSummary.addValue("unitRedState", ResultState.Unknown);
                                        b.AppendLine("----ERROR: redundancy is " + redundancy.ToString());
                                        overallUnitError = true;
                                    }
                                    else
                                    {
                                        unitSummary.addValue("unitRedState", ResultState.Info);
                                        b.AppendLine("----Info: redundancy is " + redundancy.ToString());
                                    }
                                }
                                else
                                {
                                    unitSummary.addValue("unitRedState", ResultState.OK);
                                    b.AppendLine("----OK: redundancy is " + redundancy.ToString());
                                }
                                unitSummary.addValue("unitRedStateStr", redundancy.ToString());
                                summaryUnit.addValue("coolUnitTable", unitSummary);
                            }
                        }

                        if (overallUnitError)
                            summaryUnit.addValue("summaryState", ResultState.Unknown);
                        else
                            summaryUnit.addValue("summaryState", ResultState.OK);

                        result.addValue("coolUnitOverall", summaryUnit);
                    }
                    catch (Exception coolUnitEx)
                    {
                        log4.Error("Dell Fan cool unit not available", coolUnitEx);
                    }
                    // Reached even when the cooling-unit block failed, because that block catches
                    // its own exceptions.
                    snmpSuccessfull = true;
                }
                catch (Exception ex)
                {
                    // Catches parse failures and table cells that are missing or not numeric in
                    // the device section, and records them as unknownErr.
                    log4.Error("Dell Fan Health, funcs, exec", ex);
                    b.AppendLine("An unknown error occured during the execution of our Dell OpenManage Fan Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Unknown));
                    result.State = ResultState.Unknown;
                }
            }

            // Set on every path, so the report always contains at least the header lines.
            result.Message = b.ToString();
            return result;
        }
    }
}
