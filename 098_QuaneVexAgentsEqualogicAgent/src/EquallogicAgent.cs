/*
 * Polls a storage array over SNMP v1 and turns its overall health, per-disk status and per-volume
 * state and space usage into one Result, holding nested values and a readable text report. The
 * agent class reads its parameters and hands them to EquallogicFuncs.getEqualogicInfo. That method
 * first settles on a reachable address, then reads the overall, disk and volume tables in that
 * order. The three table stages run only if initialisation left the state Ok. A failing check
 * marks the result Failed but the later stages still run, while an exception ends all remaining
 * stages. getDisks feeds the remote-data lookup, and its disk names must match the ignored-disk
 * entries the check later compares against. The helper's lastIP field carries the chosen address
 * from one run to the next.
 */
using Lextm.SharpSnmpLib;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.EqualogicAgent
{
    /// <summary>
    /// Helper holding all SNMP logic; the agent keeps one instance, so lastIP and oldMessage live
    /// as long as that agent object.
    /// </summary>
    class EquallogicFuncs
    {
        #region consts
        /// <summary>
        /// Table root OIDs paired with 1-based column numbers; the disk and volume code reads
        /// column c at array index c - 1, and the overall code reads indexes 0 to 2 directly.
        /// </summary>
        private const string OVERALL_STATUS_TABLE = ".1.3.6.1.4.1.12740.2.1.5";
        private const int OVERALL_STATE = 1;
        private const int OVERALL_WARNINGS = 2;
        private const int OVERALL_CRITICALS = 3;

        private const string DISK_TABLE = ".1.3.6.1.4.1.12740.3.1.1";
        private const int DISK_SERIAL = 5;
        private const int DISK_STATUS = 8;
        private const int DISK_ERRORS = 9;

        /// <summary>
        /// Columns read from a second table; row i of this table is paired with row i of VOL_TABLE
        /// as the same volume.
        /// </summary>
        private const string VOL_STAT_TABLE = ".1.3.6.1.4.1.12740.5.1.7.7";
        private const int VOL_STAT__OP_STATUS = 8;
        private const int VOL_STAT__ALLOCATED_SPACE = 13;

        private const string VOL_TABLE = ".1.3.6.1.4.1.12740.5.1.7.1";
        private const int VOL_NAME = 4;
        private const int VOL_SIZE = 8;
        /// <summary>
        /// Per-volume percentage threshold read from the device; a diskSpaceError other than -1
        /// replaces it.
        /// </summary>
        private const int VOL_THIN_PERC_WARN = 28;

        #endregion

        private static readonly ILog log4 = LogManager.GetLogger(typeof(EqualogicAgent));

        /// <summary>
        /// Report text, rebuilt at the start of each getEqualogicInfo call and copied into
        /// result.Message at its end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Written only on the comma-separated address path, including with an empty string when
        /// getUsedIP finds nothing, and read only by getUsedIP.
        /// </summary>
        private string lastIP;
        /// <summary>
        /// Fills and returns the same result object it was given. A level of "critical" turns a
        /// Warning overall state into information only; ignoredDisks must hold exact disk names;
        /// diskSpaceError of -1 keeps the device thresholds. Failures in the init block and in the
        /// table block are caught separately and recorded under "unknownInitErr" and "unknownErr",
        /// so neither block lets an exception out of this method.
        /// </summary>
        public Result getEqualogicInfo(string ip, string community, string level, List<string> ignoredDisks, int diskSpaceError, Result result)
        {
            oldMessage = new StringBuilder();

            oldMessage.AppendLine("EqualLogic Overview");
            oldMessage.AppendLine("-----------------------------------");

            // The timeout is raised only after the reachability checks below, so those checks run
            // before the longer timeout is set.
            SNMP snmp = new SNMP(SNMP.SNMPVersion.V1);
            IPAddress sad = null;

            #region init

            try
            {
                // Each volume that has a non-zero threshold later adds one percentage entry here.
                result.MeasurementValues = new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.PERCENTAGE);

                //multiple ips transmitted... select last known or new IP
                bool multipleIPsTransmitted = false;
                // A value containing a comma goes through getUsedIP; a single host or address
                // instead gets two pings and an SNMP probe below.
                if (ip.Contains(","))
                {
                    multipleIPsTransmitted = true;
                    // Several comma-separated addresses are reduced to one reachable address; the
                    // choice is kept in lastIP so later runs try it first.
                    ip = getUsedIP(ip, community, snmp);
                    lastIP = ip;
                }

                if (!multipleIPsTransmitted)
                {
                    //Hostname or IP, try ping cause snmp is stupid
                    if (!snmp.isDeviceOnline(ip)) //1st try
                    {
                        // Waits 5 seconds before the second ping so one lost reply does not fail
                        // the check; only two failed pings record "pingFail".
                        Thread.Sleep(5000);
                        //2nd only when no error occurred
                        if (!snmp.isDeviceOnline(ip))
                        {
                            oldMessage.AppendLine("Device seems to be offline (ping failed twice..)");
                            result.State = ResultState.Failed;
                            ResultValue pingFailVal = new ResultValue(ResultState.Failed);
                            result.addValue("pingFail", pingFailVal);
                        }
                    }

                    //no ping fail error, anyway, try snmp
                    if (result.State == ResultState.Ok && !snmp.isPossible(ip, community))
                    {
                        // The SNMP probe runs only when the ping step left the state Ok, so this
                        // path records at most one of "pingFail" and "snmpFail".
                        result.State = ResultState.Failed;
                        oldMessage.AppendLine("Standard information from snmp could not be received. Please make sure snmp is working properly. Other possible reasons could be networking problems.");
                        ResultValue generalSNMPErr = new ResultValue(ResultState.Failed);
                        result.addValue("snmpFail", generalSNMPErr);
                    }
                }
                else
                {
                    //multiple ips given, so it's checked before (getUsedIP)
                    if (string.IsNullOrEmpty(ip))
                    {
                        // An empty address here means getUsedIP found no entry that passed its
                        // checks.
                        result.State = ResultState.Failed;
                        oldMessage.AppendLine("Standard information from snmp could not be received. Please make sure snmp is working properly. Other possible reasons could be networking problems.");
                        ResultValue generalSNMPErr = new ResultValue(ResultState.Failed);
                        result.addValue("snmpFail", generalSNMPErr);
                    }
                }



                //set timeout higher cause snmp walk is used (needs more time)
                snmp.Timeout = 100000;//100 second -- equalogic is very slow....


                // The resolved address is used by every table read below; a resolution exception
                // lands in the init catch.
                sad = SNMP.getIPFromHostName(ip);


            }
            catch (Exception ee)
            {
                // Marks the result Failed, which makes the state check before the table reads skip
                // all three stages; the collected message is still returned.
                log4.Error("EqualLogic execute, init checks", ee);
                oldMessage.AppendLine("Initialisation of Equallogic check failed! Please check all your entered settings for correctness.");

                ResultValue unknownInitErr = new ResultValue(ResultState.Failed);
                result.addValue("unknownInitErr", unknownInitErr);
                result.State = ResultState.Failed;
            }

            #endregion

            try
            {
                #region overall

                // All three stages sit behind this one check; a Failed state set by the overall
                // stage does not stop the disk and volume stages.
                if (result.State == ResultState.Ok)
                {

                    Variable[,] overallResult = snmp.getSnmpTableViaWalk(sad, OVERALL_STATUS_TABLE, community, OVERALL_WARNINGS, OVERALL_CRITICALS);

                    // The first dimension is looped as rows; in each row index 0 holds the state
                    // and indexes 1 and 2 hold the warning and critical bit fields as octet
                    // strings.
                    int columns = overallResult.GetLength(0);

                    OverallStatus overallState = OverallStatus.Unknown;
                    string warnInfo = string.Empty;
                    string criticalInfo = string.Empty;
                    ResultValue ovRes = new ResultValue(ResultState.Ignore);

                    for (int i = 0; i < columns; i++)
                    {
                        // overallState ends with the last row's value, and the warning and
                        // critical text comes from the last row that was not Normal; a non-numeric
                        // cell throws to the outer catch.
                        overallState = (OverallStatus)Int32.Parse(overallResult[i, 0].Data.ToString());
                        if (overallState != OverallStatus.Normal)
                        {
                            OctetString warningField = (OctetString)overallResult[i, 1].Data;//WarnField
                            OctetString criticalField = (OctetString)overallResult[i, 2].Data;//CriticalField

                            // Each octet string becomes a string of bit characters, which
                            // getExtendedStatusInfos maps position by position to WARN_COND or
                            // CRIT_COND names.
                            string warningBits = StringTools.HexStringToBinary(warningField.ToHexString());
                            string criticalBits = StringTools.HexStringToBinary(criticalField.ToHexString());

                            warnInfo = this.getExtendedStatusInfos(warningBits, "warning");
                            criticalInfo = this.getExtendedStatusInfos(criticalBits, "critical");
                        }
                    }

                    // Normal gives Ok. Warning gives Ignore with an INFO line when level is
                    // "critical", otherwise Failed. Critical, Unknown and any number outside the
                    // enum give Failed. For example, state 2 with the default level "warning"
                    // fails the result.
                    switch (overallState)
                    {
                        case OverallStatus.Normal:
                            ovRes.addValue("ovState", ResultState.Ok);
                            oldMessage.AppendLine("OK: Overall Status is " + overallState.ToString());
                            break;
                        case OverallStatus.Warning:

                            if (level == "critical")
                            {
                                ovRes.addValue("ovState", ResultState.Ignore.ToString());
                                oldMessage.AppendLine("INFO: Overall Status is " + overallState.ToString());
                            }
                            else
                            {
                                ovRes.addValue("ovState", ResultState.Failed);
                                result.State = ResultState.Failed;
                                oldMessage.AppendLine("ERROR: Overall Status is " + overallState.ToString());
                            }
                            break;
                        case OverallStatus.Critical:
                        case OverallStatus.Unknown:
                        default:
                            ovRes.addValue("ovState", ResultState.Failed);
                            result.State = ResultState.Failed;
                            oldMessage.AppendLine("ERROR: Overall Status is " + overallState.ToString());
                            break;
                    }

                    // ovRes itself stays at Ignore; the verdict for this stage is carried in its
                    // "ovState" value.
                    ovRes.addValue("ovStateStr", overallState.ToString());

                    // Lists are added only when non-empty, which needs a non-Normal row with at
                    // least one set bit that matches a named condition.
                    if (!string.IsNullOrEmpty(criticalInfo))
                    {
                        ovRes.addValue("critical", criticalInfo);
                        oldMessage.AppendLine("--Errors found:" + criticalInfo);
                    }

                    if (!string.IsNullOrEmpty(warnInfo))
                    {
                        ovRes.addValue("warnings", warnInfo);
                        oldMessage.AppendLine("--Warnings found:" + warnInfo);
                    }

                    //Save overall info
                    result.addValue("overallInfo", ovRes);

                    #endregion

                    #region disks
                    // getDisks makes the same call, so the names it offers match the names built
                    // here.
                    var diskResult = snmp.getSnmpTableViaWalk(sad, DISK_TABLE, community, 3, 13);
                    var dRows = diskResult.GetLength(0);

                    // diskInfoCnt counts disks reported in the text, diskSucc counts those that
                    // passed, and diskList collects entries for the disk summary.
                    var diskInfoCnt = 0;
                    StringBuilder diskInfoTxt = new StringBuilder();
                    List<ResultValue> diskList = new List<ResultValue>();
                    int diskSucc = 0;

                    for (int i = 0; i < dRows; i++)
                    {
                        var name = string.Empty;
                        bool nameNotset = false;
                        bool diskSucceeded = false;
                        try
                        {
                            // Builds "Index n, Serial s" with n the 1-based row number, so row 0
                            // with serial ABC becomes "Index 1, Serial ABC"; this exact string is
                            // what ignoredDisks is matched against.
                            name = "Index " + (i + 1).ToString() + ", Serial " + diskResult[i, DISK_SERIAL - 1].Data.ToString();

                        }
                        catch (Exception)
                        {
                            // The index keeps the name unique even without a serial, so such a
                            // disk can still be ignored by this fallback name.
                            name = "Index " + (i + 1).ToString() + ", Serial NOT AVAILABLE";
                            nameNotset = true;
                        }

                        // List.Contains on strings uses exact, case-sensitive equality, so an
                        // ignored name with different spacing or case does not match.
                        if (!ignoredDisks.Contains(name))
                        {
                            ResultValue diskRes = new ResultValue(ResultState.Ignore);
                            DiskStatus diskStat = DiskStatus.unknown;

                            try
                            {
                                // If the cell cannot be parsed, the status stays unknown and
                                // diskSucceeded is set true to mark the status as unreadable.
                                diskStat = (DiskStatus)Int32.Parse(diskResult[i, DISK_STATUS - 1].Data.ToString());
                            }
                            catch (Exception)
                            {
                                diskStat = DiskStatus.unknown;
                                diskSucceeded = true;
                            }

                            // A row is skipped only when both serial and status are unreadable; if
                            // only the status is unreadable, the disk is still reported as
                            // unknown, which fails.
                            if (!(diskSucceeded && nameNotset))
                            {
                                diskInfoTxt.AppendLine("--Check on disk " + name);

                                diskInfoCnt++;
                                // The listed statuses pass. failed, offline, historyOfFailures,
                                // unhealthy, preemptFailed, unknown and numbers outside the enum
                                // fail. For example, status 3 gives failed and sets the result to
                                // Failed.
                                switch (diskStat)
                                {
                                    case DiskStatus.Online:
                                    case DiskStatus.spare:
                                    case DiskStatus.altSig:
                                    case DiskStatus.tooSmall:
                                    case DiskStatus.unsupportedVers:
                                    case DiskStatus.replacement:
                                    case DiskStatus.encrypted:
                                    case DiskStatus.notApproved:
                                        diskRes.addValue("diskState", ResultState.Ok);
                                        diskInfoTxt.AppendLine("------OK: Disk state is " + diskStat.ToString());
                                        diskSucc++;
                                        break;
                                    default:
                                        // A failed disk fails the disk summary and the result.
                                        diskRes.addValue("diskState", ResultState.Failed);
                                        result.State = ResultState.Failed;
                                        diskInfoTxt.AppendLine("-----ERROR: Disk is " + diskStat.ToString());
                                        break;
                                }

                                diskRes.addValue("diskStateStr", diskStat.ToString());
                                diskRes.addValue("id", name);

                                var errors = 0;
                                try
                                {
                                    // The error count goes only into the text; a parse failure is
                                    // rethrown to the outer catch, which abandons the remaining
                                    // disks and all volumes and leaves "diskInfo" unadded.
                                    errors = Int32.Parse(diskResult[i, DISK_ERRORS - 1].Data.ToString());
                                }
                                catch (Exception ee)
                                {
                                    log4.Debug("Could not read errors...");
                                    throw ee;
                                }
                                diskInfoTxt.AppendLine("-----INFO: " + errors.ToString() + " errors since power on");

                                diskList.Add(diskRes);
                            }

                        }

                    }

                    //save disk overall status
                    if (diskList.Count > 0)
                    {
                        ResultValue diskOOVal = null;

                        // The disk summary is Ok only when every reported disk passed; 4 reported
                        // disks with 3 passing give Failed with succCnt 3.
                        if (diskSucc == diskList.Count)
                        {
                            //all succeeded
                            diskOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            //at least one disk failed
                            diskOOVal = new ResultValue(ResultState.Failed);
                        }

                        // Each disk entry is added under the key "items", followed by the pass
                        // count.
                        diskList.ForEach(items => diskOOVal.addValue("items", items));
                        diskOOVal.addValue("succCnt", diskSucc);

                        result.addValue("diskInfo", diskOOVal);
                    }


                    oldMessage.AppendLine("");
                    oldMessage.AppendLine("Disk Overview");
                    oldMessage.AppendLine("--------------------------------");

                    // Stays zero when the table is empty, every disk is ignored, or every row is
                    // unreadable; "noDisk" is then recorded as Ignore.
                    if (diskInfoCnt == 0)
                    {
                        oldMessage.AppendLine("No disks have been checked");
                        result.addValue("noDisk", new ResultValue(ResultState.Ignore));
                    }
                    else
                    {
                        oldMessage.AppendLine(diskInfoTxt.ToString());
                    }

                    #endregion

                    #region volumes

                    // Configuration rows are read by a walk and status rows by getSNMPTable; the
                    // loop takes row i of both as the same volume, so both tables must list
                    // volumes in the same order.
                    var volInfo = snmp.getSnmpTableViaWalk(sad, VOL_TABLE, community, 2, 41);
                    var volStatInfo = snmp.getSNMPTable(sad, VOL_STAT_TABLE, community);

                    var volRows = volInfo.GetLength(0);
                    var volInfoTextBuilder = new StringBuilder();

                    log4.Debug("length of volInfo: " + volInfo.GetLength(0).ToString());
                    log4.Debug("length of volStatInfo: " + volStatInfo.GetLength(0).ToString());

                    var volInfoCnt = 0;
                    var volItems = new List<ResultValue>();
                    int volSucc = 0;

                    for (int i = 0; i < volRows; i++)
                    {
                        bool nameNotSet = false;
                        bool statusNotSet = false;
                        // succVol starts true and is cleared by a failing state or space check;
                        // volSucc counts volumes that passed both.
                        bool succVol = true;
                        string name = string.Empty;
                        VolStatus stat = VolStatus.unknown;

                        try
                        {
                            name = volInfo[i, VOL_NAME - 1].Data.ToString();
                        }
                        catch (Exception)
                        {
                            name = "-name not available-";
                            nameNotSet = true;
                        }

                        ResultValue res = new ResultValue(ResultState.Ignore);

                        try
                        {
                            // An unreadable status, including a status table with fewer rows,
                            // becomes unknown, which later fails the volume.
                            stat = (VolStatus)Int32.Parse(volStatInfo[i, VOL_STAT__OP_STATUS - 1].Data.ToString());
                        }
                        catch (Exception)
                        {
                            stat = VolStatus.unknown;
                            statusNotSet = true;
                        }

                        // A volume is skipped only when both its name and its status are
                        // unreadable.
                        if (!(nameNotSet && statusNotSet))
                        {

                            volInfoCnt++;
                            volInfoTextBuilder.AppendLine("--Check on Volume " + name);
                            res.addValue("name", name);


                            if (stat == VolStatus.Available)
                            {
                                volInfoTextBuilder.AppendLine("-----OK: State is " + stat.ToString());
                                res.addValue("volStat", ResultState.Ok);
                            }
                            else
                            {
                                res.addValue("volStat", ResultState.Failed);
                                result.State = ResultState.Failed;
                                succVol = false;
                                volInfoTextBuilder.AppendLine("-----ERROR: State is " + stat.ToString());
                            }

                            res.addValue("volStatStr", stat.ToString());

                            // These starting values are either replaced or abandoned, because a
                            // parse failure below is rethrown to the outer catch and ends the
                            // volume stage.
                            int volSize = 1;
                            int volSpaceUsage = 0;
                            int volWarn = 0;

                            try
                            {
                                volSize = Int32.Parse(volInfo[i, VOL_SIZE - 1].Data.ToString());
                                volSpaceUsage = Int32.Parse(volStatInfo[i, VOL_STAT__ALLOCATED_SPACE - 1].Data.ToString());
                                volWarn = Int32.Parse(volInfo[i, VOL_THIN_PERC_WARN - 1].Data.ToString());
                            }
                            catch (Exception ee)
                            {
                                log4.Debug("Could not read volume capacities...");
                                throw ee;
                            }

                            log4.Debug("Diskspace error: " + diskSpaceError.ToString());
                            // -1 keeps each volume's own threshold. Any other value replaces it,
                            // including 0 when the parameter was not numeric, because int.TryParse
                            // leaves 0 on failure.
                            if (diskSpaceError != -1)//initial value
                            {
                                //user has set specific value --> overwrite
                                volWarn = diskSpaceError;
                                log4.Debug("Volume tresh used: " + volWarn.ToString());
                            }


                            // Rounded to one decimal, so 750 allocated of 1000 gives 75.0. A
                            // threshold of 0 skips the space check, the size lines and the
                            // measurement entry.
                            var percUsage = Math.Round(volSpaceUsage / (double)volSize * 100, 1);


                            //indicators only usable if warning and error percent are set
                            if (volWarn != 0)
                            {
                                //check usage treshholds
                                if (percUsage > volWarn)
                                {
                                    // Only usage strictly above the threshold fails: with 80,
                                    // usage of 80.0 passes and 80.1 fails.
                                    res.addValue("spaceStat", ResultState.Failed);
                                    result.State = ResultState.Failed;
                                    succVol = false;
                                    volInfoTextBuilder.AppendLine("-----ERROR: Space usage reached treshhold of " + volWarn.ToString() + " %");
                                }
                                else
                                {

                                    res.addValue("spaceStat", ResultState.Ok);
                                    volInfoTextBuilder.AppendLine("-----OK: Space usage is good, threshhold of " + volWarn.ToString() + " % not reached yet");
                                }


                                // Size and allocation are printed with an MB label and stored as
                                // raw values next to the percentage and the threshold used.
                                volInfoTextBuilder.AppendLine("--------------Usage: " + volSpaceUsage.ToString() + " of " + volSize.ToString() + "MB");
                                res.addValue("allocated", volSpaceUsage);
                                res.addValue("size", volSize);
                                res.addValue("usage", percUsage);
                                res.addValue("usageTresh", volWarn);
                                // One measurement per volume, keyed by "Vol " followed by its
                                // name.
                                result.MeasurementValues.setValue("Vol " + name, percUsage);

                            }

                            if (succVol)
                            {
                                volSucc++;
                            }

                            volItems.Add(res);
                        }


                    }

                    //save vol overall status
                    if (volItems.Count > 0)
                    {
                        ResultValue volOOVal = null;

                        // Same rule as for disks: the volume summary is Ok only if every reported
                        // volume passed both checks.
                        if (volSucc == volItems.Count)
                        {
                            //all succeeded
                            volOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            //at least one vol failed
                            volOOVal = new ResultValue(ResultState.Failed);
                        }

                        volItems.ForEach(items => volOOVal.addValue("items", items));
                        volOOVal.addValue("succCnt", volSucc);

                        result.addValue("volInfo", volOOVal);
                    }


                    oldMessage.AppendLine("");
                    oldMessage.AppendLine("Volume Overview");
                    oldMessage.AppendLine("--------------------------------");


                    // Zero when the table has no rows or no row yields a name or a status; "noVol"
                    // is then recorded as Ignore.
                    if (volInfoCnt == 0)
                    {
                        oldMessage.AppendLine("No volumes have been checked");
                        result.addValue("noVol", new ResultValue(ResultState.Ignore));
                    }
                    else
                    {
                        oldMessage.AppendLine(volInfoTextBuilder.ToString());
                    }

                    #endregion

                }
            }
            catch (Exception ee)
            {
                // Values added before the exception stay in the result; "unknownErr" is added and
                // the state becomes Failed.
                log4.Error("EqualLogic execute, init checks", ee);
                oldMessage.AppendLine("Execution of Equallogic check failed! Please contact our support and provide us with the log files from the QuaneVex directory.");

                ResultValue unknownErr = new ResultValue(ResultState.Failed);
                result.addValue("unknownErr", unknownErr);
                result.State = ResultState.Failed;
            }

            // Both catch blocks fall through to here, so the message is set on every path that
            // returns.
            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Returns disk name to status name for the remote-data lookup, with names built the same
        /// way as in the check. Any exception stops the loop, is logged, and leaves whatever was
        /// collected, possibly nothing; nothing is thrown.
        /// </summary>
        public Dictionary<string, string> getDisks(string ip, string community)
        {
            SNMP snmp = new SNMP(SNMP.SNMPVersion.V1);
            IPAddress sad = null;
            Dictionary<string, string> disks = new Dictionary<string, string>();

            try
            {
                sad = SNMP.getIPFromHostName(ip);

                var diskResult = snmp.getSnmpTableViaWalk(sad, DISK_TABLE, community, 3, 13);
                var dRows = diskResult.GetLength(0);

                StringBuilder diskInfoTxt = new StringBuilder();

                for (int i = 0; i < dRows; i++)
                {
                    var name = "Index " + (i + 1).ToString() + ", Serial " + diskResult[i, DISK_SERIAL - 1].Data.ToString();
                    DiskStatus diskStat = (DiskStatus)Int32.Parse(diskResult[i, DISK_STATUS - 1].Data.ToString());
                    // The first row with a given name wins, and later rows with the same name are
                    // dropped.
                    if (!disks.ContainsKey(name))//equallogic command gives more than one (1:1 1:2 1:3 1:4)
                    {
                        disks.Add(name, diskStat.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Equallogic Disk get Disks", ex);
            }

            return disks;
        }

        #region helpers
        //eg: 010000000000000000000000 and warning
        private string getExtendedStatusInfos(string binaryData, string type)
        {
            // Records the position of each '1' character, counting from the leftmost at 0, then
            // maps each position to a name of the enum chosen by type. Per the example above,
            // "0100…" with "warning" sets position 1 and yields "powerSupplyRemoved". Names are
            // comma-joined with the trailing comma removed; a null input or any other type yields
            // an empty string, and an exception is swallowed, returning the text built so far.
            string ret = string.Empty;
            try
            {
                if (binaryData != null)
                {
                    var enabledBits = new List<int>();
                    var cnt = 0;
                    foreach (var c in binaryData)
                    {
                        if (c == '1')
                        {
                            enabledBits.Add(cnt);
                        }
                        cnt++;
                    }

                    foreach (var index in enabledBits)
                    {
                        switch (type)
                        {
                            //WarnField
                            case "warning":
                                // Enum.IsDefined with an int checks the numeric value: WARN_COND
                                // covers 0 to 31 and CRIT_COND 0 to 30, so set bits beyond those
                                // positions are dropped.
                                if (Enum.IsDefined(typeof(WARN_COND), index))
                                    ret += ((WARN_COND)index).ToString() + ",";
                                break;
                            //CriticalField
                            case "critical":
                                if (Enum.IsDefined(typeof(CRIT_COND), index))
                                    ret += ((CRIT_COND)index).ToString() + ",";
                                break;
                        }
                    }

                    if (!string.IsNullOrEmpty(ret))
                    {
                        if (ret.EndsWith(","))
                        {
                            ret = ret.Substring(0, ret.Length - 1);
                        }
                    }
                }
            }
            catch (Exception) { }

            return ret;

        }

        /// <summary>
        /// Returns lastIP if it still answers a ping, retried once after 5 seconds, and an SNMP
        /// probe. Otherwise, when a last address is known, the other entries are tried in order:
        /// each needs a ping with one retry and a successful probe. Returns an empty string when
        /// nothing is returned earlier.
        /// </summary>
        public string getUsedIP(string multipleIPsRaw, string community, SNMP snmp)
        {
            string ret = string.Empty;

            //1st try last used IP -->
            try
            {
                log4.Debug(">>Checking last IP...");
                if (!string.IsNullOrEmpty(lastIP))
                {
                    log4.Debug(">>lastIP not null...");
                    // If the ping succeeds but the SNMP probe fails, the code goes straight to the
                    // list without a second ping.
                    if (snmp.isDeviceOnline(lastIP))
                    {
                        log4.Debug(">>lastIP ping ok...");
                        if (snmp.isPossible(lastIP, community))
                        {
                            log4.Debug(">>lastIP snmp works, return...");
                            return lastIP;
                        }
                    }
                    else
                    {
                        Thread.Sleep(5000);
                        log4.Debug(">>lastIP ping 2nd try...");
                        if (snmp.isDeviceOnline(lastIP))
                        {
                            log4.Debug(">>lastIP ping 2nd ok...");
                            //Ping good, ping 2nd time
                            if (snmp.isPossible(lastIP, community))
                            {
                                log4.Debug(">>lastIP snmp works, return...");
                                return lastIP;
                            }
                        }
                    }
                }
            }
            catch
            {
                log4.Debug("Could not use last IP");
            }
            //<--
            log4.Debug(">>Last IP not working, trying new one: ");

            // Spaces are removed before splitting, so "a, b" gives "a" and "b"; entries are then
            // compared with lastIP as exact strings.
            multipleIPsRaw = multipleIPsRaw.Replace(" ", string.Empty);
            string[] multiple = multipleIPsRaw.Split(new char[] { ',' });
            log4.Debug(">>Starting foreach");
            foreach (string item in multiple)
            {
                // An exception while checking one entry is swallowed, and the next entry is tried.
                try
                {
                    log4.Debug(">>IP " + item);
                    //dont check same IP again...
                    if (!string.IsNullOrEmpty(lastIP))
                    {
                        if (item.Equals(lastIP))
                            continue;
                        if (!snmp.isDeviceOnline(item))
                        {
                            log4.Debug(">>Ping not available... retry " + item);
                            Thread.Sleep(5000);
                            if (!snmp.isDeviceOnline(item))
                            {
                                log4.Debug(">>Ping not available success... " + item);
                                continue;
                            }
                        }

                        //check if snmp works
                        if (!snmp.isPossible(item, community))
                        {
                            log4.Debug(">>SNMP not available... " + item);
                            continue;
                        }
                    }

                    log4.Debug(">>Found new IP, return: " + item);
                    return item;
                }
                catch
                {
                }
            }

            //nothing worked
            log4.Debug(">> No IP worked");
            // The caller treats this empty string as an SNMP failure and records "snmpFail".
            return string.Empty;
        }
        #endregion
    }

    #region descriptions
    /// <summary>
    /// Member order is the bit position in the critical field, with the first member at position 0,
    /// the leftmost character; inserting or reordering members changes which names are reported.
    /// The 31 members cover positions 0 to 30.
    /// </summary>
    public enum CRIT_COND
    {
        raidSetDoubleFaulted,
        bothFanTraysRemoved,
        highAmbientTemp,
        raidLostCache,
        moreThanOneFanSpeedCondition,
        fanTrayRemoved,
        raidSetLostblkTableFull,
        critbit7,
        raidOrphanCache,
        raidMultipleRaidSets,
        nVRAMBatteryFailed,
        hwComponentFailedCrit,
        incompatControlModule,
        lowAmbientTemp,
        opsPanelFailure,
        emmLinkFailure,
        highBatteryTemperature,
        enclosureOpenPerm,
        sumoChannelBothMissing,
        sumoEIPFailureCOndition,
        sumoChannelBothFailed,
        staleMirrorDiskFailure,
        c2fPowerModuleFailureCondition,
        raidsedUnresolved,
        colossusDeniedFullPower,
        cemiUpdateInProgress,
        colossusCannotStart,
        critbit27,
        critbit28,
        critbit29,
        critbit30
    }

    /// <summary>
    /// Numbers parsed from the disk status column; 9999 is what the code assigns when that cell
    /// cannot be read.
    /// </summary>
    public enum DiskStatus
    {
        Online = 1,
        spare = 2,
        failed = 3,
        offline = 4,
        altSig = 5,
        tooSmall = 6,
        historyOfFailures = 7,
        unsupportedVers = 8,
        unhealthy = 9,
        replacement = 10,
        encrypted = 11,
        notApproved = 12,
        preemptFailed = 13,
        unknown = 9999
    }

    /// <summary>
    /// Unknown is also the starting value, so an overall table with no rows fails the check as
    /// Unknown.
    /// </summary>
    public enum OverallStatus
    {
        Unknown = 0,
        Normal = 1,
        Warning = 2,
        Critical = 3
    }

    /// <summary>
    /// Only Available passes the volume state check; every other value, including the 9999
    /// fallback, fails it.
    /// </summary>
    public enum VolStatus
    {
        Available = 1,
        NotAvailable = 2,
        SnapReserveMet = 3,
        MembersOffline = 4,
        LostCachedBlocks = 5,
        ThinMaxGrowthMet = 6,
        NoSpaceForAutoGrowth = 7,
        MissingPages = 8,
        SyncRep = 9,
        NoNewConnections = 10,
        InternalError = 11,
        unknown = 9999
    }

    /// <summary>
    /// Same position rule as CRIT_COND, applied to the warning field; the 32 members cover
    /// positions 0 to 31.
    /// </summary>
    public enum WARN_COND
    {
        hwComponentenFailedWarn,
        powerSupplyRemoved,
        controlModuleRemoved,
        psfanOffline,
        fanSpeed,
        cacheSyncing,
        raidSetFaulted,
        highTemp,
        raidSetLostblkEntry,
        secondaryEjectSWOpen,
        b2bFailure,
        replicationNoProg,
        raidSpareTooSmall,
        lowTemp,
        powerSupplyFailed,
        timeOfDayClkBatteryLow,
        incorrectPhysRamSize,
        enclosureOpenTemp,
        sumoChannelCardMissing,
        sumoChannelCardFailed,
        batteryLessthan72hours,
        cpuFanNotSpinning,
        raidMoreSparesExpected,
        raidSpareWrongType,
        raidSsdRaidsetHasHdd,
        driveNotApproved,
        noEthernetFlowControl,
        warnbit27,
        warnbit28,
        warnbit29,
        warnbit30,
        warnbit31
    }
    #endregion

    /// <summary>
    /// Registers the agent under its name and GUID with the agent framework.
    /// </summary>
    [AgentAttribute("EqualogicAgent", "F6D0D042-7B37-457D-B8C1-A355704C866F", true, Author = "Jane Doe", Version = "1.0", CreateDate = "17.10.2014", Category = "Network")]
    public class EqualogicAgent : GenericAgent
    {
        /// <summary>
        /// The delimiter contains a comma, so disk names such as "Index 1, Serial ABC", which
        /// contain one, survive the split intact.
        /// </summary>
        private const string SPLIT_STRING = "|,|";

        private static readonly ILog log4 = LogManager.GetLogger(typeof(EqualogicAgent));

        /// <summary>
        /// One helper per agent instance, so its lastIP carries over between execute runs on the
        /// same agent.
        /// </summary>
        EquallogicFuncs funcs = new EquallogicFuncs();
        /// <summary>
        /// Returns NotSupported without a summary when no ip is set. Otherwise it defaults
        /// community to "public" and level to "warning", runs the helper, and always ends by adding
        /// a "summary" that mirrors the final state, including after an exception.
        /// </summary>
        public override Result execute()
        {
            Result result = new DataTypes.Agents.Result("main", 100, this.Guid);

            try
            {
                if (no_args())
                {
                    result.State = ResultState.NotSupported;
                    return result;
                }

                string ip = this.Parameter["ip"];
                string com = "public";

                if (!isParameterEmpty("community"))
                {
                    com = this.Parameter["community"];
                }

                List<string> ignoredDisks = new List<string>();

                if (!isParameterEmpty("ignoredDisks"))
                {
                    ignoredDisks = getUsedDiskList(Parameter["ignoredDisks"]);
                }

                string level = "warning";
                if (!isParameterEmpty("reportLevel"))
                {
                    level = this.Parameter["reportLevel"];
                }

                // -1 keeps the device thresholds; a set but non-numeric value becomes 0, which
                // turns off the space check for every volume.
                int diskSpaceError = -1;
                if (!isParameterEmpty("diskSpaceError"))
                {
                    int.TryParse(Parameter["diskSpaceError"], out diskSpaceError);
                }

                // The helper fills and returns the same result object it receives.
                result = funcs.getEqualogicInfo(ip, com, level, ignoredDisks, diskSpaceError, result);

            }
            catch (Exception ex)
            {
                log4.Error("Equalogic execute", ex);
                result.Message = "Initialisation of Equallogic check failed! Please check all your entered settings for correctness.";

                ResultValue unknownInitErr = new ResultValue(ResultState.Failed);
                result.addValue("unknownInitErr", unknownInitErr);
                result.State = ResultState.Failed;
            }

            // Added last so it reflects every failure recorded by the helper or by the catch
            // above.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);

            return result;
        }

        private bool no_args()
        {
            return
                (isParameterEmpty("ip"));
        }


        /// <summary>
        /// Supplies the list of disks to choose from, as name and status pairs; problems are
        /// reported through setError instead of being thrown.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remote = new RemoteData();
            try
            {
                if (no_args())
                {
                    remote.setError("Please fill out the ip first!");
                    return remote;
                }

                string ip = this.Parameter["ip"];
                string com = "public";

                if (!isParameterEmpty("community"))
                {
                    com = this.Parameter["community"];
                }

                var disks = funcs.getDisks(ip, com);

                // An empty map covers both a table with no rows and any failure inside getDisks,
                // since it swallows its exceptions.
                if (disks.Count == 0)
                {
                    remote.setError("No disks found!");
                }
                else
                {
                    foreach (KeyValuePair<string, string> d in disks)
                    {
                        remote.addValue(d.Key, d.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("EqualLogic, getRemoteData", ex);
                remote.setError("Could not read disks from Equallogic");
            }

            return remote;
        }

        /// <summary>
        /// Splits the stored selection on SPLIT_STRING and drops empty pieces, so "Index 1, Serial
        /// A|,|Index 2, Serial B" gives two names; a string without the delimiter is taken as one
        /// name.
        /// </summary>
        private List<string> getUsedDiskList(string diskString)
        {
            string[] removedDrives;
            if (diskString.Contains(SPLIT_STRING))
            {
                removedDrives = diskString.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                removedDrives = new string[] { diskString };
            }

            return new List<string>(removedDrives);
        }
    }
}
