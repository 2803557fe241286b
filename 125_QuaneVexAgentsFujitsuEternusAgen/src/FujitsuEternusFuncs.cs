/*
 * Polls a storage array over SNMP and turns its health into one Result. getEternusStatus resolves
 * the host and calls detectOIDVersion; the detected number fills the {0} placeholder of every OID
 * template and decides which sections run and which columns are read. Reachability and SNMP probes
 * come first, and the later checks run only while result.State is still ok. Each section appends
 * text to a shared StringBuilder, adds ResultValue entries under fixed keys, and sets critical on
 * any bad reading. The collected text becomes result.Message at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using Lextm.SharpSnmpLib;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Threading;
using log4net;

namespace QuaneVex.Agents.FujitsuEternusAgent
{
    /// <summary>
    /// Holds no instance state besides a shared static logger; each getEternusStatus call creates
    /// its own SNMP helper, so separate calls share no connection objects or counters.
    /// </summary>
    public class FujitsuEternusFuncs
    {

        /// <summary>
        /// Shared by every instance; initialisation, detection and per-row table errors go to
        /// Error, while version numbers and the outer execution exception are only written at Debug
        /// level.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FujitsuEternusAgent));

        #region SNMP OIDs and Indexes

        /// <summary>
        /// Read once with the community string and reported as the model; unlike the templates
        /// below it has no {0} placeholder, so the same OID is queried for every version.
        /// </summary>
        private const string SYS_NAME = ".1.3.6.1.2.1.1.5.0";

        //Firmware Version
        private const string FW_VERSION = ".1.3.6.1.4.1.211.1.21.1.{0}.4.1.0";

        // <-- Ueberschriifts OIDs -->
        // .{0} --> can be 100, 150, and 153
        private const string UNIT_STATUS = ".1.3.6.1.4.1.211.1.21.1.{0}.6.0";

        /// <summary>
        /// Read only for versions 100 and 150 as the overall state; other versions read UNIT_STATUS
        /// instead. Example: with version 150, string.Format yields
        /// ".1.3.6.1.4.1.211.1.21.1.150.14.1.1.0".
        /// </summary>
        private const string MACHINE_STATUS = ".1.3.6.1.4.1.211.1.21.1.{0}.14.1.1.0";
        /// <summary>
        /// Companion reading taken right after MACHINE_STATUS on versions 100 and 150; it is parsed
        /// as an integer and cast to EternusGlobalState, so a non-numeric reply throws into the
        /// outer catch.
        /// </summary>
        private const string MACHINE_STATUS_SUB = ".1.3.6.1.4.1.211.1.21.1.{0}.14.1.2.0";

        //<-- RAID GROUPS -->
        private const string RAID_GRP_TABLE = ".1.3.6.1.4.1.211.1.21.1.{0}.14.3.2";

        /// <summary>
        /// Passed to the RAID table walk together with a version-dependent last argument (5 for
        /// 150, 4 for 100); rows are then read by literal index, 0 for the group number and 1 for
        /// its status.
        /// </summary>
        private const int RAID_GRP_NR = 1;
        private const int RAID_GRP_STATUS = 2;


        //<--Disk Groups -->
        private const string DISK_TABLE = ".1.3.6.1.4.1.211.1.21.1.{0}.2.19.2";

        /// <summary>
        /// Walked only when the detected version is not 100, 150 or 153, and then with the literal
        /// arguments 1 and 10 instead of DISK_HEALTH.
        /// </summary>
        private const string DISK_TABLE_ALT = ".1.3.6.1.4.1.211.1.21.1.{0}.2.12.2";

        private const int DISK_ID = 2;
        private const int DISK_STATUS = 3;
        private const int DISK_STATUS_SUB = 4;
        private const int DISK_COMP_STATUS = 5;
        private const int DISK_COMP_STATUS_SUB = 6;
        /// <summary>
        /// Passed as the last walk argument for the disk table on versions 100, 150 and 153 and for
        /// the controller table; the health percentage itself is read from column index 16.
        /// </summary>
        private const int DISK_HEALTH = 17;

        //<--Controller Modules -->
        private const string CONTROLLER_MOD_TABLE = ".1.3.6.1.4.1.211.1.21.1.{0}.2.1.2.1";

        private const int CM_ID = 2;
        private const int CM_STATUS = 3;
        private const int CM_SUB_STATUS = 4;

        //<--Volumes -->
        private const string VOLUME_TABLE = ".1.3.6.1.4.1.211.1.21.1.{0}.14.2.2";

        /// <summary>
        /// Passed as the walk argument for the volume table; the last argument is 12 for version
        /// 153 and 4 for versions 100 and 150.
        /// </summary>
        private const int VOLUME_NR = 1;
        private const int VOLUME_STATUS = 2;

        //<--PSU Modules -->
        private const string PSU_TABLE = ".1.3.6.1.4.1.211.1.21.1.{0}.2.13.2";

        /// <summary>
        /// Walked for power supplies on every version except 100 and 153, and also for version 100
        /// as a second attempt when PSU_TABLE returns no rows.
        /// </summary>
        private const string PSUS_TABLE_ALT = ".1.3.6.1.4.1.211.1.21.1.{0}.2.9.2";

        private const int PSU_ITEM_NR = 2;
        private const int PSU_STATUS = 3;
        private const int PSU_STATUS_SUB = 4;

        //<--Fan Modules -->
        private const string FAN_TABLE = ".1.3.6.1.4.1.211.1.21.1.{0}.2.6.2";

        private const int FAN_NR = 2;
        private const int FAN_STATUS = 3;
        private const int FAN_STATUS_SUB = 4;

        #endregion SNMP OIDs and Indexes

        /// <summary>
        /// Runs the whole check against one device and returns the same Result object it was given,
        /// after adding values, setting State and replacing Message. community goes with every
        /// request, minHealth is the lowest accepted disk health percentage, and the eternusVersion
        /// argument is overwritten by detection before it is read. State is only ever set to
        /// critical in this method, so an ok result at the end means every reading actually taken
        /// passed.
        /// </summary>
        public Result getEternusStatus(Result result, string ip, string community, int eternusVersion, int minHealth)
        {
            // Every section appends here; the text is written to result.Message at the end even
            // when a catch cut the checks short, so the output shows how far the check got.
            StringBuilder resultText = new StringBuilder();
            SNMP mySNMP = new SNMP(1);
            // Stays null if host resolution throws; the outer catch then marks the result
            // critical, which also keeps the later sections from running with a null target.
            IPAddress targetIP = null;


            try
            {
                resultText.AppendLine("Fujitsu Eternus Overview");
                resultText.AppendLine("------------------------------------");
                resultText.AppendLine();

                // Resolves the host name once; the ping and all table requests use this address,
                // while isPossible below is called with the original ip string.
                targetIP = SNMP.getIPFromHostName(ip);

                try
                {
                    // Detection replaces the caller's value; detectOIDVersion already returns 100
                    // on its own failures, and this catch gives the same fallback if the call
                    // throws anyway.
                    eternusVersion = this.detectOIDVersion(mySNMP, targetIP, community);

                }
                catch (Exception )
                {
                    eternusVersion = 100;
                }

                // Ping is tried twice, 10 seconds apart, so one lost reply does not fail the
                // check; only two failures add pingFail and set critical. The SNMP probe below
                // still runs after a ping failure and adds its own entry if it also fails.
                if (!mySNMP.isDeviceOnline(targetIP))
                {
                    // recheck the device and wait for a timeout, because ping can fail using some firewalls or other disturbation facilities
                    Thread.Sleep(10000);
                    if (!mySNMP.isDeviceOnline(targetIP))
                    {
                        resultText.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.critical));
                        result.State = ResultState.critical;
                    }
                }

                // Same two-try pattern for SNMP access; in the worst case the two waits delay the
                // check by 20 seconds before any data is read.
                if (!mySNMP.isPossible(ip, community))
                {
                    // recheck the device and wait for a timeout
                    Thread.Sleep(10000);
                    if (!mySNMP.isPossible(ip, community))
                    {
                        resultText.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.critical));
                        result.State = ResultState.critical;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from resolution or the probes lands here; unknownInitErr and the
                // critical state then stop all later sections through the State check below.
                log4.Error("Fujitsu Eternus check, init funcs. ", ex);
                resultText.AppendLine("An unknown error occured during the initialisation of our Fujitsu Eternus check!");
                result.State = ResultState.critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.critical));
            }

            // Gate for all data collection: it is skipped after any init failure and also when the
            // caller passed in a result whose State was already not ok.
            if (result.State == ResultState.ok)
            {

                // Holds model and firmware; it starts unknown and is still added under modelInfo
                // when both reads fail and it stays empty.
                ResultValue hostInfo = new ResultValue(ResultState.unknown);

                try
                {
                    log4.Debug("eternusVersion: " + eternusVersion.ToString());

                    // <-- Device informations -->

                    // get system name
                    try
                    {
                        // A failure here is swallowed by the empty catch, so an unreadable model
                        // only drops the Model line and key.
                        string model = mySNMP.getSNMPValue(targetIP, SYS_NAME, community);

                        resultText.AppendLine("--Model: " + model);
                        hostInfo.addValue("model", model);
                    }
                    catch { };

                    // get firmware version
                    string fw = string.Empty;
                    try
                    {
                        // Example: version 153 gives ".1.3.6.1.4.1.211.1.21.1.153.4.1.0". A failed
                        // read leaves fw empty, and the check below then omits the line and the
                        // fwVer key instead of printing an empty value.
                        fw = mySNMP.getSNMPValue(targetIP, string.Format(FW_VERSION, eternusVersion.ToString()), community);
                    }
                    catch (Exception)
                    {
                        // ignore exceptions
                    }

                    if (!string.IsNullOrEmpty(fw))
                    {
                        resultText.AppendLine("--Firmware Version: " + fw);
                        hostInfo.addValue("fwVer", fw);
                    }

                    // Added before any status is parsed, so modelInfo stays in the result even if
                    // a later parse aborts the check.
                    result.addValue("modelInfo", hostInfo);

                    log4.Debug("Eternus Versionnumber " + eternusVersion.ToString());

                    resultText.AppendLine();
                    resultText.AppendLine("Status Information");
                    resultText.AppendLine("------------------------------------");

                    // Collects the overall state and, for versions 100 and 150, the sub-state,
                    // plus a summaryState that is critical when either of them was not OK.
                    ResultValue unitStatus = new ResultValue(ResultState.unknown);

                    // Starts as Unknown but is replaced by the parsed reading on the next
                    // statement in both branches.
                    EternusGlobalState overallState = EternusGlobalState.Unknown;
                    // Cleared by a bad overall state or a bad sub-state, so summaryState reflects
                    // both readings together.
                    bool hasOvOK = true; // boolean flag, whether the overall status is OK and no error occured

                    // Parsed without a local catch: a non-numeric reply makes int.Parse throw,
                    // which jumps to the outer catch and skips every later section.
                    if (eternusVersion == 100 || eternusVersion == 150)
                        overallState = (EternusGlobalState)int.Parse(mySNMP.getSNMPValue(targetIP, string.Format(MACHINE_STATUS, eternusVersion.ToString()), community));
                    else
                        overallState = (EternusGlobalState)int.Parse(mySNMP.getSNMPValue(targetIP, string.Format(UNIT_STATUS, eternusVersion.ToString()), community));

                    // Any value other than OK, including Unknown or a number with no enum name,
                    // counts as critical; ToString then prints the name, or the bare number for an
                    // undefined value.
                    if (overallState != EternusGlobalState.OK)
                    {
                        result.State = ResultState.critical;
                        resultText.AppendLine("--ERROR: Overall Status is " + overallState.ToString());
                        hasOvOK = false;
                        unitStatus.addValue("ovState", ResultState.critical);
                    }
                    else
                    {
                        resultText.AppendLine("--OK: Overall Status is good!");
                        unitStatus.addValue("ovState", ResultState.ok);
                    }

                    unitStatus.addValue("ovStateStr", overallState.ToString());

                    //  check sub status
                    if (eternusVersion == 100 || eternusVersion == 150)
                    {

                        // Only versions 100 and 150 have this second reading; for other versions
                        // ovSubState and ovSubStateStr are simply absent from sysInfo.
                        EternusGlobalState overallSubState = (EternusGlobalState)int.Parse(mySNMP.getSNMPValue(targetIP, string.Format(MACHINE_STATUS_SUB, eternusVersion.ToString()), community));

                        if (overallSubState != EternusGlobalState.OK)
                        {
                            result.State = ResultState.critical;
                            resultText.AppendLine("--ERROR: Overall Sub-Status is " + overallSubState.ToString());
                            unitStatus.addValue("ovSubState", ResultState.critical);
                            hasOvOK = false;
                        }
                        else
                        {
                            resultText.AppendLine("--OK: Overall Sub-Status is good!");
                            unitStatus.addValue("ovSubState", ResultState.ok);
                        }
                        unitStatus.addValue("ovSubStateStr", overallSubState.ToString());

                    }

                    if (hasOvOK)
                        unitStatus.addValue("summaryState", ResultState.ok);
                    else
                        unitStatus.addValue("summaryState", ResultState.critical);

                    // Added before any table is walked, so sysInfo survives a failure in a later
                    // section.
                    result.addValue("sysInfo", unitStatus);

                    /////////////////////////////////////////////////////
                    ///// RAID Groups
                    /////////////////////////////////////////////////////

                    Variable[,] table = null;
                    // Reused as the row count of each table in turn; it is reassigned after every
                    // walk, so no section reads the previous section's count.
                    int count = 0;
                    if (eternusVersion == 100 || eternusVersion == 150)
                    {
                        //<--Evaluate Raid Groups (RAID-group)-->
                        resultText.AppendLine();
                        resultText.AppendLine("RAID Information");
                        resultText.AppendLine("------------------------------------");


                        // Both calls use the same template and RAID_GRP_NR; only the last argument
                        // differs, 5 for version 150 and 4 for version 100.
                        if (eternusVersion == 150)
                            table = mySNMP.getSnmpTableViaWalk(targetIP, string.Format(RAID_GRP_TABLE, eternusVersion), community, RAID_GRP_NR, 5);
                        else
                            table = mySNMP.getSnmpTableViaWalk(targetIP, string.Format(RAID_GRP_TABLE, eternusVersion), community, RAID_GRP_NR, 4);

                        // GetLength(0) is the number of rows the walk returned; zero rows leave
                        // raidList empty and, since 0 equals 0 below, still give an ok raidInfo
                        // summary.
                        count = table.GetLength(0);

                        int ovSuccessCount = 0;

                        ResultValue raidOVValue = null;
                        List<ResultValue> raidList = new List<ResultValue>();

                        for (int i = 0; i < count; i++)
                        {
                            int id = -1;
                            // Parse failures on either column are not caught locally, so one bad
                            // RAID row aborts the rest of the check through the outer catch.
                            id = int.Parse(table[i, 0].Data.ToString());

                            FujitsuRaidStatus raidState = FujitsuRaidStatus.Unknown;
                            raidState = (FujitsuRaidStatus)int.Parse(table[i, 1].Data.ToString());

                            ResultValue raidValue = null;

                            // Anything but OK marks this group and the whole result critical; only
                            // OK rows raise ovSuccessCount.
                            if (raidState != FujitsuRaidStatus.OK)
                            {
                                raidValue = new ResultValue(ResultState.critical);
                                result.State = ResultState.critical;
                                resultText.AppendLine("--ERROR: Raid group " + id.ToString() + " state is " + raidState);
                            }
                            else
                            {
                                raidValue = new ResultValue(ResultState.ok);
                                resultText.AppendLine("--OK: Raid group " + id.ToString() + " state is good!");
                                ovSuccessCount++;
                            }

                            raidValue.addValue("groupNr", id);
                            raidValue.addValue("raidStatus", raidState.ToString());

                            raidList.Add(raidValue);

                        }

                        // The summary is ok only when every listed group succeeded. Example: 3
                        // groups with one not OK give succCnt 2 against 3 items, so raidInfo is
                        // critical.
                        if (ovSuccessCount == raidList.Count)
                            raidOVValue = new ResultValue(ResultState.ok);
                        else
                            raidOVValue = new ResultValue(ResultState.critical);

                        raidOVValue.addValue("succCnt", ovSuccessCount);
                        // Each group is added under the same key items, so the summary carries one
                        // items entry per group, in table order.
                        raidList.ForEach(items => raidOVValue.addValue("items", items));

                        result.addValue("raidInfo", raidOVValue);
                    }

                    /////////////////////////////////////////////////////
                    ///// Disks
                    /////////////////////////////////////////////////////
                    //<--Evaluate Disks (Device Group Disk)-->
                    resultText.AppendLine();
                    resultText.AppendLine("Disk/Volume Information");
                    resultText.AppendLine("------------------------------------");

                    table = null;
                    // Versions 100, 150 and 153 walk DISK_TABLE with DISK_HEALTH as the last
                    // argument; any other detected number, such as one parsed from an unexpected
                    // object ID, falls to DISK_TABLE_ALT with the literal 10.
                    switch (eternusVersion)
                    {
                        case 100:
                        case 150:
                        case 153:
                            if (eternusVersion == 153)
                            {
                                table = mySNMP.getSnmpTableViaWalk(targetIP, string.Format(DISK_TABLE, eternusVersion.ToString()), community, 1, DISK_HEALTH);
                            }
                            else
                            {
                                table = mySNMP.getSnmpTableViaWalk(targetIP, string.Format(DISK_TABLE, eternusVersion.ToString()), community, 1, DISK_HEALTH);
                            }
                            break;

                        default:
                            // The logged text is the raw template with {0} unfilled; the formatted
                            // OID is built on the next line.
                            log4.Debug("used this OID: .1.3.6.1.4.1.211.1.21.1.{0}.2.12.2");
                            table = mySNMP.getSnmpTableViaWalk(targetIP, string.Format(DISK_TABLE_ALT, eternusVersion.ToString()), community, 1, 10);
                            break;
                    }
                    count = table.GetLength(0);
                    // Counts disks whose every reading passed; rows skipped by continue are
                    // neither counted nor listed, so they do not affect the summary.
                    int successCount = 0;

                    ResultValue discOVValue = null;

                    List<ResultValue> discList = new List<ResultValue>();

                    // The row index i doubles as the disk number in the text and in the name
                    // value, so numbering follows walk order rather than any ID column.
                    for (int i = 0; i < count; i++)
                    {
                        ResultValue discValue = new ResultValue(ResultState.unknown);

                        try
                        {
                            bool hasOK = true;

                            try
                            {
                                // Probe parse: a row whose status cell is absent or not an integer
                                // is skipped with continue instead of ending the loop, unlike
                                // later errors in the row, which break.
                                int.Parse(table[i, 2].Data.ToString());
                            }
                            catch (Exception)
                            {
                                continue;
                            }

                            // Parsed again only after the probe succeeded, so this line cannot
                            // throw for the same cell.
                            FujitsuDiskStatus discState = (FujitsuDiskStatus)int.Parse(table[i, 2].Data.ToString());

                            // if device is not available or not configured skip it
                            if (discState == FujitsuDiskStatus.NotAvailable
                                || discState == FujitsuDiskStatus.NotSupported
                                || discState == FujitsuDiskStatus.NotExist)
                                continue;

                            // Text and name are written only after the skip checks, so absent or
                            // unsupported slots leave no trace in the output.
                            resultText.AppendLine("--Check on Disk " + i.ToString());
                            discValue.addValue("name", i);

                            switch (discState)
                            {
                                // Available, Present and Spare count as healthy; every other
                                // status, including undefined numbers, marks the disk and the
                                // whole result critical.
                                case FujitsuDiskStatus.Available:
                                case FujitsuDiskStatus.Present:
                                case FujitsuDiskStatus.Spare:
                                    resultText.AppendLine("----OK: Status is " + discState.ToString());
                                    discValue.addValue("diskState", ResultState.ok);
                                    break;
                                default:
                                    resultText.AppendLine("----ERROR: Status is " + discState.ToString());
                                    result.State = ResultState.critical;
                                    discValue.addValue("diskState", ResultState.critical);
                                    hasOK = false;
                                    break;
                            }
                            discValue.addValue("diskStateStr", discState.ToString());


                            // The sub-state and both component readings are read only for version
                            // 100; their parses sit inside the row try, so a bad cell breaks out
                            // of the disk loop instead of aborting the whole check.
                            if (eternusVersion == 100)
                            {
                                FujitsuDiskStatus discSubState = (FujitsuDiskStatus)int.Parse(table[i, 3].Data.ToString());
                                FujitsuComponentStatus discCompState = (FujitsuComponentStatus)int.Parse(table[i, 4].Data.ToString());
                                FujitsuComponentStatus discCompSubState = (FujitsuComponentStatus)int.Parse(table[i, 5].Data.ToString());

                                // Judged with the same three healthy disk values as the main
                                // status.
                                switch (discSubState)
                                {
                                    case FujitsuDiskStatus.Available:
                                    case FujitsuDiskStatus.Present:
                                    case FujitsuDiskStatus.Spare:
                                        resultText.AppendLine("----OK: Sub-Status is " + discSubState.ToString());
                                        discValue.addValue("subState", ResultState.ok);
                                        break;
                                    default:
                                        resultText.AppendLine("---ERROR: Sub-Status is " + discSubState.ToString());
                                        result.State = ResultState.critical;
                                        discValue.addValue("subState", ResultState.critical);
                                        hasOK = false;
                                        break;
                                }
                                discValue.addValue("subStateStr", discSubState.ToString());


                                // Component readings use a different enum: Normal and Maintenance
                                // pass, everything else is critical.
                                switch (discCompState)
                                {
                                    case FujitsuComponentStatus.Normal:
                                    case FujitsuComponentStatus.Maintenance:
                                        resultText.AppendLine("----OK: Component-Status is " + discCompState.ToString());
                                        discValue.addValue("cmpState", ResultState.ok);
                                        break;
                                    default:
                                        resultText.AppendLine("----ERROR: Component-Status is " + discCompState.ToString());
                                        result.State = ResultState.critical;
                                        discValue.addValue("cmpState", ResultState.critical);
                                        hasOK = false;
                                        break;
                                }
                                discValue.addValue("cmpStateStr", discCompState.ToString());

                                switch (discCompSubState)
                                {
                                    case FujitsuComponentStatus.Normal:
                                    case FujitsuComponentStatus.Maintenance:
                                        resultText.AppendLine("----OK: ComponentSub-Status is " + discCompSubState.ToString());
                                        discValue.addValue("cmpSubState", ResultState.ok);
                                        break;
                                    default:
                                        resultText.AppendLine("----ERROR: ComponentSub-Status is " + discCompSubState.ToString());
                                        result.State = ResultState.critical;
                                        discValue.addValue("cmpSubState", ResultState.critical);
                                        hasOK = false;
                                        break;
                                }
                                discValue.addValue("cmpSubStateStr", discCompSubState.ToString());
                            }

                            // if eternus version is not below 150, the disk array can check the health state of a disk
                            if (eternusVersion >= 150)
                            {

                                // state of health
                                int discHealthState = -1;
                                // Separates an unreadable cell from a device-reported -1, although
                                // both end up as an unknown health state.
                                bool hasDiskHealthValue = true; // flag whether we have available health value

                                try
                                {
                                    // Column index 16 holds the health percentage; an absent
                                    // column or non-numeric value is caught here and only the
                                    // health part is marked unavailable.
                                    discHealthState = int.Parse(table[i, 16].Data.ToString());
                                }
                                catch (Exception)
                                {
                                    hasDiskHealthValue = false;
                                }

                                if (hasDiskHealthValue)
                                {
                                    // -1 is treated as not reported: the disk gets healthPerc N/A
                                    // and an unknown health state, which does not clear hasOK, so
                                    // the disk still counts as a success.
                                    if (discHealthState == -1)
                                    {
                                        discValue.addValue("healthPerc", "N/A");
                                        resultText.AppendLine("--INFO: Health State is not available");
                                        discValue.addValue("diskHealthState", ResultState.unknown);
                                    }
                                    else
                                    {

                                        // Strict comparison against minHealth. Example: with
                                        // minHealth 80, a reading of 79 is critical and 80 is ok;
                                        // the percentage is stored in healthPerc either way.
                                        if (discHealthState < minHealth)
                                        {
                                            resultText.AppendLine("--ERROR: Health is " + discHealthState.ToString() + "%");
                                            hasOK = false;
                                            result.State = ResultState.critical;
                                            discValue.addValue("diskHealthState", ResultState.critical);
                                        }
                                        else
                                        {
                                            resultText.AppendLine("--OK: Health is " + discHealthState.ToString() + "%");
                                            discValue.addValue("diskHealthState", ResultState.ok);
                                        }

                                        discValue.addValue("healthPerc", discHealthState);
                                    }
                                }
                                else
                                {
                                    resultText.AppendLine("--INFO: Health State is not available");
                                    discValue.addValue("diskHealthState", ResultState.unknown);
                                }
                            }
                            
                            // Unknown health leaves hasOK true, so only an explicit bad status or
                            // health below minHealth keeps a disk out of successCount.
                            if (hasOK)
                            {
                                successCount++;
                            }

                            // Only rows that got this far are listed; a row that throws is neither
                            // listed nor counted.
                            discList.Add(discValue);

                          }
                        catch (Exception ex)
                        {
                          // OID with this ID does not existing -> no more entries exists
                          log4.Error("Fujitsu Eternus disk status, now break", ex);
                          // Any exception inside a row ends the whole disk loop; rows already
                          // listed stay and the summary below covers only them.
                          break;
                        }
                    }

                    // No listed disks, whether from an empty walk or from every row being skipped,
                    // gives 0 == 0 and an ok diskInfo.
                    if (successCount == discList.Count)
                        discOVValue = new ResultValue(ResultState.ok);
                    else
                        discOVValue = new ResultValue(ResultState.critical);

                    discOVValue.addValue("succCnt", successCount);
                    // Same single items key per disk as in the RAID summary.
                    discList.ForEach(items => discOVValue.addValue("items", items));

                    result.addValue("diskInfo", discOVValue);

                    /////////////////////////////////////////////////////
                    ///// Volumes
                    /////////////////////////////////////////////////////
                    resultText.AppendLine();
                    // Volumes are checked only for versions 100, 150 and 153; any other detected
                    // number adds no volInfo at all.
                    switch (eternusVersion)
                    {
                        case 100:
                        case 150:
                        case 153:
                            {
                                if (eternusVersion == 153)
                                {
                                    // Same template for all three versions; only the last walk
                                    // argument differs, 12 for 153 and 4 otherwise.
                                    table = mySNMP.getSnmpTableViaWalk(targetIP, string.Format(VOLUME_TABLE, eternusVersion.ToString()), community, VOLUME_NR, 12);
                                }
                                else
                                {
                                    table = mySNMP.getSnmpTableViaWalk(targetIP, string.Format(VOLUME_TABLE, eternusVersion.ToString()), community, VOLUME_NR, 4);
                                }
                                count = table.GetLength(0);

                                int ovSuccessCount = 0;

                                ResultValue volOVValue = null;
                                List<ResultValue> volList = new List<ResultValue>();

                                for (int i = 0; i < count; i++)
                                {
                                    int nr = -1;
                                    try
                                    {
                                        // An unparsable volume number ends the volume loop,
                                        // keeping the volumes already listed.
                                        nr = int.Parse(table[i, 0].Data.ToString());
                                    }
                                    catch
                                    {
                                        break;
                                    }

                                    // The state parse has no local catch: a bad value here throws
                                    // to the outer catch, dropping the volume summary and every
                                    // later section.
                                    FujitsuRaidStatus volState = (FujitsuRaidStatus)int.Parse(table[i, 1].Data.ToString());

                                    ResultValue volValue = null;

                                    // Volume states are judged with the RAID status enum; anything
                                    // but OK is critical.
                                    if (volState != FujitsuRaidStatus.OK)
                                    {
                                        result.State = ResultState.critical;
                                        resultText.AppendLine("----ERROR: Volume " + nr.ToString() + " state is " + volState.ToString());
                                        volValue = new ResultValue(ResultState.critical);
                                    }
                                    else
                                    {
                                        resultText.AppendLine("----OK: Volume " + nr.ToString() + " state is good!");
                                        volValue = new ResultValue(ResultState.ok);
                                        ovSuccessCount++;
                                    }

                                    volValue.addValue("volStateStr", volState.ToString());
                                    volValue.addValue("volume", nr);

                                    volList.Add(volValue);

                                }

                                // An empty table gives an ok volInfo, as with RAID groups; a
                                // single volume that is not OK makes it critical.
                                if (ovSuccessCount == volList.Count)
                                    volOVValue = new ResultValue(ResultState.ok);
                                else
                                    volOVValue = new ResultValue(ResultState.critical);

                                volOVValue.addValue("succCnt", ovSuccessCount);
                                volList.ForEach(items => volOVValue.addValue("items", items));

                                result.addValue("volInfo", volOVValue);
                            }
                            break;
                        default:
                            break;
                    }

                    /////////////////////////////////////////////////////
                    ///// Controller Modules
                    /////////////////////////////////////////////////////
                    // check for controller Modules
                    table = null;
                    // Controllers are walked for every detected number of 150 or more, including
                    // 153 and any larger parsed value.
                    if (eternusVersion >= 150)
                    {

                        resultText.AppendLine();
                        resultText.AppendLine("Controller Module Information");
                        resultText.AppendLine("------------------------------------");

                        // This walk reuses DISK_HEALTH as its last argument.
                        table = mySNMP.getSnmpTableViaWalk(targetIP, string.Format(CONTROLLER_MOD_TABLE, eternusVersion.ToString()), community, 1, DISK_HEALTH);
                        count = table.GetLength(0);
                        
                        // check whether we found something, because only OID version 150 and higher will have the needed OIDs
                        if (count > 0)
                        {
                            
                            int cmSuccessCount = 0;

                            ResultValue contrOVValue = null;
                            List<ResultValue> contrList = new List<ResultValue>();

                            for (int i = 0; i < count; i++)
                            {
                          

                                ResultValue CmValue = new ResultValue(ResultState.unknown);

                                try
                                {
                                    bool hasOK = true;
                                    
                                    // Column 1 is kept as a string, so controller names are
                                    // reported as read; the text line still numbers controllers by
                                    // row index.
                                    string cmName = table[i, 1].Data.ToString();

                                    resultText.AppendLine("--Check on Controller " + i.ToString());
                                    CmValue.addValue("name", cmName);

                                    // Both readings are parsed inside the row try, so a bad cell
                                    // breaks the controller loop instead of aborting the check.
                                    FujitsuComponentStatus cmState = (FujitsuComponentStatus)int.Parse(table[i, 2].Data.ToString());
                                    FujitsuComponentStatus cmSubState = (FujitsuComponentStatus)int.Parse(table[i, 3].Data.ToString());
                                  

                                    // Unlike disks, power supplies and fans, only Normal passes
                                    // here; Maintenance counts as critical.
                                    if (cmState == FujitsuComponentStatus.Normal)
                                    {
                                        CmValue.addValue("stateCm", ResultState.ok);
                                        resultText.AppendLine("----OK: Controller state is " + cmState.ToString());
                                    }
                                    else
                                    {
                                        // A controller fault marks the item, the conModInfo
                                        // summary and the overall result critical.
                                        result.State = ResultState.critical;
                                        CmValue.addValue("stateCm", ResultState.critical);
                                        resultText.AppendLine("----ERROR: Controller state is " + cmState.ToString());
                                        hasOK = false;
                                    }
                                    CmValue.addValue("stateStr", cmState.ToString());


                                    // The sub-state uses the same strict rule, and either reading
                                    // failing sets sumState critical for this controller.
                                    if (cmSubState == FujitsuComponentStatus.Normal)
                                    {
                                        CmValue.addValue("subStateCm", ResultState.ok);
                                        resultText.AppendLine("----OK: Controller sub state is " + cmSubState.ToString());
                                    }
                                    else
                                    {
                                        result.State = ResultState.critical;
                                        CmValue.addValue("subStateCm", ResultState.critical);
                                        resultText.AppendLine("----ERROR: Controller sub state is " + cmSubState.ToString());
                                        hasOK = false;
                                    }
                                    CmValue.addValue("subStateStr", cmSubState.ToString());

                                    
                                    if (hasOK)
                                    {
                                        cmSuccessCount++;
                                        CmValue.addValue("sumState", ResultState.ok);
                                    }
                                    else
                                        CmValue.addValue("sumState", ResultState.critical);

                                    contrList.Add(CmValue);

                                }
                                catch (Exception ex)
                                {
                                    // OID with this ID does not existing -> no more entries exists
                                    log4.Error("Fujitsu Eternus disk status, now break", ex);
                                    // Ends the controller loop at the first failing row; earlier
                                    // rows stay in contrList.
                                    break;
                                }
                            }

                            // conModInfo is added only when at least one controller was read, so
                            // an empty walk leaves no controller entry, unlike the RAID, disk and
                            // volume summaries.
                            if (contrList.Count > 0)
                            {
                                if (cmSuccessCount == contrList.Count)
                                    contrOVValue = new ResultValue(ResultState.ok);
                                else
                                    contrOVValue = new ResultValue(ResultState.critical);

                                contrOVValue.addValue("succCnt", cmSuccessCount);
                                contrList.ForEach(items => contrOVValue.addValue("items", items));

                                result.addValue("conModInfo", contrOVValue);
                            }
                        
                        }

                    }

                    /////////////////////////////////////////////////////
                    ///// PSU
                    /////////////////////////////////////////////////////
                    resultText.AppendLine();
                    resultText.AppendLine("Environmental Information");
                    resultText.AppendLine("------------------------------------");

                    // Versions 100 and 153 walk PSU_TABLE with 7 as the last argument; all others
                    // walk PSUS_TABLE_ALT with 6.
                    if (eternusVersion == 100 || eternusVersion == 153)
                        table = mySNMP.getSnmpTableViaWalk(targetIP, string.Format(PSU_TABLE, eternusVersion.ToString()), community, 1, 7);
                    else
                        table = mySNMP.getSnmpTableViaWalk(targetIP, string.Format(PSUS_TABLE_ALT, eternusVersion.ToString()), community, 1, 6);

                    count = table.GetLength(0);

                    // Second try for version 100 only: if PSU_TABLE returned no rows, the
                    // alternate table is walked, again with 7. Other versions get no fallback.
                    if (count == 0 && eternusVersion == 100)
                    {
                        table = mySNMP.getSnmpTableViaWalk(targetIP, string.Format(PSUS_TABLE_ALT, eternusVersion.ToString()), community, 1, 7);
                        count = table.GetLength(0);
                    }

                    int psSuccessCount = 0;
                    ResultValue psOVValue = null;
                    List<ResultValue> psuList = new List<ResultValue>();

                    for (int i = 0; i < count; i++)
                    {
                        // Created before the Invalid check but listed only for valid rows.
                        ResultValue psValue = new ResultValue(ResultState.unknown);

                        bool hasOK = true;
                        FujitsuComponentStatus psuCompState = FujitsuComponentStatus.Invalid;
                        try
                        {
                            // A status cell that is absent or non-numeric ends the power supply
                            // loop; rows already checked stay.
                            psuCompState = (FujitsuComponentStatus)int.Parse(table[i, 2].Data.ToString());
                        }
                        catch
                        {
                            break;
                        }

                        // Rows reporting Invalid are skipped silently, neither listed nor counted.
                        if (psuCompState != FujitsuComponentStatus.Invalid)
                        {
                            resultText.AppendLine();
                            resultText.AppendLine("--Check on PSU " + i.ToString());
                            // nr is the row index, not a value taken from the table.
                            psValue.addValue("nr", i);

                            switch (psuCompState)
                            {
                                case FujitsuComponentStatus.Normal:
                                case FujitsuComponentStatus.Maintenance:
                                    resultText.AppendLine("----OK: Component-Status is " + psuCompState.ToString());
                                    psValue.addValue("psuCmpState", ResultState.ok);
                                    break;
                                default:
                                    resultText.AppendLine("----ERROR: Component-Status is " + psuCompState.ToString());
                                    result.State = ResultState.critical;
                                    psValue.addValue("psuCmpState", ResultState.critical);
                                    hasOK = false;
                                    break;
                            }
                            psValue.addValue("psuCmpStateStr", psuCompState.ToString());

                            // The sub-state is read only for version 100 and outside the local
                            // try, so a bad cell here throws to the outer catch and skips the fan
                            // section.
                            if (eternusVersion == 100)
                            {
                                FujitsuComponentStatus psuCompSubState = (FujitsuComponentStatus)int.Parse(table[i, 3].Data.ToString());

                                switch (psuCompSubState)
                                {
                                    case FujitsuComponentStatus.Normal:
                                    case FujitsuComponentStatus.Maintenance:
                                        resultText.AppendLine("----OK: ComponentSub-Status is " + psuCompSubState.ToString());
                                        psValue.addValue("psuCmpSubState", ResultState.ok);
                                        break;
                                    default:
                                        resultText.AppendLine("----ERROR: ComponentSub-Status is " + psuCompSubState.ToString());
                                        result.State = ResultState.critical;
                                        hasOK = false;
                                        psValue.addValue("psuCmpSubState", ResultState.critical);
                                        break;
                                }

                                psValue.addValue("psuCmpSubStateStr", psuCompSubState.ToString());
                            }

                            // A power supply counts as a success only when its component state
                            // and, on version 100, its sub-state both pass.
                            if (hasOK)
                                psSuccessCount++;

                            psuList.Add(psValue);

                        }
                    }

                    // adding overview information for psus
                    if (psuList.Count > 0)
                    {
                        // Example: 2 power supplies with one failing give succCnt 1 against 2
                        // items and a critical psInfo; with no valid rows no psInfo is added at
                        // all.
                        if (psSuccessCount == psuList.Count)
                            psOVValue = new ResultValue(ResultState.ok);
                        else
                            psOVValue = new ResultValue(ResultState.critical);

                        psOVValue.addValue("succCnt", psSuccessCount);
                        psuList.ForEach(items => psOVValue.addValue("items", items));

                        result.addValue("psInfo", psOVValue);
                    }

                    /////////////////////////////////////////////////////
                    ///// FAN
                    /////////////////////////////////////////////////////
                    if (eternusVersion == 100)
                    {
                        // Fans are walked only for version 100, with 4 as the last argument.
                        table = mySNMP.getSnmpTableViaWalk(targetIP, string.Format(FAN_TABLE, eternusVersion.ToString()), community, 1, 4);
                        count = table.GetLength(0);

                        int fanSuccessCount = 0;

                        ResultValue fanOVValue = null;
                        List<ResultValue> fanList = new List<ResultValue>();

                        for (int i = 0; i < count; i++)
                        {
                            ResultValue fanValue = new ResultValue(ResultState.unknown);

                            // Both cells are parsed without a local catch and before the Invalid
                            // check, so even an Invalid row with an unparsable sub-state aborts
                            // the check through the outer catch.
                            FujitsuComponentStatus fanState = (FujitsuComponentStatus)int.Parse(table[i, 2].Data.ToString());
                            FujitsuComponentStatus fanSubState = (FujitsuComponentStatus)int.Parse(table[i, 3].Data.ToString());

                            // Only the main state decides whether a fan row is reported; the
                            // sub-state already parsed is ignored for Invalid rows.
                            if (fanState != FujitsuComponentStatus.Invalid)
                            {
                                bool hasOK = true;
                                resultText.AppendLine();
                                resultText.AppendLine("--Check on Fan " + i.ToString());
                                fanValue.addValue("nr", i);

                                switch (fanState)
                                {
                                    case FujitsuComponentStatus.Normal:
                                    case FujitsuComponentStatus.Maintenance:
                                        resultText.AppendLine("----OK: Component-Status is " + fanState.ToString());
                                        fanValue.addValue("fanCmpState", ResultState.ok);
                                        break;
                                    default:
                                        resultText.AppendLine("----ERROR: Component-Status is " + fanState.ToString());
                                        result.State = ResultState.critical;
                                        fanValue.addValue("fanCmpState", ResultState.critical);
                                        hasOK = false;
                                        break;
                                }
                                fanValue.addValue("fanCmpStateStr", fanState.ToString());

                                switch (fanSubState)
                                {
                                    case FujitsuComponentStatus.Normal:
                                    case FujitsuComponentStatus.Maintenance:
                                        resultText.AppendLine("----OK: ComponentSub-Status is " + fanSubState.ToString());
                                        fanValue.addValue("fanCmpSubState", ResultState.ok);
                                        break;
                                    default:
                                        resultText.AppendLine("----ERROR: ComponentSub-Status is " + fanSubState.ToString());
                                        result.State = ResultState.critical;
                                        fanValue.addValue("fanCmpSubState", ResultState.critical);
                                        hasOK = false;
                                        break;
                                }
                                fanValue.addValue("fanCmpSubStateStr", fanSubState.ToString());

                                if (hasOK)
                                    fanSuccessCount++;

                                fanList.Add(fanValue);

                            }
                        }

                        // add the fan overview infos
                        if (fanList.Count > 0)
                        {
                            // fanInfo appears only when at least one fan was valid, and it is ok
                            // only when every listed fan passed both checks.
                            if (fanList.Count == fanSuccessCount)
                                fanOVValue = new ResultValue(ResultState.ok);
                            else
                                fanOVValue = new ResultValue(ResultState.critical);

                            fanOVValue.addValue("succCnt", fanSuccessCount);
                            fanList.ForEach(items => fanOVValue.addValue("items", items));

                            result.addValue("fanInfo", fanOVValue);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception escaping a section lands here: values added by earlier
                    // sections stay, later sections are absent, and unknownErr plus the critical
                    // state are added. The exception goes only to the Debug log.
                    log4.Debug("unknown Error has occured. " + ex);
                    resultText.AppendLine("An unknown error occured during the execution of our Fujitsu Eternus check!");
                    result.State = ResultState.critical;
                    result.addValue("unknownErr", new ResultValue(ResultState.critical));
                }
            }
            // Runs on every path, so Message holds the headings and lines written up to the point
            // where the check stopped.
            result.Message = resultText.ToString();
            return result;
        }

        /// <summary>
        /// Method to detect the MIB file version which has to be used to get all
        /// service data. Since Fujitsu ETERNUS device types have different OID
        /// and MIB version, we have to try to detect which MIB version we should
        /// use. The identificatin will be done by the system object ID, because
        /// every Fujitsu ETERNUS contains a specific ID in which the MIB version
        /// is coded.
        /// </summary>
        /// <param name="snmp">Reference to SNMP object to make SNMP requests to the device</param>
        /// <param name="targeIP">IP of the service unit</param>
        /// <param name="community">Community to connect to the device</param>
        /// <returns>Version number of the MIB file or 100 if something went wrong</returns>
        private int detectOIDVersion(SNMP snmp, IPAddress targeIP, string community)
        {
            // 100 is both the start value and the fallback: it is returned whenever the object ID
            // cannot be read or its last segment does not parse as a number.
            int result = 100;
            // Declared outside the try so the catch can log the segment that failed to parse; it
            // stays "100" if the read itself failed.
            string ver = "100";
            try
            {

                // get system object ID
                string sysObjID = snmp.getSNMPValue(targeIP, ".1.3.6.1.2.1.1.2.0", community);

                // if snmp does not find a ID it will return an empty string then we will use version 100
                if (sysObjID.Contains("fjdarye153"))
                {
                    // A reply containing fjdarye153 is matched by substring first, so it maps to
                    // 153 without any splitting or parsing.
                    result = 153;
                }
                else
                {

                    // fujitsu ETERNUS has the structure 1.3.6.1.4.1.211.1.21.1.x
                    // so we split until we found the 1.21.1.x
                    // and convert the x to the result we have to use
                    string[] tempArr = sysObjID.Split(new String[] { "." }, StringSplitOptions.None);

                    // Takes the last dot-separated segment. Example: ".1.3.6.1.4.1.211.1.21.1.150"
                    // yields "150" and result 150; a reply without dots yields the whole string,
                    // which int.Parse then has to accept.
                    ver = tempArr[tempArr.Length - 1];
                    // If parsing throws, result keeps 100 because the assignment never happens,
                    // and the catch logs the segment held in ver.
                    result = int.Parse(ver);

                   
                }

                log4.Debug("oid version found: " + result.ToString());

            }
            catch (Exception ex)
            {
                // An empty reply splits into one empty segment whose parse fails and ends here
                // with 100; a null reply fails at Contains and ends here too, so detection returns
                // a number instead of throwing.
                log4.Error("Fujitsu Eternus, detect oid", ex);
                log4.Debug("Logging out the unparsable version: |" + ver + "|");
            }


            return result;
        }

    }




}
