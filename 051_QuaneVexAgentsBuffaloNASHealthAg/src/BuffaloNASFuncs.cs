/*
 * Runs one SNMP health check of a NAS and writes both a readable report and keyed ResultValue
 * entries into the caller's Result. getBuffaloNasData works in stages: reachability and SNMP
 * pre-checks, then basic device info, the disk table, the array table and the recent-error table.
 * Each stage appends a section to one shared StringBuilder and adds values to result. Stages can
 * only lower result.State to Failure and nothing sets it back, so the final state is the worst one
 * seen. Data stages run only when the pre-checks leave the state OK, and each stage traps its own
 * exceptions so a bad table does not stop the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Net;
using System.Threading;


namespace QuaneVex.Agents.BuffaloNASHealthAgent {
    /// <summary>
    /// Numeric values of the disk status column; getBuffaloNasData compares the cell against these
    /// through int casts, and any number outside them is reported as Unknown and fails the check.
    /// </summary>
    public enum DiskState { NORMAL = 0, ARRAY1 = 1, ARRAY2 = 2, STANDBY = 3, DEGRADED = 4, REMOVE = 5, STANDBY_REMOVED = 6, DEGRADED_REMOVED = 7,
        REMOVE_REMOVED = 8, ARRAY3 = 9, ARRAY4 = 10, MEDIA_CARTRIDGE = 11, ARRAY5 = 12, ARRAY6 = 13
    }


    /// <summary>
    /// Names printed for the array status column through a cast and ToString. Explicit assignments
    /// restart the count, so several members share a value: REBUILDING and ARRAY1 are both 1,
    /// VERY_DEGRADED and EXPANDING are both 3, DEGRADED1 and ARRAY3 are both 11.
    /// </summary>
    public enum ArrayState {
        NORMAL, REBUILDING, DEGRADED, VERY_DEGRADED, ARRAY1=1, ARRAY2=2, EXPANDING, DEVICE_LOST, EXPANDING_BROKEN, EXPANDING_DONE, GROUPING, UNGROUPING, EXPANDING_BROKEN_DONE,
        REINITIALIZATION, DEGRADED1, DEGRADED2, REBUILDING1, REBUILDING2, NOT_AVAILABLE, ARRAY3=11, ARRAY4=12, REDUNDANCY_DEGRADED, REDUNDANCY_DEGRADED1,
        REDUNDANCY_DEGRADED2, DEGRADED3, DEGRADED4, REBUILDING3, REBUILDING4, REDUNDANCY_DEGRADED3, REDUNDANCY_DEGRADED4, DEGRADED_MOUNT_FAULED, ARRAY5=21, ARRAY6=22
    }

    /// <summary>
    /// Implicit values 0 to 5 for the SMART column; only CAUTION (3) and FAIL (4) make a disk fail,
    /// and a number outside the enum gets the text Unknown.
    /// </summary>
    public enum DiskSmartState { UNAVAILABLE, UNKNOWN, NORMAL, CAUTION, FAIL, NOT_AVAILABLE_SE};


    /// <summary>
    /// Holds no instance state: the OIDs are constants and each call builds its own SNMP client, so
    /// one instance can serve repeated calls.
    /// </summary>
    public class BuffaloNASFuncs {
        // snmp oids
        // info
        private const string INFO_FIRMWARE = ".1.3.6.1.2.1.1.1.0";
        private const string INFO_UPTIME = ".1.3.6.1.2.1.1.3.0";
        private const string INFO_NAME = ".1.3.6.1.2.1.1.5.0";
        // disks
        private const string DISK_TABLE = ".1.3.6.1.4.1.5227.27.1.2";
        /// <summary>
        /// Column numbers are 1-based positions inside a DISK_TABLE row, and the reader uses array
        /// index column - 1, so DISK_USED_GIB (27) is read from index 26.
        /// </summary>
        private const int DISK_STATUS = 2;
        private const int DISK_CAPACITY = 3;
        private const int DISK_USED = 4;
        private const int DISK_SMART = 5;
        /// <summary>
        /// Remaining SSD life in percent; only values above zero reach the report and the result.
        /// </summary>
        private const int DISK_SSD_REMAINLIFE = 18;
        private const int DISK_CAPACITY_GIB = 24;
        private const int DISK_USED_GIB = 27;
        // array
        private const string ARRAY_TABLE = ".1.3.6.1.4.1.5227.27.1.3";
        /// <summary>
        /// ARRAY_USED_PERC is handled as percent used: 100 minus it gives the free percentage.
        /// </summary>
        private const int ARRAY_STATUS = 2;
        private const int ARRAY_CAPACITY = 3;
        private const int ARRAY_USED_PERC = 4;
        private const int ARRAY_CAPACITY_GIB = 5;
        private const int ARRAY_USED_GIB = 8;
        // errors
        private const string ERROR_TABLE = ".1.3.6.1.4.1.5227.27.1.4";
        /// <summary>
        /// Each error row supplies a message and a date text, and the date decides whether the row
        /// counts as recent.
        /// </summary>
        private const int ERROR_MSG = 2;
        private const int ERROR_DATE = 3;

        /// <summary>
        /// Uses the agent class's logger, so messages from this class and the agent appear under
        /// one logger name.
        /// </summary>
        private static readonly ILog log4 =
            LogManager.GetLogger(typeof(BuffaloNASHealthAgent));

        /// <summary>
        /// ip is resolved for the ping and the table walks but passed unresolved to isPossible and
        /// getSNMPValue; minPercent is the free-space threshold in percent applied to every disk
        /// and array; checkSMART decides whether the SMART column is parsed and reported. result is
        /// changed in place and also returned, with Message set to the full report at the end.
        /// </summary>
        public Result getBuffaloNasData(string ip, string community, int minPercent, bool checkSMART, Result result) {
            StringBuilder output = new StringBuilder();

            var snmp = new SNMP(2);
            snmp.Timeout = 25000;
            // Stays null when resolution throws; that path sets Failure, so the table reads that
            // take nipa are skipped.
            IPAddress nipa = null;

            output.AppendLine("BuffaloNAS Overview");
            output.AppendLine("------------------------------------");

            //lets do some pre-checks if the device is online or sth is wrong
            try {
                nipa = SNMP.getIPFromHostName(ip);
                //ping failed we retry
                if (!snmp.isDeviceOnline(nipa)) {
                    Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(nipa)) {
                        output.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Failure));
                        result.State = ResultState.Failure;
                    }
                }
                // Skipped when the ping check failed, or when result arrived in a state other than
                // OK.
                if (result.State == ResultState.OK) {
                    if (!snmp.isPossible(ip, community)) {
                        Thread.Sleep(10000);
                        if (!snmp.isPossible(ip, community)) {
                            output.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(ResultState.Failure));
                            result.State = ResultState.Failure;
                        }
                    }
                }
            }
            catch (Exception ex) {
                log4.Error("ReadyNAS Health, init funcs", ex);
                result.State = ResultState.Failure;
                output.AppendLine("Could not init Buffalo health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failure));
            }
            //if result = ok we test the NAS further
            if (result.State == ResultState.OK) {
                try {

                    string miFirmware = String.Empty;
                    string miUptime = String.Empty;
                    string miName = String.Empty;

                    try {
                        miFirmware = snmp.getSNMPValue(ip, INFO_FIRMWARE, community);
                        miUptime = snmp.getSNMPValue(ip, INFO_UPTIME, community);
                        miName = snmp.getSNMPValue(ip, INFO_NAME, community);

                        // Reported as missing only when all three values are empty; a single
                        // non-empty value is enough to go on to parsing.
                        if (string.IsNullOrEmpty(miFirmware) && string.IsNullOrEmpty(miUptime) && string.IsNullOrEmpty(miName)) {
                            output.AppendLine("--Info: No NAS basic information available.");
                            log4.Debug("No device information: " + miFirmware + " " + miUptime + " " + miName);
                            result.addValue("devInfoErr", new ResultValue(ResultState.Failure));
                        }
                        else {
                            // If the value contains '(', everything from the first '(' on is kept
                            // and parentheses are trimmed from both ends; for example "x
                            // (1.02:03:04)" becomes "1.02:03:04". A null uptime throws here into
                            // the catch below.
                            if (miUptime.Contains("(")) {
                                miUptime = miUptime.Substring(miUptime.IndexOf('('));
                                miUptime = miUptime.Trim(new char[] { '(', ')' });
                            }
                            // A text TimeSpan.Parse rejects throws into the catch below, which
                            // then drops all three info values, not just the uptime.
                            TimeSpan tspanUptime = TimeSpan.Parse(miUptime);
                            // Only whole days are kept; for "1.02:03:04" the report shows "1 days
                            // " and devInfo gets 1, the hours being discarded.
                            miUptime = String.Format("{0} days ",
                          tspanUptime.Days);
                            output.AppendLine("--Firmware: " + miFirmware);
                            output.AppendLine("--Uptime: " + miUptime);
                            output.AppendLine("--Devicename: " + miName);

                            // Created with state Unknown: device info carries data only and does
                            // not decide the outcome.
                            var devInfoVal = new ResultValue(ResultState.Unknown);
                            devInfoVal.addValue("firmware", miFirmware);
                            devInfoVal.addValue("uptime", tspanUptime.Days);
                            devInfoVal.addValue("name", miName);
                            result.addValue("devInfo", devInfoVal);
                        }
                    }
                    catch (Exception ex) {
                        output.AppendLine("--Info: No NAS basic information available.");
                        log4.Debug("Could not retrieve NAS basic information.", ex);
                        result.addValue("devInfoErr", new ResultValue(ResultState.Failure));
                    }
                    output.AppendLine();

                    output.AppendLine("Disk Overview");
                    output.AppendLine("------------------------------------");

                    try {
                        // disk stats
                        bool arrayFd = false; // lets us know if an array member disk has a problem, should be ignored
                        int diskState = 0;
                        double diskCap = 0;
                        int diskUsed = 0;
                        // -99 is the not-read marker; with checkSMART false it stays -99 and no
                        // SMART text is added.
                        int diskSMARTstate = -99;
                        int remSSDLIfe = -1;
                        double capGIB = 0;
                        double usedGIB = 0;
                        string diskStateStrg = String.Empty;
                        string diskCapString = String.Empty;
                        string diskUsedString = String.Empty;
                        string diskSMART = String.Empty;
                        string remSSDLIfeString = String.Empty;
                        string capGIBString = String.Empty;
                        string usedGIBString = String.Empty;
                        Lextm.SharpSnmpLib.Variable[,] table = null;
                        try {
                            table = snmp.getSnmpTableViaWalk(nipa, DISK_TABLE, community, 1, 29); // modern buffalo devices support max16bit array request

                        } catch {
                            // fallback needed if last element in table does not have 29 sub elements, eg sat-r6515 or wsr-as-r6115u3
                            table = snmp.getSNMPTable(nipa, DISK_TABLE, community);
                        }
                        // Each row is one disk; an empty table skips the loop and leads to the
                        // diskInfoErr branch after it.
                        int iterations = table.GetLength(0);
                        var diskInfoVals = new List<ResultValue>();
                        int diskSucCnt = 0;
                        for (int i = 0; i < iterations; i++) {
                            try {
                                // The working variables live outside the loop, so they are reset
                                // at the top of each row to keep one disk's values from leaking
                                // into the next.
                                diskStateStrg = String.Empty;
                                diskCapString = String.Empty;
                                diskUsedString = String.Empty;
                                diskSMART = String.Empty;
                                remSSDLIfeString = String.Empty;
                                capGIBString = String.Empty;
                                usedGIBString = String.Empty;
                                // diskState keeps -99 if its cell or its parse fails, which makes
                                // the row skipped further down.
                                diskState = -99;
                                diskCap = -99;
                                diskUsed = -99;
                                diskSMARTstate = -99;
                                remSSDLIfe = -99;
                                capGIB = -99;
                                usedGIB= -99;

                                // Each cell is read in its own try, so a short row or a null Data
                                // costs only that value; it becomes the text "-99", which parses
                                // back to the marker.
                                try {
                                    diskStateStrg = table[i, DISK_STATUS - 1].Data.ToString();
                                }
                                catch {
                                    diskStateStrg = "-99";
                                }
                                try {
                                    diskCapString = table[i, DISK_CAPACITY - 1].Data.ToString();
                                }
                                catch {
                                    diskCapString = "-99";
                                }
                                try {
                                    diskUsedString = table[i, DISK_USED - 1].Data.ToString();
                                }
                                catch {
                                    diskUsedString = "-99";
                                }
                                try {
                                    diskSMART = table[i, DISK_SMART - 1].Data.ToString();
                                }
                                catch {
                                    diskSMART = "-99";
                                }
                                try {
                                    remSSDLIfeString = table[i, DISK_SSD_REMAINLIFE - 1].Data.ToString();
                                }
                                catch {
                                    remSSDLIfeString = "-99";
                                }
                                try {
                                    capGIBString = table[i, DISK_CAPACITY_GIB - 1].Data.ToString();
                                }
                                catch {
                                    capGIBString = "-99";
                                }
                                try {
                                    usedGIBString = table[i, DISK_USED_GIB - 1].Data.ToString();
                                }
                                catch {
                                    usedGIBString = "-99";
                                }

                                // These three parses are unguarded: a non-numeric cell throws to
                                // the general catch below, which logs, and the row is still
                                // evaluated with whatever parsed before the failure.
                                if (!String.IsNullOrEmpty(diskStateStrg))
                                    diskState = Int32.Parse(diskStateStrg);
                                if (!String.IsNullOrEmpty(diskCapString))
                                    diskCap = Double.Parse(diskCapString);
                                if (!String.IsNullOrEmpty(diskUsedString))
                                    diskUsed = Int32.Parse(diskUsedString);
                                // SMART is parsed only when requested, while remaining life and
                                // the GiB values are always parsed, each falling back to -99.
                                if (checkSMART) {
                                    try {
                                        diskSMARTstate = Int32.Parse(diskSMART);
                                    }
                                    catch {
                                        diskSMARTstate = -99;
                                    }
                                }
                                try {
                                    remSSDLIfe = Int32.Parse(remSSDLIfeString);
                                }
                                catch {
                                    remSSDLIfe = -99;
                                }
                                try {
                                    capGIB = Double.Parse(capGIBString);
                                }
                                catch (Exception) {
                                    capGIB = -99;
                                }
                                try {
                                    usedGIB = Double.Parse(usedGIBString);
                                }
                                catch (Exception) {
                                    usedGIB = -99;
                                }

                            }
                            catch (NullReferenceException) {
                                continue;
                            }
                            catch (Exception ex) {
                                log4.Debug("Table length: " + iterations.ToString());
                                log4.Debug("i: " + i.ToString());
                                log4.Debug("diskState: " + diskStateStrg);
                                log4.Debug("diskCap: " + diskCapString);
                                log4.Debug("diskUsed: " + diskUsedString);
                                log4.Debug("Exception", ex);
                            }
                            string resStr = String.Empty;
                            double percentFreeDisk = 0;
                            double freeDisk = 0;
                            string diskSMARTresult = String.Empty;
                            // -99 means table data not ready yet
                            if (diskState > -1) {
                                bool diskStateB = false;
                                bool diskSMARTstateB = false;
                                // Only DEGRADED and numbers outside the enum fail the check here;
                                // the other states, removed disks included, are reported as text
                                // only.
                                switch (diskState) {
                                    case ((int)DiskState.NORMAL):
                                        resStr = "No Array, Normal";
                                        break;
                                    case ((int)DiskState.ARRAY1):
                                        resStr = "Part of array1";
                                        arrayFd = true;
                                        break;
                                    case ((int)DiskState.ARRAY2):
                                        resStr = "Part of array2";
                                        arrayFd = true;
                                        break;
                                    case ((int)DiskState.STANDBY):
                                        resStr = "Stand-By and Poweroff";
                                        break;
                                    case ((int)DiskState.DEGRADED):
                                        resStr = "Degraded and Removed";
                                        diskSMARTstateB = true;
                                        diskStateB = true;
                                        result.State = ResultState.Failure;
                                        break;
                                    case ((int)DiskState.REMOVE):
                                        resStr = "Removed from array by user and power-off";
                                        break;
                                    case ((int)DiskState.STANDBY_REMOVED):
                                        resStr = "Standby and removed from NAS";
                                        break;
                                    case ((int)DiskState.DEGRADED_REMOVED):
                                        resStr = "Degraded and removed from array and NAS";
                                        break;
                                    case ((int)DiskState.REMOVE_REMOVED):
                                        resStr = "Removed from array and NAS";
                                        break;
                                    case ((int)DiskState.ARRAY3):
                                        resStr = "Part of array3";
                                        break;
                                    case ((int)DiskState.ARRAY4):
                                        resStr = "Part of array4";
                                        break;
                                    case ((int)DiskState.MEDIA_CARTRIDGE):
                                        resStr = "Media cartridge";
                                        break;
                                    case ((int)DiskState.ARRAY5):
                                        resStr = "Part of array5";
                                        break;
                                    case ((int)DiskState.ARRAY6):
                                        resStr = "Part of array6";
                                        break;
                                    default:
                                        resStr = "Unknown";
                                        diskStateB = true;
                                        result.State = ResultState.Failure;
                                        break;
                                }

                                bool? smartFail = null;
                                // A value of 0 is left out of the SMART evaluation, so such disks
                                // get no SMART text; -99 from a failed parse falls to the default
                                // branch and reads Unknown.
                                if (checkSMART && diskSMARTstate != 0) {
                                    switch ((DiskSmartState)diskSMARTstate) {
                                        case DiskSmartState.UNAVAILABLE:
                                            diskSMARTresult = "Unavailable";
                                            smartFail = false;
                                            break;
                                        case DiskSmartState.UNKNOWN:
                                            diskSMARTresult = "Unknown";
                                            smartFail = false;
                                            break;
                                        case DiskSmartState.NORMAL:
                                            diskSMARTresult = "Normal";
                                            smartFail = false;
                                            break;
                                        case DiskSmartState.CAUTION:
                                            diskSMARTresult = "Caution";
                                            // CAUTION is treated as strictly as FAIL: both fail
                                            // the whole result and take the disk out of the
                                            // success count.
                                            result.State = ResultState.Failure;
                                            smartFail = true;
                                            diskStateB = true;
                                            break;
                                        case DiskSmartState.FAIL:
                                            diskSMARTresult = "fail";
                                            result.State = ResultState.Failure;
                                            smartFail = true;
                                            diskStateB = true;
                                            break;
                                        case DiskSmartState.NOT_AVAILABLE_SE:
                                            // Gives no SMART text yet still records smartState OK.
                                            diskSMARTresult = String.Empty;
                                            smartFail = false;
                                            break;
                                        default:
                                            diskSMARTresult = "Unknown";
                                            smartFail = false;
                                            break;
                                    }
                                }

                                var diskInfoEach = (ResultValue)null;

                                // diskSMARTstateB is set only in the DEGRADED case, so that is the
                                // only disk whose own ResultValue is created as Failure; the other
                                // problems are recorded through smartState, spaceState and the
                                // counters.
                                if (diskSMARTstateB)
                                    diskInfoEach = new ResultValue(ResultState.Failure);
                                else
                                    diskInfoEach = new ResultValue(ResultState.OK);
                                // smartState is written only when checkSMART is on: Failure or OK
                                // from the switch, and Unknown when the value was 0.
                                if (checkSMART) {
                                    if (diskSMARTstate != 0) {
                                        diskInfoEach.addValue("smart", diskSMARTresult);
                                        if (smartFail != null) {
                                            if ((bool)smartFail)
                                                diskInfoEach.addValue("smartState", ResultState.Failure);
                                            else
                                                diskInfoEach.addValue("smartState", ResultState.OK);
                                        }
                                        else
                                            diskInfoEach.addValue("smartState", ResultState.Unknown);
                                    }
                                    else
                                        diskInfoEach.addValue("smartState", ResultState.Unknown);
                                }
                                if (remSSDLIfe > 0)
                                    diskInfoEach.addValue("SSDlifetime", remSSDLIfe);
                                // Disks are numbered by their 0-based row index, while arrays
                                // below are numbered from 1.
                                output.AppendLine("--Disk #" + i.ToString() + ": ");
                                output.Append("----" + diskInfoEach.State.ToString() + ": has state " + resStr);
                                if (checkSMART && diskSMARTstate != 0) {
                                    output.Append(", SMART-State: " + diskSMARTresult);
                                }
                                if (remSSDLIfe > 0) {
                                    output.Append(", Remaining SSD lifetime: " + remSSDLIfe.ToString() + "%");
                                }
                                output.AppendLine();
                                diskInfoEach.addValue("number", i);
                                diskInfoEach.addValue("stateStr", resStr);

                                // diskUsed is read as a percentage; for example used 40 on
                                // capacity 2000 gives 60 % free and Math.Round(2000 * 0.6, 1) =
                                // 1200.
                                if (diskUsed > 0) {
                                    log4.Debug("Calculating percentfreeDisk std way");
                                    percentFreeDisk = 100 - diskUsed;
                                    freeDisk = Math.Round(diskCap * (percentFreeDisk / 100), 1);
                                }
                                else {
                                    // the new way:
                                    log4.Debug("Calculating percentfreeDisk new gibibyte way: " + usedGIB.ToString() + ", " + capGIB.ToString());
                                    // For example 300 used of 1000 GiB gives 100 - Math.Round(30)
                                    // = 70 % free and 700 free. Math.Round rounds halves to even,
                                    // so 32.5 % used becomes 32. Capacity 0 with used 0 gives NaN
                                    // and a positive used over capacity 0 gives negative infinity;
                                    // both fail the >= 0 test below and become Unknown.
                                    if (usedGIB >= 0 && capGIB >= 0) {
                                        percentFreeDisk = 100 - Math.Round(usedGIB / capGIB * 100);
                                        freeDisk = capGIB - usedGIB;
                                    }
                                    else {
                                        // -99
                                        percentFreeDisk = -99;
                                    }
                                }

                                // The threshold is strict: with minPercent 10, exactly 10 % free
                                // passes and 9 % fails, and low space also takes the disk out of
                                // the success count.
                                if (percentFreeDisk >= 0) {
                                    if (percentFreeDisk < minPercent) {
                                        diskInfoEach.addValue("spaceState", ResultState.Failure);
                                        output.AppendLine("----" + ResultState.Failure.ToString() + ": Free Space is too low, " + percentFreeDisk.ToString() + " % ( " + freeDisk.ToString() + " GB of " + diskCap.ToString() + " GB )");
                                        result.State = ResultState.Failure;
                                        diskStateB = true;
                                    }
                                    else {
                                        diskInfoEach.addValue("spaceState", ResultState.OK);
                                        output.AppendLine("----" + ResultState.OK.ToString() + ": Free Space is " + percentFreeDisk.ToString() + " % ( " + freeDisk.ToString() + " GB of " + diskCap.ToString() + " GB )");
                                    }
                                    diskInfoEach.addValue("capacity", diskCap);
                                    diskInfoEach.addValue("used", diskUsed);
                                    diskInfoEach.addValue("spaceLeftPerc", percentFreeDisk);
                                    diskInfoEach.addValue("spaceLeft", freeDisk);
                                }
                                else {
                                    // An unknown free space is reported but does not change the
                                    // disk's success count or the result state.
                                    diskInfoEach.addValue("spaceState", ResultState.Unknown);
                                    output.AppendLine("----" + ResultState.Unknown.ToString() + ": Free Space is could not be calculated!");
                                }
                                // diskStateB is set by DEGRADED, an unknown state, SMART caution
                                // or fail, or low space; any of these keeps the disk out of
                                // diskSucCnt.
                                if (!diskStateB)
                                    diskSucCnt++;
                                diskInfoVals.Add(diskInfoEach);
                            }
                        }
                        // no array failure will not be returned (eg not showing the disk):
                        if (iterations == 0 && !arrayFd) {
                            output.AppendLine("--Error: No Disk information available. Please make sure snmp is enabled and the community is correct!");
                            log4.Debug("Could not retrieve Disk information.");
                            result.State = ResultState.Failure;
                            result.addValue("diskInfoErr", new ResultValue(ResultState.Failure));
                        }
                        else if (diskInfoVals.Count > 0) {
                            var diskOVVal = (ResultValue)null;
                            // A single unsuccessful disk fails both the disk summary and the whole
                            // result; succCnt and the per-disk items, each added under the
                            // repeated key items, show which disk was at fault.
                            if (diskSucCnt != diskInfoVals.Count) {
                                result.State = ResultState.Failure;
                                diskOVVal = new ResultValue(ResultState.Failure);
                            }
                            else {
                                diskOVVal = new ResultValue(ResultState.OK);
                            }
                            diskOVVal.addValue("succCnt", diskSucCnt);
                            diskInfoVals.ForEach(delegate (ResultValue item) {
                                diskOVVal.addValue("items", item);
                            });
                            result.addValue("diskInfo", diskOVVal);
                        }
                    }
                    catch (Exception ex) {
                        output.AppendLine("--Error: No Disk information available. Please make sure snmp is enabled and the community is correct!");
                        log4.Debug("Could not retrieve Disk information.", ex);
                        result.State = ResultState.Failure;
                        result.addValue("diskInfoErr", new ResultValue(ResultState.Failure));
                    }
                    output.AppendLine();

                    output.AppendLine("Array Overview");
                    output.AppendLine("------------------------------------");

                    /******************* Array infos**************************/
                    try {
                        Lextm.SharpSnmpLib.Variable[,] table = null;
                        try {
                            // Requests columns 1 to 10 and falls back to the plain table read the
                            // same way as the disk stage.
                            table = snmp.getSnmpTableViaWalk(nipa, ARRAY_TABLE, community, 1, 10);
                        }
                        catch {
                            table = snmp.getSNMPTable(nipa, ARRAY_TABLE, community);
                        }
                        int iterations = table.GetLength(0);
                        var arrayInfoVals = new List<ResultValue>();
                        int arraySucCnt = 0;
                        for (int i = 0; i < iterations; i++) {
                            log4.Debug("Iteration "+i.ToString());
                            // -99 marks an unreadable status; such rows print nothing and are not
                            // counted.
                            int arrayState = -99;
                            try {
                                arrayState = Int32.Parse(table[i, ARRAY_STATUS - 1].Data.ToString());
                            }
                            catch {
                                log4.Debug("Could not read array_status in iteration " + i.ToString());
                                arrayState = -99;
                            }


                            int arrayCap = -1;
                            int arrayUsed = -1;
                            int arrayCapGIB = -1;
                            int arrayUsedGIB = -1;

                            var resVal = new ResultValue(ResultState.Unknown);

                            if (arrayState != -99) {
                                // The cast prints the enum name for known values and the bare
                                // number otherwise; since values repeat, a shared number prints
                                // one of its names.
                                output.AppendLine("--Info: Array #" + (i + 1) + ": " + ((ArrayState)arrayState));
                                // A status of 1 or -1 gets only this info line: no capacity check,
                                // no ResultValue and no effect on the counters.
                                if (arrayState != 1 && arrayState != -1) {
                                    string arrayCapString = String.Empty;
                                    string arrayUsedString = String.Empty;
                                    string arrayCapGIBString = String.Empty;
                                    string arrayUsedGIBString = String.Empty;

                                    // Each cell read keeps its own fallback to "-99"; the outer
                                    // catch sets "0" for three of the values if anything else
                                    // throws.
                                    try {
                                        try {

                                            arrayCapString = table[i, ARRAY_CAPACITY - 1].Data.ToString();

                                        }
                                        catch {
                                            log4.Debug("arrayCapString not available " + i.ToString());
                                            arrayCapString = "-99";
                                        }

                                        try {

                                            arrayUsedString = table[i, ARRAY_USED_PERC - 1].Data.ToString();

                                        }
                                        catch {
                                            log4.Debug("arrayUsedString not available " + i.ToString());
                                            arrayUsedString = "-99";
                                        }

                                        try {

                                            arrayCapGIBString = table[i, ARRAY_CAPACITY_GIB - 1].Data.ToString();

                                        }
                                        catch {
                                            log4.Debug("arrayCapGIBString not available " + i.ToString());
                                            arrayCapGIBString = "-99";
                                        }

                                        try {

                                            arrayUsedGIBString = table[i, ARRAY_USED_GIB - 1].Data.ToString();

                                        }
                                        catch {
                                            log4.Debug("arrayUsedGIBString not available " + i.ToString());
                                            arrayUsedGIBString = "-99";
                                        }
                                    }
                                    catch (Exception ex) {
                                        log4.Debug("Could NOT parse capacities, using 0 instead. ", ex);
                                        arrayCapString = "0";
                                        arrayUsedString = "0";
                                        arrayUsedGIBString = "0";
                                    }
                                    log4.Debug("Capacity: " + arrayCapString + ", Used: " + arrayUsedString);

                                    // A capacity in GiB that can't be parsed becomes 0, which
                                    // disables the GiB override below.
                                    try {
                                        arrayCapGIB = Int32.Parse(arrayCapGIBString);
                                    }
                                    catch {
                                        arrayCapGIB = 0;
                                    }

                                    // These two parses are unguarded: a non-numeric capacity or
                                    // used-percent text throws to the array-stage catch, which
                                    // reports the whole array section as arrInfoErr.
                                    arrayCap = Int32.Parse(arrayCapString);
                                    arrayUsed = Int32.Parse(arrayUsedString);
                                    try {
                                        arrayUsedGIB = Int32.Parse(arrayUsedGIBString);
                                    }
                                    catch {
                                        arrayUsedGIB = 0;
                                    }

                                    // The GiB capacity replaces the table capacity only when used
                                    // percent is missing or zero and both GiB values are positive;
                                    // for example used -99, capGIB 2000 and usedGIB 500 switch
                                    // arrayCap to 2000.
                                    if (arrayUsed <= 0 && arrayCapGIB > 0 && arrayUsedGIB > 0) {
                                        arrayCap = arrayCapGIB;
                                    }
                                    double arrayFreePerc = 0;
                                    double arrayFreeGIB = 0;
                                    // For example used 25 on capacity 4000 gives 75 % free and
                                    // Math.Round(4000 * 0.75, 1) = 3000.
                                    if (arrayUsed > 0) {
                                        log4.Debug("Calc freespace array Using std way " + arrayUsed.ToString());
                                        arrayFreePerc = 100 - arrayUsed;
                                        arrayFreeGIB = Math.Round((double)(arrayCap) * (arrayFreePerc / 100), 1);
                                    }
                                    else {
                                        // used percent not available, lets calc it the new results says
                                        log4.Debug("Calc freespace array Using new gibibyte way "+arrayUsedGIB.ToString()+", "+arrayCap.ToString());
                                        // For example 500 used of 2000 gives 100 - Math.Round(25)
                                        // = 75 % free and 1500 free; the double casts avoid
                                        // integer division, which would give 0 for any used below
                                        // capacity. Capacity 0 yields NaN or infinity and ends in
                                        // the Unknown branch.
                                        arrayFreePerc = 100 - Math.Round(((double)arrayUsedGIB / (double)arrayCap) * 100);
                                        arrayFreeGIB = arrayCap - arrayUsedGIB;
                                    }
                                    // -99 is used a fallback
                                    if (arrayFreePerc >= 0) {
                                        // Strict threshold as for disks; low space fails the
                                        // result and leaves the array out of arraySucCnt.
                                        if (arrayFreePerc < minPercent) {
                                            resVal.addValue("spaceState", ResultState.Failure);
                                            output.AppendLine("----" + ResultState.Failure.ToString() + ": Free Space is too low, " + arrayFreePerc.ToString() + " % ( " + arrayFreeGIB.ToString() + " of " + arrayCap.ToString() + " GB )");
                                            result.State = ResultState.Failure;
                                        }
                                        else {
                                            arraySucCnt++;
                                            resVal.addValue("spaceState", ResultState.OK);
                                            output.AppendLine("----" + ResultState.OK.ToString() + ": Free Space is " + arrayFreePerc.ToString() + " % ( " + arrayFreeGIB.ToString() + " of " + arrayCap.ToString() + " GB)");
                                        }
                                        resVal.addValue("spaceLeft", arrayFreeGIB);
                                        resVal.addValue("capacity", arrayCap);
                                        resVal.addValue("used", arrayUsed);
                                        resVal.addValue("spaceLeftPerc", arrayFreePerc);
                                    }
                                    else {
                                        // Unlike a disk, an array whose free space can't be
                                        // computed still counts as successful.
                                        arraySucCnt++;
                                        resVal.addValue("spaceState", ResultState.Unknown);
                                        output.AppendLine("----" + ResultState.Unknown.ToString() + ": Free Space is could not be calculated!");
                                    }
                                    string resStr = ((ArrayState)arrayState).ToString();
                                    resVal.addValue("number", i + 1);
                                    resVal.addValue("stateStr", resStr);
                                    arrayInfoVals.Add(resVal);
                                }
                            }
                        }
                        // An empty array table fails the check, while rows that were all skipped
                        // (status -99, 1 or -1) add neither arrInfoErr nor arrayInfo.
                        if (iterations == 0) {
                            output.AppendLine("--Error: No Array information available. Please make sure snmp is enabled and the community is correct!");
                            log4.Debug("Could not retrieve Array information.");
                            result.State = ResultState.Failure;
                            result.addValue("arrInfoErr", new ResultValue(ResultState.Failure));
                        }
                        else if (arrayInfoVals.Count > 0) {
                            var arrOVVal = (ResultValue)null;
                            if (arraySucCnt != arrayInfoVals.Count) {
                                result.State = ResultState.Failure;
                                arrOVVal = new ResultValue(ResultState.Failure);
                            }
                            else {
                                arrOVVal = new ResultValue(ResultState.OK);
                            }
                            arrOVVal.addValue("succCnt", arraySucCnt);
                            arrayInfoVals.ForEach(delegate (ResultValue item) {
                                arrOVVal.addValue("items", item);
                            });
                            result.addValue("arrayInfo", arrOVVal);
                        }

                    }
                    catch (Exception ex) {
                        output.AppendLine("--Error: No Array information available. Please make sure snmp is enabled and the community is correct!");
                        log4.Debug("Could not retrieve Array information.", ex);
                        result.State = ResultState.Failure;
                        result.addValue("arrInfoErr", new ResultValue(ResultState.Failure));
                    }

                    /******************* Error infos **************************/
                    try {

                        // The test runs on the text form of result, so whether the error table is
                        // read depends on how Result renders the keys added so far.
                        if (result.ToString().Contains("arrInfoErrVal") && result.ToString().Contains("diskInfoErrVal")) {
                            // ignore this module
                            log4.Debug("Could not retrieve Error information.");
                            result.addValue("errInfoErrVal", new ResultValue(ResultState.Failure));
                        }
                        else {
                            Lextm.SharpSnmpLib.Variable[,] table = null;
                            // Changed after the disk and array reads, so it affects only the
                            // error-table requests.
                            snmp.RetryOnEmptyTableResult = false;
                            try {
                                table = snmp.getSnmpTableViaWalk(nipa, ERROR_TABLE, community, 1, 3);
                            }
                            catch {
                                table = snmp.getSNMPTable(nipa, ERROR_TABLE, community);
                            }
                            output.AppendLine();
                            output.AppendLine("Error Overview");
                            output.AppendLine("------------------------------------");
                            // Each row is one logged event with a message and a date text.
                            int iterations = table.GetLength(0);
                            int errCnt = 0;

                            for (int i = 0; i < iterations; i++) {
                                // These cell reads are unguarded: a short row throws to the stage
                                // catch and ends the error section.
                                string errorMessage = table[i, ERROR_MSG - 1].Data.ToString();
                                string errorDate = table[i, ERROR_DATE - 1].Data.ToString();
                                log4.Debug("Error event found: " + errorMessage + ", occured: |" + errorDate + "|");
                                string reformErrDate = String.Empty;
                                DateTime errDT = DateTime.MinValue; ;
                                try {
                                    // TryParse does not throw on a bad format; it leaves errDT at
                                    // DateTime.MinValue, and reformErrDate is then that value's
                                    // text.
                                    DateTime.TryParse(errorDate, out errDT);
                                    reformErrDate = errDT.ToString();
                                }
                                catch (Exception ex) {
                                    log4.Debug("You shall not parse! ", ex);
                                }
                                TimeSpan tDif = DateTime.Now - errDT;
                                // Only events at most 24 hours old count, measured against local
                                // time; a date in the future gives a negative span and counts too.
                                // Every counted event fails the whole result.
                                if (tDif.TotalHours <= 24) {
                                    ResultValue errVal = new ResultValue(ResultState.Failure);
                                    result.State = ResultState.Failure;
                                    if (!errDT.Equals(DateTime.MinValue)) {
                                        output.AppendLine("--Error: #" + i + ": " + errorMessage + ", occured: " + reformErrDate);
                                        errVal.addValue("date", reformErrDate);

                                    }
                                    else {
                                        errCnt++;
                                        output.AppendLine("--Error: #" + i + " error: " + errorMessage);
                                        log4.Debug("Could not parse errorDate RAW: " + errorDate);
                                        result.addValue("errInfoErrVal", new ResultValue(ResultState.Failure));
                                    }
                                    errVal.addValue("number", i);
                                    errVal.addValue("message", errorMessage);
                                    // Each recent event is added under the repeated key errorInfo,
                                    // with its row number and message.
                                    result.addValue("errorInfo", errVal);
                                    errCnt++;

                                }
                            }
                            // errCnt stays 0 when no event is within 24 hours, including when the
                            // table is empty, and an OK entry is added.
                            if (errCnt == 0) {
                                ResultValue errVal = new ResultValue(ResultState.OK);
                                output.AppendLine("--OK: No errors occured in the last 24 hours");
                                result.addValue("noErrorsFnd", errVal);
                            }
                        }
                    }
                    catch (Exception ex) {
                        log4.Debug("Could not retrieve Error information. Maybe no errors occured", ex);
                        result.addValue("errInfoErr", new ResultValue(ResultState.Failure));
                    }
                }
                catch (Exception ex) {
                    // log messages which come from the SNMP classes
                    log4.Debug("Buffalo NAS funcs: ", ex);
                    output.AppendLine("An unknown error has occured in during the execution of our Buffalo NAS health check!");
                    result.State = ResultState.Failure;
                    result.addValue("unknownErr", new ResultValue(ResultState.Failure));
                }
            }
            // Message is set after all stages, so it also carries the header and the pre-check
            // lines when the data stages were skipped.
            result.Message = output.ToString();
            return result;
        }
    }
}
