/*
 * Polls a storage device over SNMP and grades what it reads against limits the caller passes in.
 * getQnapHealth first checks that the device answers ping and SNMP. It then reads scalar CPU,
 * memory and temperature values and fetches the disk, pool, power supply and fan tables. It writes
 * a text report into a StringBuilder and structured ResultValue entries into the passed-in Result,
 * whose State the code only ever sets to Error. Only disks and pools named in the caller's lists
 * are graded, and listed names the device does not report become "missing" errors. getPoolList and
 * getHDDList read the same pool and disk tables and return maps from name to state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security;
using System.Net;
using System.Threading;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.OCC;
using Lextm.SharpSnmpLib;

namespace QuaneVex.Agents.QnapQESAgent
{
    /// <summary>
    /// The class keeps no per-call state: each public method builds its own SNMP client, and the
    /// shown code never changes the int column fields.
    /// </summary>
    public class QnapQESFunc
    {

        
        /// <summary>
        /// The logger is registered under the QnapQESAgent type, not this class, so its entries
        /// carry that agent's logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(
   typeof(QnapQESAgent));

        /// <summary>
        /// Scalar object identifiers end in .0 and are read with single gets. The table identifiers
        /// further down have no suffix and are fetched as whole tables.
        /// </summary>
        private const String MODEL_NAME = ".1.3.6.1.4.1.24681.2.2.12.0";
        private const String CPU_USAGE = ".1.3.6.1.4.1.24681.2.2.1.0";
        private const String TOTAL_MEM = ".1.3.6.1.4.1.24681.2.2.2.0";
        private const String FREE_MEM = ".1.3.6.1.4.1.24681.2.2.3.0";
        private const String CPU_TEMP = ".1.3.6.1.4.1.24681.2.2.5.0";
        private const String SYS_TEMP1 = ".1.3.6.1.4.1.24681.2.2.6.0";
        private const String SYS_TEMP2 = ".1.3.6.1.4.1.24681.2.2.7.0";
        private const String HD_Table = ".1.3.6.1.4.1.24681.2.2.11";
        private const String FAN_Table = ".1.3.6.1.4.1.24681.2.2.15";
        private const String POWER_Table = ".1.3.6.1.4.1.24681.2.2.21";
        private const String POOL_Table = ".1.3.6.1.4.1.24681.2.2.23";

        /// <summary>
        /// These are column positions in the disk table, counted from 1. Each read subtracts one
        /// because the returned Variable[,] is indexed from 0, so HDD_Descr 2 reads column index 1.
        /// </summary>
        private int HDD_Descr = 2;
        private int HDD_Temp = 3;
        private int HDD_Status = 4;
        private int HDD_Model = 5;
        private int HDD_Cap = 6;
        private int HDD_SmartInfo = 7;

        private int FAN_Descr = 2;
        private int FAN_Speed = 3;

        /// <summary>
        /// These are power table positions, also counted from 1. Position 3 is never read.
        /// </summary>
        private int POWER_ID = 2;
        private int POWER_State = 4;
        private int POWER_FanSpeed = 5;
        private int POWER_Temp = 6;

        /// <summary>
        /// These are pool table positions. The text in the POOL_ID column is what the names in
        /// poolList are matched against.
        /// </summary>
        private int POOL_ID = 2;
        private int POOL_Capacity = 3;
        private int POOL_FreeSize = 4;
        private int POOL_State = 5;

        /// <summary>
        /// Runs the whole health check and returns the same Result it was given, with Message set
        /// to the collected report. Every limit is compared with a strict greater-than, so a value
        /// equal to its maximum passes. Failures are caught per table row, around the disk block
        /// and around all readings, so they become Error states and log lines. Only the IP parsing
        /// and list parsing run outside any try and can throw to the caller.
        /// </summary>
        public Result getQnapHealth(String ip, String community, String hddListRaw, String poolListRaw,int maxCPU, int maxMemPerc, int maxCPUTemp, int maxSysTemp, double maxSpacePoolUsageInPercent, bool ignoreSMART,int maxHDDTemp,Result result)
        {
            StringBuilder content = new StringBuilder();

            // Each call creates its own client on port 161 with the same timeout, so nothing is
            // shared between calls.
            QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(SnmpVersion.V2CC);
            snmp.Port = 161;
            snmp.Timeout = 25000;
            IPAddress ipAddr = null;

            // These lists name the disks and pools to grade. Table rows whose names are absent are
            // skipped, and list entries the device does not report become missing-item errors.
            List<String> hddList = OCCRemoteListParser.parseRemoteList(hddListRaw);
            List<String> poolList = OCCRemoteListParser.parseRemoteList(poolListRaw);
            
            // This is parsed outside any try, so a malformed ip throws to the caller before any
            // report text exists.
            ipAddr = IPAddress.Parse(ip);
            content.AppendLine(" QNAP QES Agent Overview");
            content.AppendLine("-----------------------------------");
            // test device
            try
            {
                // A failed ping is retried once after a 10 second pause. Only two failures in a
                // row add pingFail and mark the device offline.
                if (!snmp.isDeviceOnline(ipAddr))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ipAddr))
                    {
                        content.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }

                }
                // The SNMP probe runs only while result.State is still OK. It is skipped after a
                // double ping failure, or when the caller passed in a Result already in another
                // state. Like the ping, it is retried once after 10 seconds.
                if (result.State == ResultState.OK && !snmp.isPossible(ip,community)) //don't check this twice if ping check has failed
                {
                    Thread.Sleep(10000);
                    if (!snmp.isPossible(ip,community))
                    {
                        content.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }

                    
                }
            
            }
            catch (Exception e)
            {
                // Any exception from the probes lands here and adds unknownInitErr. Nothing
                // returns early: the readings below are still attempted after any init failure,
                // and their own exceptions go to the outer catch.
                log4.Error("QNAP Health, init funcs", e);
                result.State = ResultState.Error;
                content.AppendLine("Could not init Qnap hdd check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // A new MeasurementValues is created only when the caller passed none, so every
            // setValue below has a target. An existing one is kept and added to.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new DataTypes.Agents.MeasurementValues(100, DataTypes.Enums.MeasurementUnit.Percent);
            }

            try
            {
                // The model name is optional: any failure reading it is swallowed and the report
                // keeps this default label.
                string device = "Unknown QNAP";
                try
                {
                    device = snmp.getSNMPValue(ipAddr, MODEL_NAME);
                }
                catch (Exception e) { }
                content.AppendLine("--Check on " + device);
                content.AppendLine();

                // The model is stored as an Info entry, whatever the outcome of the checks.
                ResultValue serverInfo = new ResultValue(ResultState.Info);
                serverInfo.addValue("device", device);

                result.addValue("qnapInfo", serverInfo);

                // base funcs

                content.AppendLine("Performance Overview");
                content.AppendLine("-----------------------------------");

                // hasErr collects the scalar checks only. It decides perf's summaryState and
                // whether these checks set the overall Error.
                bool hasErr = false;
                ResultValue perfVal = new ResultValue(ResultState.Info);
                                                
                // The value text is cut at the first space and its comma turned into a dot before
                // double.Parse with the invariant culture, so the parsed number does not depend on
                // the current culture. For example, "12.5 %" gives 12.5.
                double cpuUsage = double.Parse(snmp.getSNMPValue(ipAddr, CPU_USAGE).Split(' ')[0].Replace(',', '.'), CultureInfo.InvariantCulture);
                // The comparison is strict: with maxCPU 80, a load of 80 is OK and 80.5 is Error.
                if (cpuUsage > maxCPU)
                {
                    hasErr = true;
                    perfVal.addValue("cpuState", ResultState.Error);
                    content.AppendLine("----Error: CPU Load " + cpuUsage + "% is too high");
                }
                else
                {
                    perfVal.addValue("cpuState", ResultState.OK);
                    content.AppendLine("----OK: CPU Load " + cpuUsage + "% is ok");
                }
                perfVal.addValue("cpuLoad", cpuUsage);
                result.MeasurementValues.setValue("CPU Load", cpuUsage, maxCPU);

                // mem
                double totalMemMb = int.Parse(snmp.getSNMPValue(ipAddr, TOTAL_MEM).Split(' ')[0]) / 1024 ;
                double freeMemMb = int.Parse(snmp.getSNMPValue(ipAddr, FREE_MEM).Split(' ')[0]) / 1024;
                
                // Both memory counters take the first token, parse it as int and divide by 1024 in
                // integer arithmetic before widening, so 1500 becomes 1. The free share is rounded
                // to 2 places and the used share is its complement: total 8000 and free 2000 give
                // freePerc 25 and usageInPerc 75. A non-numeric counter throws to the outer catch,
                // which skips every later section.
                double freePerc = Math.Round(freeMemMb / totalMemMb * 100.0,2);
                double memUsage = totalMemMb - freeMemMb;
                double usageInPerc = 100.0 - freePerc;
                // The value compared with maxMemPerc, and written into the report, is the used
                // percentage.
                if ( usageInPerc > maxMemPerc)
                {
                    hasErr = true;
                    perfVal.addValue("memState", ResultState.Error);
                    content.AppendLine("----Error: Free Memory  " + usageInPerc + "% is too high");
                }
                else
                {
                    perfVal.addValue("memState", ResultState.OK);
                    content.AppendLine("----OK: Free Memory  " + usageInPerc + "% is ok");
                }
                perfVal.addValue("memFree", freeMemMb);
                perfVal.addValue("memPerc", usageInPerc);
                perfVal.addValue("memUsage", memUsage);              
                perfVal.addValue("memTotal", totalMemMb);
                result.MeasurementValues.setValue("Memory Usage in %", usageInPerc, maxMemPerc);

               
                // cputemp
                int cpuTemp = int.Parse(snmp.getSNMPValue(ipAddr, CPU_TEMP).Split(' ')[0]);

                // The CPU temperature is parsed from its first token with int.Parse and has no
                // fallback, so an unreadable value ends the checks in the outer catch. With
                // maxCPUTemp 70, a reading of 70 passes and 71 is Error.
                if (cpuTemp > maxCPUTemp)
                {
                    hasErr = true;
                    perfVal.addValue("cpuTempState", ResultState.Error);
                    content.AppendLine("----Error: CPU Temperature is too high " + cpuTemp + "C");
                }
                else
                {
                    perfVal.addValue("cpuTempState", ResultState.OK);
                    content.AppendLine("----OK: CPU Temperature is ok " + cpuTemp + "C");
                }
                perfVal.addValue("cpuTemp", cpuTemp);
                result.MeasurementValues.setValue("CPU Temp", cpuTemp, maxCPUTemp);

                
                //Sys Temp
                int sysTemp1 = -1;
                // -1 marks a system sensor that gave no usable reading. A string of two characters
                // or fewer counts as absent and is never parsed. A longer one such as "38 C"
                // yields 38 from its first token.
                int sysTemp2 = -1;

                string sysTemp1Str = snmp.getSNMPValue(ipAddr, SYS_TEMP1);
                if (sysTemp1Str.Length > 2)
                {
                    sysTemp1 = int.Parse(sysTemp1Str.Split(' ')[0]);
                }

                string sysTemp2Str = snmp.getSNMPValue(ipAddr, SYS_TEMP2);
                if (sysTemp2Str.Length > 2)
                {
                    sysTemp2 = int.Parse(sysTemp2Str.Split(' ')[0]);
                }

                // An absent sensor gets only an Info state: no value, no report line and no effect
                // on hasErr.
                if (sysTemp1 != -1)
                {
                    if (sysTemp1 > maxSysTemp)
                    {
                        hasErr = true;
                        perfVal.addValue("sysTemp1State", ResultState.Error);
                        content.AppendLine("----Error: System Temperature 1 is too high  " + sysTemp1 + "C");
                    }
                    else
                    {
                        perfVal.addValue("sysTemp1State", ResultState.OK);
                        content.AppendLine("----OK: System Temperature 1 is ok " + sysTemp1 + "C");
                    }

                    perfVal.addValue("sysTemp1", sysTemp1);
                }
                else
                {
                    perfVal.addValue("sysTemp1State", ResultState.Info);
                }

                if (sysTemp2 != -1)
                {
                    if (sysTemp2 > maxSysTemp)
                    {
                        hasErr = true;
                        perfVal.addValue("sysTemp2State", ResultState.Error);
                        content.AppendLine("----Error: System Temperature 2 is too high  " + sysTemp2 + "C");
                    }
                    else
                    {
                        perfVal.addValue("sysTemp2State", ResultState.OK);
                        content.AppendLine("----OK: System Temperature 2 is ok " + sysTemp2 + "C");
                    }

                    perfVal.addValue("sysTemp2", sysTemp2);
                }
                else
                {
                    perfVal.addValue("sysTemp2State", ResultState.Info);
                }

                // This summary step is the only place a scalar failure reaches result.State.
                if (hasErr)
                {
                    perfVal.addValue("summaryState", ResultState.Error);
                    result.State = ResultState.Error;
                }
                else
                {
                    perfVal.addValue("summaryState", ResultState.OK);
                }

                // perf is added whatever its outcome, so callers always see each scalar state.
                result.addValue("perf", perfVal);

                // hdds
                int hddSuccCnt = 0;
                
                // Disk failures stay inside this try, so pools, power supplies and fans are still
                // checked when the disk table cannot be read. hddSuccCnt counts listed disks that
                // passed every check. It is reset and reused below as the success counter for
                // pools, power supplies and fans.
                try
                {
                    Variable[,] hdTable = snmp.getSNMPTable(ipAddr, HD_Table, community);
                    
                    int rowCnt = hdTable.GetLength(0);
                    log4.Debug("Number of HDDs in table: " + rowCnt);
                    // If the first getSNMPTable read returns no rows, the code waits 25 seconds
                    // and reads the table again through getSnmpTableViaWalk.
                    if (rowCnt == 0)
                    {
                        Thread.Sleep(25000);
                        // try once again longer wait time
                        hdTable = snmp.getSnmpTableViaWalk(ipAddr, HD_Table, community, 1, HDD_SmartInfo);
                        rowCnt = hdTable.GetLength(0);
                    }

                    content.AppendLine("HDD Overview");
                    content.AppendLine("----------------------------------------------");

                    // An empty table after the retry is an error on its own, and the missing-disk
                    // check below is then skipped.
                    if (rowCnt == 0)
                    {
                        content.AppendLine("--ERROR: No hard disks found!");
                        result.addValue("noHDDs", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                    else
                    {
                        List<ResultValue> hddValList = new List<ResultValue>();
                        List<string> foundHDDs = new List<string>();
                        // Each row has its own try. A bad row is logged with its index and left
                        // out of both hddValList and the success count, while the remaining rows
                        // continue.
                        for (int i = 0; i < rowCnt; i++)
                        {
                            try
                            {
                                // Name and state are read, and the name is added to foundHDDs,
                                // before the list filter. The missing check therefore covers every
                                // disk the device reports, graded or not.
                                string hddName = hdTable[i, HDD_Descr - 1].Data.ToString();
                                string hddState = hdTable[i, HDD_Status - 1].Data.ToString();

                                ResultValue hddVal = new ResultValue(ResultState.Info);
                                hddVal.addValue("name", hddName);
                                foundHDDs.Add(hddName);

                                content.AppendLine("--HDD: " + hddName);

                                // just check for hds we reported about
                                if (!hddList.Contains(hddName))
                                {
                                    // A disk not named in hddList still gets its heading line in
                                    // the report, but no checks, no ResultValue and no effect on
                                    // the state.
                                    continue;
                                }

                                bool hddHasErr = false;
                                // This is an exact, case-sensitive match against three accepted
                                // states. Any other text, including an empty string, is Error.
                                if (hddState.Equals("in-use") || hddState.Equals("cache") || hddState.Equals("ready"))
                                {
                                    hddVal.addValue("hddState", ResultState.OK);
                                    content.AppendLine("----OK: State is " + hddState);
                                }
                                else
                                {
                                    hddHasErr = true;
                                    hddVal.addValue("hddState", ResultState.Error);
                                    content.AppendLine("----ERROR: State is " + hddState);
                                }
                                hddVal.addValue("hddStateStr", hddState);

                                string hddTempRaw =  hdTable[i, HDD_Temp - 1].Data.ToString();
                                // The temperature parser returns -1 for text it cannot read, so an
                                // unreadable temperature passes any limit of -1 or more.
                                int hddTemp = getTempFromRawString(hddTempRaw);

                                // A hot disk sets result.State directly, not only through the disk
                                // summary further down.
                                if (hddTemp > maxHDDTemp )
                                {
                                    result.State = ResultState.Error;
                                    hddHasErr = true;
                                    content.AppendLine("----ERROR: Temp is " + hddTemp + "C");
                                    hddVal.addValue("hddTempState", ResultState.Error);
                                }
                                else
                                {
                                    content.AppendLine("----OK: Temp is " + hddTemp + "C");
                                    hddVal.addValue("hddTempState", ResultState.OK);
                                }


                                string hddCapRaw = hdTable[i, HDD_Cap - 1].Data.ToString();
                                // Capacity is stored as a number of GB. A value with neither GB
                                // nor TB is stored as -1.
                                double hddCapRawD =  convertSNMPSpaceValToDouble(hddCapRaw,true);
                                hddVal.addValue("capStateStr", hddCapRawD);

                                string hddSmart = hdTable[i, HDD_SmartInfo - 1].Data.ToString();

                                string smartStrLowerCase = hddSmart.ToLower();
                                // The SMART text is compared without regard to case against two
                                // accepted words. Anything else is Error, unless ignoreSMART is
                                // set. In that case it is Info and the disk can still count as a
                                // success.
                                if (smartStrLowerCase == "good" || smartStrLowerCase == "normal")
                                {
                                    content.AppendLine("----OK: SMART state is " + hddSmart);
                                    hddVal.addValue("smartState", ResultState.OK);
                                }
                                else
                                {
                                    if (ignoreSMART)
                                    {
                                        content.AppendLine("----INFO: SMART state is " + hddSmart);
                                        hddVal.addValue("smartState", ResultState.Info);
                                    }
                                    else
                                    {
                                        content.AppendLine("----ERROR: SMART state is " + hddSmart);
                                        hddVal.addValue("smartState", ResultState.Error);
                                        hddHasErr = true;
                                        result.State = ResultState.Error;
                                    }

                                  
                                }

                                if (!hddHasErr)
                                {
                                    hddSuccCnt++;
                                }

                         
                                hddVal.addValue("smartStateStr", hddSmart);

                                hddValList.Add(hddVal);
                                content.AppendLine();

                            }
                            catch (Exception e)
                            {
                                log4.Error("Qnap QES Status HDD Number " + i, e);
                            }
                        }


                        List<ResultValue> hddOOList = new List<ResultValue>();

                        // Every listed name that no table row carried becomes an Error item. The
                        // missingHDD entry holds their count and adds each item under the repeated
                        // key "items".
                        foreach (string foundItem in hddList)
                        {
                            if (!foundHDDs.Contains(foundItem ))
                            {
                                ResultValue poolItmeVal = new ResultValue(ResultState.Error);
                                poolItmeVal.addValue("name", foundItem);
                                hddOOList.Add(poolItmeVal);
                            }
                        }

                        if (hddOOList.Count > 0)
                        {
                            result.State = ResultState.Error;
                            ResultValue missingOOVal = new ResultValue(ResultState.Error);
                            missingOOVal.addValue("itemsCnt", hddOOList.Count);
                            hddOOList.ForEach(items => missingOOVal.addValue("items", items));
                            result.addValue("missingHDD", missingOOVal);
                        }

                        // hddValList holds only listed disks that were fully processed. When it is
                        // empty even though the table had rows, none of the requested disks was
                        // found and noHDDs is raised.
                        if (hddValList.Count > 0)
                        {

                            ResultValue hddOVVal = null;
                            // The summary is OK only when every graded disk succeeded. For
                            // example, 3 graded disks with 2 successes give an Error summary and
                            // an overall Error.
                            if (hddSuccCnt != hddValList.Count)
                            {
                                result.State = ResultState.Error;
                                hddOVVal = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                hddOVVal = new ResultValue(ResultState.OK);
                            }
                            
                            hddOVVal.addValue("succCnt", hddSuccCnt);
                            
                            hddValList.ForEach(item => hddOVVal.addValue("items", item));
                            result.addValue("hddInfo", hddOVVal);
                        } else
                        {
                            content.AppendLine("--ERROR: No hard disks found!");
                            result.addValue("noHDDs", new ResultValue(ResultState.Error));
                            result.State = ResultState.Error;
                        }      
                    
                    }
                    
                }
                catch (Exception e)
                {
                    // This is reached when a table read fails. Per-row errors never get here
                    // because the row try catches them.
                    log4.Error("Qnap QES HDD enumeration", e);
                    content.AppendLine("--ERROR: Could not read hard disks!");
                    result.State = ResultState.Error;
                }

                // pools
                content.AppendLine("POOL Overview");
                // The pool, power and fan reads are not wrapped in their own try. A failing read
                // ends the remaining checks through the outer catch, which adds unknownErr.
                content.AppendLine("----------------------------------------------");
                Variable[,] poolTable = snmp.getSnmpTableViaWalk(ipAddr, POOL_Table, community, 1, 7);
                int poolRowCnt = poolTable.GetLength(0);
                List<ResultValue> poolValList = new List<ResultValue>();
                List<string> newFoundPools = new List<string>();

                // The success counter restarts here and now counts pools whose space and state
                // checks both passed.
                hddSuccCnt = 0;
                for (int i = 0; i < poolRowCnt; i++)
                {
                    try
                    {
                        // Sizes are converted and percentages computed before the list filter. A
                        // conversion error on an unlisted pool therefore also ends in the silent
                        // row catch.
                        string poolID = poolTable[i, POOL_ID - 1].Data.ToString();
                        string poolFreeSpaceStr = poolTable[i, POOL_FreeSize - 1].Data.ToString();
                        string poolCapacityStr = poolTable[i, POOL_Capacity - 1].Data.ToString();
                        string poolState = poolTable[i, POOL_State - 1].Data.ToString();

                        double poolFreeSpaceDouble = convertSNMPSpaceValToDouble(poolFreeSpaceStr, true);
                        double poolCapacity = convertSNMPSpaceValToDouble(poolCapacityStr, true);
                        double poolUsage = poolCapacity - poolFreeSpaceDouble;
                        // For example, free "500 GB" and capacity "2 TB" become 500 and 2048,
                        // giving 24.41% free and 75.59% used.
                        double poolFreeSpacePerc = Math.Round(poolFreeSpaceDouble / poolCapacity * 100.0, 2);
                        double poolUsagePerc = 100.0 - poolFreeSpacePerc;
                        bool foundErr = false;

                        // Unlisted pools are skipped without any report line, unlike unlisted
                        // disks.
                        if (!poolList.Contains(poolID))
                        {
                            continue;
                        }

                        // The measurement is recorded even when the limit is -1, which is then
                        // passed as its maximum.
                        result.MeasurementValues.setValue("Pool " + poolID, poolUsagePerc, maxSpacePoolUsageInPercent);

                        ResultValue poolVal = new ResultValue(ResultState.Info);

                        // A limit of -1 turns the usage check off: the pool gets an Info space
                        // state and cannot fail on space.
                        if (maxSpacePoolUsageInPercent != -1)
                        {
                            if (poolUsagePerc > maxSpacePoolUsageInPercent)
                            {
                                content.AppendLine("--ERROR: Pool" + poolID + " free space is to low");
                                foundErr = true;
                                poolVal.addValue("freeSpaceState", ResultState.Error);
                            }
                            else
                            {
                                content.AppendLine("--OK: Pool" + poolID + " free space is enough");
                                poolVal.addValue("freeSpaceState", ResultState.OK);
                            }
                        }
                        else
                        {
                            content.AppendLine("--INFO: Pool" + poolID + " free space is enough");
                            poolVal.addValue("freeSpaceState", ResultState.Info);
                        }

                        // Only the exact, case-sensitive state "online" passes.
                        if (!poolState.Equals("online"))
                        {
                            foundErr = true;
                            content.AppendLine("--ERROR: Pool" + poolID + " is " + poolState);
                            poolVal.addValue("poolState", ResultState.Error);
                        }
                        else
                        {
                            content.AppendLine("--OK: Pool" + poolID + " is " + poolState);
                            poolVal.addValue("poolState", ResultState.OK);
                        }


                        if (foundErr)
                        {
                            poolVal.addValue("summaryState", ResultState.Error);
                        }
                        else
                        {
                            poolVal.addValue("summaryState", ResultState.OK);
                            hddSuccCnt++;
                        }

                        poolVal.addValue("id", poolID);
                        poolVal.addValue("freeSize", poolFreeSpaceDouble);
                        poolVal.addValue("poolCapacity", poolCapacity);
                        poolVal.addValue("freeSizePerc", poolFreeSpacePerc);
                        poolVal.addValue("poolStateStr", poolState);

                        // A pool enters newFoundPools only after it was fully processed. A listed
                        // pool whose row threw is therefore reported as missing below.
                        newFoundPools.Add(poolID);
                        poolValList.Add(poolVal);
                    }
                    catch (Exception e)
                    {

                    }
                }

                List<ResultValue> poolOOList = new List<ResultValue>();

                // Pools use the same missing-item scheme as disks, reported under missingPool.
                foreach (string foundItem in poolList)
                {
                    if (!newFoundPools.Contains(foundItem))
                    {
                        ResultValue poolItmeVal = new ResultValue(ResultState.Error);
                        poolItmeVal.addValue("name", foundItem);
                        poolOOList.Add(poolItmeVal);
                    }
                }

                if (poolOOList.Count > 0)
                {
                    result.State = ResultState.Error;
                    ResultValue missingOOVal = new ResultValue(ResultState.Error);
                    missingOOVal.addValue("itemsCnt", poolOOList.Count);
                    poolOOList.ForEach(items => missingOOVal.addValue("items", items));
                    result.addValue("missingPool", missingOOVal);
                }

               

                if (poolValList.Count > 0)
                {
                    ResultValue poolOOVal = null;
                    // Like the disk summary, a pool failure marks this summary and the whole
                    // result as Error.
                    if (poolValList.Count == hddSuccCnt)
                    {
                        poolOOVal = new ResultValue(ResultState.OK);
                    } else
                    {
                        poolOOVal = new ResultValue(ResultState.Error);
                        result.State = ResultState.Error;
                    }
                   
                    poolValList.ForEach(items => poolOOVal.addValue("items", items));

                    poolOOVal.addValue("succCnt", hddSuccCnt);
                    result.addValue("pool", poolOOVal);
                }

                // power
                content.AppendLine("POWER Overview");
                content.AppendLine("----------------------------------------------");
                // Each power row needs a numeric temperature. int.Parse throws on anything else,
                // and the row catch then drops that supply from the list and from the count
                // without logging.
                Variable[,] powerTable = snmp.getSnmpTableViaWalk(ipAddr, POWER_Table, community, 1, 7);
                int powerRowCnt = powerTable.GetLength(0);
                List<ResultValue> powerValList = new List<ResultValue>();
                hddSuccCnt = 0;
                for (int i = 0; i < powerRowCnt; i++)
                {
                    try
                    {
                        string powerId = powerTable[i, POWER_ID - 1].Data.ToString();
                        string powerFanSpeed = powerTable[i, POWER_FanSpeed - 1].Data.ToString();
                        string powerState = powerTable[i, POWER_State - 1].Data.ToString();
                        int powerTemp = int.Parse(powerTable[i, POWER_Temp - 1].Data.ToString());

                        ResultValue powerVal = new ResultValue(ResultState.Info);
                        powerVal.addValue("id", powerId);
                        powerVal.addValue("speed", powerFanSpeed);
                        bool foundErr = false;
                        // The state is compared without regard to case with "ok".
                        if (!powerState.ToLower().Equals("ok"))
                        {
                            foundErr = true;
                            content.AppendLine("--ERROR: " + powerId + " has the state " + powerState);
                            powerVal.addValue("powState", ResultState.Error);
                        }
                        else
                        {
                            content.AppendLine("--OK: " + powerId + " has the state " + powerState);
                            powerVal.addValue("powState", ResultState.OK);
                        }

                        // Power supply temperatures are graded against the same maxSysTemp limit
                        // as the system sensors.
                        if (powerTemp > maxSysTemp)
                        {
                            foundErr = true;
                            content.AppendLine("--ERROR: " + powerId + " Temperature is too high " + powerTemp + "C");
                            powerVal.addValue("powTempState", ResultState.Error);
                        }
                        else
                        {
                            content.AppendLine("--OK: " + powerId + " Temperature is ok " + powerTemp + "C");
                            powerVal.addValue("powTempState", ResultState.OK);
                        }

                        if (!foundErr)
                        {
                            hddSuccCnt++;
                        }

                        powerVal.addValue("stateStr", powerState);
                        powerVal.addValue("temp", powerTemp);

                        powerValList.Add(powerVal);
                    }
                    catch (Exception e)
                    {

                    }
                }

                if (powerValList.Count > 0)
                {
                    ResultValue powerOOVal = null;
                    // The summary is OK only when every supply that was read passed. Otherwise it
                    // is Error and the overall state becomes Error.
                    if (powerValList.Count == hddSuccCnt)
                    {
                        powerOOVal = new ResultValue(ResultState.OK);
                    } else 
                    {
                        powerOOVal = new ResultValue(ResultState.Error);
                        result.State = ResultState.Error;
                    }

                    powerValList.ForEach(items => powerOOVal.addValue("items", items));
                    powerOOVal.addValue("succCnt", hddSuccCnt);
                    result.addValue("power", powerOOVal);
                }
                // fan
                content.AppendLine("FAN Overview");
                content.AppendLine("----------------------------------------------");
                Variable[,] fanTable = snmp.getSnmpTableViaWalk(ipAddr, FAN_Table, community, 1, 7);
                int fanRowCnt = fanTable.GetLength(0);
                List<ResultValue> fanValList = new List<ResultValue>();
                hddSuccCnt = 0;
                // Fans are only reported. Every row whose speed parses as an int counts as a
                // success and adds no Error state, and the fan summary is always Info.
                for (int i = 0; i < fanRowCnt; i++)
                {
                    try
                    {
                        string fanDescr = fanTable[i, FAN_Descr - 1].Data.ToString();
                        int fanSpeed = int.Parse(fanTable[i, FAN_Speed - 1].Data.ToString());

                        ResultValue fanVal = new ResultValue(ResultState.Info);
                        fanVal.addValue("name", fanDescr);
                        fanVal.addValue("speed", fanSpeed);

                        content.AppendLine("--INFO: FAN " + fanDescr + " speed: " + fanSpeed);
                        hddSuccCnt++;
                        fanValList.Add(fanVal);
                    }
                    catch (Exception e)
                    {
                    }
                }

                if (fanValList.Count > 0)
                {
                    ResultValue fanOOVal = null;
                    fanOOVal = new ResultValue(ResultState.Info);                  
                    fanValList.ForEach(items => fanOOVal.addValue("items", items));                   
                    fanOOVal.addValue("succCnt", hddSuccCnt);
                    result.addValue("fan", fanOOVal);
                }


            }
            catch (Exception e)
            {
                // Catches any failure in the reading block, including unreadable scalar values and
                // failed table reads. Later sections are not reached, but the report text and
                // values gathered so far are kept. The exception is logged at Debug level only.
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                log4.Debug("--ERROR in get QNAP QES Agent: ", e);
            }

            // The report is attached after a caught failure too, so the caller gets whatever text
            // was gathered before the error.
            result.Message = content.ToString();
            return result;
        }

        /// <summary>
        /// Returns the number written before a GB or TB unit. A comma is turned into a dot and the
        /// number is parsed with the invariant culture. With fromGB true the result is in GB (TB
        /// times 1024); with false, GB is multiplied by 1024 three times and TB four times. For
        /// example, "1,5 TB" gives 1536 with fromGB true. Text with neither unit returns -1, and a
        /// number that does not parse throws.
        /// </summary>
        private double convertSNMPSpaceValToDouble(string spaceStr, bool fromGB)
        {
            double returnVal = -1;
            if (spaceStr.Contains("GB"))
            {
                spaceStr = spaceStr.Substring(0, spaceStr.IndexOf("GB")).Trim();
                
                if (spaceStr.Contains(","))
                {
                    spaceStr = spaceStr.Replace(",", ".");
                }
                if (fromGB)
                {
                    returnVal = double.Parse(spaceStr, CultureInfo.InvariantCulture);
                } else
                {
                    returnVal = double.Parse(spaceStr, CultureInfo.InvariantCulture) * 1024 * 1024  * 1024 ;
                }
               
            }

            // This runs after the GB branch may already have cut spaceStr at "GB", so only text
            // before that marker can still match here.
            if (spaceStr.Contains("TB"))
            {
                spaceStr = spaceStr.Substring(0, spaceStr.IndexOf("TB")).Trim();

                if (spaceStr.Contains(","))
                {
                    spaceStr = spaceStr.Replace(",", ".");
                }

                if (fromGB)
                {
                    returnVal = double.Parse(spaceStr, CultureInfo.InvariantCulture) * 1024;
                }
                else
                {
                    returnVal = double.Parse(spaceStr, CultureInfo.InvariantCulture) * 1024 * 1024 * 1024 * 1024;
                }
            
            }

            return returnVal;
        }

        /// <summary>
        /// Keeps the text before the first "C", then the text before the first "?", trimming each
        /// time, and parses the rest as an int. For example, "41 C" gives 41. Anything that does
        /// not parse gives -1, the same value used as the failure marker.
        /// </summary>
        private int getTempFromRawString(string rawTemp)
        {
            int temp = -1;
            if (rawTemp.Contains("C"))
            {
                rawTemp = rawTemp.Substring(0, rawTemp.IndexOf("C")).Trim();
            }

            if (rawTemp.Contains("?"))
            {
                rawTemp = rawTemp.Substring(0, rawTemp.IndexOf("?")).Trim();
            }

            if (!Int32.TryParse(rawTemp, out temp))
            {
                temp = -1;
            }
            return temp;
        }

        /// <summary>
        /// Reads the pool table and maps each pool id to its state text. A row that fails is
        /// skipped silently; this includes a repeated id, since Dictionary.Add throws on a
        /// duplicate key, so the first occurrence wins. Exceptions from the IP parsing or the table
        /// read itself reach the caller.
        /// </summary>
        public Dictionary<String, String> getPoolList(String ip,String community)
        {
            QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(SnmpVersion.V2CC);
            snmp.Port = 161;
            snmp.Timeout = 25000;
            IPAddress ipAddr = null;
            ipAddr = IPAddress.Parse(ip);

            Variable[,] poolTable = snmp.getSnmpTableViaWalk(ipAddr, POOL_Table, community, 1, 7);
            int poolRowCnt = poolTable.GetLength(0);

            Dictionary<String, String> result = new Dictionary<string, string>();

            for (int i = 0; i < poolRowCnt; i++)
            {
                try
                {
                    string poolID = poolTable[i, POOL_ID - 1].Data.ToString();
                    string poolState = poolTable[i, POOL_State - 1].Data.ToString();
                    result.Add(poolID, poolState);
                }
                catch (Exception e)
                {

                }
            }

            return result;
        }

        /// <summary>
        /// Does the same for the disk table, keyed by disk name. It makes a single getSNMPTable
        /// read with no walk retry, so an empty first read returns an empty map. Duplicate names
        /// keep their first state, as in getPoolList.
        /// </summary>
        public Dictionary<String,String> getHDDList(String ip,String community)
        {
            QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(SnmpVersion.V2CC);
            snmp.Port = 161;
            snmp.Timeout = 25000;
            IPAddress ipAddr = null;
            ipAddr = IPAddress.Parse(ip);


            Variable[,] hdTable = snmp.getSNMPTable(ipAddr, HD_Table, community);

            int rowCnt = hdTable.GetLength(0);
            Dictionary<String, String> hdds = new Dictionary<String, String>();
            for (int i = 0; i < rowCnt; i++)
            {
                try
                {
                    string hddName = hdTable[i, HDD_Descr - 1].Data.ToString();
                    string hddState = hdTable[i, HDD_Status - 1].Data.ToString();
                    hdds.Add(hddName, hddState);
                }
                catch (Exception e)
                {

                }
            }
            return hdds;
        }
    }
}
