/*
 * Checks the health of a modular server chassis over SNMP and fills a Result with per-component
 * values, an overall state and a text report. getIntelHealth first probes the device with
 * isDeviceOnline and isPossible and compares the uptime counter with the value saved on the
 * previous call. It then runs checkHealth, which calls the component checks one after another:
 * CMM, storage pools, shared drives, SCM, virtual disks, spare drives, switches, fans and power
 * supplies. Each check turns device rows into ResultValue entries, sets result.State to Critical
 * on a bad row, and appends lines to the shared oldMessage buffer; getIntelHealth copies that
 * buffer into result.Message at the end. The saved uptime, the ignored-spare list and the buffer
 * live on the instance, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common.SnmpWrapper;
using Lextm.SharpSnmpLib;
using System.Net;
using System.Linq;
using log4net;

namespace QuaneVex.Agents.IntelModularHealthAgent
{
    /// <summary>
    /// Holds per-instance state across calls. Only the uptime minutes carry meaning from one
    /// getIntelHealth call to the next; the message buffer and the ignored-spare list are replaced
    /// at the start of each call.
    /// </summary>
    internal class IntelModularHealthFunc
    {
        /// <summary>
        /// Each table pair below is a base OID plus 1-based column numbers. The code reads column n
        /// at array index n - 1 of the Variable[,] that getSNMPTable returns. For example, CMM_NAME
        /// = 5 is read from column index 4 and CMM_PRES = 1 from index 0.
        /// </summary>
        private const string CMM_TABLE = ".1.3.6.1.4.1.343.2.19.1.2.10.201.2";
        private const int CMM_NAME = 5, CMM_PRES = 1, CMM_POWERLED = 13, CMM_FAULTLED = 14;
        private const string STORAGE_TABLE = ".1.3.6.1.4.1.343.2.19.1.2.10.208.5";
        private const int STORAGE_ALIAS = 2, STORAGE_OPSTATE = 3;
        private const string VIRTUAL_DISK_TABLE = ".1.3.6.1.4.1.343.2.19.1.2.10.208.6";
        private const int VIRTUAL_DISK_ALIAS = 2, VIRTUAL_DISK_OPSTATE = 5, VIRTUAL_DISK_CONDITION = 6;
        /// <summary>
        /// Statistics table that checkVirtual reads only to record error counts. It does not affect
        /// any result state.
        /// </summary>
        private const string VD_STATS = ".1.3.6.1.4.1.343.2.19.1.2.10.208.7";
        private const int VD_ERR_COUNT = 4;
        private const string FAN_TABLE = ".1.3.6.1.4.1.343.2.19.1.2.10.206.1";
        private const int FAN_PRES = 2, FAN_NAME = 5, FAN_POWERLED = 11, FAN_FAULTLED = 12;
        private const string SCM_MODULE = ".1.3.6.1.4.1.343.2.19.1.2.10.204.1";
        private const int SCM_PRES = 2, SCM_NAME = 5, SCM_POWERLED = 14, SCM_FAULTLED = 15, SCM_OPSTATE = 17;
        private const string SCM_BATTERY = ".1.3.6.1.4.1.343.2.19.1.2.10.204.3";
        private const int SCM_BAT_PRES = 1, SCM_BAT_NAME = 4, SCM_BAT_STATUS = 18;

        private const string SWITCH_TABLE = ".1.3.6.1.4.1.343.2.19.1.2.10.203.1";
        private const int SWITCH_PRES = 2, SWITCH_NAME = 5, SWITCH_POWERLED = 13, SWITCH_FAULTLED = 14;
        /// <summary>
        /// POWER_TABLE and its column constants are not used for the power check. checkPowerSupply
        /// builds per-index scalar OIDs by hand from the same base instead.
        /// </summary>
        private const string POWER_TABLE = ".1.3.6.1.4.1.343.2.19.1.2.10.207.1";
        private const int POWER_PRES = 2, POWER_NAME = 5, POWER_PWLED = 11, POWER_FAULTLED = 12, POWER_STATUS = 23;
        private const string SHARED_DRIVE = ".1.3.6.1.4.1.343.2.19.1.2.10.205.2";
        private const int DRIVE_SLOT_NR = 1, DRIVE_OPERSTAT = 8, DRIVE_CONDITION = 9;
        /// <summary>
        /// Columns of the spare-drive table, used by both checkSpare and getSpares. SPARE_INDEX is
        /// the value that the ignored-spare list is matched against.
        /// </summary>
        private const string SPARE_DRIVE = ".1.3.6.1.4.1.343.2.19.1.2.10.208.8";
        private const int SPARE_INDEX = 1, SPARE_STATUS = 2, SPARE_DRIVE_INDEX = 3;

        /// <summary>
        /// Receives the per-drive error counts written at the end of checkVirtual.
        /// </summary>
        private MeasurementValues mValues;
        private const string SPLIT_STRING = "|,|";
        /// <summary>
        /// Uptime in minutes, read at the end of the previous successful getIntelHealth run on this
        /// instance. The value -1 marks that no run has stored one yet, which skips the
        /// stale-uptime comparison on the first call.
        /// </summary>
        private double lastTotalMinutes = -1;


        /// <summary>
        /// Spare-drive index strings that checkSpare leaves out entirely. getIntelHealth replaces
        /// this list on every call.
        /// </summary>
        private List<string> ignoredSpares = new List<string>();
        /// <summary>
        /// Report text shared by all check methods through AppendLine. getIntelHealth resets it at
        /// the start and again before the second pass, then copies it into result.Message.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Logs under the IntelModularHealthAgent type rather than this class, so these messages
        /// appear with that agent's logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(IntelModularHealthAgent));

        /// <summary>
        /// Entry point for one poll. It expects the caller's result to start Ok: any other incoming
        /// state skips all SNMP reads, and result.Message then holds only whatever the reachability
        /// steps appended, which is nothing. It returns the same Result object, or whatever
        /// checkHealth returns, with Message filled.
        /// </summary>
        public Result getIntelHealth(IPAddress targetIp, List<string> ignoredSpaces, Result result)
        {
            // A null ignore list becomes empty, so checkSpare can test Count and Contains without
            // a null check.
            ignoredSpares = ignoredSpaces ?? new List<string>();
            oldMessage = new StringBuilder();
            SNMP snmp = new SNMP(2);
            snmp.RetryCount = 3;
            snmp.Timeout = 20000;

            // Reachability gets a second chance after 5 s. Only two failures in a row add
            // "pingErr" and set Critical. The SNMP probe below still runs either way.
            if (!snmp.isDeviceOnline(targetIp))
            {
                System.Threading.Thread.Sleep(5000);

                if (!snmp.isDeviceOnline(targetIp))
                {
                    result.addValue("pingErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
            }

            // Same two-try pattern for SNMP access: a second failure after 5 s adds "snmpErr".
            // Either error leaves the state non-Ok, and the block below is skipped.
            if (!snmp.isPossible(targetIp.ToString()))
            {
                System.Threading.Thread.Sleep(5000);

                if (!snmp.isPossible(targetIp.ToString()))
                {
                    result.addValue("snmpErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }

            }

            // All SNMP data reads happen inside this block, so an unreachable device gets only the
            // pingErr/snmpErr values and an empty message.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    // The comparison needs a value from an earlier run. With -1 (the first call on
                    // this instance) the uptime is not read here, and the full check runs.
                    if (lastTotalMinutes != -1)
                    {
                        // The explicit cast to TimeTicks throws if the agent returns another SNMP
                        // type for this OID. The catch below then reports UnknownErr.
                        TimeTicks timeTicks = (TimeTicks)snmp.getSNMPValueRAW(targetIp, ".1.3.6.1.2.1.1.3.0", "public");

                        double currentTotalMinutes = timeTicks.ToTimeSpan().TotalMinutes;
                        
                        
                        log4.Debug("total minutes: " + currentTotalMinutes);
                        log4.Debug("last minutes: " + lastTotalMinutes);

                        // An uptime counter that has not moved between two polls is treated as a
                        // stuck management module. For example, last = 1200.5 and current = 1200.5
                        // gives Critical with "upTime" and skips the component checks. Current =
                        // 1215.2 passes on. The test is exact double equality of the minute
                        // values.
                        if (currentTotalMinutes == lastTotalMinutes)
                        {

                            log4.Debug("currentTotalMinutes:" + currentTotalMinutes + "||" + lastTotalMinutes + lastTotalMinutes);
                            result.State = ResultState.Critical;

                            ResultValue v = new ResultValue(ResultState.Critical);
                            result.addValue("upTime", v);

                            oldMessage.AppendLine("System Uptime has not been changed since last check. Please make sure the Management Module of the Modular Server is working propertly. A restart can help!");
                        }
                    }

                    // Component checks run only when the uptime test did not already make the
                    // result Critical.
                    if (result.State != ResultState.Critical)
                    {
                        result = checkHealth(snmp, targetIp, result);

                        // A Critical first pass gets one more full pass after 15 s. The message
                        // buffer, the values and the state are emptied first, so what is reported
                        // comes from the second pass only.
                        if (result.State == ResultState.Critical)
                        {
                            System.Threading.Thread.Sleep(15000);
                            oldMessage = new StringBuilder();
                            result.Clear();
                            result.State = ResultState.Ok;
                            result = checkHealth(snmp, targetIp, result);
                        }
                    }

                    // The uptime is read again after the checks, not reused from above. The stored
                    // value therefore marks the end of this run, including runs where the checks
                    // were skipped for stale uptime. If any earlier step threw, this line is not
                    // reached and lastTotalMinutes keeps its older value.
                    TimeTicks timeTicks2 = (TimeTicks)snmp.getSNMPValueRAW(targetIp, ".1.3.6.1.2.1.1.3.0", "public");
                    lastTotalMinutes = timeTicks2.ToTimeSpan().TotalMinutes;
                }
                catch (Exception e)
                {
                    // Anything thrown outside the per-component try blocks, such as a failed
                    // uptime read or cast, lands here. It is reported as Critical with the
                    // UnknownErr key.
                    log4.Debug("IntelModularHealth health info", e);
                    result.addValue("UnknownErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                    oldMessage.AppendLine("An unknown error occured during the execution of our IntelModularHealth check");
                }
            }

            // The buffer is copied whether or not the checks ran, so Message reflects only this
            // call's text.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Runs every component check in a fixed order, each inside its own try, so a failure in
        /// one section appends a "No ... information available" line and the next section still
        /// runs. The helpers also catch their own exceptions, so these outer catches are reached
        /// only by exceptions thrown outside those inner handlers. Checks taking
        /// retryPossible/isStateUnknown follow a two-pass pattern described at the SCM block.
        /// </summary>
        private Result checkHealth(SNMP snmp, IPAddress targetIp, Result result)
        {
            try
            {
                // checkCMM and checkDrives set Critical on their own exceptions. The other helpers
                // only log and append text when they fail.
                result = checkCMM(snmp, targetIp, result);
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth CMM", e);
                oldMessage.AppendLine("No cmm information available");
            }

            try
            {
                result = checkStorage(snmp, targetIp, result);
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth Storage", e);
                oldMessage.AppendLine("No storage information available");
            }

            try
            {
                result = checkDrives(snmp, targetIp, result);
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth drive", e);
                oldMessage.AppendLine("No drive information available");
            }

            try
            {
                // Two-pass pattern: the first call, with retryPossible true, withholds its summary
                // entry when any row read as Unknown and sets the flag. After 5 s the second call,
                // with false, refetches and adds its summary unconditionally. Message lines and
                // any Critical state from the first pass stay in the buffer and on result.
                bool isStateUnknown = false;
                result = checkSCM(snmp, targetIp, true, ref isStateUnknown, result);
                if(isStateUnknown)
                {
                    System.Threading.Thread.Sleep(5000);
                    result = checkSCM(snmp, targetIp, false, ref isStateUnknown, result);
                }
                
            }
            catch(Exception e )
            {
                log4.Error("IntelModularHealth SCM", e);
                oldMessage.AppendLine("No SCM information available");
            }

            try
            {
                bool isStateUnknown = false;
                // Same two-pass pattern for virtual disks. The flag is set only when a row's
                // operational state text equals "unknown", compared case-insensitively.
                result = checkVirtual(snmp, targetIp, true, ref isStateUnknown, result);

              
                if (isStateUnknown)
                {
                    System.Threading.Thread.Sleep(5000);
                    result = checkVirtual(snmp, targetIp, false, ref isStateUnknown, result);
                }
               
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth virtual disk", e);
                oldMessage.AppendLine("No virtual disk information available");
            }

            try
            {
                bool isStateUnknown = false;
                // Same two-pass pattern for spare drives. Ignored spares cannot trigger the retry,
                // because they are skipped before their state is read.
                result = checkSpare(snmp, targetIp, true, ref isStateUnknown, result);
                if (isStateUnknown)
                {
                    System.Threading.Thread.Sleep(5000);
                    result = checkSpare(snmp, targetIp, false, ref isStateUnknown, result);
                }
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth spare disk", e);
                oldMessage.AppendLine("No spare drive information available");
            }

            try
            {
                bool isStateUnknown = false;
                // Same two-pass pattern for switch modules. Presence, power LED or fault LED
                // reading Unknown sets the flag.
                result = checkSwitch(snmp, targetIp, true, ref isStateUnknown, result);
                if (isStateUnknown)
                {
                    System.Threading.Thread.Sleep(5000);
                    result = checkSwitch(snmp, targetIp, false, ref isStateUnknown, result);
                }
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth switch", e);
                oldMessage.AppendLine("No switch information available");
            }

            try
            {
                bool isStateUnknown = false;
                // Same two-pass pattern for fan boards, with the same three fields able to set the
                // flag.
                result = checkFan(snmp, targetIp, true, ref isStateUnknown, result);
                if (isStateUnknown)
                {
                    System.Threading.Thread.Sleep(5000);
                    result = checkFan(snmp, targetIp, false, ref isStateUnknown, result);
                }
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth fan", e);
                oldMessage.AppendLine("No fan information available");
            }

            try
            {
                // The power check has no second pass. It retries single Unknown values inline
                // instead.
                result = checkPowerSupply(snmp, targetIp, result);
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth power supply", e);
                oldMessage.AppendLine("No power supply information available");
            }

            return result;
        }
        /// <summary>
        /// Reads the CMM table once and judges every row on presence, power LED and fault LED. Each
        /// row gets a ResultValue with Ok/Critical per field plus the raw text, and a per-row
        /// summaryState. The rows are wrapped in a "cmm" entry that is Ok only when all rows pass.
        /// Its own catch sets Critical, so an unreadable CMM table fails the check.
        /// </summary>
        private Result checkCMM(SNMP snmp, IPAddress targetIp, Result result)
        {
            try
            {
                oldMessage.AppendLine("*******CMM*******");
                int cntGoodState = 0;
                bool summaryState;
                Variable[,] cmmTable = null;
                List<ResultValue> cmmList = new List<ResultValue>();

                // Rows come back as the first array dimension and columns as the second. That is
                // why GetLength(0) is used as the row count.
                cmmTable = snmp.getSNMPTable(targetIp, CMM_TABLE, "public");

                int tableCountRows = cmmTable.GetLength(0);


                for (int i = 0; i < tableCountRows; i++)
                {
                    string cmmName = cmmTable[i, CMM_NAME - 1].Data.ToString();
                    ResultValue cmmRes = new ResultValue(ResultState.Unknown);
                    cmmRes.addValue("name", cmmName);
                    summaryState = true;

                    //Presence state
                    Presence statePresence = (Presence)int.Parse(cmmTable[i, CMM_PRES - 1].Data.ToString());
                    if (statePresence == Presence.Unknown)
                    {
                        System.Threading.Thread.Sleep(5000);
                        statePresence = (Presence)int.Parse(cmmTable[i, CMM_PRES - 1].Data.ToString());
                    }

                    // Unlike the SCM, switch, fan and power checks, an absent CMM is not skipped.
                    // Any value other than present, absent included, makes the row and the result
                    // Critical.
                    if (statePresence != Presence.present)
                    {
                        result.State = ResultState.Critical;
                        summaryState = false;
                        oldMessage.AppendLine("--ERROR:CMM " + cmmName + " has bad present state: " + statePresence);
                        cmmRes.addValue("presentState", ResultState.Critical);
                    }
                    else
                    {
                        oldMessage.AppendLine("--OK:CMM " + cmmName + " has good present state: " + statePresence);
                        cmmRes.addValue("presentState", ResultState.Ok);
                    }

                    cmmRes.addValue("presentStr", statePresence.ToString());

                    PowerLED statePowerLed = (PowerLED)int.Parse(cmmTable[i, CMM_POWERLED - 1].Data.ToString());

                    //PowerLED state
                    if (statePowerLed == PowerLED.Unknown)
                    {
                        System.Threading.Thread.Sleep(5000);
                        statePowerLed = (PowerLED)int.Parse(cmmTable[i, CMM_POWERLED - 1].Data.ToString());

                    }


                    // On and Standby are both accepted as a healthy power LED. Every other value,
                    // Unknown included, is Critical.
                    if (statePowerLed != PowerLED.On && statePowerLed != PowerLED.Standby)
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:CMM " + cmmName + " has bad power state: " + statePowerLed);
                        cmmRes.addValue("powerState", ResultState.Critical);
                        summaryState = false;
                    }
                    else
                    {

                        oldMessage.AppendLine("--OK:CMM " + cmmName + " has good power state: " + statePowerLed);
                        cmmRes.addValue("powerState", ResultState.Ok);
                    }

                    cmmRes.addValue("powerStr", statePowerLed.ToString());

                    FaultLED stateFaultLed = (FaultLED)int.Parse(cmmTable[i, CMM_FAULTLED - 1].Data.ToString());

                    //FaultLED state
                    if (stateFaultLed == FaultLED.Unknown)
                    {
                        System.Threading.Thread.Sleep(5000);
                        stateFaultLed = (FaultLED)int.Parse(cmmTable[i, CMM_FAULTLED - 1].Data.ToString());

                    }


                    // Only FaultOff counts as healthy. Any other fault LED value marks the row
                    // bad.
                    if (stateFaultLed != FaultLED.FaultOff)
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("CMM " + cmmName + " has a fault led state: " + stateFaultLed);
                        cmmRes.addValue("--ERROR:faultState", ResultState.Critical);
                        summaryState = false;
                    }
                    else
                    {

                        oldMessage.AppendLine("CMM " + cmmName + " has a fault led state: " + stateFaultLed);
                        cmmRes.addValue("--OK:faultState", ResultState.Ok);
                    }

                    cmmRes.addValue("faultStr", stateFaultLed.ToString());

                    // A row counts as good only if presence, power LED and fault LED all passed.
                    // cntGoodState is compared with the row count below.
                    if (summaryState)
                    {
                        cntGoodState++;
                        cmmRes.addValue("summaryState", ResultState.Ok);
                    }
                    else
                    {
                        cmmRes.addValue("summaryState", ResultState.Critical);
                    }

                    cmmList.Add(cmmRes);
                }


                // No "cmm" entry is added for an empty table. For example, 2 rows with 1 good
                // produce a Critical entry with succCnt = 1 and both rows under "items".
                if (cmmList.Count > 0)
                {
                    ResultValue cmmOOVal = null;

                    if (cmmList.Count == cntGoodState)
                    {
                        cmmOOVal = new ResultValue(ResultState.Ok);
                    }
                    else
                    {
                        cmmOOVal = new ResultValue(ResultState.Critical);
                    }

                    cmmOOVal.addValue("succCnt", cntGoodState);
                    cmmList.ForEach(items => { cmmOOVal.addValue("items", items); });
                    result.addValue("cmm", cmmOOVal);
                }
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth CMM", e);
                oldMessage.AppendLine("No cmm information available");
                result.State = ResultState.Critical;
            }

            return result;
        }
        /// <summary>
        /// Judges storage pools by exact operational-state text. Zero rows still produce an Ok
        /// "storage" entry, because 0 == 0. Failures here only log and append text; they do not
        /// change result.State.
        /// </summary>
        private Result checkStorage(SNMP snmp, IPAddress targetIp, Result result)
        {
            try
            {
                oldMessage.AppendLine("*******Storage*******");

                int storCount = 0;

                List<ResultValue> storList = new List<ResultValue>();
                Variable[,] storageTable = null;

                ResultValue storVal = null;
                //1.3.6.1.4.1.343.2.19.1.2.10.208.5.1.2 Alias
                //1.3.6.1.4.1.343.2.19.1.2.10.208.5.1.3 OpState
                storageTable = snmp.getSNMPTable(targetIp, STORAGE_TABLE, "public");

                int tableCountRows = storageTable.GetLength(0);

                string state = string.Empty;

                for (int i = 0; i < tableCountRows; i++)
                {
                    storVal = null;
                    string alias = storageTable[i, STORAGE_ALIAS - 1].Data.ToString();
                    state = storageTable[i, STORAGE_OPSTATE - 1].Data.ToString();
                    // The comparison is exact and case-sensitive. Only the three listed strings
                    // pass; "ok", or extra spaces, would count as bad.
                    if (state != "OK" && state != "OK, PDM Running" && state != "OK, PFA")
                    {
                        storVal = new ResultValue(ResultState.Critical);
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:Storage pool " + alias + " has a bad state: " + state);
                    }
                    else
                    {
                        storCount++;
                        storVal = new ResultValue(ResultState.Ok);
                        oldMessage.AppendLine("--OK:Storage pool " + alias + " has a good state: " + state);
                    }
                    storVal.addValue("storStateStr", state);
                    storVal.addValue("storName", alias);
                    storList.Add(storVal);
                }

                // After the loop, state holds only the last row's text, so the refetch happens
                // only when that last row reads "unknown" in any case. With an empty table, state
                // stays empty and no refetch occurs.
                if (state.ToLower() == "unknown")
                {
                    System.Threading.Thread.Sleep(5000);

                    // The list and good count are rebuilt from the refetched table, so the summary
                    // reflects only the second read. Message lines and any Critical state from the
                    // first read remain.
                    storList = new List<ResultValue>();
                    storCount = 0;
                    storVal = new ResultValue(ResultState.Unknown);

                    storageTable = snmp.getSNMPTable(targetIp, STORAGE_TABLE, "public");

                    tableCountRows = storageTable.GetLength(0);

                    state = string.Empty;

                    for (int i = 0; i < tableCountRows; i++)
                    {
                        string alias = storageTable[i, STORAGE_ALIAS - 1].Data.ToString();
                        state = storageTable[i, STORAGE_OPSTATE - 1].Data.ToString();
                        if (state != "OK" && state != "OK, PDM Running" && state != "OK, PFA")
                        {
                            storVal = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR:Storage pool " + alias + " has a bad state: " + state);
                        }
                        else
                        {
                            storCount++;
                            storVal = new ResultValue(ResultState.Ok);
                            oldMessage.AppendLine("--OK:Storage pool " + alias + " has a good state: " + state);
                        }
                        storVal.addValue("storState", state);
                        storVal.addValue("storName", alias);
                        storList.Add(storVal);
                    }
                }

                //Check if all valid storage pools are ok
                ResultValue storOOVal = null;
                // All pools must pass for an Ok summary. For example, 3 pools with 2 passing gives
                // Critical with succCnt = 2.
                if (storCount == storList.Count)
                {
                    storOOVal = new ResultValue(ResultState.Ok);
                }
                else
                {
                    storOOVal = new ResultValue(ResultState.Critical);
                }

                storList.ForEach(items => { storOOVal.addValue("items", items); });
                storOOVal.addValue("succCnt", storCount);
                result.addValue("storage", storOOVal);
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth StorPool", e);
                oldMessage.AppendLine("No storage pool information available");
            }

            return result;
        }
        /// <summary>
        /// Judges virtual disks on operational state and condition. The summary goes under "disk"
        /// following the retry rules, then per-row error counts are recorded from the statistics
        /// table. Failures only log and append text.
        /// </summary>
        private Result checkVirtual(SNMP snmp, IPAddress targetIp, bool retryPossible, ref bool isStateUnknown, Result result)
        {
            try
            {
                Variable[,] virtualDiskTable = null;

                List<ResultValue> diskList = new List<ResultValue>();

                int diskCount = 0;



                //1.3.6.1.4.1.343.2.19.1.2.10.208.6.1.2 Alias
                //1.3.6.1.4.1.343.2.19.1.2.10.208.6.1.5 OperationalState
                virtualDiskTable = snmp.getSNMPTable(targetIp, VIRTUAL_DISK_TABLE, "public");

                int tableCountRows = virtualDiskTable.GetLength(0);



                string state = string.Empty;

                oldMessage.AppendLine("*******Virtual Disk *******");
                for (int i = 0; i < tableCountRows; i++)
                {
                    ResultValue diskVal = null;
                    string alias = virtualDiskTable[i, VIRTUAL_DISK_ALIAS - 1].Data.ToString();
                    state = virtualDiskTable[i, VIRTUAL_DISK_OPSTATE - 1].Data.ToString();
                    string condition = virtualDiskTable[i, VIRTUAL_DISK_CONDITION - 1].Data.ToString();
                    // && binds tighter than ||, so a row is bad when its state is outside the
                    // accepted list or its condition is not exactly "OK". For example, "OK,
                    // Synchronizing" with condition "OK" passes, while the same state with any
                    // other condition fails.
                    if (state != "OK" && state != "OK, Redundancy Checking" && state != "OK, Synchronizing" && state != "OK, Migrating" || condition != "OK")
                    {
                        diskVal = new ResultValue(ResultState.Critical);
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:Virtual drive " + alias + " has a bad state: " + state + ", condition is " + condition);
                    }
                    else
                    {
                        diskCount++;
                        diskVal = new ResultValue(ResultState.Ok);
                        oldMessage.AppendLine("--OK:Virtual drive " + alias + " has a good state: " + state + ", condition is " + condition);
                    }
                    diskVal.addValue("diskStr", state);
                    diskVal.addValue("diskName", alias);
                    diskVal.addValue("diskCond", condition);
                    diskList.Add(diskVal);
                    // A single row whose state reads "unknown" (any case) is enough to request the
                    // second pass.
                    if (state.ToLower() == "unknown")
                    {
                        isStateUnknown = true;
                    }
                }

                //Check if all virtual drives are ok
                ResultValue diskOOVal = null;
                if (diskCount == diskList.Count)
                {
                    diskOOVal = new ResultValue(ResultState.Ok);
                }
                else
                {
                    diskOOVal = new ResultValue(ResultState.Critical);
                }

                diskList.ForEach(items => { diskOOVal.addValue("items", items); });
                diskOOVal.addValue("succCnt", diskCount);

                // On the first pass the summary is withheld if any row was unknown. The second
                // pass, with retryPossible false, adds it regardless, so "disk" is added at most
                // once per checkHealth run.
                if (retryPossible)
                {
                    if (!isStateUnknown)
                    {
                        result.addValue("disk", diskOOVal);
                    }
                }
                else
                {
                    result.addValue("disk", diskOOVal);
                }

                // Error counts are read in their own try with an empty catch. A failure here
                // cannot reach the outer catch, and the disk summary already added stays.
                try
                {
                    virtualDiskTable = snmp.getSNMPTable(targetIp, VD_STATS, "public");
                    tableCountRows = virtualDiskTable.GetLength(0);
                    for (int i = 0; i < tableCountRows; i++)
                    {
                        // The key number comes from the row position plus one, not from any index
                        // column. The first row becomes "Drive 1 err count", and so on.
                        mValues.setValue("Drive " + (i + 1).ToString() + " err count", double.Parse(virtualDiskTable[i, VD_ERR_COUNT - 1].Data.ToString()));
                    }
                }
                catch(Exception)
                {

                }
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth VD", e);
                oldMessage.AppendLine("No virtual drive information available");
            }
            return result;
        }
        /// <summary>
        /// Judges spare drives by status text, skipping indexes in ignoredSpares. The summary goes
        /// under "spareDrive" following the retry rules. If every row is ignored, or the table is
        /// empty, the summary is Ok with succCnt = 0.
        /// </summary>
        private Result checkSpare(SNMP snmp, IPAddress targetIp, bool retryPossible, ref bool isStateUnknown, Result result)
        {
            try
            {
                //1.3.6.1.4.1.343.2.19.1.2.10.208.8.1.1 //index
                //1.3.6.1.4.1.343.2.19.1.2.10.208.8.1.3 //physicalDrives
                List<ResultValue> sparesList = new List<ResultValue>();
                int countOverall = 0;
                Variable[,] drivesTable = null;
                drivesTable = snmp.getSNMPTable(targetIp, SPARE_DRIVE, "public");
                int count = drivesTable.GetLength(0);
                string state = string.Empty;

                oldMessage.AppendLine("*******Spare Drive*******");

                for (int i = 0; i < count; i++)
                {
                    ResultValue temp = null;
                    string index = drivesTable[i, SPARE_INDEX - 1].Data.ToString();
                    // Matching is by the index column's string form, so the ignore list must hold
                    // the same text the device returns, as getSpares reports it.
                    if (ignoredSpares.Count > 0 && ignoredSpares.Contains(index))
                    {
                        continue;
                    }
                    state = drivesTable[i, SPARE_STATUS - 1].Data.ToString();

                    string phyDrive = drivesTable[i, SPARE_DRIVE_INDEX - 1].Data.ToString();

                    // Exact, case-sensitive match against four accepted states. Any other text,
                    // including "Unknown", marks the spare bad and sets result Critical.
                    if (state != "OK" && state != "OK, Redundancy Checking" && state != "OK, Synchronizing" && state != "OK, Media Patrol Running")
                    {

                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:Spare drive " + index + " has a bad state: " + state + ", physical drive id is " + phyDrive);
                        temp = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        temp = new ResultValue(ResultState.Ok);
                        oldMessage.AppendLine("--OK:Spare drive " + index + " has a good state: " + state + ", physical drive id is " + phyDrive);
                        countOverall++;
                    }
                    temp.addValue("drive", "drive" + index);
                    temp.addValue("driveStateStr", state);
                    temp.addValue("phyDrive", phyDrive);
                    sparesList.Add(temp);

                    if (state.ToLower() == "unknown")
                    {
                        isStateUnknown = true;
                    }
                }

                ResultValue spareOOVal = null;
                // Only rows that were not ignored count toward the list. For example, 4 rows with
                // 1 ignored and 2 passing gives Critical with succCnt = 2.
                if (countOverall == sparesList.Count)
                {
                    spareOOVal = new ResultValue(ResultState.Ok);
                }
                else
                {
                    spareOOVal = new ResultValue(ResultState.Critical);
                }

                sparesList.ForEach(items => { spareOOVal.addValue("items", items); });
                spareOOVal.addValue("succCnt", countOverall);

                if (retryPossible)
                {
                    if (!isStateUnknown)
                    {
                        result.addValue("spareDrive", spareOOVal);
                    }
                }
                else
                {
                    result.addValue("spareDrive", spareOOVal);
                }
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth SD", e);
                oldMessage.AppendLine("No spare drive information available");
            }
            return result;
        }
        /// <summary>
        /// Judges SCM rows on presence, power LED, fault LED and an operational-state string.
        /// Absent modules are left out. The summary goes under "scm" following the retry rules, and
        /// only when at least one row remains. Failures only log and append text.
        /// </summary>
        private Result checkSCM(SNMP snmp, IPAddress targetIp, bool retryPossible, ref bool isStateUnknown, Result result)
        {
            try
            {
                Variable[,] scmTable = null;

                List<ResultValue> scmList = new List<ResultValue>();

                int cntGoodState = 0;

                scmTable = snmp.getSNMPTable(targetIp, SCM_MODULE, "public");
                int scmCnt = scmTable.GetLength(0);
                oldMessage.AppendLine("*******SCM*******");

                for (int i = 0; i < scmCnt; i++)
                {

                    bool summaryState = true;
                    ResultValue scmRes = new ResultValue(ResultState.Unknown);


                    //Presence state
                    Presence statePresence = (Presence)int.Parse(scmTable[i, SCM_PRES - 1].Data.ToString());
                    // The row position is appended to the name, so modules that report the same
                    // name stay distinct in the report. For example, row 1 becomes "<name> 1".
                    string scmName = scmTable[i, SCM_NAME - 1].Data.ToString() + " " + i.ToString();
                    scmRes.addValue("name", scmName);
                    switch (statePresence)
                    {
                        // continue applies to the for loop, so an absent module is dropped with no
                        // message, no list entry and no count. Every value other than present or
                        // absent falls to default and is Critical.
                        case Presence.absent:
                            continue;
                        case Presence.present:
                            oldMessage.AppendLine("--OK:Communication OK with " + scmName + ", Presence is " + statePresence);
                            scmRes.addValue("presenceState", ResultState.Ok);
                            break;
                        default:
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR:Communication error with " + scmName + ", Presence is " + statePresence);
                            summaryState = false;
                            scmRes.addValue("presenceState", ResultState.Critical);
                            break;
                    }

                    scmRes.addValue("presenceStr", statePresence.ToString());
                    //PowerLED state
                    PowerLED statePowerLed = (PowerLED)int.Parse(scmTable[i, SCM_POWERLED - 1].Data.ToString());
                    // On and Standby pass. After the check, an Unknown power LED also sets
                    // isStateUnknown to request the second pass.
                    if (statePowerLed != PowerLED.On && statePowerLed != PowerLED.Standby)
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:SCM " + scmName + " has bad power state: " + statePowerLed);
                        scmRes.addValue("powerState", ResultState.Critical);
                        summaryState = false;
                    }
                    else
                    {
                        oldMessage.AppendLine("--OK:SCM " + scmName + " has good power state: " + statePowerLed);
                        scmRes.addValue("powerState", ResultState.Ok);
                    }

                    scmRes.addValue("powerStr", statePowerLed);

                    if (statePowerLed == PowerLED.Unknown)
                    {
                        isStateUnknown = true;
                    }

                    //FaultLED state
                    FaultLED stateFaultLed = (FaultLED)int.Parse(scmTable[i, SCM_FAULTLED - 1].Data.ToString());
                    if (stateFaultLed != FaultLED.FaultOff)
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:SCM " + scmName + " has a fault led state: " + stateFaultLed);
                        scmRes.addValue("faultState", ResultState.Critical);
                        summaryState = false;
                    }
                    else
                    {
                        oldMessage.AppendLine("--OK:SCM " + scmName + " has no fault led state: " + stateFaultLed);
                        scmRes.addValue("faultState", ResultState.Ok);
                    }

                    scmRes.addValue("faultStr", stateFaultLed);
                    if (stateFaultLed == FaultLED.Unknown)
                    {
                        isStateUnknown = true;
                    }
                    // SCM OpState
                    var scmState = scmTable[i, SCM_OPSTATE - 1].Data.ToString();
                    // The opstate test is a case-sensitive substring test: any text containing
                    // "OK", such as "OK, PFA", passes, and text without it is Critical.
                    if (!scmState.Contains("OK"))
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:SCM " + scmName + " has bad state: " + scmState);
                        scmRes.addValue("opState", ResultState.Critical);
                        summaryState = false;
                    }
                    else
                    {
                        scmRes.addValue("opState", ResultState.Ok);
                        oldMessage.AppendLine("--OK:SCM " + scmName + " has good state: " + scmState);
                    }

                    scmRes.addValue("opStateStr", scmState);
                    // Power LED, fault LED and this opstate can request the retry. A presence
                    // value is not tested for Unknown here.
                    if (scmState.ToLower() == "unknown")
                    {
                        isStateUnknown = true;
                    }

                    if (summaryState)
                    {
                        cntGoodState++;
                        scmRes.addValue("summaryState", ResultState.Ok);
                    }
                    else
                    {
                        scmRes.addValue("summaryState", ResultState.Critical);
                    }

                    scmList.Add(scmRes);
                }

                //Check if all SCM are ok
                if (scmList.Count > 0)
                {
                    ResultValue scmOOVal = null;

                    if (cntGoodState == scmList.Count)
                    {
                        scmOOVal = new ResultValue(ResultState.Ok);
                    }
                    else
                    {
                        scmOOVal = new ResultValue(ResultState.Critical);

                    }

                    scmList.ForEach(items => { scmOOVal.addValue("items", items); });
                    scmOOVal.addValue("succCnt", cntGoodState);

                    if (retryPossible)
                    {
                        if (!isStateUnknown)
                        {
                            result.addValue("scm", scmOOVal);
                        }
                    }
                    else
                    {
                        result.addValue("scm", scmOOVal);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth SCM Module", e);
                oldMessage.AppendLine("No SCM information available");
            }
            return result;
        }

        /// <summary>
        /// Judges switch modules on presence, power LED and fault LED. Absent rows are skipped, and
        /// a "switch" summary is added under the retry rules when any rows remain. Failures only
        /// log and append text.
        /// </summary>
        private Result checkSwitch(SNMP snmp, IPAddress targetIp, bool retryPossible, ref bool isStateUnknown, Result result)
        {
            try
            {
                //1.3.6.1.4.1.343.2.19.1.2.10.203.1.1.2.1 //presence
                //1.3.6.1.4.1.343.2.19.1.2.10.203.1.1.5.1 //name

                Variable[,] swTable = snmp.getSNMPTable(targetIp, SWITCH_TABLE, "public");

                int swCnt = swTable.GetLength(0);

                List<ResultValue> swList = new List<ResultValue>();

                int swCountGoodstate = 0;

                for (int i = 0; i < swCnt; i++)
                {
                    ResultValue temp = new ResultValue(ResultState.Unknown);
                    string name = swTable[i, SWITCH_NAME - 1].Data.ToString() + " " + i.ToString();
                    bool commState = true;


                    Presence statePresence = (Presence)int.Parse(swTable[i, SWITCH_PRES - 1].Data.ToString());
                    temp.addValue("name", name);
                    switch (statePresence)
                    {
                        // continue leaves the current loop pass, so absent switches never reach
                        // the list or the good-state count.
                        case Presence.absent:
                            continue;
                        case Presence.present:
                            oldMessage.AppendLine("--OK:Communication ok with " + name + ", Presence is " + statePresence);
                            temp.addValue("commState", ResultState.Ok);
                            break;
                        default:
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR:Communication error with " + name + ", Presence is " + statePresence);
                            commState = false;
                            temp.addValue("commState", ResultState.Critical);
                            break;
                    }

                    temp.addValue("commStateStr", statePresence.ToString());

                    // Unknown presence is already Critical through the default branch above. It
                    // also asks for the second pass.
                    if (statePresence == Presence.Unknown)
                    {
                        isStateUnknown = true;
                    }

                    //PowerLED state
                    PowerLED statePowerLed = (PowerLED)int.Parse(swTable[i, SWITCH_POWERLED - 1].Data.ToString());
                    if (statePowerLed != PowerLED.On && statePowerLed != PowerLED.Standby)
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:Switch Module " + name + " has bad power state: " + statePowerLed);
                        commState = false;
                        temp.addValue("powerState", ResultState.Critical);
                    }
                    else
                    {
                        temp.addValue("powerState", ResultState.Ok);
                        oldMessage.AppendLine("--OK:Switch Module " + name + " has good power state: " + statePowerLed);
                    }

                    temp.addValue("powerStateStr", statePowerLed);

                    if (statePowerLed == PowerLED.Unknown)
                    {
                        isStateUnknown = true;
                    }
                    //FaultLED state
                    FaultLED stateFaultLed = (FaultLED)int.Parse(swTable[i, SWITCH_FAULTLED - 1].Data.ToString());
                    if (stateFaultLed != FaultLED.FaultOff)
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:Switch Module " + name + " has a fault led state: " + stateFaultLed);
                        temp.addValue("faultState", ResultState.Critical);
                        commState = false;
                    }
                    else
                    {
                        temp.addValue("faultState", ResultState.Ok);
                        oldMessage.AppendLine("--OK:Switch Module " + name + " has no fault led state: " + stateFaultLed);
                    }

                    temp.addValue("faultStr", stateFaultLed);

                    if (stateFaultLed == FaultLED.Unknown)
                    {
                        isStateUnknown = true;
                    }
                    // commState collects all three field results for this row. Only rows passing
                    // all three increase swCountGoodstate.
                    if (commState)
                    {
                        swCountGoodstate++;
                        temp.addValue("summaryState", ResultState.Ok);
                    }
                    else
                    {
                        temp.addValue("summaryState", ResultState.Critical);
                    }

                    swList.Add(temp);
                }

                //Check if all switch modules are ok
                if (swList.Count > 0)
                {
                    ResultValue switchOOVal = null;
                    // For example, 2 listed switches with both good give an Ok summary with
                    // succCnt = 2.
                    if (swList.Count == swCountGoodstate)
                    {
                        switchOOVal = new ResultValue(ResultState.Ok);
                    }
                    else
                    {
                        switchOOVal = new ResultValue(ResultState.Critical);
                    }

                    switchOOVal.addValue("succCnt", swCountGoodstate);
                    swList.ForEach(items => { switchOOVal.addValue("items", items); });

                    if (retryPossible)
                    {
                        if (!isStateUnknown)
                        {
                            result.addValue("switch", switchOOVal);
                        }
                    }
                    else
                    {
                        result.addValue("switch", switchOOVal);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth  Switch Module", e);
                oldMessage.AppendLine("No Switch module information available");
            }
            return result;
        }

        /// <summary>
        /// Judges shared drives by operational state and condition text. Some rows are left out
        /// entirely, and a "drive" summary is added when any rows remain. Its catch sets Critical,
        /// so an unreadable table fails the check.
        /// </summary>
        private Result checkDrives(SNMP snmp, IPAddress targetIp, Result result)
        {
            try
            {

                //Shared Drives (Mapped Drives)
                Variable[,] driveTable = snmp.getSNMPTable(targetIp, SHARED_DRIVE, "public");
                
                List<ResultValue> driveStateList = new List<ResultValue>();

                int goodDriveState = 0;
                int driveCountRows = driveTable.GetLength(0);

                log4.Debug("Drive Table length: " + driveCountRows);
                for (int i = 0; i < driveCountRows; i++)
                {
                    ResultValue driveValue = null;
                    string nr = driveTable[i, DRIVE_SLOT_NR - 1].Data.ToString();
                    string opState = driveTable[i, DRIVE_OPERSTAT - 1].Data.ToString();
                    string condition = driveTable[i, DRIVE_CONDITION - 1].Data.ToString();
                    // Rows with "Not Applicable" in either column are skipped, with no message and
                    // no count.
                    if (!(opState == "Not Applicable" || condition == "Not Applicable"))
                    { 
                        // The pairs ("OK, Media Patrol Running", "OK") and ("OK, PFA", "OK, PFA")
                        // are also skipped. They add no message and appear neither in the list nor
                        // in the count.
                        if (!(opState == "OK, Media Patrol Running" && condition == "OK") && !(opState == "OK, PFA" && condition == "OK, PFA"))
                        {
                            // Among the remaining rows, only the exact pair ("OK", "OK") is good.
                            // For example, ("OK", "Degraded") or ("OK, PFA", "OK") is Critical.
                            if (opState != "OK" || condition != "OK")
                            {
                                result.State = ResultState.Critical;
                                driveValue = new ResultValue(ResultState.Critical);
                                oldMessage.AppendLine("--ERROR:Drive on slot " + nr + " has bad state: " + opState + "/" + condition + "(OperationalState/Condition)");

                            }
                            else
                            {
                                goodDriveState++;
                                driveValue = new ResultValue(ResultState.Ok);
                                oldMessage.AppendLine("--OK:Drive on slot " + nr + " has good state: " + opState + "/" + condition + "(OperationalState/Condition)");
                            }
                            driveValue.addValue("slotNr", nr);
                            driveValue.addValue("operState", opState);
                            driveValue.addValue("condition", condition);
                            driveStateList.Add(driveValue);
                        }
                    }
                }


                // If every row was skipped, no "drive" entry is added and result.State is
                // untouched by this check.
                if (driveStateList.Count > 0)
                {
                    ResultValue driveOOVal = null;

                    if (goodDriveState == driveStateList.Count)
                    {
                        driveOOVal = new ResultValue(ResultState.Ok);
                    }
                    else
                    {
                        driveOOVal = new ResultValue(ResultState.Critical);
                    }
                    driveOOVal.addValue("succCnt", goodDriveState);
                    driveStateList.ForEach(items => { driveOOVal.addValue("items", items); });
                    result.addValue("drive", driveOOVal);
                }
            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth Drive Health ", e);
                oldMessage.AppendLine("No drive information available");
                result.State = ResultState.Critical;
            }
            return result;
        }

        /// <summary>
        /// Lists spare-drive index to status for the given address string. It uses a fresh SNMP
        /// instance and does not touch the instance fields. On any exception, including a bad
        /// address from IPAddress.Parse, it logs and returns what was gathered so far, possibly an
        /// empty dictionary.
        /// </summary>
        public Dictionary<string, string> getSpares(string ip)
        {
            Dictionary<string, string> spares = new Dictionary<string, string>();

            try
            {
                SNMP snmp = new SNMP(2);
                snmp.Timeout = 20000;
                Variable[,] drivesTable = null;

                drivesTable = snmp.getSNMPTable(IPAddress.Parse(ip), SPARE_DRIVE, "public");
                int count = drivesTable.GetLength(0);

                for (int i = 0; i < count; i++)
                {
                    string index = drivesTable[i, SPARE_INDEX - 1].Data.ToString();
                    string state = drivesTable[i, SPARE_STATUS - 1].Data.ToString();
                    // Dictionary.Add throws on a repeated index. That exception ends the loop
                    // through the catch, so later rows are not returned.
                    spares.Add(index, state);

                }
            }
            catch (Exception e)
            {
                log4.Error("Modular, spare list failed", e);
            }

            return spares;
        }
        /// <summary>
        /// Judges fan boards on presence, power LED and fault LED, skipping absent rows. A "fan"
        /// summary is added under the retry rules when rows remain. Failures only log and append
        /// text.
        /// </summary>
        private Result checkFan(SNMP snmp, IPAddress targetIp, bool retryPossible, ref bool isStateUnknown, Result result)
        {
            try
            {
                //1.3.6.1.4.1.343.2.19.1.2.10.206.1.1.2.1 //presence
                //1.3.6.1.4.1.343.2.19.1.2.10.206.1.1.5.1 //name
                //1.3.6.1.4.1.343.2.19.1.2.10.206.1.1.11.1 //powerled
                //1.3.6.1.4.1.343.2.19.1.2.10.206.1.1.12.1 //faultled

                bool summaryState = true;
                int countOverall = 0;
                Variable[,] fanTable = snmp.getSNMPTable(targetIp, FAN_TABLE, "public");
                int tableCountRows = fanTable.GetLength(0);

                List<ResultValue> fanList = new List<ResultValue>();

                for (int i = 0; i < tableCountRows; i++)
                {
                    // summaryState is reset for each row, so one bad fan does not mark later fans
                    // bad.
                    summaryState = true;
                    string fanName = fanTable[i, FAN_NAME - 1].Data.ToString() + " " + i.ToString();
                    ResultValue fanRes = new ResultValue(ResultState.Unknown);
                    fanRes.addValue("name", fanName);
                    Presence presence = (Presence)int.Parse(fanTable[i, FAN_PRES - 1].Data.ToString());
                    switch (presence)
                    {
                        // Skipping an absent fan avoids both a message and a list entry. Any
                        // presence other than present or absent is Critical.
                        case Presence.absent:
                            continue;

                        case Presence.present:
                            fanRes.addValue("commState", ResultState.Ok);
                            oldMessage.AppendLine("--OK:Communication with " + fanName + ", Presence is " + presence);
                            break;

                        default:
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR:Communication error with " + fanName + ", Presence is " + presence);
                            fanRes.addValue("commState", ResultState.Critical);
                            summaryState = false;
                            break;
                    }
                    fanRes.addValue("commStateStr", presence.ToString());
                    if (presence == Presence.Unknown)
                    {
                        isStateUnknown = true;
                    }
                    //PowerLED state
                    PowerLED statePowerLed = (PowerLED)int.Parse(fanTable[i, FAN_POWERLED - 1].Data.ToString());
                    // On and Standby pass. An Unknown power LED is Critical here and also requests
                    // the second pass.
                    if (statePowerLed != PowerLED.On && statePowerLed != PowerLED.Standby)
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:Fan Board " + fanName + " has bad power state: " + statePowerLed);
                        fanRes.addValue("powerState", ResultState.Critical);
                        summaryState = false;
                    }
                    else
                    {
                        fanRes.addValue("powerState", ResultState.Ok);
                        oldMessage.AppendLine("--OK:Fan Board " + fanName + " has bad power state: " + statePowerLed);
                    }

                    fanRes.addValue("powerStateStr", statePowerLed);
                    if (statePowerLed == PowerLED.Unknown)
                    {
                        isStateUnknown = true;
                    }
                    //FaultLED state
                    FaultLED stateFaultLed = (FaultLED)int.Parse(fanTable[i, FAN_FAULTLED - 1].Data.ToString());
                    if (stateFaultLed != FaultLED.FaultOff)
                    {
                        summaryState = false;
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:Fan Board " + fanName + " has a fault led state: " + stateFaultLed);
                        fanRes.addValue("faultState", ResultState.Critical);
                    }
                    else
                    {
                        fanRes.addValue("faultState", ResultState.Ok);
                        oldMessage.AppendLine("--OK:Fan Board " + fanName + " has a fault led state: " + stateFaultLed);
                    }
                    fanRes.addValue("faultStateStr", stateFaultLed);
                    if (stateFaultLed == FaultLED.Unknown)
                    {
                        isStateUnknown = true;
                    }

                    if (summaryState)
                    {
                        countOverall++;
                        fanRes.addValue("summaryState", ResultState.Ok);
                    }
                    else
                    {
                        fanRes.addValue("summaryState", ResultState.Critical);
                    }
                    fanList.Add(fanRes);
                }

                // For example, 3 listed fans with 1 whose fault LED is lit give a Critical summary
                // with succCnt = 2.
                if (fanList.Count > 0)
                {
                    ResultValue fanOOVal = null;

                    if (countOverall == fanList.Count)
                    {
                        fanOOVal = new ResultValue(ResultState.Ok);
                    }
                    else
                    {
                        fanOOVal = new ResultValue(ResultState.Critical);
                    }

                    fanOOVal.addValue("succCnt", countOverall);
                    fanList.ForEach(items => { fanOOVal.addValue("items", items); });

                    if (retryPossible)
                    {
                        if (!isStateUnknown)
                        {
                            result.addValue("fan", fanOOVal);
                        }
                    }
                    else
                    {
                        result.addValue("fan", fanOOVal);
                    }
                }

            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth Fan Health ", e);
                oldMessage.AppendLine("No fan information available");
            }

            return result;
        }

        /// <summary>
        /// Reads the power-supply count as a scalar, then queries each supply by appending its
        /// number to per-field base OIDs. Presence and LED values that read Unknown are fetched
        /// again after 5 s. A "power" summary is added when any supply remains after absent ones
        /// are skipped. Failures only log and append text.
        /// </summary>
        private Result checkPowerSupply(SNMP snmp, IPAddress targetIp, Result result)
        {
            try
            {
                //1.3.6.1.4.1.343.2.19.1.2.10.207.1.1.2.8 //presence
                //1.3.6.1.4.1.343.2.19.1.2.10.207.1.1.5.8 //shortsummary -> groupName
                //1.3.6.1.4.1.343.2.19.1.2.10.207.1.1.11.8 //powerled
                //1.3.6.1.4.1.343.2.19.1.2.10.207.1.1.12.8 //faultled
                bool summaryState = false;
                int countOverall = 0;
                // A count of 3 queries suffixes .1, .2 and .3. A count that fails to parse throws
                // to the catch below, and then no "power" entry is added.
                int countPowerSupply = int.Parse(snmp.getSNMPValue(targetIp, ".1.3.6.1.4.1.343.2.19.1.2.10.27.0"));

                List<ResultValue> psList = new List<ResultValue>();
                for (int i = 1; i <= countPowerSupply; i++)
                {
                    summaryState = true;
                    ResultValue temp = new ResultValue(ResultState.Unknown);

                    string name = snmp.getSNMPValue(targetIp, ".1.3.6.1.4.1.343.2.19.1.2.10.207.1.1.5." + i.ToString());

                    temp.addValue("name", name);

                    // Unlike the table checks, this retry issues a new GET after 5 s. A value that
                    // changes from Unknown is judged by its second reading.
                    Presence statePresence = (Presence)int.Parse(snmp.getSNMPValue(targetIp, ".1.3.6.1.4.1.343.2.19.1.2.10.207.1.1.2." + i.ToString()));
                    if (statePresence == Presence.Unknown)
                    {
                        System.Threading.Thread.Sleep(5000);
                        statePresence = (Presence)int.Parse(snmp.getSNMPValue(targetIp, ".1.3.6.1.4.1.343.2.19.1.2.10.207.1.1.2." + i.ToString()));
                    }

                    switch (statePresence)
                    {
                        // continue skips an absent supply after its name and presence were already
                        // read. Nothing about it reaches the list or the message.
                        case Presence.absent:
                            continue;
                        case Presence.present:
                            temp.addValue("powerState", ResultState.Ok);
                            oldMessage.AppendLine("--OK:Communication error with " + name + ", Presence is " + statePresence);
                            temp.addValue("commState", ResultState.Ok);
                            break;

                        default:
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("--ERROR:Communication error with " + name + ", Presence is " + statePresence);
                            summaryState = false;
                            temp.addValue("commState", ResultState.Critical);
                            break;
                    }
                    temp.addValue("commStateStr", statePresence.ToString());

                    //PowerLED state
                    PowerLED statePowerLed = (PowerLED)int.Parse(snmp.getSNMPValue(targetIp, ".1.3.6.1.4.1.343.2.19.1.2.10.207.1.1.11." + i.ToString()));

                    // A fresh read replaces an Unknown power LED. A second Unknown is Critical,
                    // because only On and Standby pass.
                    if (statePowerLed == PowerLED.Unknown)
                    {
                        System.Threading.Thread.Sleep(5000);
                        statePowerLed = (PowerLED)int.Parse(snmp.getSNMPValue(targetIp, ".1.3.6.1.4.1.343.2.19.1.2.10.207.1.1.11." + i.ToString()));
                    }
                    if (statePowerLed != PowerLED.On && statePowerLed != PowerLED.Standby)
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:Power  " + name + " has bad power state: " + statePowerLed);
                        summaryState = false;
                        temp.addValue("powerState", ResultState.Critical);
                    }
                    else
                    {
                        oldMessage.AppendLine("--OK:Power  " + name + " has bad power state: " + statePowerLed);
                        temp.addValue("powerState", ResultState.Ok);
                    }

                    temp.addValue("powerStateStr", statePowerLed);

                    //FaultLED state
                    FaultLED stateFaultLed = (FaultLED)int.Parse(snmp.getSNMPValue(targetIp, ".1.3.6.1.4.1.343.2.19.1.2.10.207.1.1.12." + i.ToString()));

                    if (stateFaultLed == FaultLED.Unknown)
                    {
                        System.Threading.Thread.Sleep(5000);
                        stateFaultLed = (FaultLED)int.Parse(snmp.getSNMPValue(targetIp, ".1.3.6.1.4.1.343.2.19.1.2.10.207.1.1.12." + i.ToString()));
                    }

                    if (stateFaultLed != FaultLED.FaultOff)
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR:Power " + name + " has a fault led state: " + stateFaultLed);
                        summaryState = false;
                        temp.addValue("faultState", ResultState.Critical);
                    }
                    else
                    {
                        temp.addValue("faultState", ResultState.Ok);
                        oldMessage.AppendLine("--OK:Power " + name + " has no fault led state: " + stateFaultLed);
                    }

                    temp.addValue("faultStateStr", stateFaultLed);
                    // summaryState was set true at the top of this pass. It stays true only if
                    // presence, power LED and fault LED all passed.
                    if (summaryState)
                    {
                        countOverall++;
                        temp.addValue("summaryState", ResultState.Ok);
                    }
                    else
                    {
                        temp.addValue("summaryState", ResultState.Critical);
                    }

                    psList.Add(temp);

                    try
                    {
                        // The status value is fetched only to log its SNMP type code. Its value is
                        // not judged, and any failure is ignored so it cannot affect the supply's
                        // result.
                        ISnmpData powerStatus = snmp.getSNMPValueRAW(targetIp, ".1.3.6.1.4.1.343.2.19.1.2.10.207.1.1.23." + i.ToString(), "public");
                        log4.Debug("typeCode PS: " + powerStatus.TypeCode.ToString());
                    }
                    catch (Exception)
                    {
                    }

                }

                if (psList.Count > 0)
                {
                    ResultValue powerOOVal = null;

                    // For example, 4 supplies with 1 absent and 3 good give an Ok summary with
                    // succCnt = 3, since the absent one was never listed.
                    if (countOverall == psList.Count)
                    {
                        powerOOVal = new ResultValue(ResultState.Ok);
                    }
                    else
                    {
                        powerOOVal = new ResultValue(ResultState.Critical);
                    }

                    psList.ForEach(items => { powerOOVal.addValue("items", items); });
                    powerOOVal.addValue("succCnt", countOverall);
                    result.addValue("power", powerOOVal);
                }

            }
            catch (Exception e)
            {
                log4.Error("IntelModularHealth PWR Health ", e);
                oldMessage.AppendLine("No power supply information available");
            }

            return result;
        }
    }
}
