/*
 * Runs one health check of a D-Link switch or router over SNMP and fills a caller-supplied Result
 * with per-section states, percentage measurements and a readable text report. The single public
 * method first checks reachability by ping and by an SNMP probe. It then picks an OID base from
 * the model name and reads the system version values. Next it walks the CPU, memory, fan, power
 * and temperature tables in that fixed order. Each section adds its own summary value to the
 * result. The report is built up in the oldMessage field and copied to Result.Message only at the
 * very end.
 */
using Lextm.SharpSnmpLib;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Quanevex.Agents.DLinkRouterHealthAgent
{
    /// <summary>
    /// Holds the OID suffixes and table column numbers for the device MIB, plus the method that
    /// evaluates them. The instance keeps state between calls only in oldMessage.
    /// </summary>
    public class DLinkRouterFuncs
    {
        /// <summary>
        /// The logger is created from the agent's type rather than this class, so entries from both
        /// classes appear under the same logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DLinkRouterHealthAgent));

        public static readonly string SYSTEM_DESCRIPTION = ".1.3.6.1.2.1.1.1.0";
        /// <summary>
        /// These suffixes are appended to the model-specific CONFIG_BASE chosen in
        /// getDLinkRouterInfo. For model "DGS3130" the first version OID becomes
        /// ".1.3.6.1.4.1.171.17" + ".5.1.8.1.2.1".
        /// </summary>
        public static readonly string SYS_VERSION = ".5.1.8.1.2.1";
        public static readonly string SYS_VERSION2 = ".5.1.8.1.3.1";
        public static readonly string DGS1510_CPUNAME = ".1.3.6.1.4.1.171.14.5.1.3.1.2.1";

        /// <summary>
        /// The column numbers below are 1-based field numbers within the walked table. The code
        /// subtracts 1 to index the 0-based array, so CPU_LOAD_5MIN = 5 reads array column 4.
        /// </summary>
        public static readonly string CPU_TABLE = ".5.1.7";
        public int CPU_ID = 2;
        public int CPU_LOAD_1MIN = 4;
        public int CPU_LOAD_5MIN = 5;

        /// <summary>
        /// Memory rows supply total, used and free values. The usage percentage is derived from the
        /// used and total columns.
        /// </summary>
        public static readonly string MEMORY_TABLE = ".5.1.4";
        public int MEMORY_TOTAL = 3;
        public int MEMORY_USED = 4;
        public int MEMORY_FREE = 5;

        /// <summary>
        /// The fan description sits in column 3 and the numeric status in column 4. The status is
        /// cast to FanState.
        /// </summary>
        public static readonly string FAN_TABLE = ".5.1.1.2.1";
        public int FAN_DESCRIPT = 3;
        public int FAN_STATUS = 4;

        /// <summary>
        /// The power status sits in column 6, which is the last column requested from the walk for
        /// this table.
        /// </summary>
        public static readonly string POWER_TABLE = ".5.1.1.3.1";
        public int POWER_DESCRIPT = 3;
        public int POWER_STATUS = 6;

        /// <summary>
        /// The temperature rows carry a description, a numeric reading and a status code. Both the
        /// reading and the status affect the row result.
        /// </summary>
        public static readonly string TEMP_TABLE = ".5.1.1.1";
        public int TEMP_DESCRIPT = 3;
        public int TEMP_VAL = 4;
        public int TEMP_STATUS = 7;

        public static readonly string DGS3130_STPPORT_TABLE = ".1.3.6.1.2.1.17.2.15.1";
        public int PORTNR = 1;
        public int PORTSTATE = 3;

        /// <summary>
        /// The numeric status read from the device is cast straight to this enum. A value outside
        /// the listed members does not throw; it is treated as not OK, and ToString prints the bare
        /// number.
        /// </summary>
        public enum FanState
        {
            OK = 1,
            FAULT = 2
        }

        /// <summary>
        /// EMPTY slots are left out of the power evaluation entirely. Only IN_OPERATION counts as
        /// healthy.
        /// </summary>
        public enum PowerState
        {
            IN_OPERATION = 1,
            FAILED = 2,
            EMPTY = 3
        }

        public enum TempState
        {
            OK = 1,
            ABNORMAL = 2
        }

        public enum PortState
        {
            DISABLED = 1,
            BLOCKING = 2,
            LISTENING = 3,
            LEARNING = 4,
            FORWARDING = 5,
            BROKEN = 6,
        }

        /// <summary>
        /// Report text for the current check. It is replaced at the start of every
        /// getDLinkRouterInfo call and copied into result.Message before returning, so no text
        /// carries over from an earlier run.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Evaluates every section against the given thresholds and returns the same Result object
        /// it was passed. cpuLoadMax and memMax are percentages; maxTemp is compared with the raw
        /// reading, and -1 turns that comparison off. This method only ever sets result.State to
        /// CRITICAL and never lowers it, so one failing section marks the whole check.
        /// </summary>
        public Result getDLinkRouterInfo(string ip, string model, int cpuLoadMax, int memMax, int maxTemp, string community, Result result)
        {
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("DLink Router Health Overview");
            oldMessage.AppendLine("------------------------------------------------------");
            oldMessage.AppendLine();

            // Both stay null if construction or name resolution throws. In that case the first
            // SNMP call in the second try throws, and that try's handler adds unknownErr.
            SNMP snmp = null;
            IPAddress addy = null;

            // Default OID base. It is used as is when the model matches no case in the switch
            // below.
            string CONFIG_BASE = ".1.3.6.1.4.1.171.14";

            try
            {
                snmp = new SNMP(2);
                addy = SNMP.getIPFromHostName(ip);
                snmp.Timeout = 15000;

                //init the measureValues obj
                if (result.MeasurementValues == null)
                {                    
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.PERCENT);
                }

                // Ping is retried once after a 10-second pause, and only a second failure is
                // recorded. Even then execution continues to the SNMP probe and the table walks.
                if (!snmp.isDeviceOnline(addy)) {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(addy)) {
                        oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }          
                }

                // The SNMP probe uses the same retry pattern. A double failure adds snmpFail but
                // does not stop the walks that follow.
                if (!snmp.isPossible(ip, community))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception during setup is recorded as unknownInitErr. The second try still
                // runs afterwards.
                log4.Error("Dlink Router Health , init snmp. ", ex);
                oldMessage.AppendLine("An unknown error occured during the initialisation of our DLink Router Health check.");
                result.State = ResultState.CRITICAL;
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
            }


            // Any exception escaping the per-section handlers lands here. That includes a failed
            // table walk, because each walk call sits outside its section's inner try. The
            // sections after the failing one are then skipped.
            try
            {

                #region set snmp version che
                // The model picks the base whatever state init left; an unknown model keeps the
                // default .14 base.
                if (model != null)
                {
                    switch (model)
                    {
                        case "DGS1510":
                            //ok
                            CONFIG_BASE = ".1.3.6.1.4.1.171.14";
                            break;
                        case "DGS3130":
                            CONFIG_BASE = ".1.3.6.1.4.1.171.17";
                            break;
                    }
                }
                #endregion

                //SYSTEM INFO
                ResultValue systemInfo = new ResultValue(ResultState.INFO);
                // If any of the three reads throws, all three fields are replaced by "/"
                // placeholders and versionInfo is still added. Report lines already appended stay
                // in the report. This section never changes result.State.
                try
                {
                    // model1 is the device's own description string and is separate from the model
                    // parameter used to choose CONFIG_BASE.
                    string model1 = snmp.getSNMPValue(ip, DLinkRouterFuncs.SYSTEM_DESCRIPTION, community);
                    string version1 = snmp.getSNMPValue(ip, CONFIG_BASE + DLinkRouterFuncs.SYS_VERSION, community);
                    string version2 = snmp.getSNMPValue(ip, CONFIG_BASE + DLinkRouterFuncs.SYS_VERSION2, community);
                    systemInfo.addValue("model", model1);
                    systemInfo.addValue("vers1", version1);
                    systemInfo.addValue("vers2", version2);

                    oldMessage.AppendLine("--Version1: " + version1);
                    oldMessage.AppendLine("--Version2: " + version2);

                    result.addValue("versionInfo", systemInfo);

                    oldMessage.AppendLine();

                }
                catch (Exception ex1)
                {
                    ResultValue systemInfoR = new ResultValue(ResultState.INFO);
                    systemInfoR.addValue("model", "/");
                    systemInfoR.addValue("vers1", "/");
                    systemInfoR.addValue("vers2", "/");

                    result.addValue("versionInfo", systemInfoR);
                }



                //CPU INFOS

                oldMessage.AppendLine("CPU Overview");
                oldMessage.AppendLine("----------------------------------------------------");
                Variable[,] cpuTable = null;
                int succCpuC = 0;
                // This call is outside the inner try, so a walk error skips the CPU section and
                // every section after it.
                cpuTable = snmp.getSnmpTableViaWalk(addy, CONFIG_BASE + DLinkRouterFuncs.CPU_TABLE, community, 2, 5);
                // Dimension 0 is the row count, one row per CPU entry. A zero-row table reaches
                // the noCPU branch below.
                int cpuCount = cpuTable.GetLength(0);
                List<ResultValue> cpuInfo = new List<ResultValue>();

                try
                {
                    for (int i = 0; i < cpuCount; i++)
                    {
                        ResultValue cpuInf = new ResultValue(ResultState.INFO);
                        // Double.Parse uses the current culture. A value it cannot parse throws
                        // into the catch below, which discards every CPU row already collected.
                        double cpuLoad = Double.Parse(cpuTable[i, CPU_LOAD_5MIN - 1].Data.ToString());
                        oldMessage.AppendLine("--CPU LOAD: " + cpuLoad);
                        // The comparison is strict, so a load equal to the limit is critical. With
                        // cpuLoadMax 80, a load of 79 is OK and a load of 80 is CRITICAL.
                        if (cpuLoad < cpuLoadMax)
                        {
                            oldMessage.AppendLine("----OK: CPU Load is OK " + cpuLoad);
                            cpuInf.addValue("cpuState", ResultState.OK);
                            succCpuC++;
                        }
                        else
                        {
                            result.State = ResultState.CRITICAL;
                            oldMessage.AppendLine("----ERROR: CPU Load is too high " + cpuLoad);
                            cpuInf.addValue("cpuState", ResultState.CRITICAL);
                        }

                        // Measurement keys are "CPU 0", "CPU 1" and so on, indexed by row position
                        // rather than by the CPU ID column.
                        result.MeasurementValues.setValue("CPU " + i, cpuLoad);

                        cpuInf.addValue("name", i);
                        cpuInf.addValue("cpuLoad", cpuLoad);
                        cpuInfo.Add(cpuInf);
                    }
                    // The cpuPerf summary is OK only when every row passed. For example, 2 rows
                    // with succCpuC 1 give CRITICAL. Each row value is attached under the repeated
                    // key "items".
                    if (cpuInfo.Count > 0)
                    {
                        ResultValue cpuOOVal = null;
                        if (cpuInfo.Count == succCpuC)
                        {
                            cpuOOVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            cpuOOVal = new ResultValue(ResultState.CRITICAL);
                        }

                        cpuOOVal.addValue("succCnt", succCpuC);
                        cpuInfo.ForEach(item =>
                        {
                            cpuOOVal.addValue("items", item);
                        });

                        result.addValue("cpuPerf", cpuOOVal);
                    }
                    else
                    {
                        result.addValue("noCPU", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }
                }
                catch (Exception ex)
                {
                    // Because the exception skips the summary block, cpuPerf is never added on
                    // this path; only noCPU is.
                    result.addValue("noCPU", new ResultValue(ResultState.CRITICAL));
                    oldMessage.AppendLine("----ERROR: No CPU data found ");
                    result.State = ResultState.CRITICAL;
                }

                //MEMORY Infos

                oldMessage.AppendLine();
                oldMessage.AppendLine("Memory Overview");
                oldMessage.AppendLine("----------------------------------------------------");

                int succMemC = 0;
                // The variables cpuTable and cpuCount are reused for every later table, so each
                // walk replaces the previous section's data.
                cpuTable = snmp.getSnmpTableViaWalk(addy, CONFIG_BASE + DLinkRouterFuncs.MEMORY_TABLE, community, 2, 5);
                cpuCount = cpuTable.GetLength(0);
                List<ResultValue> memInfo = new List<ResultValue>();
                try
                {
                    for (int i = 0; i < cpuCount; i++)
                    {
                        ResultValue memInf = null;
                        double memFree = Double.Parse(cpuTable[i, MEMORY_FREE - 1].Data.ToString());
                        double memTotal = Double.Parse(cpuTable[i, MEMORY_TOTAL - 1].Data.ToString());
                        double memUsed = Double.Parse(cpuTable[i, MEMORY_USED - 1].Data.ToString());

                        // Example: used 512 and total 2048 give (512 / 2048) * 100 = 25, rounded
                        // to 25.00. With total 0, double division yields Infinity or NaN rather
                        // than throwing, and both fail the < memMax test, so the row is CRITICAL.
                        double memUsedPercentage = ((memUsed / memTotal) * 100);
                        memUsedPercentage = Math.Round(memUsedPercentage, 2);

                        oldMessage.AppendLine("--MEMORY USED: " + memUsedPercentage);

                        // The check is strict, so usage equal to memMax is critical.
                        if (memUsedPercentage < memMax)
                        {
                            oldMessage.AppendLine("----OK: MEMORY usage is " + memUsedPercentage + " %");
                            memInf = new ResultValue(ResultState.OK);
                            succMemC++;
                        }
                        else
                        {
                            result.State = ResultState.CRITICAL;
                            oldMessage.AppendLine("----ERROR: MEMORY usage is too high " + memUsedPercentage + " %");
                            memInf = new ResultValue(ResultState.CRITICAL);
                            memInf.addValue("memState", ResultState.CRITICAL);
                        }

                        memInf.addValue("memPerc", memUsedPercentage);
                        memInf.addValue("memUsed", memUsed);
                        memInf.addValue("memTotal", memTotal);

                        memInf.addValue("name", i);

                        // The stored measurement is the rounded percentage, under keys "Memory 0",
                        // "Memory 1" and so on.
                        result.MeasurementValues.setValue("Memory " + i, memUsedPercentage);

                        memInfo.Add(memInf);

                    }
                }
                catch (Exception ex)
                {
                    // A parse error stops the loop but keeps the rows already added to memInfo.
                    // The summary below is built from whatever was collected, and a failure on the
                    // first row leads to noMem.
                    log4.Debug("memory error found", ex);
                }

                // As with CPU, the memory summary is OK only if every collected row passed.
                if (memInfo.Count > 0)
                {
                    ResultValue memOOVal = null;
                    if (memInfo.Count == succMemC)
                    {
                        memOOVal = new ResultValue(ResultState.OK);
                    }
                    else
                    {
                        memOOVal = new ResultValue(ResultState.CRITICAL);
                    }

                    memOOVal.addValue("succCnt", succMemC);
                    memInfo.ForEach(item =>
                    {
                        memOOVal.addValue("items", item);
                    });

                    result.addValue("memory", memOOVal);
                }
                else
                {
                    result.addValue("noMem", new ResultValue(ResultState.CRITICAL));
                    oldMessage.AppendLine("----ERROR: No Memory data found ");
                    result.State = ResultState.CRITICAL;
                }

                //Fans

                oldMessage.AppendLine("FANs Overview");
                oldMessage.AppendLine("----------------------------------------------------");


                int succFanC = 0;
                // A walk exception here also escapes to the outer handler, so the fan, power and
                // temperature sections are all lost.
                cpuTable = snmp.getSnmpTableViaWalk(addy, CONFIG_BASE + DLinkRouterFuncs.FAN_TABLE, community, 2, 5);
                cpuCount = cpuTable.GetLength(0);
                List<ResultValue> fanInfo = new List<ResultValue>();
                try
                {
                    for (int i = 0; i < cpuCount; i++)
                    {
                        ResultValue fanInf = null;
                        string fanDescr = cpuTable[i, FAN_DESCRIPT - 1].Data.ToString();
                        // Int32.Parse throws on non-numeric data, which ends the loop in the catch
                        // below. Only status 1 counts as healthy.
                        FanState fanState = (FanState)Int32.Parse(cpuTable[i, FAN_STATUS - 1].Data.ToString());
                        oldMessage.AppendLine("--FAN: " + fanDescr);
                        if (fanState == FanState.OK)
                        {
                            oldMessage.AppendLine("----OK: FAN state is " + fanState.ToString());
                            fanInf = new ResultValue(ResultState.OK);
                            succFanC++;
                        }
                        else
                        {
                            result.State = ResultState.CRITICAL;
                            oldMessage.AppendLine("----ERROR: FAN state is " + fanState.ToString());
                            fanInf = new ResultValue(ResultState.CRITICAL);
                        }
                        fanInf.addValue("descr", fanDescr);
                        fanInf.addValue("stateStr", fanState.ToString());

                        fanInfo.Add(fanInf);
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("fans error found", ex);
                }

                // With no fan rows, either because the table was empty or because the first row
                // failed to parse, noFan is added and the state becomes CRITICAL.
                if (fanInfo.Count > 0)
                {
                    ResultValue fanOOVal = null;
                    if (fanInfo.Count == succFanC)
                    {
                        fanOOVal = new ResultValue(ResultState.OK);
                    }
                    else
                    {
                        fanOOVal = new ResultValue(ResultState.CRITICAL);
                    }

                    fanOOVal.addValue("succCnt", succFanC);
                    fanInfo.ForEach(item =>
                    {
                        fanOOVal.addValue("items", item);
                    });

                    result.addValue("fan", fanOOVal);
                }
                else
                {
                    result.addValue("noFan", new ResultValue(ResultState.CRITICAL));
                    oldMessage.AppendLine("----ERROR: No Fan data found ");
                    result.State = ResultState.CRITICAL;
                }

                oldMessage.AppendLine();
                oldMessage.AppendLine("Power Overview");
                oldMessage.AppendLine("----------------------------------------------------");

                //Power
                int succPowC = 0;
                cpuTable = snmp.getSnmpTableViaWalk(addy, CONFIG_BASE + DLinkRouterFuncs.POWER_TABLE, community, 2, 6);
                cpuCount = cpuTable.GetLength(0);
                List<ResultValue> powInfo = new List<ResultValue>();
                try
                {
                    for (int i = 0; i < cpuCount; i++)
                    {
                        ResultValue powInf = new ResultValue(ResultState.INFO);
                        string powDescr = cpuTable[i, POWER_DESCRIPT - 1].Data.ToString();
                        PowerState powStat = (PowerState)Int32.Parse(cpuTable[i, POWER_STATUS - 1].Data.ToString());
                        oldMessage.AppendLine("--Power: " + powDescr);
                        // EMPTY slots are neither counted nor listed. For example, one supply in
                        // operation plus one empty slot gives powInfo.Count 1 and succPowC 1, so
                        // the power summary is OK.
                        if (powStat != PowerState.EMPTY)
                        {
                            if (powStat == PowerState.IN_OPERATION)
                            {
                                oldMessage.AppendLine("----OK: Power state is " + powStat.ToString());
                                powInf.addValue("powState", ResultState.OK);
                                succPowC++;
                            }
                            else
                            {
                                result.State = ResultState.CRITICAL;
                                oldMessage.AppendLine("----ERROR: Power state is " + powStat.ToString());
                                powInf.addValue("powState", ResultState.CRITICAL);
                            }
                            powInf.addValue("descr", powDescr);
                            powInf.addValue("stateStr", powStat.ToString());

                            powInfo.Add(powInf);
                        }

                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("power error found", ex);
                }

                // If every slot is EMPTY, powInfo stays empty and the noPower branch sets
                // CRITICAL.
                if (powInfo.Count > 0)
                {
                    ResultValue powOOVal = null;
                    if (powInfo.Count == succPowC)
                    {
                        powOOVal = new ResultValue(ResultState.OK);
                    }
                    else
                    {
                        powOOVal = new ResultValue(ResultState.CRITICAL);
                    }
                    powOOVal.addValue("succCnt", succPowC);
                    powInfo.ForEach(item =>
                    {
                        powOOVal.addValue("items", item);
                    });

                    result.addValue("power", powOOVal);
                }
                else
                {
                    result.addValue("noPower", new ResultValue(ResultState.CRITICAL));
                    oldMessage.AppendLine("----ERROR: No Power data found ");
                    result.State = ResultState.CRITICAL;
                }

                oldMessage.AppendLine();
                oldMessage.AppendLine("Temp Overview");
                oldMessage.AppendLine("----------------------------------------------------");

                //Temp
                int succTempC = 0;
                // This walk is the last table read, so a failure here loses only the temperature
                // section.
                cpuTable = snmp.getSnmpTableViaWalk(addy, CONFIG_BASE + DLinkRouterFuncs.TEMP_TABLE, community, 2, 7);
                cpuCount = cpuTable.GetLength(0);
                List<ResultValue> tempInfo = new List<ResultValue>();
                try
                {
                    for (int i = 0; i < cpuCount; i++)
                    {
                        ResultValue tempInf = new ResultValue(ResultState.INFO);
                        // succ combines two independent checks, the device status code and the
                        // reading against maxTemp. Either check can clear it.
                        bool succ = true;
                        string tempDescr = cpuTable[i, TEMP_DESCRIPT - 1].Data.ToString();
                        TempState tempStat = (TempState)Int32.Parse(cpuTable[i, TEMP_STATUS - 1].Data.ToString());
                        oldMessage.AppendLine("--Temperature: " + tempDescr);
                        if (tempStat == TempState.OK)
                        {
                            oldMessage.AppendLine("----OK: Temp state is " + tempStat.ToString());
                            tempInf.addValue("tempState", ResultState.OK);
                        }
                        else
                        {
                            succ = false;
                            oldMessage.AppendLine("----ERROR: Temp state is " + tempStat.ToString());
                            tempInf.addValue("tempState", ResultState.CRITICAL);
                        }

                        // The reading is parsed even when the status check already failed, so both
                        // results are recorded for the row.
                        double tempVal = Double.Parse(cpuTable[i, TEMP_VAL - 1].Data.ToString());
                        // A maxTemp of -1 only reports the reading, marked INFO; the row then
                        // depends on the status code alone.
                        if(maxTemp != -1)
                        {
                            // The check is strict, so a reading equal to the limit passes. With
                            // maxTemp 60, a reading of 60 is OK and 61 is CRITICAL.
                            if(tempVal > maxTemp)
                            {
                                oldMessage.AppendLine("----ERROR: Temp is to High " + tempVal+ "C");
                                succ = false;                            
                                tempInf.addValue("tempValState", ResultState.CRITICAL);
                            } else
                            {
                                oldMessage.AppendLine("----OK: Temp is OK " + tempVal + "C");
                                tempInf.addValue("tempValState", ResultState.OK);
                            }
                        } else
                        {
                            oldMessage.AppendLine("----INFO: Temp is " + tempVal+ "C");
                            tempInf.addValue("tempValState", ResultState.INFO);
                        }
                        

                        // sumState is the row's combined verdict, and only rows where both checks
                        // passed count toward succTempC.
                        if (succ)
                        {
                            tempInf.addValue("sumState", ResultState.OK);
                            succTempC++;
                        }
                        else
                        {
                            tempInf.addValue("sumState", ResultState.CRITICAL);
                            result.State = ResultState.CRITICAL;
                        }

                        tempInf.addValue("tempVal", tempVal);

                        tempInf.addValue("descr", tempDescr);
                        tempInf.addValue("stateStr", tempStat.ToString());


                        tempInfo.Add(tempInf);

                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("power error found", ex);
                }

                // The temp summary is OK only when every row's combined check passed.
                if (tempInfo.Count > 0)
                {
                    ResultValue tempOOVal = null;
                    if (tempInfo.Count == succTempC)
                    {
                        tempOOVal = new ResultValue(ResultState.OK);
                    }
                    else
                    {
                        tempOOVal = new ResultValue(ResultState.CRITICAL);
                    }
                    tempOOVal.addValue("succCnt", succTempC);
                    tempInfo.ForEach(item =>
                    {
                        tempOOVal.addValue("items", item);
                    });

                    result.addValue("temp", tempOOVal);
                }
                else
                {
                    result.addValue("noTemp", new ResultValue(ResultState.CRITICAL));
                    oldMessage.AppendLine("----ERROR: No Temp data found ");
                    result.State = ResultState.CRITICAL;
                }


               

            }
            catch (Exception ex)
            {
                // Sections completed before the exception keep the values they already added to
                // the result.
                log4.Error("Dlink Router Healht , exec snmp. ", ex);
                oldMessage.AppendLine("An unknown error occured during the execution of our Dlink Router Health check.");
                result.State = ResultState.CRITICAL;
                result.addValue("unknownErr", new ResultValue(ResultState.CRITICAL));
            }

            log4.Debug("result json" + result.ToString());
            // The report is assigned last, so text from every section that ran, including error
            // lines, reaches the result.
            result.Message = oldMessage.ToString();
            return result;
        }

    }
}
