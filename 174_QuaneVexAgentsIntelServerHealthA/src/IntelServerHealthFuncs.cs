/*
 * Reads hardware health codes over SNMP from the agent on the local machine and turns them into a
 * readable report plus, in the V2 method, structured result entries. getServerHealthInfoV2 fills a
 * caller-supplied Result with one ResultValue per hardware section, while getServerHealthInfo
 * builds an AgentResult whose outcome is a single error flag and a text report. Both methods read
 * a global status scalar first; if that read fails, they report the SNMP requirement check instead
 * and skip the per-section reads. Component status codes pass through checkStatus, which picks one
 * of two code mappings from an OS version string that the public methods cache in a field before
 * calling it. The ignoredMessages builder is shared state: it is reset at the start of each public
 * call and appended to by the sections that are ignored.
 */
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.IntelServerHealthAgent
{
    /// <summary>
    /// Keeps no SNMP state between calls; each public call creates its own SNMP wrapper, and only
    /// OS_VERSION and ignoredMessages live on the instance.
    /// </summary>
    public class IntelServerHealthFuncs
    {
        #region Contants

        /// <summary>
        /// Scalar OIDs end in .0 and are read with getSNMPValue, then parsed as an integer status
        /// code; this one is read first by both public methods, and its success decides whether any
        /// detail section runs.
        /// </summary>
        private const string GLOBAL_STATUS = ".1.3.6.1.4.1.343.2.10.3.5.100.1.0";

        /// <summary>
        /// Chassis scalars: status and security are each read and mapped through checkStatus on
        /// their own, so one can be in error while the other is healthy.
        /// </summary>
        private const string CHASSIS_STATUS = ".1.3.6.1.4.1.343.2.10.3.5.200.1.0";
        private const string CHASSIS_SECURITY = ".1.3.6.1.4.1.343.2.10.3.5.200.2.0";
        private const string CHASSIS_THERMAL = ".1.3.6.1.4.1.343.2.10.3.5.200.4.0";
        private const string CHASSIS_BOOT = ".1.3.6.1.4.1.343.2.10.3.5.200.3.0";

        /// <summary>
        /// Table OIDs are walked with getSNMPTable into a Variable[,] whose first index is the row
        /// and second the column. The int constants after each table are 1-based column numbers, so
        /// the code indexes with the constant minus 1; for example PROC_DESC 3 reads column index 2
        /// and PROC_STATUS 5 reads column index 4.
        /// </summary>
        private const string PROC_TABLE = ".1.3.6.1.4.1.343.2.10.3.5.300.10";
        private const int PROC_DESC =     3;
        private const int PROC_STATUS =   5;

        /// <summary>
        /// Power unit rows carry a redundancy column as well as a status; the redundancy integer is
        /// cast to IntelRedundancyStatus and judged separately from the status code.
        /// </summary>
        private const string POWERUNIT_TABLE =    ".1.3.6.1.4.1.343.2.10.3.5.400.10";
        private const int PU_DESC =               3;
        private const int PU_STATUSSTRING =       4;
        private const int PU_STATUS =             5;
        private const int PU_REDUNDANDY =         6;
        /// <summary>
        /// Power supply rows use the status string column as a second condition: a supply counts as
        /// failed only when checkStatus reports an error and this string is not exactly "OK".
        /// </summary>
        private const string POWERSUPPLY_TABLE =  ".1.3.6.1.4.1.343.2.10.3.5.400.20";
        private const int PS_DESC =               3;
        private const int PS_STATUSSTRING =       4;
        private const int PS_STATUS =             5;

        /// <summary>
        /// The memory array loop reads only the description and status columns from each returned
        /// row.
        /// </summary>
        private const string PHYSICAL_MEMORY_ARR_TABLE =  ".1.3.6.1.4.1.343.2.10.3.5.500.10.1.5.1";
        private const int PHY_MEM_ARR_DESC =              3;
        private const int PHY_MEM_STATUS =                5;

        /// <summary>
        /// Memory device rows combine the description (column 3) and locater (column 13) into the
        /// displayed name, so the walked table needs at least 13 columns; fewer makes the array
        /// index throw and the section's catch handles it.
        /// </summary>
        private const string PHYSICAL_MEMORY_DEVICE_TABLE = ".1.3.6.1.4.1.343.2.10.3.5.500.20";
        private const int PHYSICAL_MEM_DEV_DESC =           3;
        private const int PHYSICAL_MEM_DEV_STATUS =         5;
        private const int PHYSICAL_MEM_DEV_LOCATER =        13;

        /// <summary>
        /// Cooling devices and temperatures are both governed by the ignoreTemp flag.
        /// </summary>
        private const string COOLING_DEVICE_TABLE = ".1.3.6.1.4.1.343.2.10.3.5.600.20";
        private const int COOL_DEV_DESC =           3;
        private const int COOL_DEV_STATUS =         5;

        private const string TEMPERATURE_TABLE = ".1.3.6.1.4.1.343.2.10.3.5.600.40";
        private const int TEMP_DESC =            3;
        private const int TEMP_STATUS =          5;

        #endregion Contants

        #region Properties

        /// <summary>
        /// Collects lines for sections the caller asked to ignore; replaced with a fresh builder at
        /// the start of each public call and appended to the report only when it is not empty.
        /// </summary>
        private StringBuilder ignoredMessages = new StringBuilder();

        /// <summary>
        /// Cached OS version string; empty means not yet read, so the first public call fills it
        /// and later calls reuse it. checkStatus reads it to choose its mapping, so it has to be
        /// set before checkStatus runs.
        /// </summary>
        private string OS_VERSION = string.Empty;

        /// <summary>
        /// Static logger shared by all instances, keyed to the IntelServerHealthAgent type rather
        /// than to this class.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(IntelServerHealthAgent));

        #endregion Properties

        /// <summary>
        /// Retrieves the given data writes a user readable message and build the ToolTip
        /// Key is the foldername and value is the content as ResultValue
        /// </summary>
        public Result getServerHealthInfoV2(bool ignoreChassis, bool ignorePower, bool ignoreTemp, bool ignoreMem,
                                            bool ignoreProc, Result result)
        {
            // Builds the report line by line and adds ResultValue entries under fixed keys such as
            // overallInfo, chassInfo, procInfo, powUInfo, powSupInfo, memArrList, memDevInfo,
            // coolInfo, tempInfo and ignoreList. An ignore flag skips the SNMP reads for its
            // sections and records a flag in the ignore list instead. Each section runs in its own
            // try block, so a failure in one is logged and the following sections still run.
            // result.State is only ever set to Failed in this method, never back to OK.
            StringBuilder msgWriter = new StringBuilder();
            // One wrapper object serves every query of this call, including the requirement check
            // in the failure path below.
            SNMP s = new SNMP(2);
            // Keeps -1 only when the global read fails, and on that path the detail block is
            // skipped, so checkStatus never receives it.
            int agentStatus = -1;
            string agentIP = "127.0.0.1";
            // Reset so ignore lines from an earlier call on this instance do not carry over into
            // this report.
            ignoredMessages = new StringBuilder();

            // The two header lines are written on every path, so even a failed check returns a
            // message that starts with them.
            msgWriter.AppendLine("Server Health Overview");
            msgWriter.AppendLine("------------------------------------");

            try
            {
                // Only the first call per instance queries the OS; if the lookup returns an empty
                // string the field stays empty and the lookup repeats on the next call. An
                // exception from the lookup takes the outer catch and fails the check.
                if (OS_VERSION == string.Empty)
                {
                    OS_VERSION = OsInformation.Instance.OsVersion;
                }

                log4.Debug("OS Version: " + OS_VERSION);

                // Intel is a bit slow therefor i increased the timeout
                s.Timeout = 15000;

                // This inner read exists only for the debug log; its exception is swallowed, so a
                // failure here does not by itself fail the check, and the value is fetched again
                // on the next line.
                try
                {
                    log4.Debug("Global state raw as string: " + s.getSNMPValue(agentIP, GLOBAL_STATUS));
                }
                catch
                {
                    log4.Debug("Global state raw as string could not be obtained");
                }
                // This is the read that counts: a failed query or a non-numeric response makes
                // this line throw, which takes the outer catch and marks the whole result Failed.
                agentStatus = int.Parse(s.getSNMPValue(agentIP, GLOBAL_STATUS));
            }
            catch (Exception ex)
            {
                log4.Error("IntelServerHealthfuncs global v2", ex);
                result.State = ResultState.Failed;
                // After any failure of the global read, the wrapper's requirement check decides
                // between a specific reason with flags for what is missing and the generic help
                // text.
                ManagementRequirementResult mrr = s.isSNMPForManagementSoftwareValid("INTEL Server");
                if (mrr.RequirementFailed)
                {
                    // Handle snmp failed message.
                    msgWriter.AppendLine(mrr.Reason.ToString());
                    // The requirement entry is created as Failed and gets one key per detected
                    // problem.
                    ResultValue rsltVal = new ResultValue(ResultState.Failed);
                    // Each flag adds its own key with value Yes, so several can be set together;
                    // for example a missing community and a missing service give comMiss and
                    // svMiss under snmpReqErr.
                    if (mrr.CommunityError)
                    {
                        rsltVal.addValue("comMiss", "Yes");
                    }
                    if (mrr.IpConfigMissing)
                    {
                        rsltVal.addValue("ipMiss", "Yes");
                    }
                    if (mrr.SnmpAgentMissing)
                    {
                        rsltVal.addValue("agentMiss", "Yes");
                    }
                    if (mrr.SvcMissing)
                    {
                        rsltVal.addValue("svMiss", "Yes");
                    }
                    result.addValue("snmpReqErr", rsltVal);
                }
                else
                { // Default failure handling
                    // Generic text used when the requirement check finds nothing wrong and the
                    // global value still could not be read; the unknSnmpErr entry marks this case
                    // for the consumer of the result.
                    msgWriter.AppendLine("--No snmp data available. If your OS is 2012 please make sure that your Server-Board is supported for 2012. ");
                    msgWriter.AppendLine("--An quick overview for 2012 support can be found here, http://www.intel.com/support/motherboards/server/sb/CS-033711.htm");
                    msgWriter.AppendLine("--If you need any assianstance please contact our support");
                    result.addValue("unknSnmpErr", new ResultValue(ResultState.Failed));
                }
            }

            // result.State is compared with OK, so a failed global read and a result handed in
            // with any other state both skip all detail sections and leave only the header and any
            // failure text in the message.
            if (result.State == ResultState.OK)
            {
                // Starts Unknown and gathers one key per skipped category; it is attached as
                // ignoreList only when at least one category was ignored.
                ResultValue ignoreListValue = new ResultValue(ResultState.Unknown);
                try
                {
                    // agentStatus holds the global code parsed above; an error mapping fails the
                    // whole result, and the overall entry records the state string either way
                    // under stateStr.
                    IntelCompactStatus chassisHealthCompStat = checkStatus(agentStatus);
                    ResultValue overallInfo = null;
                    if (chassisHealthCompStat.IsError)
                    {
                        // The overall status has no ignore flag, so an error here fails the result
                        // whatever the caller's settings.
                        result.State = ResultState.Failed;
                        overallInfo = new ResultValue(ResultState.Failed);
                        msgWriter.AppendLine("Error: Overall Status is " + chassisHealthCompStat.StateString);
                    }
                    else
                    {
                        overallInfo = new ResultValue(ResultState.OK);
                        msgWriter.AppendLine("OK: Overall status is " + chassisHealthCompStat.StateString);
                    }
                    overallInfo.addValue("stateStr", chassisHealthCompStat.StateString);
                    result.addValue("overallInfo", overallInfo);
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealth v2, overall", ex);
                    msgWriter.AppendLine("--ERROR: Overall information not available!");
                    result.addValue("noOverall", new ResultValue(ResultState.Failed));
                }
                try
                {
                    // wasOK covers both chassis checks so stateSum is Failed if either one is in
                    // error; for example status Healthy and security Critical give chasState OK,
                    // chasSecState Failed and stateSum Failed.
                    bool wasOK = true;

                    if (!ignoreChassis)
                    {
                        int chassisHealthStat;
                        IntelCompactStatus chassisHealthCompStat;
                        int chassisSecurityStat;
                        IntelCompactStatus chassisSecurityCompStat;
                        ResultValue chassisInfo = new ResultValue(ResultState.Unknown);
                        msgWriter.AppendLine("");
                        msgWriter.AppendLine("Chassis Information:");
                        // If this read or parse throws, no chassInfo entry is added and the catch
                        // below only logs, leaving the Chassis heading in the message with nothing
                        // under it.
                        chassisHealthStat = int.Parse(s.getSNMPValue(agentIP, CHASSIS_STATUS));
                        chassisHealthCompStat = checkStatus(chassisHealthStat);
                        if (chassisHealthCompStat.IsError)
                        {
                            wasOK = false;
                            result.State = ResultState.Failed;
                            // chasState stores a ResultState value, while stateStr beside it keeps
                            // the mapped display text.
                            chassisInfo.addValue("chasState", ResultState.Failed);
                            msgWriter.AppendLine("Error: Chassis Status is " + chassisHealthCompStat.StateString);
                        }
                        else
                        {
                            chassisInfo.addValue("chasState", ResultState.OK);
                            msgWriter.AppendLine("Chassis Status is " + chassisHealthCompStat.StateString);
                        }
                        chassisInfo.addValue("stateStr", chassisHealthCompStat.StateString);

                        // The security read runs even when the status read reported an error,
                        // since both feed the same entry.
                        chassisSecurityStat = int.Parse(s.getSNMPValue(agentIP, CHASSIS_SECURITY));
                        chassisSecurityCompStat = checkStatus(chassisSecurityStat);
                        if (chassisSecurityCompStat.IsError)
                        {
                            wasOK = false;
                            result.State = ResultState.Failed;
                            msgWriter.AppendLine("Error: Chassis Security Status is " + chassisSecurityCompStat.StateString);
                            chassisInfo.addValue("chasSecState", ResultState.Failed);
                        }
                        else
                        {
                            chassisInfo.addValue("chasSecState", ResultState.OK);
                            msgWriter.AppendLine("Chassis Security is " + chassisSecurityCompStat.StateString);
                        }
                        chassisInfo.addValue("securStateStr", chassisSecurityCompStat.StateString);

                        if (wasOK)
                        {
                            chassisInfo.addValue("stateSum", ResultState.OK);
                        }
                        else
                        {
                            chassisInfo.addValue("stateSum", ResultState.Failed);
                        }
                        result.addValue("chassInfo", chassisInfo);
                    }
                    else
                    {
                        // Ignoring the chassis skips both SNMP reads, so no chassis health data
                        // enters the result at all.
                        ignoreListValue.addValue("ignoreChassis", "Yes");
                        ignoredMessages.AppendLine("--Chassis (Status and Security)");
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs chassi", ex);
                }
                //Processor
                try
                {
                    // Each table section follows one pattern: walk the table, build one
                    // ResultValue per row, count healthy rows in succCnt, and after the loop add
                    // an overview entry whose state is OK only when succCnt equals the row count.
                    // The overview carries succCnt and one items value per row.
                    if (!ignoreProc)
                    {
                        bool wasOK = true;
                        int succCnt = 0;
                        List<ResultValue> procValues = new List<ResultValue>();
                        msgWriter.AppendLine("");
                        msgWriter.AppendLine("Processor Information:");
                        // The community public is passed explicitly; GetLength(0) is the number of
                        // returned rows, and zero rows leave procValues empty so no procInfo entry
                        // is added.
                        Variable[,] procArray = s.getSNMPTable(IPAddress.Parse(agentIP), PROC_TABLE, "public");
                        int len = procArray.GetLength(0);
                        for (int i = 0; i < len; i++)
                        {
                            ResultValue procValue = new ResultValue(ResultState.Unknown);
                            string name = procArray[i, PROC_DESC - 1].Data.ToString();
                            // A non-numeric status cell throws here and ends the section; rows
                            // already handled are not added because procInfo is only added after
                            // the loop, though result.State may already be Failed from an earlier
                            // row.
                            int state = int.Parse(procArray[i, PROC_STATUS - 1].Data.ToString());
                            IntelCompactStatus cstate = checkStatus(state);
                            if (cstate.IsError)
                            {
                                wasOK = false;
                                // A single failed processor fails the whole result, not just this
                                // section's overview.
                                result.State = ResultState.Failed;
                                msgWriter.AppendLine("Error: Processor " + name + " Status is " + cstate.StateString);
                                procValue.addValue("procState", ResultState.Failed);
                            }
                            else
                            {
                                procValue.addValue("procState", ResultState.OK);
                                msgWriter.AppendLine("Processor " + name + " Status is " + cstate.StateString);
                                succCnt++;
                            }
                            procValue.addValue("procStateStr", cstate.StateString);
                            procValue.addValue("name", name);
                            // wasOK is not reset per row, so a row's stateSum is OK only if it and
                            // every earlier row were healthy; for example rows Healthy, Critical,
                            // Healthy give stateSum OK, Failed, Failed while procState is OK,
                            // Failed, OK.
                            if (wasOK)
                            {
                                procValue.addValue("stateSum", ResultState.OK);
                            }
                            else
                            {
                                procValue.addValue("stateSum", ResultState.Failed);
                            }
                            procValues.Add(procValue);
                        }//End for
                        if (procValues.Count > 0)
                        {
                            ResultValue procOVValue = null;
                            // Example: four processors with one in error give succCnt 3, which
                            // differs from 4, so the overview entry is Failed.
                            if (succCnt == procValues.Count)
                            {
                                procOVValue = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                procOVValue = new ResultValue(ResultState.Failed);
                            }
                            procOVValue.addValue("succCnt", succCnt);
                            // addValue is called once per row with the same key, items, in table
                            // order.
                            procValues.ForEach((items) =>
                            {
                                procOVValue.addValue("items", items);
                            });
                            result.addValue("procInfo", procOVValue);
                        }//End if
                    }
                    else
                    {
                        ignoreListValue.addValue("ignoreProc", "Yes");
                        ignoredMessages.AppendLine("--Processor (Status)");
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs processor", ex);
                }
                //Powerunit
                try
                {
                    if (!ignorePower)
                    {
                        // A unit counts toward succCnt only if both its status and its redundancy
                        // pass; hasIssue joins the two checks.
                        int succCnt = 0;
                        List<ResultValue> powUnits = new List<ResultValue>();

                        msgWriter.AppendLine("");
                        msgWriter.AppendLine("Power Information:");
                        // Writes the Power Information heading that the power supply section below
                        // also writes under.
                        Variable[,] powUnitsArray = s.getSNMPTable(IPAddress.Parse(agentIP), POWERUNIT_TABLE, "public");
                        int len = powUnitsArray.GetLength(0);
                        for (int i = 0; i < len; i++)
                        {
                            ResultValue powUnit = new ResultValue(ResultState.Unknown);
                            string name = powUnitsArray[i, PU_DESC - 1].Data.ToString();
                            string statusString = powUnitsArray[i, PU_STATUSSTRING - 1].Data.ToString();
                            int state = int.Parse(powUnitsArray[i, PU_STATUS - 1].Data.ToString());
                            IntelCompactStatus cstate = checkStatus(state);
                            bool hasIssue = false;
                            // The redundancy cell is parsed and cast without a range check; an
                            // integer with no named enum member still converts, falls into the
                            // default case below, and prints as its number through ToString.
                            IntelRedundancyStatus redundancyStatus = (IntelRedundancyStatus)int.Parse(powUnitsArray[i, PU_REDUNDANDY - 1].Data.ToString());
                            if (cstate.IsError)
                            {
                                powUnit.addValue("stateUnit", ResultState.Failed);
                                result.State = ResultState.Failed;
                                msgWriter.AppendLine("Error: Power Unit " + name + " Status is " + cstate.StateString);
                                hasIssue = true;
                            }
                            else
                            {
                                powUnit.addValue("stateUnit", ResultState.OK);
                                msgWriter.AppendLine("Power Unit " + name + " Status is " + cstate.StateString);
                            }
                            powUnit.addValue("stateUnitStr", cstate.StateString);

                            // Only full and notApplicable count as acceptable redundancy; every
                            // other value, named or not, fails the unit and the whole result.
                            switch (redundancyStatus)
                            {
                                case (IntelRedundancyStatus.full):
                                case (IntelRedundancyStatus.notApplicable):
                                    powUnit.addValue("stateUnitRed", ResultState.OK);
                                    msgWriter.AppendLine("Power Unit " + name + " RedundancyStatus is " + redundancyStatus.ToString());
                                    break;
                                default:
                                    powUnit.addValue("stateUnitRed", ResultState.Failed);
                                    result.State = ResultState.Failed;
                                    msgWriter.AppendLine("Error: Power Unit " + name + " RedundancyStatus is " + redundancyStatus.ToString());
                                    hasIssue = true;
                                    break;
                            }
                            powUnit.addValue("stateUnitRedStr", redundancyStatus.ToString());
                            powUnit.addValue("name", name);
                            // Example: a unit with Healthy status and a redundancy value other
                            // than full or notApplicable sets hasIssue, so it is left out of
                            // succCnt and powUInfo becomes Failed.
                            if (!hasIssue)
                            {
                                succCnt++;
                            }
                            powUnits.Add(powUnit);
                        }//End for
                        if (powUnits.Count > 0)
                        {
                            ResultValue powOVValue = null;
                            if (succCnt == powUnits.Count)
                            {
                                powOVValue = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                powOVValue = new ResultValue(ResultState.Failed);
                            }
                            powOVValue.addValue("succCnt", succCnt);
                            powUnits.ForEach((items) =>
                            {
                                powOVValue.addValue("items", items);
                            });
                            result.addValue("powUInfo", powOVValue);
                        }//End if
                    }
                    else
                    {
                        // One flag covers both power tables, so both lines are recorded here and
                        // the power supply section has no ignore branch of its own.
                        ignoreListValue.addValue("ignorePower", "Yes");
                        ignoredMessages.AppendLine("--Power Unit (Status, Redundancy)");
                        ignoredMessages.AppendLine("--Power Supply (Status)");
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs power unit", ex);
                }
                //Powersupply
                try
                {
                    // No heading is written here; power supply lines continue under the Power
                    // Information heading from the unit section, and a failed unit walk does not
                    // stop this one.
                    if (!ignorePower)
                    {
                        int succCnt = 0;
                        List<ResultValue> powSups = new List<ResultValue>();
                        Variable[,] powSupArray = s.getSNMPTable(IPAddress.Parse(agentIP), POWERSUPPLY_TABLE, "public");
                        int len = powSupArray.GetLength(0);
                        for (int i = 0; i < len; i++)
                        {
                            ResultValue powSup = new ResultValue(ResultState.Unknown);
                            string name = powSupArray[i, PS_DESC - 1].Data.ToString();
                            string statusString = powSupArray[i, PS_STATUSSTRING - 1].Data.ToString();
                            int state = int.Parse(powSupArray[i, PS_STATUS - 1].Data.ToString());
                            IntelCompactStatus cstate = checkStatus(state);
                            // Both conditions must hold to fail a supply: for example an error
                            // mapping with status string OK is treated as healthy and counted in
                            // succCnt, while the written line still shows the mapped state string.
                            if (cstate.IsError && statusString != "OK")
                            {
                                powSup.addValue("stateSupply", ResultState.Failed);
                                result.State = ResultState.Failed;
                                msgWriter.AppendLine("Error: Power Supply " + name + " Status is " + cstate.StateString);
                            }
                            else
                            {
                                powSup.addValue("stateSupply", ResultState.OK);
                                msgWriter.AppendLine("Power Supply " + name + " Status is " + cstate.StateString);
                                succCnt++;
                            }
                            powSup.addValue("stateSupplyStr", cstate.StateString);
                            powSup.addValue("name", name);
                            powSups.Add(powSup);
                        }//End for
                        if (powSups.Count > 0)
                        {
                            ResultValue powOVValue = null;
                            if (succCnt == powSups.Count)
                            {
                                powOVValue = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                powOVValue = new ResultValue(ResultState.Failed);
                            }
                            powOVValue.addValue("succCnt", succCnt);
                            powSups.ForEach((items) =>
                            {
                                powOVValue.addValue("items", items);
                            });
                            result.addValue("powSupInfo", powOVValue);
                        }//End if
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs power supply", ex);
                }
                //Memmory array
                try
                {
                    // Memory array entries go under the key memArrList; otherwise the section
                    // follows the same row and overview pattern as the others.
                    if (!ignoreMem)
                    {
                        int succCnt = 0;
                        List<ResultValue> memoryArrays = new List<ResultValue>();
                        msgWriter.AppendLine("");
                        msgWriter.AppendLine("Memory Information:");
                        Variable[,] memoryArray = s.getSNMPTable(IPAddress.Parse(agentIP), PHYSICAL_MEMORY_ARR_TABLE, "public");
                        int len = memoryArray.GetLength(0);
                        for (int i = 0; i < len; i++)
                        {
                            ResultValue memArr = new ResultValue(ResultState.Unknown);
                            string name = memoryArray[i, PHY_MEM_ARR_DESC - 1].Data.ToString();
                            int state = int.Parse(memoryArray[i, PHY_MEM_STATUS - 1].Data.ToString());
                            IntelCompactStatus cstate = checkStatus(state);
                            if (cstate.IsError)
                            {
                                memArr.addValue("memArrState", ResultState.Failed);
                                result.State = ResultState.Failed;
                                msgWriter.AppendLine("Error: " + name + " status is " + cstate.StateString);
                            }
                            else
                            {
                                memArr.addValue("memArrState", ResultState.OK);
                                msgWriter.AppendLine(name + " status is " + cstate.StateString);
                                succCnt++;
                            }
                            memArr.addValue("memArrStateStr", cstate.StateString);
                            memArr.addValue("name", name);
                            memoryArrays.Add(memArr);
                        }//End for
                        if (memoryArrays.Count > 0)
                        {
                            ResultValue memOVValue = null;
                            if (succCnt == memoryArrays.Count)
                            {
                                memOVValue = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                memOVValue = new ResultValue(ResultState.Failed);
                            }
                            memOVValue.addValue("succCnt", succCnt);
                            memoryArrays.ForEach((items) =>
                            {
                                memOVValue.addValue("items", items);
                            });
                            result.addValue("memArrList", memOVValue);
                        }//End if
                    }
                    else
                    {
                        // As with power, one flag covers both memory tables and records both lines
                        // here.
                        ignoreListValue.addValue("ignoreMem", "Yes");
                        ignoredMessages.AppendLine("--Memory Array (Status)");
                        ignoredMessages.AppendLine("--Memory Device (Status)");
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs physical memory array", ex);
                }
                //Memory device
                try
                {
                    // No heading of its own; device lines continue under Memory Information, and
                    // this walk runs even if the array walk failed.
                    if (!ignoreMem)
                    {
                        int succCnt = 0;
                        List<ResultValue> memDevList = new List<ResultValue>();
                        Variable[,] memoryDArray = s.getSNMPTable(IPAddress.Parse(agentIP), PHYSICAL_MEMORY_DEVICE_TABLE, "public");
                        int len = memoryDArray.GetLength(0);
                        for (int i = 0; i < len; i++)
                        {
                            ResultValue memDev = new ResultValue(ResultState.Unknown);                            
                            string name = memoryDArray[i, PHYSICAL_MEM_DEV_DESC - 1].Data.ToString();
                            string name2 = memoryDArray[i, PHYSICAL_MEM_DEV_LOCATER - 1].Data.ToString();
                            int state = int.Parse(memoryDArray[i, PHYSICAL_MEM_DEV_STATUS - 1].Data.ToString());

                            // Rows with status 37865760 are skipped before checkStatus: they add
                            // no ResultValue and no message line, and count neither as success nor
                            // as failure. If every row has this code, memDevList stays empty and
                            // no memDevInfo entry is added.
                            if (state != 37865760)
                            {
                                IntelCompactStatus cstate = checkStatus(state);
                                if (cstate.IsError)
                                {
                                    memDev.addValue("memDevState", ResultState.Failed);
                                    result.State = ResultState.Failed;
                                    msgWriter.AppendLine("Error: " + name + "(" + name2 + ") status is " + cstate.StateString);
                                }
                                else
                                {
                                    memDev.addValue("memDevState",ResultState.OK);
                                    msgWriter.AppendLine(name + "(" + name2 + ") status is " + cstate.StateString);
                                    succCnt++;
                                }
                                memDev.addValue("memDevStateStr", cstate.StateString);
                                // The stored name has a space before the parenthesis, unlike the
                                // message line; description D and locater L give "D (L)" here and
                                // "D(L)" in the text.
                                memDev.addValue("name", name + " (" + name2 + ")");
                                memDevList.Add(memDev);
                            }
                        }//End for
                        if (memDevList.Count > 0)
                        {
                            ResultValue memOVValue = null;
                            if (succCnt == memDevList.Count)
                            {
                                memOVValue = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                memOVValue = new ResultValue(ResultState.Failed);
                            }
                            memOVValue.addValue("succCnt", succCnt);
                            memDevList.ForEach((items) =>
                            {
                                memOVValue.addValue("items", items);
                            });
                            result.addValue("memDevInfo", memOVValue);
                        }//End if
                    }
                }
                catch (Exception ex)
                {
                    // Unlike most sections in this method, a failure here also writes a
                    // not-available line into the message.
                    log4.Error("IntelServerHealthfuncs physical memory device", ex);
                    msgWriter.AppendLine("Physical Memory Device Status not available");
                }
                //Cooling
                try
                {
                    // Cooling and temperature share ignoreTemp; the ignore branch here records
                    // both lines and the temperature section then does nothing.
                    if (!ignoreTemp)
                    {
                        int succCnt = 0;
                        List<ResultValue> coolingDevicesArray = new List<ResultValue>();
                        msgWriter.AppendLine("");
                        msgWriter.AppendLine("Fan Information:");
                        Variable[,] coolingDevices = s.getSNMPTable(IPAddress.Parse(agentIP), COOLING_DEVICE_TABLE, "public");
                        int len = coolingDevices.GetLength(0);
                        for (int i = 0; i < len; i++)
                        {
                            ResultValue coolDevice = new ResultValue(ResultState.Unknown);
                            string name = coolingDevices[i, COOL_DEV_DESC - 1].Data.ToString();
                            int state = int.Parse(coolingDevices[i, COOL_DEV_STATUS - 1].Data.ToString());
                            IntelCompactStatus cstate = checkStatus(state);
                            if (cstate.IsError)
                            {
                                coolDevice.addValue("coolState", ResultState.Failed);
                                result.State = ResultState.Failed;
                                msgWriter.AppendLine("Error: Cooling device " + name + " status is " + cstate.StateString);
                            }
                            else
                            {
                                coolDevice.addValue("coolState", ResultState.OK);
                                msgWriter.AppendLine("Cooling device " + name + " status is " + cstate.StateString);
                                succCnt++;
                            }
                            coolDevice.addValue("coolStateStr", cstate.StateString);
                            coolDevice.addValue("name", name);
                            coolingDevicesArray.Add(coolDevice);
                        }//End for
                        if (coolingDevicesArray.Count > 0)
                        {
                            ResultValue tempOVValue = null;
                            // Same all-rows-healthy rule as the other sections, with the
                            // comparison written in the opposite order.
                            if (coolingDevicesArray.Count == succCnt)
                            {
                                tempOVValue = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                tempOVValue = new ResultValue(ResultState.Failed);
                            }
                            tempOVValue.addValue("succCnt", succCnt);
                            coolingDevicesArray.ForEach((items) =>
                            {
                                tempOVValue.addValue("items", items);
                            });
                            result.addValue("coolInfo", tempOVValue);
                        }//End if
                    }
                    else
                    {
                        ignoreListValue.addValue("ignoreTemp", "Yes");
                        ignoredMessages.AppendLine("--Cooling Device (Status)");
                        ignoredMessages.AppendLine("--Temperatures (Component-Status)");
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs cool device", ex);
                }
                //Temerature
                try
                {
                    // No ignore branch here, since the cooling section already recorded the
                    // temperature line for ignoreTemp.
                    if (!ignoreTemp)
                    {
                        int succCnt = 0;
                        List<ResultValue> tempArray = new List<ResultValue>();
                        msgWriter.AppendLine("");
                        msgWriter.AppendLine("Temperature Information:");
                        Variable[,] temp = s.getSNMPTable(IPAddress.Parse(agentIP), TEMPERATURE_TABLE, "public");
                        int len = temp.GetLength(0);
                        for (int i = 0; i < len; i++)
                        {
                            ResultValue temValue = new ResultValue(ResultState.Unknown);
                            string name = temp[i, TEMP_DESC - 1].Data.ToString();
                            int state = int.Parse(temp[i, TEMP_STATUS - 1].Data.ToString());
                            IntelCompactStatus cstate = checkStatus(state);
                            if (cstate.IsError)
                            {
                                temValue.addValue("tempState", ResultState.Failed);
                                result.State = ResultState.Failed;
                                msgWriter.AppendLine("Error: Temperature " + name + " status is " + cstate.StateString);
                            }
                            else
                            {
                                temValue.addValue("tempState", ResultState.OK);
                                msgWriter.AppendLine("Temperature " + name + " status is " + cstate.StateString);
                                succCnt++;
                            }
                            temValue.addValue("tempStateStr", cstate.StateString);
                            temValue.addValue("name", name);
                            tempArray.Add(temValue);
                        }//End for
                        if (tempArray.Count > 0)
                        {
                            ResultValue tempOVValue = null;
                            if (tempArray.Count == succCnt)
                            {
                                tempOVValue = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                tempOVValue = new ResultValue(ResultState.Failed);
                            }
                            tempOVValue.addValue("succCnt", succCnt);
                            tempArray.ForEach((items) =>
                            {
                                tempOVValue.addValue("items", items);
                            });
                            // A temperature walk that returns rows always adds tempInfo, OK only
                            // if no row mapped to an error.
                            result.addValue("tempInfo", tempOVValue);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs temp", ex);
                }
                // The ignore summary is appended only when a section was skipped, and ignoreList
                // is attached at the same time, so it never appears without any flag in it.
                if (ignoredMessages.ToString() != string.Empty)
                {
                    msgWriter.AppendLine("");
                    msgWriter.AppendLine("Messages that where ignored because of your settings:");
                    msgWriter.AppendLine(ignoredMessages.ToString());
                    result.addValue("ignoreList",ignoreListValue);
                }
            }// End if Result not failure

            // Message is assigned on every path, including the failure path, where it holds the
            // header plus the requirement or generic text.
            result.Message = msgWriter.ToString();
            return result;
        }//Function GetServerHealthInfoV2

        /// <summary>
        /// Retrieves the given data writes a user readable message and build the ToolTip
        /// </summary>
        public AgentResult getServerHealthInfo(bool ignoreChassis, bool ignorePower, bool ignoreTemp, bool ignoreMem, bool ignoreProc)
        {
            // Reads every section regardless of the ignore flags; a flag only moves that section's
            // error lines into ignoredMessages and keeps them from setting IsError, while healthy
            // lines still go to the main message. Per-section failures are logged and answered
            // with a not-available line. At the end an OK or Bad header is placed in front of the
            // whole text.
            AgentResult result = new AgentResult();
            SNMP s = new SNMP(2);
            int agentStatus = -1;
            string agentIP = "127.0.0.1";
            // Reset so ignore lines from an earlier call on this instance do not carry over into
            // this report.
            ignoredMessages = new StringBuilder();

            try
            {
                if(OS_VERSION == string.Empty)
                {
                    OS_VERSION = OsInformation.Instance.OsVersion;
                }
                // Intel is a bit slow therefor i increased the timeout
                s.Timeout = 15000;
                // Unlike V2 there is no separate debug read; the OS lookup and this read share one
                // try block, so a failure in either lands in the catch and sets IsError.
                agentStatus = int.Parse(s.getSNMPValue(agentIP, GLOBAL_STATUS));
            }
            catch (Exception ex)
            {
                log4.Error("IntelServerHealthfuncs global", ex);
                result.IsError = true;
                ManagementRequirementResult mrr = s.isSNMPForManagementSoftwareValid("INTEL Server");
                // Only the reason text is reported in this method; no per-problem flags are
                // recorded.
                if (mrr.RequirementFailed)
                {
                    // Handle snmp failed messag.
                    result.Message.AppendLine(mrr.Reason.ToString());
                }
                else
                { // Default failure handling
                    result.Message.AppendLine("Failed to read Intel server status information. Is SNMP service configured correctly( set to localhost and communities public,private added). Is Intel SNMP Subagent installed! ?");
                }
            }
            // IsError from the catch gates the sections; agentStatus is -1 only on that path, so
            // checkStatus does not receive it.
            if (!result.IsError)
            {
                // The overall status has no ignore flag: an error mapping here always sets
                // IsError.
                IntelCompactStatus agentCompStat = checkStatus(agentStatus);

                if (agentCompStat.IsError)
                {
                    result.IsError = true;
			        result.Message.AppendLine("Error: Overall Status is " + agentCompStat.StateString);
                }
                else
                {
			        result.Message.AppendLine("Overall status is " + agentCompStat.StateString);	
                }
                try
                {
                    result.Message.AppendLine("");
                    result.Message.AppendLine("Chassis Information:");
                    int chassisHealthStat = int.Parse(s.getSNMPValue(agentIP, CHASSIS_STATUS));
                    IntelCompactStatus chassisHealthCompStat = checkStatus(chassisHealthStat);

                    if (chassisHealthCompStat.IsError)
                    {
                        // With ignoreChassis the error text goes to ignoredMessages without the
                        // Error prefix and IsError is left unchanged; the same pattern repeats in
                        // each section below with that section's flag.
                        if (ignoreChassis)
                        {
                            ignoredMessages.AppendLine("Chassis Status is " + chassisHealthCompStat.StateString);
                        }
                        else
                        {
                            result.IsError = true;
                            result.Message.AppendLine("Error: Chassis Status is " + chassisHealthCompStat.StateString);
                        }
                    }
                    else
                    {
                        result.Message.AppendLine("Chassis Status is " + chassisHealthCompStat.StateString);
                    }
                    // If the status read above throws, this security read is skipped and the catch
                    // writes one not-available line for the whole chassis part.
                    int chassisSecurityStat = int.Parse(s.getSNMPValue(agentIP, CHASSIS_SECURITY));
                    IntelCompactStatus chassisSecurityCompStat = checkStatus(chassisSecurityStat);
                    if (chassisSecurityCompStat.IsError)
                    {
                        if (ignoreChassis)
                        {
                            ignoredMessages.AppendLine("Chassis Security is " + chassisSecurityCompStat.StateString);
                        }
                        else
                        {
                            result.IsError = true;
                            result.Message.AppendLine("Error: Chassis Security Status is " + chassisSecurityCompStat.StateString);
                        }
                    }
                    else
                    {
                        result.Message.AppendLine("Chassis Security is " + chassisSecurityCompStat.StateString);
                    }										
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs chassi", ex);
                    result.Message.AppendLine("Chassis Status not available");
                }			
                //Processor
                try
                {
                    result.Message.AppendLine("");
                    result.Message.AppendLine("Processor Information:");
                    // If the walk or a parse throws midway, lines for earlier rows stay in the
                    // message and the catch adds a not-available line after them.
                    Variable[,] procArray = s.getSNMPTable(IPAddress.Parse(agentIP), PROC_TABLE, "public");
                    int len = procArray.GetLength(0);
                    for (int i = 0; i < len; i++)
                    {
                        string name = procArray[i, PROC_DESC - 1].Data.ToString();
                        int state = int.Parse(procArray[i, PROC_STATUS - 1].Data.ToString());
                        IntelCompactStatus cstate = checkStatus(state);
                        if (cstate.IsError)
                        {
                            if (ignoreProc)
                            {
                                ignoredMessages.AppendLine("Processor " + name + " Status is " + cstate.StateString);
                            }
                            else
                            {
                                result.IsError = true;
                                result.Message.AppendLine("Error: Processor " + name + " Status is " + cstate.StateString);
                            }
                        }
                        else
                        {
                            result.Message.AppendLine("Processor " + name + " Status is " + cstate.StateString);
                        }
                    }						
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs processor", ex);
                    result.Message.AppendLine("Processor Status not available");
                }
                //Powerunit
                try
                {
                    result.Message.AppendLine("");
                    result.Message.AppendLine("Power Information:");
                    Variable[,] powUnits = s.getSNMPTable(IPAddress.Parse(agentIP), POWERUNIT_TABLE, "public");
                    int len = powUnits.GetLength(0);
                    for (int i = 0; i < len; i++)
                    {
                        string name = powUnits[i, PU_DESC - 1].Data.ToString();
                        string statusString = powUnits[i, PU_STATUSSTRING - 1].Data.ToString();
                        int state = int.Parse(powUnits[i, PU_STATUS - 1].Data.ToString());
                        IntelCompactStatus cstate = checkStatus(state);
                        // Redundancy is checked even when the unit status is fine, and ignorePower
                        // governs both checks for the unit.
                        IntelRedundancyStatus redundancyStatus = (IntelRedundancyStatus)int.Parse(powUnits[i, PU_REDUNDANDY - 1].Data.ToString());
                        if (cstate.IsError)
                        {
                            if (ignorePower)
                            {
                                ignoredMessages.AppendLine("Power Unit " + name + " Status is " + cstate.StateString);
                            }
                            else
                            {
                                result.IsError = true;
                                result.Message.AppendLine("Error: Power Unit " + name + " Status is " + cstate.StateString);
                            }
                        }
                        else
                        {
                            result.Message.AppendLine("Power Unit " + name + " Status is " + cstate.StateString);
                        }
                        // Only full and notApplicable pass; any other value, including one with no
                        // named member, is an error or an ignored line.
                        switch (redundancyStatus)
                        {
                            case (IntelRedundancyStatus.full):
                            case (IntelRedundancyStatus.notApplicable):
                                result.Message.AppendLine("Power Unit " + name + " RedundancyStatus is " + redundancyStatus.ToString());
                                break;
                            default:
                                if (ignorePower)
                                {
                                    ignoredMessages.AppendLine("Power Unit " + name + " RedundancyStatus is " + redundancyStatus.ToString());
                                }
                                else
                                {
                                    result.IsError = true;
                                    result.Message.AppendLine("Error: Power Unit " + name + " RedundancyStatus is " + redundancyStatus.ToString());
                                }
                                break;
                        }                    
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs power unit", ex);
                    result.Message.AppendLine("Power Unit Status not available");
                }
                //Powersupply
                try
                {
                    // No heading here; supply lines follow the power unit lines under Power
                    // Information.
                    Variable[,] powSups = s.getSNMPTable(IPAddress.Parse(agentIP), POWERSUPPLY_TABLE, "public");
                    int len = powSups.GetLength(0);
                    for (int i = 0; i < len; i++)
                    {
                        string name = powSups[i, PS_DESC - 1].Data.ToString();
                        string statusString = powSups[i, PS_STATUSSTRING - 1].Data.ToString();
                        int state = int.Parse(powSups[i, PS_STATUS - 1].Data.ToString());
                        IntelCompactStatus cstate = checkStatus(state);
                        // A supply is an error only when the mapping reports one and its status
                        // string is not exactly "OK"; with string OK the row is written as a
                        // normal line.
                        if (cstate.IsError && statusString != "OK")
                        {
                            if (ignorePower)
                            {
                                ignoredMessages.AppendLine("Power Supply " + name + " Status is " + cstate.StateString);
                            }
                            else
                            {
                                result.IsError = true;
                                result.Message.AppendLine("Error: Power Supply " + name + " Status is " + cstate.StateString);
                            }
                        }
                        else
                        {
                            result.Message.AppendLine("Power Supply " + name + " Status is " + cstate.StateString);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs power supply", ex);
                    result.Message.AppendLine("Power Supply Status not available");
                }
                //Memmory array
                try
                {
                    result.Message.AppendLine("");
                    result.Message.AppendLine("Memory Information:");
                    // The Memory Information heading written just above covers both the array and
                    // the device lines.
                    Variable[,] memoryArray = s.getSNMPTable(IPAddress.Parse(agentIP), PHYSICAL_MEMORY_ARR_TABLE, "public");
                    int len = memoryArray.GetLength(0);
                    for (int i = 0; i < len; i++)
                    {
                        string name = memoryArray[i, PHY_MEM_ARR_DESC - 1].Data.ToString();
                        int state = int.Parse(memoryArray[i, PHY_MEM_STATUS - 1].Data.ToString());
                        IntelCompactStatus cstate = checkStatus(state);
                        if (cstate.IsError)
                        {
                            if (ignoreMem)
                            {
                                ignoredMessages.AppendLine(name + " status is " + cstate.StateString);
                            }
                            else
                            {
                                result.IsError = true;
                                result.Message.AppendLine("Error: " + name + " status is " + cstate.StateString);
                            }

                        }
                        else
                        {
                            result.Message.AppendLine(name + " status is " + cstate.StateString);
                        }
                    }											
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs physical memory array", ex);
                    result.Message.AppendLine("Physical Memory Array Status not available");
                }
                //Memory device
                try
                {
                    Variable[,] memoryDArray = s.getSNMPTable(IPAddress.Parse(agentIP), PHYSICAL_MEMORY_DEVICE_TABLE, "public");
                    int len = memoryDArray.GetLength(0);
                    for (int i = 0; i < len; i++)
                    {
                        string name = memoryDArray[i, PHYSICAL_MEM_DEV_DESC - 1].Data.ToString();
                        string name2 = memoryDArray[i, PHYSICAL_MEM_DEV_LOCATER - 1].Data.ToString();
                        int state = int.Parse(memoryDArray[i, PHYSICAL_MEM_DEV_STATUS - 1].Data.ToString());

                        // Same skip as in V2: rows with this code produce no line in either the
                        // main or the ignored text.
                        if (state != 37865760)
                        {
                            IntelCompactStatus cstate = checkStatus(state);
                            if (cstate.IsError)
                            {
                                if (ignoreMem)
                                {
                                    ignoredMessages.AppendLine(name + "(" + name2 + ") status is " + cstate.StateString);
                                }
                                else
                                {
                                    result.IsError = true;
                                    result.Message.AppendLine("Error: " + name + "(" + name2 + ") status is " + cstate.StateString);
                                }
                            }
                            else
                            {
                                result.Message.AppendLine(name + "(" + name2 + ") status is " + cstate.StateString);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs physical memory device", ex);
                    result.Message.AppendLine("Physical Memory Device Status not available");
                }
                //Cooling
                try
                {
                    result.Message.AppendLine("");
                    result.Message.AppendLine("Fan Information:");
                    // Cooling and temperature errors are both moved to ignoredMessages by
                    // ignoreTemp.
                    Variable[,] coolingDevices = s.getSNMPTable(IPAddress.Parse(agentIP), COOLING_DEVICE_TABLE, "public");
                    int len = coolingDevices.GetLength(0);
                    for (int i = 0; i < len; i++)
                    {
                        string name = coolingDevices[i, COOL_DEV_DESC - 1].Data.ToString();
                        int state = int.Parse(coolingDevices[i, COOL_DEV_STATUS - 1].Data.ToString());
                        IntelCompactStatus cstate = checkStatus(state);
                        if (cstate.IsError)
                        {
                            if (ignoreTemp)
                            {
                                ignoredMessages.AppendLine("Cooling device " + name + " status is " + cstate.StateString);
                            }
                            else
                            {
                                result.IsError = true;
                                result.Message.AppendLine("Error: Cooling device " + name + " status is " + cstate.StateString);
                            }
                        }
                        else
                        {
                            result.Message.AppendLine("Cooling device " + name + " status is " + cstate.StateString);
                        }
                    }											
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs cool device", ex);
                    result.Message.AppendLine("Cooling device Status not available");
                }
                //Temerature
                try
                {
                    result.Message.AppendLine("");
                    result.Message.AppendLine("Temperature Information:");
                    Variable[,] temp = s.getSNMPTable(IPAddress.Parse(agentIP), TEMPERATURE_TABLE, "public");
                    int len = temp.GetLength(0);
                    for (int i = 0; i < len; i++)
                    {
                        string name = temp[i, TEMP_DESC - 1].Data.ToString();
                        int state = int.Parse(temp[i, TEMP_STATUS - 1].Data.ToString());
                        IntelCompactStatus cstate = checkStatus(state);
                        if (cstate.IsError)
                        {                            
                            if (ignoreTemp)
                            {
                                ignoredMessages.AppendLine("Temperature " + name + " status is " + cstate.StateString);
                            }
                            else
                            {
                                result.IsError = true;
                                result.Message.AppendLine("Error: Temperature " + name + " status is " + cstate.StateString);
                            }
                        }
                        else
                        {
                            result.Message.AppendLine("Temperature " + name + " status is " + cstate.StateString);
                        }
                    }										
                }
                catch (Exception ex)
                {
                    log4.Error("IntelServerHealthfuncs temp", ex);
                    result.Message.AppendLine("Temperature Status not available");
                }
            }// End if Result not failure

            // The header is chosen after all sections, so any error not ignored, or an overall
            // error, makes it Bad; the existing text is copied into a new builder behind the
            // header line.
            if (result.IsError)
            {
                result.Message = new StringBuilder("Intel Server Health is Bad" + Environment.NewLine + result.Message.ToString());
            }
            else
            {
                result.Message = new StringBuilder("Intel Server Health is OK" + Environment.NewLine + result.Message.ToString());
            }
            // Ignored lines go after all section output under their own heading, so they never
            // change the OK or Bad header.
            if (ignoredMessages.ToString() != string.Empty)
            {
                result.Message.AppendLine("");
                result.Message.AppendLine("Messages that where ignored because of your settings:");
                result.Message.AppendLine(ignoredMessages.ToString());
            }

            return result;
        }//Function GetServerHealthInfo

        /// <summary>
        /// This function converts the status code send by the Intel Server Health agent into human readable strings
        /// </summary>
        private IntelCompactStatus checkStatus(int stateCode)
        {
            // Maps one raw code to an error flag and display text. OS_VERSION strings starting
            // with 6.2, 6.3, 6.4, 7. or 10. select the IntelStatus_2012 mapping; any other value,
            // including an empty string, selects the IntelStatus mapping. The int is cast to the
            // enum without validation, so codes that match no named member reach the default case
            // of either switch.
            IntelCompactStatus cStatus = new IntelCompactStatus();
            //// defining the mapping for Intel Server Health agent status codes
            if (OS_VERSION.StartsWith("6.2") || OS_VERSION.StartsWith("6.3") || OS_VERSION.StartsWith("6.4") || OS_VERSION.StartsWith("7.") || OS_VERSION.StartsWith("10."))
            {
                IntelStatus_2012 enumStateCode = (IntelStatus_2012)stateCode;
                switch (enumStateCode)
                {
                    // Unavailable is not an error, so such a component counts toward succCnt in
                    // the V2 sections and does not fail the result.
                    case IntelStatus_2012.Unavailable:
                        cStatus.IsError = false;
                        cStatus.StateString = "Unavailable";
                        break;
                    case IntelStatus_2012.Healthy:
                        cStatus.IsError = false;
                        cStatus.StateString = "Healthy";
                        break;
                    // Warning and Critical are both errors and show their enum names as text.
                    case IntelStatus_2012.Warning:
                    case IntelStatus_2012.Critical:
                        cStatus.IsError = true;
                        cStatus.StateString = enumStateCode.ToString();
                        break;
                    // A code outside the named members is an error shown with its number; an
                    // unnamed code n gives the text Unknown ( n ).
                    default: cStatus.IsError = true;
                        cStatus.StateString = "Unknown ( " + stateCode.ToString() + " )";
                        break;
                }
            }
            else
            {
                IntelStatus enumStateCode = (IntelStatus)stateCode;
                switch (enumStateCode)
                {
                    // notSupported is not an error, so unsupported components do not fail the
                    // result.
                    case IntelStatus.notSupported:
                        cStatus.IsError = false;
                        cStatus.StateString = "Not supported";
                        break;
                    // other is an error and shows the raw number in its text.
                    case IntelStatus.other:
                        cStatus.IsError = true;
                        cStatus.StateString = "Other ( " + stateCode.ToString() + " )";
                        break;
                    // These three severities are all errors and show their enum names as text.
                    case IntelStatus.nonCritical:
                    case IntelStatus.critical:
                    case IntelStatus.nonRecoverable:
                        cStatus.IsError = true;
                        cStatus.StateString = enumStateCode.ToString();
                        break;
                    // ok is shown as Healthy, the same text the newer mapping uses for its healthy
                    // code.
                    case IntelStatus.ok:
                        cStatus.IsError = false;
                        cStatus.StateString = "Healthy";
                        break;
                    // The default case starts as an error; the branches below only change its
                    // text, except for a code of 1, which also clears the error flag.
                    default:
                        cStatus.IsError = true;
                        // This text appears only under the legacy mapping; the memory device loops
                        // filter this code out before calling here, but the other sections pass it
                        // in and receive an error.
                        if(stateCode == 37865760)
                        {
                            cStatus.StateString = "Unknown. Status Code is 37865760. Please confirm positive health via the Active System Console. This Status Code can be reported due to a bug in the Intel SNMP Subagent. Please use our IPMI Sensor to verify the status of your system.";
                        }
                        else if(stateCode == 1)
                        {
                            // A code of 1 that matches none of the named cases is reported as
                            // Unknown ( 1 ) but not as an error, so it does not fail the result or
                            // reduce succCnt.
                            cStatus.IsError = false;
                            cStatus.StateString = "Unknown ( " + stateCode.ToString() + " )";
                        }
                        else
                        {
                            cStatus.StateString = "Unknown ( " + stateCode.ToString() + " )";
                        }
                        break;
                }
            }
            // A new status object is returned per call, so callers can keep it without it changing
            // on later calls.
            return cStatus;
        }//Function checkStatus
    }
}
