/*
 * Runs a health check against a Lancom access point over SNMP and fills a caller-supplied Result
 * with states, a text report and measurement values. getLancomAPHealthInfo first confirms that the
 * device answers ping and a basic SNMP probe, each retried once after ten seconds. It then
 * branches on lancomType: "LX" runs getLXSysInfo and getLXWlanInfo; anything else runs getSysInfo,
 * getWlanInfo and, unless the device description contains "LANCOM LN", getSlasInfo. Every helper
 * appends lines to the shared oldMessage builder, adds named ResultValue entries, and may set
 * result.State to Error, which the shown code only ever lowers and never sets back to Ok. The
 * finished builder text becomes result.Message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using log4net;
using Lextm.SharpSnmpLib;

namespace QuaneVex.Agents.LancomAPHealthAgent
{
    /// <summary>
    /// Holds the OIDs, column numbers and state enums for two device families: the default tables
    /// under the ...11 prefix and the LX tables under ...13. It also holds the check routines,
    /// which pass report text to each other through oldMessage during one call.
    /// </summary>
    public class LancomAPHealthFuncs
    {
        /// <summary>
        /// Report text for the current check. getLancomAPHealthInfo replaces it at the start of
        /// each call and every helper appends to it, so a helper's lines reach result.Message only
        /// when it runs inside that method.
        /// </summary>
        System.Text.StringBuilder oldMessage = new System.Text.StringBuilder();

        /// <summary>
        /// Static logger shared by all instances. Exceptions caught by the outer catch blocks are
        /// logged here, while the inner per-value catches discard theirs without logging.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(LancomAPHealthAgent));

        /// <summary>
        /// Uptime scalar read by getSysInfo; the LX path reads SYS_STANDARD_UPTIME instead and
        /// reshapes its text.
        /// </summary>
        private const string SYS_UPTIME = "1.3.6.1.4.1.2356.11.1.2.0";

        private const string SYS_STANDARD_UPTIME = ".1.3.6.1.2.1.1.3.0";

        private const string SYS_NAME = ".1.3.6.1.2.1.1.5.0";

        /// <summary>
        /// Device description, read only on the non-LX path; its text decides whether the SLA table
        /// is checked.
        /// </summary>
        private const string SYS_TYPE = ".1.3.6.1.2.1.1.1.0";

        // SLAs

        private const string SLAS_Table = "1.3.6.1.4.1.2356.11.1.36.1.2";
        /// <summary>
        /// Column numbers in the SLA table are 1-based. getSlasInfo subtracts one to index the
        /// zero-based second dimension of the Variable[,] table, so SLA_JITTER = 14 reads column
        /// index 13.
        /// </summary>
        private const int SLA_NAME = 1;
        private const int SLA_PKTLOSSPRCNT = 4;
        private const int SLA_RTTAVG = 7;
        private const int SLA_WARNING = 8;
        private const int SLA_CRIT = 9;
        private const int SLA_JITTER = 14;

        /// <summary>
        /// Values the critical field of an SLA row can take after convertOctBitToInt; only eNone
        /// counts as healthy. A number not declared here still casts, but its ToString prints the
        /// number, so 25 shows as "25" in the report.
        /// </summary>
        public enum SLA_CritEntry
        {
            eJitter = 24, // jitter average value exceeded
            eFragNeededDfSet = 23,
            eSrcHostIso = 22,
            eSrcRouteError = 21,
            eDestNetworkUnknown = 20,
            eDestHostUnknown = 19,
            ePortUnreachable = 18,
            eProtocolUnreachable = 17,
            eHostUnreachable = 16,
            eNetworkUnreachable = 15,
            eBadDestAddress = 14,
            eIpv6NotOp = 13,
            eIpv4NotOp = 12,
            eAddressResPending = 11,
            eAddressResFailed = 10,
            eAddressResNa = 9,
            eDestIfcInvalid = 8,
            eDestAddressInvalid = 7,
            eSrcIfcInvalid = 6,
            eSrcAddressInvalid = 5, // SrcAddress is wrong or SrcAddress is removed
            eRttAvg = 4, // round trip time (average) exceeded (Avg.Rtt)
            ePktLossPercent = 3, // packetloss exceeded (PktLossPrcnt)
            eRttMax = 2, // round trip time (maximum) exceeded (Max.Rtt)
            eNone = 1
        };
        /// <summary>
        /// Same role for the warning field: any value other than eNone, including an undeclared one
        /// such as 5, marks the SLA row as failing.
        /// </summary>
        public enum SLA_WarningEntry
        {
            eJitter = 24, // jitter average value exceeded
                eRttAvg = 4, // round trip time (average) exceeded (Avg.Rtt)
            ePktLossPercent = 3, // packetloss exceeded (PktLossPrcnt)
            eRttMax = 2, // round trip time (maximum) exceeded (Max.Rtt)
            eNone = 1
        };

        // WLAN Alarm

        private const string WLAN_OP_ALARM_Table = ".1.3.6.1.4.1.2356.11.1.3.56";
        /// <summary>
        /// 1-based column numbers in the WLAN alarm table. getWlanInfo subtracts one from each,
        /// except for the MAC column, which it reads by the literal index 5 (equal to WLAN_OP_BSSID
        /// - 1).
        /// </summary>
        private const int WLAN_OP_ENTRY = 1;
        private const int WLAN_OP_NAME = 3;
        private const int WLAN_OP_OPERATING = 2;
        private const int WLAN_OP_BSSID = 6;
        private const int WLAN_OP_ALARMSTATE = 10;

        /// <summary>
        /// Bit values of the alarm column. The enum has no Flags attribute, so a combined value
        /// such as 3 (ePhySignal | eTotalRetries) prints as "3". Any value other than eNo is
        /// treated as an error.
        /// </summary>
        public enum WLAN_AlarmState
        {
            eNo = 0,
            ePhySignal = 1 << 0,
            eTotalRetries = 1 << 1,
            eTxErrors = 1 << 2
        }
        // WLAN Temp

        private const string WLAN_OP_TEMP = ".1.3.6.1.4.1.2356.11.1.3.51";
        /// <summary>
        /// Columns of the temperature table. getWlanInfo reads index 0 as the AP index, index 1 as
        /// the MAC and WLAN_OPP_TEMP_TEMPERATURE - 1 (index 9) as the reading.
        /// </summary>
        private const int WLAN_OP_TEMP_ENTRY = 1;
        private const int WLAN_OP_TEMP_OPERATING = 3;
        private const int WLAN_OPP_TEMP_MAC = 2;
        private const int WLAN_OPP_TEMP_TEMPERATURE = 10;


        /// <summary>
        /// Scalar OIDs read by getSysInfo for CPU, RAM and version; the LX_ variants below are
        /// their counterparts used by getLXSysInfo.
        /// </summary>
        private const string CPU_LOAD_PERC = ".1.3.6.1.4.1.2356.11.1.47.3.0";

        private const string RAM_TOTAL_KBYTES = ".1.3.6.1.4.1.2356.11.1.47.4.0";

        private const string RAM_FREE_KBYTES = ".1.3.6.1.4.1.2356.11.1.47.5.0";

        private const string SW_VERSION = ".1.3.6.1.4.1.2356.11.1.79.1.0";

        private const string SW_LX_VERSION = ".1.3.6.1.4.1.2356.13.1.107.12.0";

        private const string CPU_LX_LOAD_PERC = ".1.3.6.1.4.1.2356.13.1.47.14.0";

        private const string RAM_LX_TOTAL_KBYTES = ".1.3.6.1.4.1.2356.13.1.47.4.0";

        private const string RAM_LX_FREE_KBYTES = ".1.3.6.1.4.1.2356.13.1.47.5.0";

        // WLAN Temp

        private const string WLAN_LX_OP_TEMP = ".1.3.6.1.4.1.2356.13.1.3.57";
        private const int WLAN_LX_OPP_TEMP_CHANNEL = 3;
        private const int WLAN_LX_OPP_TEMP_Temperature = 50;

        // WLAN Alarm

        private const string WLAN_LX_OP_ALARM_Table = ".1.3.6.1.4.1.2356.13.1.3.32.1";
        /// <summary>
        /// In getLXWlanInfo, WLAN_LX_OP_Name is used directly as the zero-based index 98, and
        /// WLAN_LX_OP_AlarmState has one subtracted to give index 9. The remaining columns are read
        /// by the literal indexes 3 and 97.
        /// </summary>
        private const int WLAN_LX_OP_Mac = 4;
        private const int WLAN_LX_OP_Name = 98;
        private const int WLAN_LX_OP_SSID = 99;
        private const int WLAN_LX_OP_AlarmState = 10;

        /// <summary>
        /// Alternative table that getLXWlanInfo walks only when both walks of
        /// WLAN_LX_OP_ALARM_Table return no rows. Its rows are never parsed; only whether any exist
        /// matters.
        /// </summary>
        private const string WLAN_LX_OP_ALARM_TABLE_BACKUP = ".1.3.6.1.4.1.2356.13.1.3.51.1";

        /// <summary>
        /// State values of the LX alarm column. getLXWlanInfo treats every value except eNone as
        /// Ok, so an undeclared number such as 5 also passes and prints as "5".
        /// </summary>
        public enum WLAN_LX_State
        {
            eNone = 0,
            eAuthenticated = 2,
            eConnected = 3,
            eKeyHandshake = 8,
            eAssociated = 9,
            e1xNegotiation = 10
        }

        //CheckStuff----------------------------------------------------

        public Result getLancomAPHealthInfo(string ip, string community, int maxTemp, string lancomType, Result result)
        {
            // A fresh builder per call, so a reused instance does not carry report lines over from
            // the previous device.
            oldMessage = new System.Text.StringBuilder();
            oldMessage.AppendLine("Lancom AP Health Overview");
            oldMessage.AppendLine("----------------------------------------");

            // The SNMP client is set to port 161, the standard SNMP agent port.
            SNMP snmp = new SNMP(2);
            snmp.Port = 161;
            snmp.Timeout = 50000;

            snmp.RetryOnEmptyTableResult = true;

            System.Net.IPAddress address = null;

            // The measurement container is created before any read so the helpers can call
            // setValue on it; it replaces whatever the caller's result held.
            result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.pieces);

            // Init SNMP and ping
            try
            {
                // Name resolution and both probes share one try block, so an exception in any of
                // them records unknownInitErr and makes the state check below skip all device
                // reads.
                address = SNMP.getIPFromHostName(ip);

                // Check if device can be pinged
                if (!snmp.isDeviceOnline(address))
                {
                    // sometimes pinging a host fails directly after "booting" it... (tearup the network card..)
                    // wait 10 secs and try again.
                    System.Threading.Thread.Sleep(10000);
                    // Second attempt after the pause; pingFail is recorded only if this one also
                    // fails.
                    if (!snmp.isDeviceOnline(address))
                    {
                        oldMessage.AppendLine("Device seems to be offline (ping failed twice)");

                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }

                // Checking if our requests are possible
                // If this fails, everything else would fail aswell, eg. SNMP deactivated, specific MIB not existing
                if (result.State == ResultState.Ok && !snmp.isPossible(ip, community))
                {
                    // wait 10 secs and try again.
                    System.Threading.Thread.Sleep(10000);

                    // The probe runs only while result.State is still Ok, so a failed ping skips
                    // it. A second failure after the pause records snmpFail.
                    if (!snmp.isPossible(ip, community))
                    {
                        oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Lancom Health, init funcs", e);

                result.State = ResultState.Error;
                oldMessage.AppendLine("--ERROR: An unknown error has occured during the initialisation of our Lancom health check!");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // everything fine up to this point? then go on!
            if (result.State == ResultState.Ok)
            {
                // Runs only when result.State is still Ok. A caller that passes a result already
                // in another state therefore gets no device reads, only the header lines in
                // Message.
                try
                {
                    // The comparison is case-insensitive, so "lx" and "Lx" also select the LX
                    // path. A null lancomType makes ToUpper throw, and the catch below turns that
                    // into unknownInitErr.
                    log4.Debug("type is "+lancomType.ToUpper());
                    if (!lancomType.ToUpper().Equals("LX"))
                    {
                        // If the description read fails, typeString stays "N/A". That text does
                        // not contain "LANCOM LN", so the SLAs are still checked.
                        string typeString = "N/A";
                        try {
                            typeString = snmp.getSNMPValue(address, SYS_TYPE, community);
                        }
                        catch (Exception) { }

                        // Each helper returns the same result object it was given after adding
                        // entries; the call order decides only the order of the report lines.
                        result = getSysInfo(snmp, address, community, result);
                        result = getWlanInfo(snmp, address, community, maxTemp, result);                                            

                        if (!typeString.Contains("LANCOM LN"))
                        {
                            result = getSlasInfo(snmp, address, community, result);
                        }
                    }
                    else
                    {
                        result = getLXSysInfo(snmp, address, community, result);
                        result = getLXWlanInfo(snmp, address, community, maxTemp, result);
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Lancom Health, funcs", e);

                    // Reuses the unknownInitErr key from the init stage, so the two failures
                    // differ only in their report line and log text.
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("--ERROR: An unknown error has occured during the execution of our Lancom health check!");
                    result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                }
            }//end: everything fine? checks

            // Message is assigned on every path, including a failed init, so the report always
            // holds at least the two header lines.
            result.Message = oldMessage.ToString();
            return result;
        }

        /**
         * Get information about the system
         */
        private Result getSysInfo(SNMP snmp, System.Net.IPAddress address, string community, Result result)
        {
            // The outer try catches anything thrown outside the per-value catches below and
            // records sysInfoErr.
            try
            {
                // Version, uptime and name are read together. If any read throws, the whole
                // versionInfo entry is dropped without logging, including values already read.
                try
                {
                    string versionString = snmp.getSNMPValue(address, SW_VERSION, community);
                    ResultValue versionVal = new ResultValue(ResultState.Info);
                    versionVal.addValue("vers", versionString);                    

                    string sysupt = snmp.getSNMPValue(address, SYS_UPTIME, community);
                    versionVal.addValue("uptime", sysupt);

                    string sysname = snmp.getSNMPValue(address, SYS_NAME, community);
                    versionVal.addValue("name", sysname);

                    result.addValue("versionInfo", versionVal);
                }
                catch (Exception) { }

                // These defaults stay when a read or int.Parse fails, so a failed CPU read reports
                // 0% and counts as Ok.
                int cpuLoad = 0, ramTotal = 0, ramFree = 0;

                //get cpu load
                try { cpuLoad = int.Parse(snmp.getSNMPValue(address, CPU_LOAD_PERC, community)); }
                catch (Exception) { }

                //get RAM
                try
                {
                    // If ramTotal parses but ramFree fails, ramTotal keeps its value and ramFree
                    // stays 0, which gives 100% used and an error.
                    ramTotal = int.Parse(snmp.getSNMPValue(address, RAM_TOTAL_KBYTES, community));
                    ramFree = int.Parse(snmp.getSNMPValue(address, RAM_FREE_KBYTES, community));
                }
                catch (Exception) { }

                // The used share is rounded to one decimal. For example, a total of 262144 KB with
                // 20000 KB free gives 100 - 7.63 = 92.37, rounded to 92.4, which is above 90 and
                // so an error. When both RAM reads fail, 0/0 is NaN; NaN > 90 is false, so RAM is
                // reported Ok with "NaN".
                double usedRamPerc = Math.Round(100 - ((double)(ramFree) / (double)ramTotal) * 100, 1);

                ResultValue sysInfoVal = new ResultValue(ResultState.Info);
                bool oneStateFalse = false; // merge these states later into one summary state for the build in dashboard. needed before Agent API Migration...

                {
                    // The threshold is strict: 90% is Ok and 91% is an error. An error here also
                    // lowers result.State.
                    if (cpuLoad > 90) // too much load?
                    {
                        oneStateFalse = true;

                        result.State = ResultState.Error;
                        sysInfoVal.addValue("cpuState", ResultState.Error);
                        oldMessage.AppendLine("--ERROR: CPU load is " + cpuLoad + "%");
                    }
                    else
                    {
                        sysInfoVal.addValue("cpuState", ResultState.Ok);
                        oldMessage.AppendLine("--OK: CPU load is " + cpuLoad + "%");
                    }
                    // cpuStateStr carries the number itself, not text. The measurement key "CPU
                    // load %" is the same one the LX variant uses.
                    sysInfoVal.addValue("cpuStateStr", cpuLoad);
                    result.MeasurementValues.setValue("CPU load %", cpuLoad);                    

                    if (usedRamPerc > 90) // more then 90 percent used ram?
                    {
                        oneStateFalse = true;

                        result.State = ResultState.Error;
                        sysInfoVal.addValue("ramState", ResultState.Error);
                        oldMessage.AppendLine("--ERROR: RAM usage is " + usedRamPerc + "% ( " + ramFree + " free / " + ramTotal + " Kbytes");
                    }
                    else
                    {
                        sysInfoVal.addValue("ramState", ResultState.Ok);
                        oldMessage.AppendLine("--OK: RAM usage is " + usedRamPerc + "% ( " + ramFree + " free / " + ramTotal + " Kbytes");
                    }
                    result.MeasurementValues.setValue("RAM usage %", usedRamPerc);
                    sysInfoVal.addValue("ramStateStr", usedRamPerc);
                    sysInfoVal.addValue("ramFreeKb", ramFree);
                    sysInfoVal.addValue("ramTotalKb", ramTotal);
                }


                // summaryState is Error when either the CPU or the RAM check tripped, otherwise
                // Ok.
                if (oneStateFalse)
                {
                    sysInfoVal.addValue("summaryState", ResultState.Error);
                }
                else
                {
                    sysInfoVal.addValue("summaryState", ResultState.Ok);
                }                
                result.addValue("sysInfo", sysInfoVal);
            }
            catch (Exception e)
            {
                log4.Error("Could not read performance data. ", e);
                result.addValue("sysInfoErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            return result;
        }

        /// <summary>
        /// Same CPU and RAM checks as getSysInfo, using the LX OIDs. It differs in reading the
        /// standard uptime OID and reshaping it, and its RAM report lines close the parenthesis.
        /// </summary>
        private Result getLXSysInfo(SNMP snmp, System.Net.IPAddress address, string community, Result result)
        {
            try
            {
                try
                {
                    string versionString = snmp.getSNMPValue(address, SW_LX_VERSION, community);
                    ResultValue versionVal = new ResultValue(ResultState.Info);
                    versionVal.addValue("vers", versionString);

                    string sysupt = snmp.getSNMPValue(address, SYS_STANDARD_UPTIME, community);
                    string day = string.Empty;
                    string time = string.Empty;
                    // The uptime text is split on ':' and only the first two parts are used.
                    // "3:12:04" gives day "3" and time "12", stored as "3Days 12Minutes"; text
                    // without a colon gives day "0" and the whole text as time.
                    string[] tempSts = sysupt.Split(':');
                    if (tempSts.Length > 1)
                    {
                        day = tempSts[0];
                        time = tempSts[1];
                    }
                    else
                    {
                        day = "0";
                        time = tempSts[0];
                    }

                    versionVal.addValue("uptime", day + "Days " + time + "Minutes");

                    string sysname = snmp.getSNMPValue(address, SYS_NAME, community);
                    versionVal.addValue("name", sysname);

                    result.addValue("versionInfo", versionVal);
                }
                catch (Exception) { }

                int cpuLoad = 0, ramTotal = 0, ramFree = 0;

                //get cpu load
                try { cpuLoad = int.Parse(snmp.getSNMPValue(address, CPU_LX_LOAD_PERC, community)); }
                catch (Exception) { }

                //get RAM
                try
                {
                    ramTotal = int.Parse(snmp.getSNMPValue(address, RAM_LX_TOTAL_KBYTES, community));
                    ramFree = int.Parse(snmp.getSNMPValue(address, RAM_LX_FREE_KBYTES, community));
                }
                catch (Exception) { }

                // Same rounding, and the same NaN result when both RAM reads fail, as in
                // getSysInfo.
                double usedRamPerc = Math.Round(100 - ((double)(ramFree) / (double)ramTotal) * 100, 1);

                ResultValue sysInfoVal = new ResultValue(ResultState.Info);
                bool oneStateFalse = false; // merge these states later into one summary state for the build in dashboard. needed before Agent API Migration...

                {
                    if (cpuLoad > 90) // too much load?
                    {
                        oneStateFalse = true;

                        result.State = ResultState.Error;
                        sysInfoVal.addValue("cpuState", ResultState.Error);
                        oldMessage.AppendLine("--ERROR: CPU load is " + cpuLoad + "%");
                    }
                    else
                    {
                        sysInfoVal.addValue("cpuState", ResultState.Ok);
                        oldMessage.AppendLine("--OK: CPU load is " + cpuLoad + "%");
                    }
                    sysInfoVal.addValue("cpuStateStr", cpuLoad);
                    result.MeasurementValues.setValue("CPU load %", cpuLoad);

                    if (usedRamPerc > 90) // more then 90 percent used ram?
                    {
                        oneStateFalse = true;

                        result.State = ResultState.Error;
                        sysInfoVal.addValue("ramState", ResultState.Error);
                        oldMessage.AppendLine("--ERROR: RAM usage is " + usedRamPerc + "% ( " + ramFree + " free / " + ramTotal + " Kbytes )");
                    }
                    else
                    {
                        sysInfoVal.addValue("ramState", ResultState.Ok);
                        oldMessage.AppendLine("--OK: RAM usage is " + usedRamPerc + "% ( " + ramFree + " free / " + ramTotal + " Kbytes )" );
                    }
                    result.MeasurementValues.setValue("RAM usage %", usedRamPerc);
                    sysInfoVal.addValue("ramStateStr", usedRamPerc);
                    sysInfoVal.addValue("ramFreeKb", ramFree);
                    sysInfoVal.addValue("ramTotalKb", ramTotal);
                }


                if (oneStateFalse)
                {
                    sysInfoVal.addValue("summaryState", ResultState.Error);
                }
                else
                {
                    sysInfoVal.addValue("summaryState", ResultState.Ok);
                }
                result.addValue("sysInfo", sysInfoVal);
            }
            catch (Exception e)
            {
                log4.Error("Could not read performance data. ", e);
                result.addValue("sysInfoErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            return result;
        }

        /*
         * getWlanInfo
         */
        private Result getWlanInfo(SNMP snmp, System.Net.IPAddress address, string community, int maxTemp, Result result)
        {
            try
            {
                List<ResultValue> resultValues = new List<ResultValue>();

                Variable[,] walkTable = snmp.getSNMPTable(address, WLAN_OP_ALARM_Table, community);

                int tableLength = walkTable.GetLength(0);
                // When the table read returns no rows, it falls back to a walk-based read. The
                // walk is issued twice and only the second result is kept.
                if (tableLength == 0)
                {
                    log4.Debug("fallback because length =0");
                    walkTable = snmp.getSnmpTableViaWalk(address, WLAN_OP_ALARM_Table, community);
                    log4.Debug("length now " + walkTable.Length);
                    walkTable = snmp.getSnmpTableViaWalk(address, WLAN_OP_ALARM_Table, community);
                    tableLength = walkTable.GetLength(0);
                }
                // no status information given - this should not happen...
                if (tableLength == 0)
                {
                    oldMessage.AppendLine("---ERROR: No Wlan Alarm info found!");
                    result.addValue("noWlanAlarmInfo", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
                else
                {
                    // Counts operating rows that passed both the alarm check and the temperature
                    // check.
                    int succCnt = 0;

                    for (int i = 0; i < tableLength; i++)
                    {
                        bool currAps = true;

                        // The cast throws if the column holds another type. That exception leaves
                        // the method through the outer catch, which records noWlanAlarmInfo.
                        OctetString octBssid = (OctetString)walkTable[i, 5].Data;
                        string indexApString = walkTable[i, WLAN_OP_ENTRY - 1].Data.ToString();
                        string bssid = walkTable[i, WLAN_OP_NAME - 1].Data.ToString();
                        string wlanName = string.Empty;

                        // Only the exact text "1" counts as operating. An empty or any other value
                        // leaves the row out entirely, so it affects neither the item list nor
                        // succCnt.
                        string opp = walkTable[i, WLAN_OP_OPERATING - 1].Data.ToString();
                        bool isAPOperating = false;
                        if (!string.IsNullOrEmpty(opp))
                        {
                            if (opp == "1")
                            {
                                isAPOperating = true;
                            }
                            else
                            {
                                isAPOperating = false;
                            }
                        }

                        if (isAPOperating)
                        {
                            oldMessage.AppendLine("--AP " + wlanName);
                            // The alarm column is parsed as an int; a non-numeric value throws out
                            // of the whole method.
                            WLAN_AlarmState currState = (WLAN_AlarmState)int.Parse(walkTable[i, WLAN_OP_ALARMSTATE - 1].Data.ToString());

                            ResultValue stateVal;
                            // A nonzero alarm value fails the item but does not change
                            // result.State; only the item and the aggregate entry show it.
                            if (currState == WLAN_AlarmState.eNo)
                            {
                                stateVal = new ResultValue(ResultState.Ok);
                                oldMessage.AppendLine("-----OK: State is" + currState.ToString());
                            }
                            else
                            {
                                stateVal = new ResultValue(ResultState.Error);
                                currAps = false;
                                oldMessage.AppendLine("-----ERROR: State is" + currState.ToString());
                            }
                            stateVal.addValue("stateStr", currState.ToString());

                            try
                            {
                                // The MAC is formatted by BitConverter.ToString as
                                // hyphen-separated hex pairs, such as "01-02-03-04-05-06". If that
                                // conversion throws, the PhysicalAddress's own ToString is tried,
                                // and then "NA" is used.
                                wlanName = BitConverter.ToString(octBssid.ToPhysicalAddress().GetAddressBytes());
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    wlanName = octBssid.ToPhysicalAddress().ToString(); ;
                                }
                                catch (Exception)
                                {
                                    wlanName = "NA";
                                }
                            }
                            stateVal.addValue("mac", wlanName);

                            if (!string.IsNullOrEmpty(bssid))
                            {
                                oldMessage.AppendLine("-----Name " + bssid);
                                stateVal.addValue("name", bssid);
                            }

                            // The temperature table is fetched once per operating row. An empty
                            // table leaves the item with temp "N/A".
                            Variable[,] walkWlanTempTable = snmp.getSNMPTable(address, WLAN_OP_TEMP, community);

                            int tempReadingCnt = walkWlanTempTable.GetLength(0);

                            // getting temperature data
                            bool foundTemp = true;
                            for (int j = 0; j < tempReadingCnt; j++)
                            {
                                string opp2 = walkWlanTempTable[j, 0].Data.ToString();
                                string currMac = string.Empty;

                                OctetString octMac = (OctetString)walkWlanTempTable[j, 1].Data;
                                try
                                {
                                    // Same formatting chain as for the AP's MAC, so both sides of
                                    // the comparison below use the same format.
                                    currMac = BitConverter.ToString(octMac.ToPhysicalAddress().GetAddressBytes());
                                }
                                catch (Exception)
                                {
                                    try
                                    {
                                        currMac = octMac.ToPhysicalAddress().ToString(); ;
                                    }
                                    catch (Exception)
                                    {
                                        currMac = "NA";
                                    }
                                }

                                // get group of current ap - additionally filter mac: in clustered aps there are two macs with "NA"
                                if (wlanName == currMac && (wlanName != "NA" || currMac != "NA" || indexApString == opp2))
                                {
                                    int tempVal = int.Parse(walkWlanTempTable[j, WLAN_OPP_TEMP_TEMPERATURE - 1].Data.ToString());
                                    // A reading strictly below maxTemp passes. With maxTemp 70, a
                                    // reading of 69 is Ok and 70 is an error, which also lowers
                                    // result.State.
                                    if (tempVal < maxTemp)
                                    {
                                        oldMessage.AppendLine("-----OK: Temperature is " + tempVal);
                                        stateVal.addValue("tempState", ResultState.Ok);

                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("-----ERROR: Temperature is " + tempVal);
                                        result.State = ResultState.Error;
                                        stateVal.addValue("tempState", ResultState.Error);
                                        currAps = false;
                                    }
                                    stateVal.addValue("temp", tempVal);
                                    // foundTemp is cleared on a match, and the loop stops at the
                                    // first matching row, so only one reading per AP is used.
                                    foundTemp = false;
                                    break;
                                }
                            }

                            // Still true means no row matched. The item then gets temp "N/A" with
                            // an Info state, which does not fail the AP.
                            if (foundTemp)
                            {
                                stateVal.addValue("temp", "N/A");
                                stateVal.addValue("tempState", ResultState.Info);
                            }

                            if (currAps)
                            {
                                succCnt++;
                            }
                            resultValues.Add(stateVal);
                        }
                    }

                    // If no row was operating, the list is empty and no wlanAlarmInfo entry is
                    // added at all, with no error.
                    if (resultValues.Count > 0)
                    {
                        ResultValue wlanOOVal = null;
                        // Ok only if every item passed; for example, 3 items with succCnt 2 gives
                        // Error.
                        if (succCnt == resultValues.Count)
                        {
                            wlanOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            wlanOOVal = new ResultValue(ResultState.Error);
                        }
                        wlanOOVal.addValue("succCnt", succCnt);

                        // Each item is added in turn under the same "items" key.
                        resultValues.ForEach(items => wlanOOVal.addValue("items", items));
                        result.addValue("wlanAlarmInfo", wlanOOVal);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Could not read performance data. ", e);
                result.addValue("noWlanAlarmInfo", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            return result;
        }

        /// <summary>
        /// Walks the LX alarm table and produces wlanLXAlarmInfo with one item per row. If the
        /// table and its retry are both empty but the backup table has rows, it emits a single
        /// placeholder item instead.
        /// </summary>
        private Result getLXWlanInfo(SNMP snmp, System.Net.IPAddress address, string community, int maxTemp, Result result)
        {
            try
            {
                List<ResultValue> resultValues = new List<ResultValue>();

                bool isUsingBackup = false;
                            
                // The first walk passes the extra arguments 6 and 100. If it returns no rows, a
                // walk with the default arguments is tried, and then the backup table.
                Variable[,] walkTable = snmp.getSnmpTableViaWalk(address, WLAN_LX_OP_ALARM_Table, community, 6, 100);

                int tableLength = walkTable.GetLength(0);
                // no status information given - this should not happen...
                if (tableLength == 0)
                {
                    log4.Debug("fallback because length =0");
                    walkTable = snmp.getSnmpTableViaWalk(address, WLAN_LX_OP_ALARM_Table, community);
                    log4.Debug("length now " + walkTable.Length);

                    tableLength = walkTable.GetLength(0);
                    if (tableLength == 0)
                    {
                        // backup way to get state information
                        walkTable = snmp.getSnmpTableViaWalk(address, WLAN_LX_OP_ALARM_TABLE_BACKUP, community);
                        tableLength = walkTable.GetLength(0);
                        if (tableLength > 0)
                        {
                            // The backup data serves only as a presence signal; none of its
                            // columns is read.
                            isUsingBackup = true;
                        }
                    }                    
                }               
                
                // Still empty after all three attempts, so the WLAN check is reported as an error.
                if (tableLength == 0)
                {
                    oldMessage.AppendLine("---ERROR: No Wlan Alarm info found!");
                    result.addValue("noWlanAlarmInfo", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
                else
                {
                    int succCnt = 0;

                    
                        for (int i = 0; i < tableLength; i++)
                        {
                            bool currAps = true;
                            ResultValue stateVal = null;

                            // In backup mode the loop body runs once: setting i to tableLength - 1
                            // lets i++ end the loop. This gives one Ok "No devices connected" item
                            // however many backup rows exist.
                            if (isUsingBackup)
                            {
                                string wlanName = "No devices connected";
                                   
                                stateVal = new ResultValue(ResultState.Ok);
                                oldMessage.AppendLine("-----OK: State is OK");
                                stateVal.addValue("stateStr", "OK");
                                stateVal.addValue("desc", "N/A");
                                stateVal.addValue("name", wlanName);
                                                                                                                                  
                                i = tableLength-1;
                            }
                            else
                            {

                                // Columns are read by fixed indexes: 98 (WLAN_LX_OP_Name, with no
                                // one subtracted), 97 for the name shown in the report, 9 for the
                                // state and 3 for the description. An index beyond the table's
                                // column count throws into the outer catch.
                                string currBssid = walkTable[i, WLAN_LX_OP_Name].Data.ToString();
                                string indexApString = walkTable[i, 97].Data.ToString();
                                string wlanName = string.Empty;
                                
                                oldMessage.AppendLine("--AP " + wlanName);
                                // The state is parsed as an int and cast. Only eNone (0) fails the
                                // item, and, as in getWlanInfo, that failure leaves result.State
                                // unchanged.
                                WLAN_LX_State currState = (WLAN_LX_State)int.Parse(walkTable[i, WLAN_LX_OP_AlarmState - 1].Data.ToString());


                                if (currState != WLAN_LX_State.eNone)
                                {
                                    stateVal = new ResultValue(ResultState.Ok);
                                    oldMessage.AppendLine("-----OK: State is" + currState.ToString());
                                }
                                else
                                {
                                    stateVal = new ResultValue(ResultState.Error);
                                    currAps = false;
                                    oldMessage.AppendLine("-----ERROR: State is" + currState.ToString());
                                }
                                stateVal.addValue("stateStr", currState.ToString());

                                try
                                {
                                    // Column 3 is stored as the description. Column 98 is tried
                                    // only if reading column 3 throws, and "NA" is used if that
                                    // also throws.
                                    wlanName = walkTable[i, 3].Data.ToString();
                                }
                                catch (Exception)
                                {
                                    try
                                    {
                                        wlanName = walkTable[i, WLAN_LX_OP_Name].Data.ToString();
                                    }
                                    catch (Exception)
                                    {
                                        wlanName = "NA";
                                    }
                                }
                                stateVal.addValue("desc", wlanName);

                                // The name entry is skipped when column 97 is empty, so such items
                                // carry only the state and the description.
                                if (!string.IsNullOrEmpty(indexApString))
                                {
                                    oldMessage.AppendLine("-----Name " + indexApString);
                                    stateVal.addValue("name", indexApString);
                                }
                            }

                            if (currAps)
                            {
                                succCnt++;
                            }
                            resultValues.Add(stateVal);
                        }

                    // Same aggregation as getWlanInfo. The entry key here is wlanLXAlarmInfo,
                    // while the failure key noWlanAlarmInfo is shared with the non-LX path.
                    if (resultValues.Count > 0)
                    {
                        ResultValue wlanOOVal = null;
                        if (succCnt == resultValues.Count)
                        {
                            wlanOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            wlanOOVal = new ResultValue(ResultState.Error);
                        }
                        wlanOOVal.addValue("succCnt", succCnt);

                        resultValues.ForEach(items => wlanOOVal.addValue("items", items));
                        result.addValue("wlanLXAlarmInfo", wlanOOVal);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Could not read performance data. ", e);
                result.addValue("noWlanAlarmInfo", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            return result;
        }        

        /*
         * getSLAsInfo
         */
        private Result getSlasInfo(SNMP snmp, System.Net.IPAddress address, string community, Result result)
        {
            try
            {
                List<ResultValue> resultValues = new List<ResultValue>();

                Variable[,] walkTable = snmp.getSNMPTable(address, SLAS_Table, community);

                int tableLength = walkTable.GetLength(0);
                // An empty SLA table is reported as Info, not as an error.
                if (tableLength == 0)
                {
                    oldMessage.AppendLine("---Info: No SLA found!");
                    result.addValue("noWlanSlaInfo", new ResultValue(ResultState.Info));
                }
                else
                {
                    int succCnt = 0;

                    for (int i = 0; i < tableLength; i++)
                    {
                        // Each row is parsed strictly. A non-numeric jitter, RTT or loss value
                        // throws, and the outer catch records noWlanSlaInfo as Error. Items
                        // already built for earlier rows are lost, but measurement values already
                        // set remain.
                        string sla_name = walkTable[i, SLA_NAME - 1].Data.ToString();
                        double jitter = double.Parse(walkTable[i, SLA_JITTER - 1].Data.ToString());
                        double avgRtt = double.Parse(walkTable[i, SLA_RTTAVG - 1].Data.ToString());
                        int pktLoss = int.Parse(walkTable[i, SLA_PKTLOSSPRCNT - 1].Data.ToString());
                        oldMessage.AppendLine("--Slas " + sla_name);

                        // data is an enum flag - so we have to convert it up front - else it would be a sum of an ever growing number that we then can only interpret by dividing it in our heads -.-
                        OctetString octStrWarningState = new OctetString(walkTable[i, SLA_WARNING - 1].Data.ToString());
                        // The field's text was wrapped in a new OctetString above;
                        // convertOctBitToInt turns it into a number before the cast to the enum.
                        SLA_WarningEntry warningState = (SLA_WarningEntry)convertOctBitToInt(octStrWarningState);
                        OctetString octStrCritState = new OctetString(walkTable[i, SLA_CRIT - 1].Data.ToString());
                        SLA_CritEntry critState = (SLA_CritEntry)convertOctBitToInt(octStrCritState);

                        bool currSlas = true;
                        ResultValue stateVal = null;
                        // Only eNone (1) passes; any other value, declared or not, makes the row
                        // fail.
                        if (critState == SLA_CritEntry.eNone)
                        {
                            stateVal = new ResultValue(ResultState.Ok);
                            oldMessage.AppendLine("-----OK: Crit State is" + critState.ToString());

                        }
                        else
                        {
                            stateVal = new ResultValue(ResultState.Error);
                            oldMessage.AppendLine("-----ERROR: Crit State is" + critState.ToString());
                            currSlas = false;
                        }

                        // The warning result is stored only as the sub-value warningState, while
                        // the item's own state comes from the critical field. A warning alone
                        // therefore leaves the item Ok but still keeps the row out of succCnt.
                        if (warningState == SLA_WarningEntry.eNone)
                        {

                            stateVal.addValue("warningState", ResultState.Ok);
                            oldMessage.AppendLine("-----OK: Warning State is" + warningState.ToString());

                        }
                        else
                        {
                            stateVal.addValue("warningState", ResultState.Error);
                            oldMessage.AppendLine("-----ERROR: Warning State is" + warningState.ToString());
                            currSlas = false;
                        }

                        if (currSlas)
                        {
                            succCnt++;

                        }

  

                        // Measurement keys embed the SLA name, so the name "wan1" gives "SLA wan1
                        // avg.Rtt".
                        result.MeasurementValues.setValue("SLA " + sla_name + " avg.Rtt", avgRtt);
                        result.MeasurementValues.setValue("SLA " + sla_name + " paket loss", pktLoss);
                        result.MeasurementValues.setValue("SLA " + sla_name + " jitter", jitter);

                        stateVal.addValue("warningStr", warningState.ToString());
                        stateVal.addValue("stateStr", critState.ToString());
                        stateVal.addValue("name", sla_name);

                        stateVal.addValue("jitter", jitter);
                        stateVal.addValue("avgRtt", avgRtt);
                        stateVal.addValue("paketLoss", pktLoss);
                        resultValues.Add(stateVal);
                    }

                    if (resultValues.Count > 0)
                    {
                        ResultValue wlanOOVal = null;
                        // For example, 2 SLAs where one has a warning give succCnt 1 of 2, so the
                        // entry is Error and result.State becomes Error.
                        if (succCnt == resultValues.Count)
                        {
                            wlanOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            wlanOOVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                        }
                        wlanOOVal.addValue("succCnt", succCnt);

                        resultValues.ForEach(items => wlanOOVal.addValue("items", items));
                        result.addValue("wlanSlas", wlanOOVal);
                    }

                }

            }
            catch (Exception e)
            {
                log4.Error("Could not read performance data. ", e);
                result.addValue("noWlanSlaInfo", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            return result;
        }

        /// <summary>
        /// Turns an SNMP octet-string flag field into the int that getSlasInfo casts to
        /// SLA_WarningEntry / SLA_CritEntry. The text is parsed in base 16: for example "11" gives
        /// 1*16+1 = 17.
        /// </summary>
        private int convertOctBitToInt(OctetString strOctet)
        {
            log4.Debug("strOctet "+strOctet);           
            
            // Hex text of the octet string, which the base-16 parse below depends on.
            string normalString = strOctet.ToHexString();
            
            log4.Debug("normalString " + normalString);

            // Removes the leading "0x"
            if (normalString.Contains("0x"))
            { 
                // Remove(0, 2) drops the first two characters whenever "0x" occurs anywhere in the
                // text. Spaces are stripped only in this branch, so text that has spaces but no
                // "0x" reaches the parse unchanged.
                normalString = normalString.Remove(0,2).Replace(" ","");
            }
            log4.Debug("normalString " + normalString);
            // The hex text from ToHexString is parsed here in base 16. A FormatException from
            // Convert.ToInt32 is caught in getSlasInfo and
            // turns the whole SLA block into noWlanSlaInfo = Error.
            int ret = Convert.ToInt32(normalString, 16);

            return ret;
        }
    }
    //end class
}
