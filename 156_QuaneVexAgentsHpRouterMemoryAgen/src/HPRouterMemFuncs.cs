/*
 * Checks memory use on an HP switch or router over SNMP and writes the outcome into a Result
 * passed in by the caller. getHPRouterMemoryInfo first checks that the device answers a ping and a
 * plain SNMP request, retrying each once after ten seconds. It only queries memory while the
 * result state is still OK. It then tries four sources in turn, moving on when one throws: a pair
 * of scalar free/total OIDs, an alternative pair, a per-slot memory module table, and a Comware
 * switch table. Each step adds a line to a text report that becomes result.Message, and a usage
 * percentage rounded to one decimal is compared against the caller's limit.
 */
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.HpRouterMemoryAgent
{
    class HPRouterMemFuncs
    {
        /// <summary>
        /// The logger is registered under the agent type, so these entries appear under the same
        /// logger name as the agent's own.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HpRouterMemoryAgent));

        /// <summary>
        /// Free and total memory scalars; the _ALT pair differs from the first pair in one arc and
        /// is read only when the first pair throws.
        /// </summary>
        private const string HP_MEMORY_OID = ".1.3.6.1.4.1.11.2.14.11.5.1.1.2.1.1.1.6.1";
        private const string HP_MEMORY_OID_ALT = ".1.3.6.1.4.1.11.2.14.11.5.1.1.2.2.1.1.6.1";
        private const string HP_MEMORY_OID_TOTAL = ".1.3.6.1.4.1.11.2.14.11.5.1.1.2.1.1.1.5.1";
        private const string HP_MEMORY_OID_TOTAL_ALT = ".1.3.6.1.4.1.11.2.14.11.5.1.1.2.2.1.1.5.1";
        /// <summary>
        /// The column constants below are 1-based SNMP column numbers; the code subtracts 1 to
        /// index the zero-based table array, so FREE 6 reads index 5.
        /// </summary>
        private const string HP_MEMORY_MODULE_TABLE = ".1.3.6.1.4.1.11.2.14.11.5.1.1.2.2.1.1";
        private const int HP_MEMORY_MODULE_SLOT = 1;
        private const int HP_MEMORY_MODULE_FREE = 6;
        private const int HP_MEMORY_MODULE_TOTAL = 5;

        /// <summary>
        /// Each row of this table is summed into the overall totals; per row the 64-bit size column
        /// is tried first and the 32-bit one is the fallback.
        /// </summary>
        private const string HP_COMWARE_SWITCH_TABLE = "1.3.6.1.4.1.25506.2.6.1.1.1";
        private const int HP_COMWARE_SWITCH_MEMSIZE = 10;
        private const int HP_COMWARE_SWITCH_MEMUSAGE = 8;
        private const int HP_COMWARE_SWITCH_MEMSIZE64 = 32;

        /// <summary>
        /// Modifies and returns the same result object; maxUsagePercent is the usage limit in
        /// percent, and ip may also be a host name because it is resolved below.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getHPRouterMemoryInfo(String ip, String community, int maxUsagePercent, QuaneVex.DataTypes.Agents.Result result)
        {
            StringBuilder msg = new StringBuilder();
            msg.AppendLine("HP Switch/Router Memory Overview");
            msg.AppendLine("----------------------------------------------------");
            SNMP snmp = new SNMP(2);
            snmp.Timeout = 15000;
            // Resolved once for the value and table reads, while the online and SNMP checks below
            // are given the raw ip string.
            IPAddress ipObj = SNMP.getIPFromHostName(ip);
            log4.Debug("enter router mem");
            /** Init part... check for everything **/
            try
            {
                // Created with the threshold as its value; the setValue calls further down add a
                // reading for each slot or one overall reading.
                result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues((double)maxUsagePercent, QuaneVex.DataTypes.Enums.MeasurementUnit.Percent);
                // A failure here does not return, so the SNMP check still runs and both error
                // lines can end up in the message.
                if (!snmp.isDeviceOnline(ip))
                {
                    Thread.Sleep(10000); //give the device / link some time to recover
                    if (!snmp.isDeviceOnline(ip))
                    {
                        msg.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }

                if (!snmp.isPossible(ip, community))
                {
                    Thread.Sleep(10000); //give the device / link some time to recover
                    if (!snmp.isPossible(ip, community))
                    {
                        msg.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("HP Router Memory, funcs, unknown init error", e);
                msg.AppendLine("An unknown error occured during the initialisation of our HP Switch/Router memory check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
            }

            /** Mem part... check for everything **/
            if (result.State == ResultState.OK)
            {
                log4.Debug("enter max usage");
                try
                {
                    /* as no memory trigger is hitting at 100%, lower that max to 90% so user gets information that the limit is reached */
                        if (maxUsagePercent > 100) {
                            maxUsagePercent = 90;
                        }
                    
                    // -1 marks "not read"; memFree still being -1 after the scalar reads is the
                    // test used further down to choose the table fallbacks.
                    long memFree = -1;
                    long memTotal = -1;
                    long memUsage = -1;
                    bool foundMemModule = false;
                    try
                    {
                        // A failed read or parse of either value in this pair sends control to the
                        // alternative pair.
                        memFree = long.Parse(snmp.getSNMPValue(ipObj, HP_MEMORY_OID, community));
                        memTotal = long.Parse(snmp.getSNMPValue(ipObj, HP_MEMORY_OID_TOTAL, community));
                        memUsage = memTotal - memFree;
                    }
                    catch (Exception)
                    {
                        //some devices uses another oid (like HP 5406zl or older HP Procurve)
                        try
                        {
                            memFree = long.Parse(snmp.getSNMPValue(ipObj, HP_MEMORY_OID_ALT, community));
                            memTotal = long.Parse(snmp.getSNMPValue(ipObj, HP_MEMORY_OID_TOTAL_ALT, community));
                            memUsage = memTotal - memFree;
                        }
                        catch (Exception)
                        {

                        }
                    }
                    log4.Debug("memoryFree: " + memFree);
                    // Reached only when neither scalar pair produced a free value.
                    if (memFree == -1)
                    {
                        //not supported, maybe also the modular memory.. lets see
                        try
                        {
                            Lextm.SharpSnmpLib.Variable[,] memModTable = snmp.getSNMPTable(ipObj, HP_MEMORY_MODULE_TABLE, community);
                            int tableLen = memModTable.GetLength(0);
                            int memOKCnt = 0;
                            List<ResultValue> memErrItems = new List<ResultValue>();
                            // Each row is one slot, e.g. free 256 and total 1024 give used 768 and
                            // 768/1024*100 = 75.0%.
                            for (int i = 0; i < tableLen; i++)
                            {
                                //we need to recalc the information
                                int memSlot = int.Parse(memModTable[i, HP_MEMORY_MODULE_SLOT - 1].Data.ToString());
                                long memModFreeUsageBytes = long.Parse(memModTable[i, HP_MEMORY_MODULE_FREE - 1].Data.ToString());
                                long memModTotalUsageBytes = long.Parse(memModTable[i, HP_MEMORY_MODULE_TOTAL - 1].Data.ToString());
                                long memUsedUsageBytes = memModTotalUsageBytes - memModFreeUsageBytes;

                                double memPercUsage = (double)(((double)memUsedUsageBytes / (double)memModTotalUsageBytes) * 100);
                                memPercUsage = Math.Round(memPercUsage, 1);
                                QuaneVex.DataTypes.GenericUnit memUsedUsage = new GenericUnit(memUsedUsageBytes, DataTypes.Enums.MeasurementUnit.Byte);
                                QuaneVex.DataTypes.GenericUnit memTotalUsage = new GenericUnit(memModTotalUsageBytes, DataTypes.Enums.MeasurementUnit.Byte);

                                ResultValue memInf = null;
                                // The comparison is strictly greater, so with a limit of 90 a
                                // usage of exactly 90.0% is still OK.
                                if (memPercUsage > maxUsagePercent)
                                {
                                    memInf = new ResultValue(ResultState.ERROR);
                                    result.State = ResultState.ERROR;
                                    msg.AppendLine("---ERROR: Memory usage on slot " + memSlot + " is " + memPercUsage + "% ( " + memUsedUsage.getAsMByte() + " / " + memTotalUsage.getAsMByte() + "MB )");
                                }
                                else
                                {
                                    msg.AppendLine("---OK: Memory usage on slot " + memSlot + " is " + memPercUsage + "% ( " + memUsedUsage.getAsMByte() + " / " + memTotalUsage.getAsMByte() + "MB )");
                                    memInf = new ResultValue(ResultState.OK);
                                    memOKCnt++;
                                }
                                memInf.addValue("id", memSlot);
                                memInf.addValue("perc", memPercUsage);
                                memInf.addValue("usageMB", memUsedUsage.getAsMByte());
                                memInf.addValue("totalMB", memTotalUsage.getAsMByte());
                                // Once any row has been processed this flag suppresses the overall
                                // calculation in the !foundMemModule block below.
                                foundMemModule = true;
                                // The slot number is part of the key, so each slot is reported as
                                // its own measurement.
                                result.MeasurementValues.setValue("Mem Module " + memSlot, memPercUsage);
                            }


                            if (memErrItems.Count > 0)
                            {
                                ResultValue memOOVal = null;
                                if (memOKCnt == memErrItems.Count)
                                {
                                    memOOVal = new ResultValue(ResultState.OK);
                                }
                                else
                                {
                                    memOOVal = new ResultValue(ResultState.ERROR);
                                }
                                memOOVal.addValue("succCnt", memOKCnt);
                                memErrItems.ForEach(delegate (ResultValue items)
                                {
                                    memOOVal.addValue("items", items);
                                });
                                result.addValue("memModInf", memOOVal);
                            }
                        }
                        catch (Exception)
                        {
                            // Reached when the module table cannot be read or any of its rows
                            // fails to parse; rows already processed keep their report lines and
                            // measurements.
                            try
                            {
                                //may be only the 32 bit comware version supported, try the 64 bit version
                                Lextm.SharpSnmpLib.Variable[,] memComWTable = snmp.getSNMPTable(ipObj, HP_COMWARE_SWITCH_TABLE, community);
                                int tableLen = memComWTable.GetLength(0);
                                for (int i = 0; i < tableLen; i++)
                                {
                                    long memSize = 0;
                                    try
                                    {
                                        // A missing or non-numeric 64-bit size falls back to the
                                        // 32-bit column for the same row.
                                        memSize += long.Parse(memComWTable[i, HP_COMWARE_SWITCH_MEMSIZE64 - 1].Data.ToString());
                                    }
                                    catch (Exception)
                                    {
                                        memSize += long.Parse(memComWTable[i, HP_COMWARE_SWITCH_MEMSIZE - 1].Data.ToString());
                                    }
                                    long memUsage_ = long.Parse(memComWTable[i, HP_COMWARE_SWITCH_MEMUSAGE - 1].Data.ToString());
                                    // Usage, total and free are summed across all rows, so a
                                    // multi-unit stack is reported as one overall figure.
                                    memUsage += memUsage_;
                                    memTotal += memSize;
                                    memFree += (memSize - memUsage_);
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                        log4.Debug("memoryFree: " + memFree);
                        log4.Debug("foundMemoryModule: " + foundMemModule);
                        // Reports "not supported" only when no scalar, module or Comware source
                        // produced data.
                        if (memFree == -1 && !foundMemModule)
                        {
                            result.State = ResultState.ERROR;
                            msg.AppendLine("--ERROR: No memory monitoring supported! (If there should be, please provide the QuaneVex support with an snmp walk of your device)");
                            result.addValue("noMemory", new ResultValue(ResultState.ERROR));
                        }
                    }
                    log4.Debug("foundMemoryModule: " + foundMemModule);

                    // Overall usage is derived from free/total, e.g. free 250 of total 1000 gives
                    // 25% free and 100 - 25 = 75.0% used.
                    if (!foundMemModule)
                    {
                        double membusyper = (double)(((double)memFree / (double)memTotal) * 100);
                        membusyper = Math.Round(100 - membusyper, 1);
                        result.MeasurementValues.setValue("Memory Load ", membusyper);
                        ResultValue memInf = null;
                        GenericUnit memUsageUnit = new GenericUnit(memUsage, DataTypes.Enums.MeasurementUnit.Byte);
                        GenericUnit memTotalUsageUnit = new GenericUnit(memTotal, DataTypes.Enums.MeasurementUnit.Byte);
                        // Uses the same strict comparison as the per-slot check, so reaching the
                        // limit exactly counts as OK.
                        if (membusyper > maxUsagePercent)
                        {
                            memInf = new ResultValue(ResultState.ERROR);
                            result.State = ResultState.ERROR;
                            msg.AppendLine("---ERROR: Memory usage is " + membusyper + "% ( " + memUsageUnit.getAsMByte() + " / " + memTotalUsageUnit.getAsMByte() + "MB )");
                        }
                        else
                        {
                            memInf = new ResultValue(ResultState.OK);
                            msg.AppendLine("---OK: Memory usage is " + membusyper + "% ( " + memUsageUnit.getAsMByte() + " / " + memTotalUsageUnit.getAsMByte() + "MB )");
                        }
                        memInf.addValue("perc", membusyper);
                        memInf.addValue("usageMB", memUsageUnit.getAsMByte());
                        memInf.addValue("totalMB", memTotalUsageUnit.getAsMByte());
                        result.addValue("memInf", memInf);
                    }
                }
                catch (Exception e)
                {
                    log4.Error("HP Router Memory, funcs, unknown init error", e);
                    msg.AppendLine("An unknown error occured during the execution of our HP Switch/Router memory check");
                    result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                }
            }
            // Set on every path, so even an initialisation failure returns its report text.
            result.Message = msg.ToString();
            return result;
        }
    }
}
