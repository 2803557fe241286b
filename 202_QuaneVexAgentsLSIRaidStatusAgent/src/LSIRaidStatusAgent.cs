/*
 * Checks RAID controller health over SNMP. The agent entry point reads the ip, community,
 * ignoreBatt and snmpVers parameters and passes them, with its Result, to
 * LSIRaidStatusFuncs.getRaidStatus, which fills that Result and returns it. getRaidStatus first
 * checks that the device answers, then probes two hostname OIDs to pick an LSIVersion. Only while
 * the result state is still OK does it read four tables in a fixed order: adapters, battery units,
 * physical disks and virtual disks. Each section stores its items under its own key, sets the
 * state to UNKNOWN on a bad item, and adds lines to one text report that becomes Result.Message.
 * The two state enums map raw numeric SNMP values to named disk states.
 */
using log4net;
using Lextm.SharpSnmpLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Threading;

using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.LSIRaidStatusAgent
{

    /// <summary>
    /// Picks which OID set every later query uses: V1 selects the constants without a suffix, V2
    /// the ones ending in _IR. getRaidStatus sets it from whichever hostname OID answers first.
    /// </summary>
    public enum LSIVersion
    {
        V1,
        V2
    }

    /// <summary>
    /// Agent wrapper that turns the parameter dictionary into call arguments, delegates the whole
    /// check to LSIRaidStatusFuncs, and adds a "summary" value that copies the final state.
    /// </summary>
    [QuaneVex.DataTypes.Agents.Agent("LSIRaidStatusAgent", "6FDFF123-916F-42A2-BBCA-9568F1335AE5", true, Author = "Jane Example", Version = "1.0", CreateDate = "27.06.2014", Category = "Hardware")]
    public class LSIRaidStatusAgent : GenericAgent
    {
        /// <summary>
        /// One helper instance per agent. getRaidStatus keeps no fields between calls, so reusing
        /// it across executions carries no state over.
        /// </summary>
        private LSIRaidStatusFuncs funcs = new LSIRaidStatusFuncs();
        /// <summary>
        /// Shares its logger name with the helper class, which also uses
        /// typeof(LSIRaidStatusAgent), so both classes log under one category.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LSIRaidStatusAgent));

        /// <summary>
        /// Builds a fresh Result for each run, hands it to the helper, and on any exception thrown
        /// past the helper marks it UNKNOWN. The "summary" value is added on both the success and
        /// the error path, but not on the early return for missing arguments.
        /// </summary>
        public override Result execute()
        {
            Result r = new Result("main", 100, Guid);
            // With ip or community empty, no SNMP traffic happens and the result goes back in
            // state DATA, with no summary value.
            if (no_args())
            {
                r.State = ResultState.DATA;
                return r;
            }
            try
            {
                // Read without an emptiness check, because no_args already returned early when ip
                // is empty.
                string ip = Parameter["ip"];
                // Default community string. It is replaced only when the parameter is present, and
                // no_args already rejects an empty community, so a call that gets this far always
                // has one.
                string community = "public";
                bool ignoreBatt = false;
                if (!isParameterEmpty("community"))
                {
                    community = Parameter["community"];
                }
                // A value that Boolean.TryParse cannot read leaves ignoreBatt false, because
                // TryParse writes false to its out argument when it fails.
                if (!isParameterEmpty("ignoreBatt"))
                {
                    Boolean.TryParse(Parameter["ignoreBatt"], out ignoreBatt);
                }


                // Defaults to SNMP version 2. Int32.TryParse writes 0 to its out argument when it
                // fails, so a non-numeric snmpVers such as "v2c" passes 0 on, not 2.
                int version = 2;
                if (!isParameterEmpty("snmpVers"))
                {
                    Int32.TryParse(Parameter["snmpVers"], out version);
                }

                // The helper mutates and returns the same Result instance, so r keeps any values
                // it had already been given.
                r = funcs.getRaidStatus(ip, community, version, ignoreBatt, r);

            }
            catch (Exception ex)
            {
                // Reached only for exceptions the helper does not catch itself. The Message set
                // here is final, because the helper never ran to the point where it overwrites
                // Message.
                log4.Error(" LSI SNMP RAID execute", ex);
                r.State = ResultState.UNKNOWN;
                r.Message = "No LSI Raid check could be made. Initialisation failed!";
                r.addValue("unknownErr", new ResultValue(ResultState.UNKNOWN));
            }


            // Copies the overall state into a separate "summary" value, so a consumer can read the
            // verdict as a value next to the detailed sections.
            ResultValue tmp = new ResultValue(r.State);

            r.addValue("summary", tmp);
            return r;
        }


        /// <summary>
        /// True when either ip or community is missing. execute uses this to return a DATA result
        /// without querying the device.
        /// </summary>
        private bool no_args()
        {
            return isParameterEmpty("ip") || isParameterEmpty("community");
        }

        public override String getList(string information)
        {
            throw new NotImplementedException();
        }

    }

    /// <summary>
    /// Does the real check. getRaidStatus is the only method; it runs the sections in order and
    /// writes everything into the Result passed in. The constants name the table OIDs and the
    /// one-based column numbers read from them.
    /// </summary>
    class LSIRaidStatusFuncs
    {
        /// <summary>
        /// Assigned to the SNMP wrapper's Timeout property before any request is made.
        /// </summary>
        private const int SNMP_TIMEOUT = 45000;
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LSIRaidStatusAgent));

        /// <summary>
        /// Probe OIDs for version detection: a successful read of HOSTNAME selects V1; if that read
        /// throws, a read of HOSTNAME_IR selects V2.
        /// </summary>
        private const string HOSTNAME_IR = ".1.3.6.1.4.1.3582.5.1.1.0";
        private const string HOSTNAME = ".1.3.6.1.4.1.3582.4.1.1.0";

        /// <summary>
        /// Per-controller tables; column AD_NAME supplies the adapter name. The name table is read
        /// first and indexed by row number.
        /// </summary>
        private const string ADAPTER_TABLE = ".1.3.6.1.4.1.3582.4.1.4.1.3";
        private const string ADAPTER_TABLE_IR = ".1.3.6.1.4.1.3582.5.1.4.1.1.3";
        /// <summary>
        /// Column numbers here and below are one-based. Every use subtracts 1 to index the
        /// zero-based Variable[,] row, so AD_NAME 12 reads index 11.
        /// </summary>
        private const int AD_NAME = 12;
        /// <summary>
        /// V1 table holding the per-adapter device counters read through the columns below.
        /// </summary>
        private const string ADAPTER_PROP_TABLE = ".1.3.6.1.4.1.3582.4.1.4.1.2";
        /// <summary>
        /// V1 counter columns. A value above zero in any of them marks that adapter as not clean.
        /// </summary>
        private const int DEGRADED_COUNT = 19;
        private const int OFFLINE_COUNT = 20;
        private const int PRED_FAILED_COUNT = 23;
        private const int FAILED_COUNT = 24;


        /// <summary>
        /// Same OID string as ADAPTER_TABLE_IR, so on V2 the names and the counters come from the
        /// same table, read twice.
        /// </summary>
        private const string ADAPTER_IR_INFO_TABLE = ".1.3.6.1.4.1.3582.5.1.4.1.1.3";
        /// <summary>
        /// V2 counter columns, each one position after its V1 counterpart except the predicted and
        /// failed pair, which are also shifted by one (24 and 25 against 23 and 24).
        /// </summary>
        private const int DEGRADED_COUNT_IR = 20;
        private const int OFFLINR_COUNT_IR = 21;
        private const int PRED_FAILED_COUNT_IR = 24;
        private const int FAILED_COUNT_IR = 25;


        /// <summary>
        /// Battery unit tables for V1 and V2. The same column numbers below are used for both,
        /// except BBU_STATE and BBU_REPLACEMENT, which are read only on V1.
        /// </summary>
        private const string BATTERY_UNIT_TABLE = ".1.3.6.1.4.1.3582.4.1.4.1.6.2";
        private const string BATTERY_UNIT_IR_TABLE = ".1.3.6.1.4.1.3582.5.1.4.1.2.2";
        /// <summary>
        /// TEMPERATURE is text whose number sits before a "(", CAPACITY and CAP_REM_PERCENT are
        /// integers, BAT_DEV_NAME is the label used in output and measurement names, BBU_FW_STATE
        /// is searched for keywords.
        /// </summary>
        private const int TEMPERATURE = 16;
        private const int CAPACITY = 12;
        private const int CAP_REM_PERCENT = 11;
        private const int BAT_DEV_NAME = 18;
        private const int BBU_STATE = 29;
        private const int BBU_FW_STATE = 8;
        private const int BBU_REPLACEMENT = 27;

        /// <summary>
        /// Physical disk tables; PD_STATE is cast to PhysicalDiskState and OTH_ERR must parse as an
        /// integer or the whole section fails.
        /// </summary>
        private const string PHYSICAL_DISK_TABLE = ".1.3.6.1.4.1.3582.4.1.4.2.1.2";
        private const string PHYSICAL_DISK_IR_TABLE = ".1.3.6.1.4.1.3582.5.1.4.2.1.2";
        private const int PD_STATE = 10;
        private const int OTH_ERR = 8;


        /// <summary>
        /// Virtual disk tables; NAME labels the disk in the report and VD_STATE is cast to
        /// VirtualDiskState.
        /// </summary>
        private const string VIRTUAL_DISK_TABLE = ".1.3.6.1.4.1.3582.4.1.4.3.1.2";
        private const string VIRTUAL_DISK_IR_TABLE = ".1.3.6.1.4.1.3582.5.1.4.3.1.2";
        private const int NAME = 6;
        private const int VD_STATE = 5;


        /// <summary>
        /// Runs availability checks, version detection, then four independent sections, each in its
        /// own try block, so a failure in one section still lets the later ones run. Every problem
        /// sets result.State to UNKNOWN and nothing sets it back, so one bad item fails the whole
        /// result. Text for every section goes to stat, which replaces result.Message at the end.
        /// </summary>
        public Result getRaidStatus(string ip, string community, int snmpVers, bool ignoreBattery, Result result)
        {
            // Battery capacity and temperature are stored as measurements later, so the container
            // is created if the caller did not provide one.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.PERMILLE);
            }

            // Report text grows in section order. The same builder collects both OK and error
            // lines.
            StringBuilder stat = new StringBuilder();
            stat.AppendLine("LSI Raid Overview (SNMP)");
            stat.AppendLine("--------------------------------------");

            SNMP snmp = null;
            IPAddress iPAddress = null;
            // Stays V1 if both probes fail. In that case the state is already UNKNOWN, so the
            // sections that read this value are skipped.
            LSIVersion lsiVersion = LSIVersion.V1;
            //Check snmp availablity
            try
            {
                // A string that is not an IP address leaves iPAddress null, while the isPossible
                // calls below get the raw string instead of the parsed address.
                IPAddress.TryParse(ip, out iPAddress);
                snmp = new SNMP(snmpVers);
                snmp.Timeout = SNMP_TIMEOUT;


                // Retries once after a 10 second sleep, so an offline device costs at least 10
                // seconds plus two probe attempts. A second failure marks the result UNKNOWN, but
                // execution still continues to the SNMP check.
                if (!snmp.isDeviceOnline(iPAddress))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(iPAddress))
                    {
                        stat.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.UNKNOWN));
                        result.State = ResultState.UNKNOWN;
                    }
                };
                // Same one-retry pattern for a basic SNMP request. Together with the ping retry, a
                // dead device can wait 20 seconds in sleeps alone before version detection starts.
                if (!snmp.isPossible(ip, community))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        stat.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.UNKNOWN));
                        result.State = ResultState.UNKNOWN;
                    }
                }

                // The returned values are ignored; only whether each read throws decides the
                // version. Both errors are logged only when both probes fail.
                try
                {
                    snmp.getSNMPValue(iPAddress, HOSTNAME, community);
                    lsiVersion = LSIVersion.V1;
                }
                catch (Exception ex2)
                {
                    try
                    {
                        snmp.getSNMPValue(iPAddress, HOSTNAME_IR, community);
                        lsiVersion = LSIVersion.V2;
                    }
                    catch (Exception ex3)
                    {
                        log4.Error("LSI RAID Version check " , ex2);
                        log4.Error("LSI RAID Version check v2" , ex3);
                        stat.AppendLine("--No supported controller found ( all known OIDs failed");
                        result.State = ResultState.UNKNOWN;
                        result.addValue("noSuppContr", new ResultValue(ResultState.UNKNOWN));
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures while building or using the wrapper, such as a constructor
                // error for an unsupported snmpVers value. The UNKNOWN state set here skips all
                // four sections.
                log4.Error("LSI, init error" , ex);
                stat.AppendLine("Initalization of our raid check has failed.");
                result.State = ResultState.UNKNOWN;
                result.addValue("unknownInitError", new ResultValue(ResultState.UNKNOWN));
            }



            // The sections run only if no earlier step changed the state. A ping, SNMP or version
            // failure therefore produces a report holding just the availability lines.
            if (result.State == ResultState.OK)
            {
                //adapter
                Dictionary<int, string> adapters = new Dictionary<int, string>();
                // Reads adapter names first, keyed by row index i, then reads the counter table
                // and matches its rows to names by the same index.
                try
                {

                    Variable[,] adnames = null;
                    switch (lsiVersion)
                    {
                        case LSIVersion.V1:
                            adnames = snmp.getSNMPTable(iPAddress, ADAPTER_TABLE, community);
                            break;
                        case LSIVersion.V2:
                            adnames = snmp.getSNMPTable(iPAddress, ADAPTER_TABLE_IR, community);
                            break;
                    }

                    // Row count of the table; each row is one controller.
                    var anz = adnames.GetLength(0);
                    for (int i = 0; i < anz; i++)
                    {
                        try
                        {
                            string name = adnames[i, AD_NAME - 1].Data.ToString();
                            adapters.Add(i, name);

                        }
                        catch (Exception ex)
                        {
                            // A read error on the first row goes to the section catch; on a later
                            // row the loop stops and keeps the names read so far. For example,
                            // with 3 rows and row 2 failing, adapters holds indexes 0 and 1.
                            if (i == 0)
                            {
                                throw ex;
                            }
                            break;
                        }
                    }
                    // With no names, the counter table is not read and no adInfo value is added.
                    if (adapters.Count == 0)
                    {
                        result.State = ResultState.UNKNOWN;
                        result.Message = "No adapters found";
                        result.addValue("noAdpFnd", new ResultValue(ResultState.UNKNOWN));
                    }
                    else
                    {
                        // Reuses adnames for the counter table, replacing the name rows already
                        // copied into the dictionary.
                        switch (lsiVersion)
                        {
                            case LSIVersion.V1:
                                adnames = snmp.getSNMPTable(iPAddress, ADAPTER_PROP_TABLE, community);
                                break;
                            case LSIVersion.V2:
                                adnames = snmp.getSNMPTable(iPAddress, ADAPTER_IR_INFO_TABLE, community);
                                break;
                        }
                        anz = adnames.GetLength(0);

                        List<ResultValue> items = new List<ResultValue>();
                        // Counts adapters whose four counters are all zero. After the loop it is
                        // compared with the number of adapters read to decide the adInfo state.
                        int fail1 = 0;
                        for (int i = 0; i < anz; i++)
                        {

                            try
                            {
                                string degradedStr = string.Empty;
                                string offlineStr = string.Empty;
                                string pred_failedStr = string.Empty;
                                string failedStr = string.Empty;
                                int degraded = 0;
                                int offline = 0;
                                int pred_failed = 0;
                                int failed = 0;
                                bool adfail = false;

                                // Reads the four counters as strings first, so a value that does
                                // not parse can be logged raw before it falls back to 0.
                                switch (lsiVersion)
                                {
                                    case LSIVersion.V1:
                                        degradedStr = adnames[i, DEGRADED_COUNT - 1].Data.ToString();
                                        offlineStr = adnames[i, OFFLINE_COUNT - 1].Data.ToString();
                                        pred_failedStr = adnames[i, PRED_FAILED_COUNT - 1].Data.ToString();
                                        failedStr = adnames[i, FAILED_COUNT - 1].Data.ToString();
                                        break;
                                    case LSIVersion.V2:
                                        degradedStr = adnames[i, DEGRADED_COUNT_IR - 1].Data.ToString();
                                        offlineStr = adnames[i, OFFLINR_COUNT_IR - 1].Data.ToString();
                                        pred_failedStr = adnames[i, PRED_FAILED_COUNT_IR - 1].Data.ToString();
                                        failedStr = adnames[i, FAILED_COUNT_IR - 1].Data.ToString();
                                        break;
                                    default:
                                        log4.Error("LSI RAID unknown version error");
                                        throw new Exception("Could not read adapter information of lsi product");
                                }

                                // A failed parse leaves the counter at 0, so an unreadable value
                                // counts as clean rather than as an error.
                                if (!int.TryParse(degradedStr, out degraded)) { log4.Error("LSI RAID  adapter parse degraded, raw: " + degradedStr); }
                                if (!int.TryParse(offlineStr, out offline)) { log4.Error("LSI RAID  adapter parse offline, raw: " + offlineStr); }
                                if (!int.TryParse(pred_failedStr, out pred_failed)) { log4.Error("LSI RAID  adapter parse predicted, raw: " + pred_failedStr); }
                                if (!int.TryParse(failedStr, out failed)) { log4.Error("LSI RAID  adapter parse failed, raw: " + failedStr); }

                                ResultValue vals = new ResultValue(ResultState.WARN);

                                // A counter row with no matching name row, for example when the
                                // name loop stopped early, is labelled "Adapter " plus its
                                // zero-based index.
                                if (adapters.ContainsKey(i))
                                {
                                    stat.AppendLine("Check on adapater: " + adapters[i]);
                                    vals.addValue("name", adapters[i]);
                                }
                                else
                                {
                                    stat.AppendLine("Check on adapater " + i);
                                    vals.addValue("name", "Adapter " + i);
                                }

                                // Degraded and offline counts set result.State at once and also
                                // record UNKNOWN on the item.
                                if (degraded > 0)
                                {
                                    result.State = ResultState.UNKNOWN;
                                    vals.addValue("degrSt", ResultState.UNKNOWN);
                                    adfail = true;
                                }
                                else
                                {
                                    vals.addValue("degrSt", ResultState.OK);
                                }
                                if (offline > 0)
                                {
                                    result.State = ResultState.UNKNOWN;
                                    vals.addValue("offSt", ResultState.UNKNOWN);
                                    adfail = true;
                                }
                                else
                                {
                                    vals.addValue("offSt", ResultState.OK);
                                }
                                // fail1 is raised only for a clean adapter, which adds 1. The
                                // equality test below compares this sum to the
                                // adapter count; for example, with two clean adapters, fail1 = 2
                                // equals items.Count = 2, so the result is OK.
                                if (pred_failed > 0)
                                {
                                    // Predicted-failure and failed counts do not set result.State
                                    // here; they only keep this adapter out of fail1, and the
                                    // count comparison after the loop then sets UNKNOWN.
                                    adfail = true;
                                    vals.addValue("preFailSt", ResultState.UNKNOWN);
                                }
                                else
                                {
                                    vals.addValue("preFailSt", ResultState.OK);
                                }

                                if (failed > 0)
                                {
                                    adfail = true;
                                    vals.addValue("failSt", ResultState.UNKNOWN);
                                }
                                else
                                {
                                    vals.addValue("failSt", ResultState.OK);
                                }

                                // The report labels failed and predicted-failure as physical
                                // counts and degraded and offline as virtual counts.
                                stat.AppendLine("Failed(Physical): " + failed.ToString() + " Pre-Fail(Physical): " + pred_failed.ToString());
                                stat.AppendLine("Degraded(Virtual): " + degraded.ToString() + " Offline(Virtual): " + offline.ToString());

                                vals.addValue("failCnt", failed);
                                vals.addValue("degrCnt", degraded);
                                vals.addValue("offCnt", offline);
                                vals.addValue("preFailCnt", pred_failed);

                                // One clean adapter adds exactly one to fail1, however many
                                // sub-checks it passed.
                                if (!adfail)
                                {
                                    fail1++;
                                }

                                items.Add(vals);
                                stat.AppendLine();
                            }
                            catch (Exception ex)
                            {
                                // Same rule as the name loop: an error on the first row fails the
                                // section; a later error ends the loop and keeps the rows already
                                // added to items.
                                if (i == 0) { throw ex; }
                                break;
                            }
                        }

                        // If any item is not clean, the group state is UNKNOWN. For example,
                        // items.Count 3 and fail1 2 gives UNKNOWN with succCnt 2.
                        if (items.Count > 0)
                        {
                            ResultValue sucObj = null;
                            if (fail1 != items.Count)
                            {
                                result.State = ResultState.UNKNOWN;
                                sucObj = new ResultValue(ResultState.UNKNOWN);
                            }
                            else
                            {
                                sucObj = new ResultValue(ResultState.OK);
                            }
                            sucObj.addValue("succCnt", fail1);


                            // Adds every item under the same "items" key of the group value, in
                            // row order.
                            items.ForEach(item =>
                            {
                                sucObj.addValue("items", item);
                            });

                            result.addValue("adInfo", sucObj);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Also reached when the first row of either adapter loop fails. The Message
                    // set here is overwritten by the report text at the end of the method.
                    log4.Error("LSI Raid, adapter execution error" , ex);
                    result.addValue("unkownAdErr", new ResultValue(ResultState.UNKNOWN));
                    result.Message = "-An error has occured during the gathering of lsi adapter information";
                    result.State = ResultState.UNKNOWN;
                }

                //Battery
                try
                {
                    // The battery section starts its own report block whether or not the adapter
                    // section succeeded.
                    stat.AppendLine("");
                    stat.AppendLine("BBU Information");
                    stat.AppendLine("--------------------------------------");

                    Variable[,] battNames = null;
                    switch (lsiVersion)
                    {
                        case LSIVersion.V1:
                            battNames = snmp.getSNMPTable(iPAddress, BATTERY_UNIT_TABLE, community);
                            break;
                        case LSIVersion.V2:
                            battNames = snmp.getSNMPTable(iPAddress, BATTERY_UNIT_IR_TABLE, community);
                            break;
                    }


                    // A table with no rows is an error only when batteries are not being ignored.
                    // With ignoreBattery set, the section adds nothing to the result.
                    int anz = battNames.GetLength(0);
                    if (anz == 0)
                    {
                        if (!ignoreBattery)
                        {
                            result.State = ResultState.UNKNOWN;
                            stat.AppendLine("--Error: No BBU found!");
                            result.addValue("noBBUErr", new ResultValue(ResultState.UNKNOWN));
                        }
                    }
                    else
                    {
                        // bbuCnt counts batteries with no failing check and is compared with
                        // items.Count after the loop, as in the adapter section.
                        List<ResultValue> items = new List<ResultValue>();
                        int bbuCnt = 0;
                        for (int i = 0; i < anz; i++)
                        {
                            try
                            {
                                //temperature
                                string tmp = string.Empty;
                                int temp = 0;
                                int rem = 0;
                                int pds = 0;
                                string name = string.Empty;
                                int repRequ = 0;
                                string bbuStateStr = "N/A";
                                bool bbuFail = false;
                                // Keeps only the text before the character that precedes "(". For
                                // example, "35 (x)" has "(" at index 3, giving Substring(0, 2) =
                                // "35". Text with no "(" makes the length -2, which throws and
                                // ends the row.
                                tmp = battNames[i, TEMPERATURE - 1].Data.ToString();
                                tmp = tmp.Substring(0, tmp.IndexOf("(") - 1);
                                int.TryParse(tmp, out temp);

                                //Capacity
                                tmp = battNames[i, CAPACITY - 1].Data.ToString();
                                // A failed parse leaves 0 in rem or pds. The -1 checks below only
                                // skip values the device itself reports as -1.
                                int.TryParse(tmp, out rem);

                                tmp = battNames[i, CAP_REM_PERCENT - 1].Data.ToString();
                                int.TryParse(tmp, out pds);

                                //batt name
                                name = battNames[i, BAT_DEV_NAME - 1].Data.ToString();

                                // State and replacement columns are read only on V1. On V2
                                // bbuStateStr stays "N/A" and repRequ stays 0, so those checks
                                // yield WARN and OK.
                                if (lsiVersion == LSIVersion.V1)
                                {
                                    tmp = battNames[i, BBU_REPLACEMENT - 1].Data.ToString();
                                    int.TryParse(tmp, out repRequ);

                                    bbuStateStr = battNames[i, BBU_STATE - 1].Data.ToString();
                                }

                                string fwStateStr = battNames[i, BBU_FW_STATE - 1].Data.ToString();
                                // Records remaining percent as a measurement named after the
                                // battery, so two batteries with the same name write to the same
                                // key.
                                if (pds != -1)
                                {
                                    result.MeasurementValues.setValue("Battery (" + name + ") capacity left (%)", (double)pds);
                                }
                                stat.AppendLine("Check on Battery " + name);

                                ResultValue vals = new ResultValue(ResultState.WARN);
                                vals.addValue("name", name);

                                // Only "Operational" and "Optimal", matched exactly and
                                // case-sensitively, count as healthy; any other text reported by
                                // the device fails the battery.
                                if (bbuStateStr != "N/A")
                                {
                                    if (bbuStateStr == "Operational"  || bbuStateStr == "Optimal")
                                    {
                                        vals.addValue("bbuStat", ResultState.OK);
                                        stat.AppendLine("--OK, BBU State: " + bbuStateStr);
                                    }
                                    else
                                    {
                                        result.State = ResultState.UNKNOWN;
                                        vals.addValue("bbuStat", ResultState.UNKNOWN);
                                        stat.AppendLine("--Error, BBU State: " + bbuStateStr);
                                        bbuFail = true;
                                    }
                                }
                                else
                                {
                                    vals.addValue("bbuStat", ResultState.WARN);
                                }
                                vals.addValue("bbuStatStr", bbuStateStr);
                                

                                // Checks the firmware state text by substring. "packMissing" is
                                // checked first and is the only firmware condition that
                                // ignoreBattery suppresses; when it is suppressed, no fwStat value
                                // is added at all.
                                if (fwStateStr != "N/A")
                                {
                                    if (fwStateStr.Contains("packMissing"))
                                    {
                                        if (!ignoreBattery)
                                        {
                                            result.State = ResultState.UNKNOWN;
                                            stat.AppendLine("--Error, Firmwarestate: " + fwStateStr);
                                            vals.addValue("fwStat", ResultState.UNKNOWN);
                                            bbuFail = true;
                                        }
                                    }
                                    else
                                    {
                                        // Any one of these four keywords anywhere in the text
                                        // fails the battery, even when other words in the text
                                        // look healthy.
                                        if (fwStateStr.Contains("voltageLow") ||
                                            fwStateStr.Contains("temperatureHigh") ||
                                            fwStateStr.Contains("learnCycleFailed") ||
                                            fwStateStr.Contains("predictiveFailure"))
                                        {
                                            result.State = ResultState.UNKNOWN;
                                            vals.addValue("fwStat", ResultState.UNKNOWN);
                                            stat.AppendLine("--Error, Firmwarestate: " + fwStateStr);
                                            bbuFail = true;
                                        }
                                        else
                                        {
                                            vals.addValue("fwStat", ResultState.OK);
                                            stat.AppendLine("--OK, Firmwarestate: " + fwStateStr);
                                        
                                        }
                                    }
                                }
                                else
                                {
                                    vals.addValue("fwStat", ResultState.WARN);
                                }
                                vals.addValue("fwStatStr", fwStateStr);

                                // A temperature of 0 or below, including the 0 left by a failed
                                // parse, is left out of the report, the measurements and the item.
                                if (temp > 0)
                                {
                                    stat.AppendLine("--Temperature: " + temp.ToString() + "C");

                                    result.MeasurementValues.setValue("Batt(" + name + ") Temp", (double)temp);

                                    vals.addValue("temp", temp);
                                }

                                // Capacity is reported only when both values differ from -1, so a
                                // parse failure still prints 0 % of 0 joules.
                                if (pds != -1 && rem != -1)
                                {
                                    stat.AppendLine("--Remaining Capacity: " + pds.ToString() + " % ( of " + rem.ToString() + " joules )");

                                    vals.addValue("remCapPerc", pds);
                                    vals.addValue("capJoul", rem);
                                }

                                // Only the value exactly 1 means replacement is required; any
                                // other number passes.
                                if (repRequ == 1)
                                {
                                    stat.AppendLine("--Error: BBU needs to be replaced!");
                                    result.State = ResultState.UNKNOWN;
                                    bbuFail = true;
                                    vals.addValue("bbuRepDet", "yes");
                                    vals.addValue("bbuRepState", ResultState.UNKNOWN);
                                }
                                else
                                {
                                    vals.addValue("bbuRepState", ResultState.OK);
                                }

                                if (!bbuFail)
                                {
                                    bbuCnt++;
                                }
                                // Number shown to consumers is one-based: the first battery row
                                // gets "1".
                                vals.addValue("nr", (i + 1).ToString());
                                items.Add(vals);
                                stat.AppendLine();
                            }
                            catch (Exception ex)
                            {
                                // As in the adapter loop, a first-row failure goes to the section
                                // catch and a later one keeps the batteries already read.
                                if (i == 0) { throw ex; }
                                break;
                            }
                        }

                        // Same grouping rule as the adapters: any failed battery makes batInfo
                        // UNKNOWN and sets the overall state.
                        if (items.Count > 0)
                        {
                            ResultValue sucObj = null;
                            if (bbuCnt != items.Count)
                            {
                                result.State = ResultState.UNKNOWN;
                                sucObj = new ResultValue(ResultState.UNKNOWN);
                            }
                            else
                            {
                                sucObj = new ResultValue(ResultState.OK);
                            }
                            sucObj.addValue("succCnt", bbuCnt);


                            items.ForEach(item =>
                            {
                                sucObj.addValue("items", item);
                            });

                            result.addValue("batInfo", sucObj);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // With ignoreBattery set, a battery section error is swallowed without logging
                    // and leaves the state unchanged.
                    if (!ignoreBattery)
                    {
                        log4.Error("LSI Raid, batt execution error" , ex);
                        result.addValue("unkownBatErr", new ResultValue(ResultState.UNKNOWN));
                        result.Message = "-An error has occured during the gathering of lsi battery information";
                        result.State = ResultState.UNKNOWN;
                    }
                }

                //physical devices
                try
                {
                    stat.AppendLine("");
                    stat.AppendLine("Physical Devices");
                    stat.AppendLine("--------------------------------------");

                    Variable[,] physNames = null;
                    switch (lsiVersion)
                    {
                        case LSIVersion.V1:
                            physNames = snmp.getSNMPTable(iPAddress, PHYSICAL_DISK_TABLE, community);
                            break;
                        case LSIVersion.V2:
                            physNames = snmp.getSNMPTable(iPAddress, PHYSICAL_DISK_IR_TABLE, community);
                            break;
                    }


                    // An empty physical table is only noted in the report and does not change the
                    // state.
                    int anz = physNames.GetLength(0);
                    if (anz == 0)
                    {
                        stat.AppendLine("--No physical devices found");
                    }
                    else
                    {
                        List<ResultValue> items = new List<ResultValue>();
                        int phyCnt = 0;
                        for (int i = 0; i < anz; i++)
                        {
                            try
                            {
                                // The disk is labelled by its zero-based row index, since no name
                                // column is read.
                                stat.AppendLine("Check on physical disk " + i);
                                string state = physNames[i, PD_STATE - 1].Data.ToString();
                                PhysicalDiskState phyState = PhysicalDiskState.UNKNOWN;
                                int otherErr = 0;
                                try
                                {
                                    // A value that does not parse as an integer leaves UNKNOWN
                                    // (-1). A number with no matching member still casts and
                                    // prints as that number through ToString.
                                    phyState = (PhysicalDiskState)Int32.Parse(state);
                                }
                                catch (Exception ex) { }
                                state  = physNames[i, OTH_ERR - 1].Data.ToString();
                                // Unlike the state value, an unreadable error count is fatal: the
                                // throw goes to the loop's catch, which fails the whole section.
                                if (!int.TryParse(state,out otherErr))
                                {
                                    log4.Error("LSI RAID  physical other errors, raw: " + state);
                                    throw new Exception("Could not read physical disk information of lsi product");
                                }

                                ResultValue vals = new ResultValue(ResultState.WARN);
                                vals.addValue("id", i);
                                // A disk is an error only when both tests hold: its state is
                                // outside the six listed states and its other-error count is above
                                // zero. For example, FAILED with a count of 0 takes the OK branch
                                // and adds to phyCnt.
                                if (phyState !=
                                        PhysicalDiskState.ONLINE
                                        && phyState != PhysicalDiskState.HOT_SPARE && phyState != PhysicalDiskState.UNCONFIGURED_GOOD &&
                                        phyState != PhysicalDiskState.HOTSPARE_SHIELDED &&
                                        phyState != PhysicalDiskState.CONFIGURED_SHIELDED &&
                                        phyState != PhysicalDiskState.COPYBACK
                                        && otherErr > 0)
                                {
                                    result.State = ResultState.UNKNOWN;
                                    stat.AppendLine("--Error, State is " + phyState.ToString() + ", other error count : " + otherErr.ToString());
                                    vals.addValue("phyStat", ResultState.UNKNOWN);
                                }
                                else
                                {
                                    stat.AppendLine("--OK, : State is " + phyState.ToString() + ", other error count: " + otherErr.ToString());
                                    vals.addValue("phyStat", ResultState.OK);
                                    phyCnt++;
                                }
                                vals.addValue("phyStatStr", phyState.ToString());

                                vals.addValue("othErr", otherErr);

                                items.Add(vals);

                                stat.AppendLine();
                            }
                            catch (Exception ex)
                            {
                                // Any row failure here, not only the first one, fails the whole
                                // physical section, so no phyDevInfo value is added.
                                log4.Error("LSI RAID physical table " + lsiVersion.ToString() , ex);
                                throw new Exception("Could not read physical disk information of lsi product");
                            }
                        }

                        // phyCnt counts disks that took the OK branch; any difference from
                        // items.Count makes phyDevInfo UNKNOWN.
                        if (items.Count > 0)
                        {
                            ResultValue sucObj = null;
                            if (phyCnt != items.Count)
                            {
                                result.State = ResultState.UNKNOWN;
                                sucObj = new ResultValue(ResultState.UNKNOWN);
                            }
                            else
                            {
                                sucObj = new ResultValue(ResultState.OK);
                            }
                            sucObj.addValue("succCnt", phyCnt);


                            items.ForEach(item =>
                            {
                                sucObj.addValue("items", item);
                            });

                            result.addValue("phyDevInfo", sucObj);
                        }


                    }

                }
                catch (Exception ex)
                {
                    log4.Error("LSI Raid, physical execution error" , ex);
                    result.addValue("unkownPhyErr", new ResultValue(ResultState.UNKNOWN));
                    result.Message = "-An error has occured during the gathering of lsi physical disk information";
                    result.State = ResultState.UNKNOWN;
                }

                //logical/virtual devices;
                try
                {
                    stat.AppendLine("");
                    stat.AppendLine("Logical Devices");
                    stat.AppendLine("--------------------------------------");

                    Variable[,] logNames = null;
                    switch (lsiVersion)
                    {
                        case LSIVersion.V1:
                            logNames = snmp.getSNMPTable(iPAddress, VIRTUAL_DISK_TABLE, community);
                            break;
                        case LSIVersion.V2:
                            logNames = snmp.getSNMPTable(iPAddress, VIRTUAL_DISK_IR_TABLE, community);
                            break;
                    }

                    int anz = logNames.GetLength(0);
                    if (anz == 0)
                    {
                        stat.AppendLine("--No logical devices found");
                    }
                    else
                    {
                        List<ResultValue> items = new List<ResultValue>();
                        int logCnt = 0;
                        for (int i = 0; i < anz; i++)
                        {
                            try
                            {

                                // The name is read before the state, so a row missing its name
                                // column fails before any report line is written.
                                string state = string.Empty, name = logNames[i, NAME - 1].Data.ToString();

                                stat.AppendLine("Check on virtual disk " + name);
                                VirtualDiskState phyState = VirtualDiskState.UNKNOWN;
                                    state = logNames[i, VD_STATE - 1].Data.ToString();
                                try
                                {
                                    // As with physical disks, a value that does not parse leaves
                                    // UNKNOWN, and a number with no matching member still casts.
                                    phyState = (VirtualDiskState)Int32.Parse(state);
                                }
                                catch (Exception ex) { }

                                ResultValue vals = new ResultValue(ResultState.WARN);
                                vals.addValue("name", name);
                                // Only OPTIMAL passes; every other value, including UNKNOWN and
                                // numbers with no member, fails the disk.
                                if (phyState != VirtualDiskState.OPTIMAL)
                                {
                                    result.State = ResultState.UNKNOWN;
                                    stat.AppendLine("--Error: State is " + phyState.ToString());
                                    vals.addValue("logStat", ResultState.UNKNOWN);

                                }
                                else
                                {
                                    stat.AppendLine("--OK: State is " + phyState.ToString());
                                    vals.addValue("logStat", ResultState.OK);
                                    logCnt++;
                                }
                                vals.addValue("logStatStr", phyState.ToString());

                                items.Add(vals);

                                stat.AppendLine();
                            }
                            catch (Exception ex)
                            {
                                
                                // Any row failure fails the whole logical section, so no
                                // logDevInfo value is added.
                                log4.Error("LSI RAID virtual disk table " +lsiVersion.ToString() , ex);
                                throw new Exception("Could not read virtual disk information of lsi product");
                            }
                        }

                        // logCnt counts OPTIMAL disks; a difference from items.Count makes
                        // logDevInfo UNKNOWN.
                        if (items.Count > 0)
                        {
                            ResultValue sucObj = null;
                            if (logCnt != items.Count)
                            {
                                result.State = ResultState.UNKNOWN;
                                sucObj = new ResultValue(ResultState.UNKNOWN);
                            }
                            else
                            {
                                sucObj = new ResultValue(ResultState.OK);
                            }
                           
                            sucObj.addValue("succCnt", logCnt);


                            items.ForEach(item =>
                            {
                                sucObj.addValue("items", item);
                            });

                            result.addValue("logDevInfo", sucObj);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("LSI Raid, logical execution error" , ex);
                    result.addValue("unkownLogErr", new ResultValue(ResultState.UNKNOWN));
                    result.Message = "-An error has occured during the gathering of lsi logical disk information";
                    result.State = ResultState.UNKNOWN;
                }
            }
            // Replaces every Message set earlier in this method, such as the section error texts,
            // with the full report, including the text on the paths where the sections were
            // skipped.
            result.Message = stat.ToString();

            return result;
        }
    }

    /// <summary>
    /// Raw physical disk state values from the device. getRaidStatus casts the column value
    /// directly to this type, so the numbers must match what the device sends.
    /// </summary>
    public enum PhysicalDiskState
    {
        UNCONFIGURED_GOOD = 0,
        UNCONFIGURED_BAD = 1,
        HOT_SPARE = 2,
        OFFLINE = 16,
        FAILED = 17,
        REBUILD = 20,
        ONLINE = 24,
        /// <summary>
        /// Left in place when the state text does not parse as an integer.
        /// </summary>
        UNKNOWN = -1,
        SYSTEM = 0x40,
        COPYBACK = 0x20,
        UNCONFIGURED_SHIELDED = 0x80,
        HOTSPARE_SHIELDED = 130,
        CONFIGURED_SHIELDED = 144
    }

    /// <summary>
    /// Raw virtual disk state values; getRaidStatus treats only OPTIMAL as healthy.
    /// </summary>
    public enum VirtualDiskState
    {
        OFFLINE = 0,
        PARTIALLY_DEGRADED = 1,
        DEGRADED = 2,
        OPTIMAL = 3,
        /// <summary>
        /// Left in place when the state text does not parse as an integer, and reported as an error
        /// like any other non-OPTIMAL state.
        /// </summary>
        UNKNOWN = -1
    }

}
