/*
 * Runs a one-shot health check of a Dell iDRAC over SNMP and fills a caller-supplied Result with
 * per-component states plus a readable text report. The check first confirms the host is reachable
 * and answers SNMP, retrying each test once after a ten-second pause. It then reads the overall
 * and power state, followed by tables for processors, memory, power supplies and units, cooling
 * devices, temperatures and system batteries. Each table row becomes a ResultValue, rows are
 * rolled up into a per-section summary, and any failing row sets result.State to Error. The
 * report-level setting decides whether non-critical readings count as errors or as Info.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Lextm.SharpSnmpLib;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using SevDataTypesAgents = QuaneVex.DataTypes.Agents;
using QuaneVex.Agents;

namespace QuaneVex.Agents.DelliDRACHealthAgent
{
    /// <summary>
    /// Stateless apart from the fixed redundancy keyword list, so one instance can serve several
    /// checks. All work happens in getDelliDRACHealthStatus, which builds its own SNMP session and
    /// StringBuilder on each call.
    /// </summary>
    public class DelliDRACFuncs
    {
        #region members

        /// <summary>
        /// The logger is keyed to the agent type rather than this class, so messages from here
        /// appear under the agent's logger name.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(DelliDRACHealthAgent));

        #region overall-status-vals-oids
        /// <summary>
        /// Scalar OIDs ending in .0 are read with getSNMPValue, and their values are parsed as
        /// integers and cast to the state enums.
        /// </summary>
        public const string OVERALL_STATUS = ".1.3.6.1.4.1.674.10892.5.2.1.0";
        public const string OVERALL_STORAGE_STATUS = ".1.3.6.1.4.1.674.10892.5.2.3.0";
        public const string POWER_STATE = ".1.3.6.1.4.1.674.10892.5.2.4.0";
        #endregion

        #region processor-vals-oids
        public const string PROCESSOR_TABLE = ".1.3.6.1.4.1.674.10892.5.4.1100.30";
        /// <summary>
        /// Column 2 is read through PROC_INDEX - 1, so array column 1.
        /// </summary>
        public const int PROC_INDEX = 2;
        public const int PROC_STATE = 5;
        #endregion

        #region memory-vals-oids

        /// <summary>
        /// Memory rows are read at columns 0, MEM_LOC - 1 and MEM_STATE - 1, plus a literal 6 that
        /// equals MEM_TYPE - 1.
        /// </summary>
        public const string MEMORY_TABLE = ".1.3.6.1.4.1.674.10892.5.4.1100.50";
        public const int MEM_INDEX = 1;
        public const int MEM_STATE = 5;
        public const int MEM_TYPE = 7;
        public const int MEM_LOC = 8;

        #endregion

        #region power-supply-vals-oids
        /// <summary>
        /// Power supply rows use only the location and state columns.
        /// </summary>
        public const string POWER_SUPPLY_TABLE = ".1.3.6.1.4.1.674.10892.5.4.600.12";
        public const int PS_LOC = 8;
        public const int PS_STATE = 5;
        #endregion

        #region power-unit-vals-oids
        /// <summary>
        /// The redundancy column is read through a literal 4, which equals
        /// POWER_UNIT_REDUNDANCY_STATE - 1.
        /// </summary>
        public const string POWER_UNIT_TABLE = ".1.3.6.1.4.1.674.10892.5.4.600.10";
        public const int POWER_UNIT_NAME = 7;
        public const int POWER_UNIT_STATE = 8;
        public const int POWER_UNIT_REDUNDANCY_STATE = 5;

        #endregion

        #region temperature-vals-oids
        /// <summary>
        /// Temperature rows give a name, a probe status parsed as StatusProbe, and a raw reading
        /// that is divided by 10 before it is stored.
        /// </summary>
        public const string TEMPERATURE_TABLE = ".1.3.6.1.4.1.674.10892.5.4.700.20";
        public const int TEMP_NAME = 8;
        public const int TEMP_STATUS = 5;
        /// <summary>
        /// Column 6 holds the raw temperature reading, an integer that the loop divides by 10.
        /// </summary>
        public const int TEMP_VAL = 6;
        #endregion

        #region cooling-dev-state
        /// <summary>
        /// Cooling rows are fetched with a walk-based table read first and a plain table read as
        /// the fallback.
        /// </summary>
        public const string COOLING_DEVICE_TABLE = ".1.3.6.1.4.1.674.10892.5.4.700.12";
        public const int COOL_DEV_LOC = 8;
        public const int COOL_DEV_STATE = 5;
        public const int COOL_DEV_READING = 6;
        /// <summary>
        /// The subtype column is optional in practice: if it cannot be read or parsed, the device
        /// is treated as an RPM fan.
        /// </summary>
        public const int COOL_DEV_SUBTYPE = 16;
        
        #endregion

        #region system-battery-vals

        /// <summary>
        /// The battery table follows the same generic-state layout as the processor and memory
        /// tables.
        /// </summary>
        public const string SYSTEM_BATTERY = ".1.3.6.1.4.1.674.10892.5.4.600.50";
        public const int SYSTEM_BAT_LOC = 7;
        public const int SYSTEM_BAT_STATUS = 5;

        #endregion
        #endregion

        #region methods

        /// <summary>
        /// Returns the same Result instance it was given, mutated in place. The checks only run if
        /// result.State is OK on entry, so a caller passing an already failed Result gets back just
        /// the report header. reportLevelRaw must be exactly "Critical" (case-sensitive) to relax
        /// non-critical states to Info; ignoreRedundancy suppresses power-unit redundancy errors
        /// and the state of units whose names contain the redundancy keyword.
        /// </summary>
        public SevDataTypesAgents.Result getDelliDRACHealthStatus(string ip, string community, string reportLevelRaw, bool ignoreRedundancy, SevDataTypesAgents.Result result)
        {
            // The report is accumulated here and written to result.Message at the end on every
            // path, including early failures.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("DELL iDRAC Health Overview");
            sb.AppendLine("------------------------------------------------");

            // One SNMP session object is shared by every read in this method. Worst-case runtime
            // grows with retries, because each failed read in the method below waits ten seconds
            // before its single retry.
            SNMP snmp = new SNMP(2);
            snmp.Timeout = 25000;

            IPAddress ipAdress = null;
            // Defaults to NonCritical, meaning non-critical hardware states are reported as errors
            // unless reportLevelRaw is "Critical".
            SeverityLevel reportLevel = SeverityLevel.NonCritical;

            try
            {
                // Resolution happens inside the try, so an unresolvable host lands in the init
                // catch and marks the result as Error.
                ipAdress = SNMP.getIPFromHostName(ip);

                // The device must fail the online check twice, ten seconds apart, before it is
                // declared offline. A single transient failure only costs the wait.
                if (!snmp.isDeviceOnline(ipAdress))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ipAdress))
                    {
                        sb.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new SevDataTypesAgents.ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }

                // Skips the SNMP probe when the device is offline, or when the caller's Result was
                // not OK to begin with.
                if (result.State == ResultState.OK)
                {
                    //snmp is still possible?
                    if (!snmp.isPossible(ip, community))
                    {
                        Thread.Sleep(10000);
                        if (!snmp.isPossible(ip, community))
                        {
                            sb.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new SevDataTypesAgents.ResultValue(ResultState.Error));
                            result.State = ResultState.Error;
                        }
                    }
                }

                // Any other value, including null or "critical" in lower case, leaves the level at
                // NonCritical.
                if (reportLevelRaw == "Critical")
                    reportLevel = SeverityLevel.Critical;

            }
            catch (Exception ex)
            {
                // Any exception during resolution or the probes lands here, and the Error state
                // set here stops all further SNMP reads below.
                log.Error("Dell iDRAC Health, init funcs", ex);
                result.State = ResultState.Error;
                sb.AppendLine("An unknown error occured during the initialisation of our Dell iDRAC health check");
                result.addValue("unknownInitErr", new SevDataTypesAgents.ResultValue(ResultState.Error));
            }

            // All hardware sections run only if every init step succeeded. Otherwise the method
            // falls through to writing the report.
            if (result.State == ResultState.OK)
            {
                try
                {
                    // A failed read or non-numeric value here throws to the outer catch, which
                    // abandons every remaining section, unlike the per-section catches further
                    // down.
                    GenericState state = (GenericState)int.Parse(snmp.getSNMPValue(ipAdress, OVERALL_STATUS, community));
                    PowerStateStatus powerScanState = (PowerStateStatus)int.Parse(snmp.getSNMPValue(ipAdress, POWER_STATE, community));

                    SevDataTypesAgents.ResultValue overallInfo = new SevDataTypesAgents.ResultValue();
                    bool errEvent = false;

                    // Only an exact OK is healthy for the overall status. NonCritical becomes Info
                    // when reportLevel is Critical, and every other value, including Other or
                    // Unknown, is an error.
                    if (state == GenericState.OK)
                    {
                        sb.AppendLine("--OK: Overall Status is " + state.ToString());
                        overallInfo.addValue("ovState", ResultState.OK);
                    }
                    else if (state == GenericState.NonCritical && reportLevel == SeverityLevel.Critical)
                    {
                        sb.AppendLine("--INFO: Overall Status is " + state.ToString());
                        overallInfo.addValue("ovState", ResultState.Info);
                    }
                    else
                    {
                        sb.AppendLine("--ERROR: Overall Status is " + state.ToString());
                        result.State = ResultState.Error;
                        overallInfo.addValue("ovState", ResultState.Error);
                        errEvent = true;
                    }
                    overallInfo.addValue("ovStateStr", state.ToString());

                    // Any power state other than On, for example Off, counts as an error and sets
                    // result.State.
                    if (powerScanState == PowerStateStatus.On)
                    {
                        sb.AppendLine("--OK: Power Status is " + powerScanState.ToString());
                        overallInfo.addValue("ovPowerState", ResultState.OK);
                    }
                    else
                    {
                        sb.AppendLine("--ERROR: Power Status is " + powerScanState.ToString());
                        result.State = ResultState.Error;
                        overallInfo.addValue("ovPowerState", ResultState.Error);
                        errEvent = true;
                    }
                    overallInfo.addValue("ovPowerStateStr", powerScanState.ToString());

                    // summaryState is Error if either the overall status or the power state check
                    // failed. It is OK when both were OK or the status was only downgraded to
                    // Info.
                    if (errEvent)
                    {
                        overallInfo.addValue("summaryState", ResultState.Error);
                    }
                    else
                    {
                        overallInfo.addValue("summaryState", ResultState.OK);
                    }

                    result.addValue("overallInfo", overallInfo);

                    #region processor
                    // Each hardware section has its own try, so a missing or malformed table only
                    // skips that section. It is logged at Debug, and result.State is not changed
                    // by the failure itself.
                    try
                    {
                        sb.AppendLine();
                        sb.AppendLine("Processor Overview");
                        sb.AppendLine("-----------------------------------");
                        Variable[,] table;
                        // Retry pattern used by every table: on the first exception, wait ten
                        // seconds and read once more. A second failure propagates to the section
                        // catch.
                        try
                        {
                            table = snmp.getSNMPTable(ipAdress, PROCESSOR_TABLE, community);
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(10000);
                            table = snmp.getSNMPTable(ipAdress, PROCESSOR_TABLE, community);
                        }
                        // GetLength(0) is the row count. An empty table produces no rows and
                        // therefore no procInfo value at all.
                        int length = table.GetLength(0);

                        List<SevDataTypesAgents.ResultValue> processorList = new List<SevDataTypesAgents.ResultValue>();
                        int processorSuccessCnt = 0;

                        // A non-numeric state in any row throws out of the loop. Rows already
                        // processed keep their report lines and any Error state, but the section
                        // summary is not added.
                        for (int i = 0; i < length; i++)
                        {
                            string index = table[i, PROC_INDEX - 1].Data.ToString();
                            GenericState processorState = (GenericState)int.Parse(table[i, PROC_STATE - 1].Data.ToString());
                            SevDataTypesAgents.ResultValue processorInfo = null;
                            // Processors are more lenient than the other sections: Other and
                            // Unknown also count as OK. Example: states OK, Unknown and Critical
                            // with the default report level give two successes and one error.
                            if (processorState == GenericState.OK || processorState == GenericState.Other || processorState == GenericState.Unknown)
                            {
                                processorInfo = new SevDataTypesAgents.ResultValue(ResultState.OK);
                                sb.AppendLine("---OK: Processor " + index + " has the state " + processorState.ToString());
                                processorSuccessCnt++;
                            }
                            else if (processorState == GenericState.NonCritical && reportLevel == SeverityLevel.Critical)
                            {
                                processorInfo = new SevDataTypesAgents.ResultValue(ResultState.Info);
                                sb.AppendLine("---INFO: Processor " + index + " has the state " + processorState.ToString());
                                processorSuccessCnt++;
                            }
                            else
                            {
                                result.State = ResultState.Error;
                                processorInfo = new SevDataTypesAgents.ResultValue(ResultState.Error);
                                sb.AppendLine("---ERROR: Processor " + index + " has the state " + processorState.ToString());
                            }

                            processorInfo.addValue("index", index);
                            processorInfo.addValue("stateStr", processorState.ToString());
                            processorList.Add(processorInfo);
                        }

                        // The summary is Error whenever at least one row was not counted as a
                        // success. Example: 3 processors with succCnt 2 produce an Error summary
                        // and force result.State to Error.
                        if (processorList.Count > 0)
                        {
                            SevDataTypesAgents.ResultValue procOVVal;
                            if (processorSuccessCnt != processorList.Count)
                            {
                                result.State = ResultState.Error;
                                procOVVal = new SevDataTypesAgents.ResultValue(ResultState.Error);
                            }
                                
                            else
                                procOVVal = new SevDataTypesAgents.ResultValue(ResultState.OK);

                            procOVVal.addValue("succCnt", processorSuccessCnt);
                            // Every row value is attached to the summary under the same key
                            // "items", followed by the success count under "succCnt".
                            processorList.ForEach(item =>
                            {
                                procOVVal.addValue(
                                    "items",
                                    item
                                );
                            });
                            result.addValue("procInfo",
                                procOVVal
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached when both table reads fail or a row cannot be parsed. Processing
                        // continues with the memory section.
                        log.Debug("Dell iDRAC, no processor infos available", ex);
                    }
                    #endregion

                    #region memory

                    // Every section writes a blank line before its try and another inside it, so
                    // sections are separated by two empty lines in the report.
                    sb.AppendLine();
                    try
                    {
                        sb.AppendLine();
                        sb.AppendLine("Memory Overview");
                        sb.AppendLine("-----------------------------------");
                        Variable[,] table;
                        try
                        {
                            table = snmp.getSNMPTable(ipAdress, MEMORY_TABLE, community);
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(10000);
                            table = snmp.getSNMPTable(ipAdress, MEMORY_TABLE, community);
                        }
                        int length = table.GetLength(0);

                        List<SevDataTypesAgents.ResultValue> memoryList = new List<SevDataTypesAgents.ResultValue>();
                        int memorySuccessCnt = 0;

                        // Unlike processors, only an exact OK is healthy for memory. Other and
                        // Unknown fall into the error branch.
                        for (int i = 0; i < length; i++)
                        {
                            // Column 0 is MEM_INDEX - 1. The value is read but never added to the
                            // result; entries are identified by slot location and type instead.
                            string index = table[i, 0].Data.ToString();
                            string slotLoc = table[i, MEM_LOC - 1].Data.ToString();
                            // Literal column 6 is the same position as MEM_TYPE - 1.
                            string memType = table[i, 6].Data.ToString();
                            GenericState memoryState = (GenericState)int.Parse(table[i, MEM_STATE - 1].Data.ToString());
                            SevDataTypesAgents.ResultValue memoryInfo = null;
                            // Example with reportLevel Critical: a NonCritical DIMM becomes Info
                            // and still counts toward memorySuccessCnt, so the section summary
                            // stays OK.
                            if (memoryState == GenericState.OK)
                            {
                                memoryInfo = new SevDataTypesAgents.ResultValue(ResultState.OK);
                                sb.AppendLine("---OK: Memory " + slotLoc + "(" + memType + ") has the state " + memoryState.ToString());
                                memorySuccessCnt++;
                            }
                            else if (memoryState == GenericState.NonCritical && reportLevel == SeverityLevel.Critical)
                            {
                                memoryInfo = new SevDataTypesAgents.ResultValue(ResultState.Info);
                                sb.AppendLine("---INFO: Memory " + slotLoc + "(" + memType + ") has the state " + memoryState.ToString());
                                memorySuccessCnt++;
                            }
                            else
                            {
                                result.State = ResultState.Error;
                                memoryInfo = new SevDataTypesAgents.ResultValue(ResultState.Error);
                                sb.AppendLine("---ERROR: Memory " + slotLoc + "(" + memType + ") has the state " + memoryState.ToString());
                            }

                            memoryInfo.addValue("stateStr", memoryState.ToString());
                            memoryInfo.addValue("loc", slotLoc);
                            memoryInfo.addValue("type", memType);
                            memoryList.Add(memoryInfo);
                        }

                        // A memory table with zero rows adds no memInfo value.
                        if (memoryList.Count > 0)
                        {
                            SevDataTypesAgents.ResultValue memOVVal;
                            if (memorySuccessCnt != memoryList.Count)
                            {
                                result.State = ResultState.Error;
                                memOVVal = new SevDataTypesAgents.ResultValue(ResultState.Error);
                            }

                            else
                                memOVVal = new SevDataTypesAgents.ResultValue(ResultState.OK);

                            memOVVal.addValue("succCnt", memorySuccessCnt);
                            memoryList.ForEach(item =>
                            {
                                memOVVal.addValue(
                                    "items",
                                    item
                                );
                            });
                            result.addValue("memInfo",
                                memOVVal
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Debug("Dell iDRAC, no memory infos available", ex);
                    }
                    #endregion

                    #region power-supply
                    sb.AppendLine();
                    // Power supplies and power units share this try, so a failure reading or
                    // parsing the supply table also skips the power unit overview.
                    try
                    {
                        sb.AppendLine();
                        sb.AppendLine("Power Supply Overview");
                        sb.AppendLine("-----------------------------------");
                        Variable[,] table;
                        try
                        {
                            table = snmp.getSNMPTable(ipAdress, POWER_SUPPLY_TABLE, community);
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(10000);
                            table = snmp.getSNMPTable(ipAdress, POWER_SUPPLY_TABLE, community);
                        }
                        int length = table.GetLength(0);

                        List<SevDataTypesAgents.ResultValue> psList = new List<SevDataTypesAgents.ResultValue>();
                        int psSuccessCnt = 0;

                        // Each supply is recorded under "name" using its location string. The
                        // classification rules match the memory section.
                        for (int i = 0; i < length; i++)
                        {
                            string psLoc = table[i, PS_LOC - 1].Data.ToString();
                            GenericState psState = (GenericState)int.Parse(table[i, PS_STATE - 1].Data.ToString());

                            SevDataTypesAgents.ResultValue psInfo = null;
                            if (psState == GenericState.OK)
                            {
                                psInfo = new SevDataTypesAgents.ResultValue(ResultState.OK);
                                sb.AppendLine("---OK: Power Supply " + psLoc + " has the state " + psState.ToString());
                                psSuccessCnt++;
                            }
                            else if (psState == GenericState.NonCritical && reportLevel == SeverityLevel.Critical)
                            {
                                psInfo = new SevDataTypesAgents.ResultValue(ResultState.Info);
                                sb.AppendLine("---INFO: Power Supply " + psLoc + " has the state " + psState.ToString());
                                psSuccessCnt++;
                            }
                            else
                            {
                                result.State = ResultState.Error;
                                psInfo = new SevDataTypesAgents.ResultValue(ResultState.Error);
                                sb.AppendLine("---ERROR: Power Supply " + psLoc + " has the state " + psState.ToString());
                            }

                            psInfo.addValue("name", psLoc);
                            psInfo.addValue("stateStr", psState.ToString());
                            psList.Add(psInfo);
                        }

                        // The powerInfo summary follows the same success-count rule as the other
                        // sections.
                        if (psList.Count > 0)
                        {
                            SevDataTypesAgents.ResultValue powOVVal;
                            if (psSuccessCnt != psList.Count)
                            {
                                result.State = ResultState.Error;
                                powOVVal = new SevDataTypesAgents.ResultValue(ResultState.Error);
                            }

                            else
                                powOVVal = new SevDataTypesAgents.ResultValue(ResultState.OK);

                            powOVVal.addValue("succCnt", psSuccessCnt);
                            psList.ForEach(item =>
                            {
                                powOVVal.addValue(
                                    "items",
                                    item
                                );
                            });
                            result.addValue("powerInfo",
                                powOVVal
                            );
                        }

                        // The power unit table reuses the supply section's table and length
                        // variables. It has its own retry, but its failure shares the supply
                        // section's catch.
                        sb.AppendLine();
                        sb.AppendLine("Power Unit Overview");
                        sb.AppendLine("-----------------------------------");
                        try
                        {
                            table = snmp.getSNMPTable(ipAdress, POWER_UNIT_TABLE, community);
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(10000);
                            table = snmp.getSNMPTable(ipAdress, POWER_UNIT_TABLE, community);
                        }
                        length = table.GetLength(0);

                        List<SevDataTypesAgents.ResultValue> powerUnitList = new List<SevDataTypesAgents.ResultValue>();
                        int powerUnitSuccessCnt = 0;

                        for (int i = 0; i < length; i++)
                        {
                            // Each unit is judged on two independent axes, unit state and
                            // redundancy state. Either one can raise an error.
                            string unitName = table[i, POWER_UNIT_NAME - 1].Data.ToString();
                            GenericState psUnitState = (GenericState)int.Parse(table[i, POWER_UNIT_STATE - 1].Data.ToString());
                            // Literal column 4 matches POWER_UNIT_REDUNDANCY_STATE - 1.
                            RedundancyStatus redU = (RedundancyStatus)int.Parse(table[i, 4].Data.ToString());

                            // The unit's own value is created as Info. The real outcome is carried
                            // in its powUState and powRState sub-values, and in whether it counts
                            // toward powerUnitSuccessCnt.
                            SevDataTypesAgents.ResultValue powerUnitInfo = new SevDataTypesAgents.ResultValue(ResultState.Info);

                            bool powErrEvent = false;

                            // A unit's state is only judged when ignoreReduStatePSU is false. When
                            // ignoreRedundancy is set and the name contains the redundancy
                            // keyword, the state is logged as Info whatever it is.
                            if (!ignoreReduStatePSU(unitName, ignoreRedundancy))
                            {
                                if (psUnitState == GenericState.OK)
                                {
                                    powerUnitInfo.addValue("powUState", ResultState.OK);
                                    sb.AppendLine("---OK: Power Unit " + unitName + " has the state " + psUnitState.ToString());
                                }
                                else if (psUnitState == GenericState.NonCritical && reportLevel == SeverityLevel.Critical)
                                {
                                    powerUnitInfo.addValue("powUState", ResultState.Info);
                                    sb.AppendLine("---INFO: Power Unit " + unitName + " has the state " + psUnitState.ToString());
                                }
                                else
                                {
                                    result.State = ResultState.Error;
                                    powerUnitInfo.addValue("powUState", ResultState.Error);
                                    sb.AppendLine("---ERROR: Power Unit " + unitName + " has the state " + psUnitState.ToString());
                                    powErrEvent = true;
                                }
                            }
                            else
                            {
                                powerUnitInfo.addValue("powUState", ResultState.Info);
                                sb.AppendLine("---INFO: Power Unit " + unitName + " has the state " + psUnitState.ToString());
                            }

                            // With redundancy checking on, anything but Full is an error. Example:
                            // a unit in OK state with redundancy Lost is marked Error, sets
                            // powErrEvent and is not counted as a success.
                            if (!ignoreRedundancy)
                            {
                                if (redU == RedundancyStatus.Full)
                                {
                                    powerUnitInfo.addValue("powRState", ResultState.OK);
                                    sb.AppendLine("-------OK: Redundancy state is " + redU.ToString());
                                }
                                else
                                {
                                    result.State = ResultState.Error;
                                    powerUnitInfo.addValue("powRState", ResultState.Error);
                                    sb.AppendLine("-------ERROR: Redundancy state is " + redU.ToString());
                                    powErrEvent = true;
                                }
                            }
                            else
                            {
                                powerUnitInfo.addValue("powRState", ResultState.Info);
                                sb.AppendLine("-------INFO: Redundancy state is " + redU.ToString());
                            }

                            // A unit counts as successful only if neither the state check nor the
                            // redundancy check raised an error. Info outcomes still count.
                            if (!powErrEvent)
                            {
                                powerUnitSuccessCnt++;
                            }

                            powerUnitInfo.addValue("name", unitName);
                            powerUnitInfo.addValue("powUStateStr", psUnitState.ToString());
                            powerUnitInfo.addValue("powRStateStr", redU.ToString());
                            powerUnitList.Add(powerUnitInfo);
                        }

                        // Summary is Error if any unit failed either check, added under
                        // "powerUnit".
                        if (powerUnitList.Count > 0)
                        {
                            SevDataTypesAgents.ResultValue powerUnitOVVal;
                            if (powerUnitSuccessCnt != powerUnitList.Count)
                            {
                                result.State = ResultState.Error;
                                powerUnitOVVal = new SevDataTypesAgents.ResultValue(ResultState.Error);
                            }

                            else
                                powerUnitOVVal = new SevDataTypesAgents.ResultValue(ResultState.OK);

                            powerUnitOVVal.addValue("succCnt", powerUnitSuccessCnt);
                            powerUnitList.ForEach(item =>
                            {
                                powerUnitOVVal.addValue(
                                    "items",
                                    item
                                );
                            });

                            result.addValue("powerUnit",
                            powerUnitOVVal
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        // Covers failures in both the supply and unit tables. Whatever was added
                        // before the failure stays in the result.
                        log.Debug("Dell iDRAC, no power supply/unit infos available", ex);
                    }
                    #endregion

                    // Cooling devices and temperatures share this try, so a cooling table failure
                    // also skips temperature data and the measurement values.
                    try
                    {
                        sb.AppendLine();
                        sb.AppendLine("Cooling Unit Overview");
                        sb.AppendLine("-----------------------------------");
                        Variable[,] table;
                        try
                        {
                            // The first attempt uses the walk-based read with the bounds 2 and 19.
                            // The retry after ten seconds switches to the plain getSNMPTable call,
                            // so the two attempts may return differently shaped tables.
                            table = snmp.getSnmpTableViaWalk(ipAdress, COOLING_DEVICE_TABLE, community, 2, 19);
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(10000);
                            table = snmp.getSNMPTable(ipAdress, COOLING_DEVICE_TABLE, community);
                        }
                        // Row count of whichever table read succeeded.
                        int length = table.GetLength(0);

                        List<SevDataTypesAgents.ResultValue> coolingList = new List<SevDataTypesAgents.ResultValue>();
                        int coolingSuccessCnt = 0;
                        log.Debug("Length of cooling devices 4th try: " + length.ToString());
                        for (int i = 0; i < length; i++)
                        {
                            string coolingUnitLoc = table[i, COOL_DEV_LOC - 1].Data.ToString();
                            StatusProbe coolingUnitState = (StatusProbe)int.Parse(table[i, COOL_DEV_STATE - 1].Data.ToString());
                            // Defaults to RPM fan so that, when the subtype column is absent or
                            // unparsable, the reading is still tried as an RPM value.
                            var coolingdType = CoolDeviceSubType.FanThatReadsInRPM;
                            try
                            {
                                coolingdType = (CoolDeviceSubType)int.Parse(table[i, COOL_DEV_SUBTYPE - 1].Data.ToString());
                            }
                            catch (Exception) { }

                            SevDataTypesAgents.ResultValue coolingInfo = null;
                            log.Debug("Cooling device: " + i.ToString() + ": " + coolingUnitLoc + ",  " + coolingUnitState.ToString() + ", " + coolingdType.ToString());
                            // Cooling uses StatusProbe rather than GenericState. With reportLevel
                            // Critical, lower and upper non-critical readings and Unknown become
                            // Info and count as successes. With the default level they are errors.
                            if (coolingUnitState == StatusProbe.OK)
                            {
                                coolingInfo = new SevDataTypesAgents.ResultValue(ResultState.OK);
                                sb.AppendLine("---OK: Cooling Unit " + coolingUnitLoc + " has the state " + coolingUnitState.ToString());
                                coolingSuccessCnt++;
                            }
                            else if ((coolingUnitState == StatusProbe.nonCriticalLower || coolingUnitState == StatusProbe.nonCriticalUpper || coolingUnitState == StatusProbe.Unknown) && reportLevel == SeverityLevel.Critical)
                            {
                                coolingInfo = new SevDataTypesAgents.ResultValue(ResultState.Info);
                                sb.AppendLine("---INFO: Cooling Unit " + coolingUnitLoc + " has the state " + coolingUnitState.ToString());
                                coolingSuccessCnt++;
                            }
                            else
                            {
                                coolingInfo = new SevDataTypesAgents.ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                sb.AppendLine("---ERROR: Cooling Unit " + coolingUnitLoc + " has the state " + coolingUnitState.ToString());
                            }
                            coolingInfo.addValue("loc", coolingUnitLoc);
                            coolingInfo.addValue("probState", coolingUnitState.ToString());

                            // RPM is only recorded for fan subtypes. A reading that fails to parse
                            // is skipped without touching the device's state.
                            if ((coolingdType == CoolDeviceSubType.FanThatReadsInRPM || coolingdType == CoolDeviceSubType.PowerSupplyFanThatReadsInRPM))
                            {
                                try
                                {
                                    int rpm = int.Parse(table[i, COOL_DEV_READING - 1].Data.ToString());
                                    log.Debug("Has RPM: " + rpm.ToString());
                                    coolingInfo.addValue("rpm", rpm);
                                }
                                catch (Exception) { }
                            }

                            log.Debug("Cooling device: " + i.ToString() + ": " + coolingUnitLoc + ",  " + coolingUnitState.ToString() + ", " + coolingdType.ToString());
                            coolingList.Add(coolingInfo);
                        }

                        // The coolInfo summary follows the same success-count rule as the other
                        // sections.
                        if (coolingList.Count > 0)
                        {
                            SevDataTypesAgents.ResultValue coolUnOVVal;
                            if (coolingSuccessCnt != coolingList.Count)
                            {
                                result.State = ResultState.Error;
                                coolUnOVVal = new SevDataTypesAgents.ResultValue(ResultState.Error);
                            }

                            else
                                coolUnOVVal = new SevDataTypesAgents.ResultValue(ResultState.OK);

                            coolUnOVVal.addValue("succCnt", coolingSuccessCnt);
                            coolingList.ForEach(item =>
                            {
                                coolUnOVVal.addValue(
                                    "items",
                                    item
                                );
                            });
                            result.addValue("coolInfo",
                                coolUnOVVal
                            );
                        }


                        sb.AppendLine();
                        sb.AppendLine("Temperature Overview");
                        sb.AppendLine("-----------------------------------");
                        // Reuses the cooling table variable for the temperature table, with the
                        // same single ten-second retry.
                        try
                        {
                            table = snmp.getSNMPTable(ipAdress, TEMPERATURE_TABLE, community);
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(10000);
                            table = snmp.getSNMPTable(ipAdress, TEMPERATURE_TABLE, community);
                        }
                        length = table.GetLength(0);

                        List<SevDataTypesAgents.ResultValue> tempUnitList = new List<SevDataTypesAgents.ResultValue>();
                        int tempSuccessCnt = 0;

                        // With no temperature rows, neither MeasurementValues nor tempInfo are
                        // set.
                        if (length > 0)
                        {
                            // A fresh MeasurementValues replaces any existing one on the result
                            // before the per-probe values are stored.
                            result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(100, QuaneVex.DataTypes.Enums.MeasurementUnit.CelsiusDegree); ;

                            for (int i = 0; i < length; i++)
                            {
                                string name = table[i, TEMP_NAME - 1].Data.ToString();
                                StatusProbe tempState = (StatusProbe)int.Parse(table[i, TEMP_STATUS - 1].Data.ToString());
                                // A non-numeric reading throws out of the whole temperature loop,
                                // not just this probe.
                                int temp = int.Parse(table[i, TEMP_VAL - 1].Data.ToString());
                                // Integer division truncates. A raw value of 345 is stored as 34,
                                // and -5 becomes 0.
                                temp = temp / 10;

                                SevDataTypesAgents.ResultValue tempInfo = null;
                                if (tempState == StatusProbe.OK)
                                {
                                    tempInfo = new SevDataTypesAgents.ResultValue(ResultState.OK);
                                    sb.AppendLine("---OK: Temperature " + name + " has the state " + tempState.ToString());
                                    tempSuccessCnt++;
                                }
                                else if ((tempState == StatusProbe.nonCriticalLower || tempState == StatusProbe.nonCriticalUpper) && reportLevel == SeverityLevel.Critical)
                                {
                                    tempInfo = new SevDataTypesAgents.ResultValue(ResultState.Info);
                                    sb.AppendLine("---INFO: Temperature " + name + " has the state " + tempState.ToString());
                                    tempSuccessCnt++;
                                }
                                else
                                {
                                    tempInfo = new SevDataTypesAgents.ResultValue(ResultState.Error);
                                    result.State = ResultState.Error;
                                    sb.AppendLine("---ERROR: Temperature " + name + " has the state " + tempState.ToString());
                                }
                                tempInfo.addValue("name", name);
                                tempInfo.addValue("probState", tempState.ToString());
                                tempInfo.addValue("temp", temp);
                                // Probe names act as measurement keys. The integer temperature is
                                // recorded regardless of the probe's status.
                                result.MeasurementValues.setValue(name, temp);
                                tempUnitList.Add(tempInfo);
                            }

                            if (tempUnitList.Count > 0)
                            {
                                SevDataTypesAgents.ResultValue tempOVVal;
                                if (tempSuccessCnt != tempUnitList.Count)
                                {
                                    result.State = ResultState.Error;
                                    tempOVVal = new SevDataTypesAgents.ResultValue(ResultState.Error);
                                }

                                else
                                    tempOVVal = new SevDataTypesAgents.ResultValue(ResultState.OK);

                                tempOVVal.addValue("succCnt", tempSuccessCnt);
                                tempUnitList.ForEach(item =>
                                {
                                    tempOVVal.addValue(
                                        "items",
                                        item
                                    );
                                });
                                result.addValue("tempInfo",
                                    tempOVVal
                                );
                            }
                        }

                        
                    }
                    catch (Exception ex)
                    {
                        // Reached for failures in either the cooling or the temperature table.
                        log.Debug("Dell iDRAC, no temperature/cooling unit infos available", ex);
                    }


                    #region system-batteries
                    sb.AppendLine();
                    // Batteries have their own try, so they are still read after a cooling or
                    // temperature failure.
                    try
                    {


                        sb.AppendLine();
                        sb.AppendLine("System Battery Overview");
                        sb.AppendLine("-----------------------------------");
                        Variable[,] table;
                        try
                        {
                            table = snmp.getSNMPTable(ipAdress, SYSTEM_BATTERY, community);
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(10000);
                            table = snmp.getSNMPTable(ipAdress, SYSTEM_BATTERY, community);
                        }
                        int length = table.GetLength(0);

                        List<SevDataTypesAgents.ResultValue> batteryList = new List<SevDataTypesAgents.ResultValue>();
                        int batterySuccessCnt = 0;
                        // Only an exact OK counts as healthy here. NonCritical becomes Info only
                        // at report level Critical, and any other state is an error.
                        for (int i = 0; i < length; i++)
                        {
                            string batteryLoc = table[i, SYSTEM_BAT_LOC - 1].Data.ToString();
                            GenericState batteryState = (GenericState)int.Parse(table[i, SYSTEM_BAT_STATUS - 1].Data.ToString());
                            SevDataTypesAgents.ResultValue batteryInfo = null;

                            if (batteryState == GenericState.OK)
                            {
                                batteryInfo = new SevDataTypesAgents.ResultValue(ResultState.OK);
                                sb.AppendLine("---OK: Battery " + batteryLoc + " has the state " + batteryState.ToString());
                                batterySuccessCnt++;
                            }
                            else if (batteryState == GenericState.NonCritical && reportLevel == SeverityLevel.Critical)
                            {
                                batteryInfo = new SevDataTypesAgents.ResultValue(ResultState.Info);
                                sb.AppendLine("---INFO: Battery " + batteryLoc + " has the state " + batteryState.ToString());
                                batterySuccessCnt++;
                            }
                            else
                            {
                                batteryInfo = new SevDataTypesAgents.ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                sb.AppendLine("---ERROR: Battery " + batteryLoc + " has the state " + batteryState.ToString());
                            }
                            batteryInfo.addValue("loc", batteryLoc);
                            batteryInfo.addValue("stateStr", batteryState.ToString());
                            batteryList.Add(batteryInfo);
                        }
                        // Zero battery rows add no batInfo value. Otherwise the summary is Error
                        // if any battery was not a success.
                        if (batteryList.Count > 0)
                        {
                            SevDataTypesAgents.ResultValue batOVVal;
                            if (batterySuccessCnt != batteryList.Count)
                            {
                                result.State = ResultState.Error;
                                batOVVal = new SevDataTypesAgents.ResultValue(ResultState.Error);
                            }

                            else
                                batOVVal = new SevDataTypesAgents.ResultValue(ResultState.OK);

                            batOVVal.addValue("succCnt", batterySuccessCnt);
                            batteryList.ForEach(item =>
                            {
                                batOVVal.addValue(
                                    "items",
                                    item
                                );
                            });
                            result.addValue("batInfo",
                                batOVVal
                            );
                        }

                    }
                    catch (Exception ex)
                    {
                        log.Debug("Dell iDRAC, no system battery infos available", ex);
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // Only failures not caught by a section catch reach here, mainly the overall
                    // and power state reads. Every section after the failure is skipped.
                    log.Error("Dell iDRAC Health snmp process err", ex);
                    result.State = ResultState.Error;
                    result.Message = "An unknown error occured during the execution of our Dell iDRAC health check";
                    result.addValue("unknownErr", new SevDataTypesAgents.ResultValue(ResultState.Error));
                }
            }
            // The accumulated report becomes result.Message on every path out of the method.
            result.Message = sb.ToString();
            return result;
        }


        #region util
        /// <summary>
        /// Substrings matched case-insensitively against power unit names. The lower-case form also
        /// catches both "Redundancy" and "Redundant".
        /// </summary>
        private string[] redundantArr = new string[] { "redundan" };

        /// <summary>
        /// Lower-cases the name and returns true on the first keyword it contains. Example: "System
        /// Board PS Redundancy" becomes "system board ps redundancy", which contains "redundan".
        /// </summary>
        private bool isRedundant(string name)
        {
            foreach(string red in redundantArr)
            {
                if (name.ToLower().Contains(red))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True only when both the name matches a redundancy keyword and the caller asked to ignore
        /// redundancy. With ignoreRed false, every unit's state is judged normally.
        /// </summary>
        private bool ignoreReduStatePSU(string name, bool ignoreRed)
        {
            if (isRedundant(name))
            {
                if(ignoreRed)
                return true;
            }

            return false;
        }
        #endregion
        #endregion
    }
}
