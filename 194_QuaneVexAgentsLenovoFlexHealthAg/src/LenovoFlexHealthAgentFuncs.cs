/*
 * Polls a Lenovo Flex chassis over SNMP and turns the answers into a nested Result tree plus a
 * plain-text report. getLenovoHealth first checks that the device is reachable and that SNMP
 * access works. It then reads system health and temperature, the chassis self-test values that
 * getChassisObj gathers into a Chassis holder, and the fan, cooling and blade tables. Each section
 * adds a ResultValue under its own key, and any failing section sets the shared result to
 * CRITICAL; the code here only ever sets it to CRITICAL. The StringBuilder report is written into
 * result.Message at the end.
 */
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.LenovoFlexHealthAgent
{
    /// <summary>
    /// Holds no instance state: every call builds its own SNMP client, so separate calls share only
    /// the static logger.
    /// </summary>
    public class LenovoFlexHealthAgentFuncs
    {
        /// <summary>
        /// The logger is obtained for the LenovoFlexHealthAgent type rather than this class, so its
        /// messages appear under that type's logger name and configuration.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(LenovoFlexHealthAgent));

        /// <summary>
        /// Root of the fan table. getLenovoHealth walks columns 1 to 7 under it and reads the fan
        /// id, maximum speed, state and speed at row positions 1 to 4.
        /// </summary>
        private const string FANS_OID = ".1.3.6.1.4.1.2.3.51.2.2.3.50";


        /// <summary>
        /// Column numbers within the fan table rooted at FANS_OID.
        /// </summary>
        private const int FANS_ID_OID = 2;
        private const int FANS_SPEED_MAX_OID = 3;
        private const int FANS_VALUE_OID = 5;
        private const int FANS_STATE_OID = 4;

        /// <summary>
        /// Root of the cooling-zone table, fetched with getSNMPTable rather than a walk. Each row
        /// gives a component code at ret[i, 3] and a zone state code at ret[i, 2].
        /// </summary>
        private const string COOLING_OID = ".1.3.6.1.4.1.2.3.51.2.2.3.51";
        private const int COOLING_COMPONENT = 4;
        private const int COOLING_STATUS = 3;

        /// <summary>
        /// Prefix for the chassis scalar values. getChassisObj appends a sub-identifier and the
        /// instance suffix .0 to read each count and self-test result.
        /// </summary>
        private const string CHASSIS_BASE_OID = ".1.3.6.1.4.1.2.3.51.2.2.5.2";

        /// <summary>
        /// Blade state table, walked over columns 1 to 6. Its row i is paired with row i of
        /// BLADE_SYSYEM_TABLE, so both tables have to list blades in the same order.
        /// </summary>
        private const string BLADE_STATE_Table = ".1.3.6.1.4.1.2.3.51.2.22.1.5.2.1";
        private const int BLADE_ID = 2;
        private const int BLADE_DESCR = 4;
        private const int BLADE_STATE = 3;

        /// <summary>
        /// Blade system table, walked over columns 1 to 7. The blade loop reads the name from row
        /// position 5 and the sub-state code from position 4.
        /// </summary>
        private const string BLADE_SYSYEM_TABLE = ".1.3.6.1.4.1.2.3.51.2.22.1.5.1.1";
        private const int BLADE_NAME = 6;
        private const int BLADE_HEALTHSTATE = 5;

        /// <summary>
        /// Scalar instances, ending in .0, read with getSNMPValue. The first is the overall health
        /// code, cast to HealthState. The second is the temperature text, which has the word
        /// Centigrade stripped before parsing.
        /// </summary>
        private const string SYSTEM_HEALTH_OID = ".1.3.6.1.4.1.2.3.51.2.2.7.1.0";
        private const string SYSTEM_TEMP_OID = ".1.3.6.1.4.1.2.3.51.2.2.1.5.1.0";

        /// <summary>
        /// Runs the whole check against one device and returns the same result object it was given,
        /// with State, child values and Message filled in. The device sections run only if
        /// result.State equals OK after the reachability stage. A result passed in with any other
        /// state skips them and gets just the header and any reachability lines. maxSysTemp is an
        /// inclusive ceiling: a reading equal to it still counts as OK.
        /// </summary>
        public Result getLenovoHealth(string ip, string community, int snmpVers, double maxSysTemp, Result result)
        {
            // Collects the human-readable report line by line; it becomes result.Message at the
            // end.
            StringBuilder sb = new StringBuilder();

            // The two header lines are always written, so even a skipped check returns a non-empty
            // message.
            sb.AppendLine("Lenovo Flex Health Overview (HF Variant)");
            sb.AppendLine("----------------------------------------------------");

            // One SNMP client, created for the requested SNMP version, serves every request below.
            // Its Timeout is set to 20000 before any request is sent.
            QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(snmpVers);
            snmp.Timeout = 20000;
            // Scalar reads below pass the host string ip, while the table reads use this resolved
            // address. This line and the client creation sit outside the try blocks, so an
            // exception here propagates straight to the caller.
            IPAddress ipAdress = QuaneVex.Agent.Common.SnmpWrapper.SNMP.getIPFromHostName(ip);
            try
            {
                // Reachability is checked twice with a 10-second pause in between, so a single
                // missed answer does not mark the device as down. Only a second failure adds
                // pingFail and sets CRITICAL.
                if (!snmp.isDeviceOnline(ip))
                {
                    //overall snmp check takes time, so we wait a little bit to make sure our snmp checks are not wrong
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ip))
                    {
                        sb.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }
                }
                // SNMP access gets the same two-try treatment and runs whatever the ping result
                // was. An offline device can therefore end up with both pingFail and snmpFail,
                // after up to 20 seconds of pauses.
                if (!snmp.isPossible(ip, community))
                {
                    //overall snmp check takes time, so we wait a little bit to make sure our snmp checks are not wrong
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        sb.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the reachability stage is logged and turned into
                // unknownInitErr with CRITICAL, which also stops the device sections below from
                // running.
                log4.Error("HP Router CPU, funcs, unknown init error", ex);
                sb.AppendLine("An unknown error occured during the initialisation of our HP Switch/Router cpu check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
                result.State = ResultState.CRITICAL;
            }

            // Gate for all device sections. A CRITICAL from pingFail, snmpFail or unknownInitErr
            // skips them, leaving only the lines already in the report.
            if (result.State == ResultState.OK)
            {
                try
                {
                    // chassisOk tracks only the health and temperature checks and feeds
                    // summaryState. It is separate from chassisOpsOk, which the chassis section
                    // uses.
                    bool chassisOk = true;
                    //health part
                    HealthState state = (HealthState)int.Parse(snmp.getSNMPValue(ip, SYSTEM_HEALTH_OID, community));
                    // The health node itself is INFO-level; the per-check verdicts live in its
                    // child values healthState, tempState and summaryState.
                    ResultValue healthOOVal = new ResultValue(ResultState.INFO);

                    // A non-numeric health reply makes int.Parse throw on the line above. That
                    // jumps to the outer catch and skips every later section, including fans,
                    // cooling and blades.
                    sb.AppendLine("--System Health:");
                    // Only HealthState.Normal passes. Any other value, including a number with no
                    // named enum member, marks health and the whole result CRITICAL.
                    if (state == HealthState.Normal)
                    {

                        sb.AppendLine("-----OK: State is " + state.ToString());
                        healthOOVal.addValue("healthState", ResultState.OK);
                    }
                    else
                    {
                        sb.AppendLine("-----ERROR: State is " + state.ToString());
                        result.State = ResultState.CRITICAL;
                        healthOOVal.addValue("healthState", ResultState.CRITICAL);
                        chassisOk = false;
                    }
                    // healthStr is the enum name, or the plain number when the code has no named
                    // member.
                    healthOOVal.addValue("healthStr", state.ToString());


                    double val;
                    // The word Centigrade is removed before parsing. With maxSysTemp 40, for
                    // example, a reading of 42 is CRITICAL, while 40 is OK because the comparison
                    // is strictly greater than. An unparsable reply throws to the outer catch like
                    // the health code does.
                    val = DoubleParser.parseDouble(snmp.getSNMPValue(ip, SYSTEM_TEMP_OID, community).Replace("Centigrade", ""));

                    if (val > maxSysTemp)
                    {
                        sb.AppendLine("-----ERROR: Temp average is " + val.ToString());
                        chassisOk = false;
                        result.State = ResultState.CRITICAL;
                        healthOOVal.addValue("tempState", ResultState.CRITICAL);
                    }
                    else
                    {
                        sb.AppendLine("-----OK: Temp average is " + val.ToString());
                        healthOOVal.addValue("tempState", ResultState.OK);
                    }
                    healthOOVal.addValue("tempVal", val);



                    // summaryState is OK only when both the health and the temperature checks
                    // passed.
                    if (chassisOk)
                    {
                        healthOOVal.addValue("summaryState", ResultState.OK);
                    }
                    else
                    {
                        healthOOVal.addValue("summaryState", ResultState.CRITICAL);
                    }

                    // Health is stored before the chassis section, so it stays in the result even
                    // if the chassis section fails.
                    result.addValue("health", healthOOVal);
                    sb.AppendLine();
                    //chassis
                    try
                    {
                        // The chassis section has its own try. If getChassisObj or any step here
                        // throws, only noChassis is added and CRITICAL set, and the fan, cooling
                        // and blade sections still run.
                        ResultValue genOOVal = new ResultValue(ResultState.INFO);
                        // getChassisObj issues all chassis reads up front. Any non-numeric LED
                        // card or self-test reply throws inside it and lands in the catch below.
                        Chassis chassis = getChassisObj(snmp, ip, community);
                        sb.AppendLine("--Chassis:");
                        bool chassisOpsOk = true;
                        // Installed and communicating counts are compared as raw strings, so "4"
                        // against "4" passes and "4" against "3" fails. A null on either side is
                        // reported as N/A at INFO and does not fail the chassis.
                        if (chassis.BistBladesInstalled == null || chassis.BistBladesCommunicating == null)
                        {
                            genOOVal.addValue("bladesStr", "N/A");
                            genOOVal.addValue("bladesState", ResultState.INFO);
                            sb.AppendLine("-----INFO: Blade State is N/A");
                        }
                        else if (chassis.BistBladesCommunicating == chassis.BistBladesInstalled)
                        {
                            genOOVal.addValue("bladesStr", "OK");
                            genOOVal.addValue("bladesState", ResultState.OK);
                            sb.AppendLine("-----OK: Blade State is OK");
                        }
                        else
                        {
                            genOOVal.addValue("bladesStr", "NOT OK");
                            genOOVal.addValue("bladesState", ResultState.CRITICAL);
                            sb.AppendLine("-----ERROR: Blade State is ERROR");
                            chassisOpsOk = false;
                        }
                        // Power modules follow the same rule: the functional count must equal the
                        // installed count as text.
                        if (chassis.BistPowerModulesFunctional == null || chassis.BistPowerModulesInstalled == null)
                        {
                            genOOVal.addValue("powerStr", "N/A");
                            genOOVal.addValue("powerState", ResultState.INFO);
                            sb.AppendLine("-----INFO: Power State is N/A");
                        }
                        else if (chassis.BistPowerModulesFunctional == chassis.BistPowerModulesInstalled)
                        {
                            genOOVal.addValue("powerStr", "OK");
                            genOOVal.addValue("powerState", ResultState.OK);
                            sb.AppendLine("-----OK: Power State is OK");
                        }
                        else
                        {
                            genOOVal.addValue("powerStr", "NOT OK");
                            genOOVal.addValue("powerState", ResultState.CRITICAL);
                            sb.AppendLine("-----ERROR: Power State is ERROR");
                            chassisOpsOk = false;
                        }
                        // Switch modules follow the same rule: the communicating count must equal
                        // the installed count as text.
                        if (chassis.BistSwitchModulesCommunicating == null || chassis.BistSwitchModulesInstalled == null)
                        {
                            genOOVal.addValue("switchModStr", "N/A");
                            genOOVal.addValue("switchModState", ResultState.INFO);
                            sb.AppendLine("-----INFO: Switch Mod State is N/A");
                        }
                        else if (chassis.BistSwitchModulesCommunicating == chassis.BistSwitchModulesInstalled)
                        {
                            genOOVal.addValue("switchModStr", "OK");
                            genOOVal.addValue("switchModState", ResultState.OK);
                            sb.AppendLine("-----OK: Switch Mod State is OK");
                        }
                        else
                        {
                            genOOVal.addValue("switchModStr", "NOT OK");
                            genOOVal.addValue("switchModState", ResultState.CRITICAL);
                            sb.AppendLine("-----ERROR: Switch Mod State is ERROR");
                            chassisOpsOk = false;
                        }
                        // Fans follow the same rule: the functional count must equal the installed
                        // count. This chassis-level count is separate from the per-fan table read
                        // further down.
                        if (chassis.BistFansFunctional == null || chassis.BistFansInstalled == null)
                        {
                            genOOVal.addValue("fansStr", "N/A");
                            genOOVal.addValue("fansState", ResultState.INFO);
                            sb.AppendLine("-----INFO: Fan State is N/A");
                        }
                        else if (chassis.BistFansFunctional == chassis.BistFansInstalled)
                        {
                            genOOVal.addValue("fansStr", "OK");
                            genOOVal.addValue("fansState", ResultState.OK);
                            sb.AppendLine("-----OK: Fan State is OK");
                        }
                        else
                        {
                            genOOVal.addValue("fansStr", "NOT OK");
                            genOOVal.addValue("fansState", ResultState.CRITICAL);
                            sb.AppendLine("-----ERROR: Fan State is ERROR");
                            chassisOpsOk = false;
                        }
                        // The LED card values are ints, so the N/A case is a value of -1 rather
                        // than null. getChassisObj always overwrites the -1 defaults in Chassis,
                        // so N/A appears here only when the device itself reports -1.
                        if (chassis.BistLEDCardCommunicating == -1 || chassis.BistLEDCardInstalled == -1)
                        {
                            genOOVal.addValue("ledCardStr", "N/A");
                            genOOVal.addValue("ledCardState", ResultState.INFO);
                            sb.AppendLine("-----INFO: LED Card State is N/A");
                        }
                        else if (chassis.BistLEDCardCommunicating == chassis.BistLEDCardInstalled)
                        {
                            genOOVal.addValue("ledCardStr", "OK");
                            genOOVal.addValue("ledCardState", ResultState.OK);
                            sb.AppendLine("-----OK: LED Card State is OK");
                        }
                        else
                        {
                            genOOVal.addValue("ledCardStr", "NOT OK");
                            genOOVal.addValue("ledCardState", ResultState.CRITICAL);
                            sb.AppendLine("-----ERROR: LED Card State is ERROR");
                            chassisOpsOk = false;
                        }
                        // Each self-test becomes its own ResultValue. Only TestChassisResult.OK
                        // counts as success; any other value, including one with no named member,
                        // clears chassisOpsOk.
                        List<ResultValue> chassisList = new List<ResultValue>();
                        sb.AppendLine("----Test Results:");
                        // chassisSuccCnt counts passing self-tests only; the count comparisons
                        // above do not add to it.
                        int chassisSuccCnt = 0;
                        foreach (KeyValuePair<string, TestChassisResult> item in chassis.TestResults)
                        {
                            ResultValue itemTestValue = null;
                            if (item.Value == TestChassisResult.OK)
                            {
                                itemTestValue = new ResultValue(ResultState.OK);
                                itemTestValue.addValue("resultStr", item.Value.ToString());
                                chassisSuccCnt++;
                                sb.AppendLine("-----OK: " + item.Key + " is OK");
                            }
                            else
                            {
                                itemTestValue = new ResultValue(ResultState.CRITICAL);
                                itemTestValue.addValue("resultStr", item.Value.ToString());
                                chassisOpsOk = false;
                                sb.AppendLine("-----ERROR: " + item.Key + " is ERROR");
                            }
                            // The display label from TestResults becomes the entry's name, so the
                            // labels set in getChassisObj are what consumers see.
                            itemTestValue.addValue("name", item.Key);
                            chassisList.Add(itemTestValue);
                        }

                        // chassisOpsOk combines the count comparisons, which N/A never fails, with
                        // the self-tests. A false value makes both the chassis node and the whole
                        // result CRITICAL.
                        ResultValue chassisOOVal = null;
                        if (chassisOpsOk)
                        {
                            chassisOOVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            chassisOOVal = new ResultValue(ResultState.CRITICAL);
                            result.State = ResultState.CRITICAL;
                        }
                        chassisOOVal.addValue("general", genOOVal);
                        // Every test entry is added under the same key testList, one addValue call
                        // per entry, after the general node.
                        chassisList.ForEach(items => chassisOOVal.addValue("testList", items));
                        chassisOOVal.addValue("succCnt", chassisSuccCnt);
                        result.addValue("chassis", chassisOOVal);
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("exception: " + ex.Message + " " + ex.StackTrace);
                        result.State = ResultState.CRITICAL;
                        result.addValue("noChassis", new ResultValue(ResultState.CRITICAL));
                    }
                    sb.AppendLine();
                    //fans

                    List<ResultValue> fans = new List<ResultValue>();
                    int fansSuccCnt = 0;
                    // ret is reused for the fan, cooling and blade tables in turn.
                    Variable[,] ret = null;

                    // The fan walk has no retry. If it throws, the outer catch skips fans, cooling
                    // and blades, and adds unknownErr.
                    ret = snmp.getSnmpTableViaWalk(ipAdress, FANS_OID, community, 1, 7);
                    // GetLength(0) is the row count, one row per fan slot; zero rows lead to noFan
                    // and CRITICAL below.
                    int fanCount = ret.GetLength(0);
                    for (int i = 0; i < fanCount; i++)
                    {
                        string name = "N/A";
                        int speed = 0;
                        string speedMax = "";
                        int speedMaxInt = 0;
                        // adjVal turns false for a slot whose speed text says No Blower. Such a
                        // slot then counts as success whatever its state code.
                        bool adjVal = true;

                        name = "Fan " + ret[i, 1].Data.ToString();
                        // The state code is cast to FanState before the No Blower check, so even
                        // an empty slot has to report a numeric state, or the parse throws to the
                        // outer catch.
                        FanState fanState = (FanState)int.Parse(ret[i, 3].Data.ToString());
                        string speedStr = ret[i, 4].Data.ToString();
                        // A slot reporting No Blower gets speed 0; otherwise the speed text must
                        // be a plain integer for int.Parse.
                        if (speedStr.Contains("No Blower"))
                        {
                            speed = 0;
                            adjVal = false;
                        }
                        else
                        {
                            speed = int.Parse(speedStr);
                        }

                        speedMax = ret[i, 2].Data.ToString();
                        // This test also reads the speed text, not the max speed text, so the max
                        // speed is parsed exactly when the speed was.
                        if (speedStr.Contains("No Blower"))
                        {
                            speedMaxInt = 0;
                            adjVal = false;
                        }
                        else
                        {
                            // Remove(2) keeps only the first two characters of the max speed text;
                            // for example, text beginning with 45 yields 45. The text must be at
                            // least two characters long and those two characters must parse as an
                            // integer. Otherwise this throws, and the outer catch skips cooling
                            // and blades.
                            speedMaxInt = int.Parse(speedMax.Remove(2));
                        }
                        ResultValue itemFan = null;
                        // A fan is OK when its state is Good or the slot holds no blower; every
                        // other fan makes the fan node CRITICAL.
                        if (fanState == FanState.Good || !adjVal)
                        {
                            itemFan = new ResultValue(ResultState.OK);
                            fansSuccCnt++;
                        }
                        else
                        {
                            itemFan = new ResultValue(ResultState.CRITICAL);
                        }
                        itemFan.addValue("name", name);
                        itemFan.addValue("speed", speed);
                        itemFan.addValue("speedMaxPerc", speedMaxInt);
                        itemFan.addValue("stateStr", fanState.ToString());
                        sb.AppendLine("--FAN: " + name);
                        sb.AppendLine("-----speed: " + speed.ToString());
                        sb.AppendLine("-----max speed percent: " + speedMaxInt.ToString());
                        sb.AppendLine("-----state: " + fanState.ToString());
                        fans.Add(itemFan);
                    }
                    // The fan node is OK only when every row succeeded. fansSuccCnt is stored so
                    // consumers can compare it with the number of items.
                    if (fans.Count > 0)
                    {
                        ResultValue fanOOVal = null;
                        if (fans.Count == fansSuccCnt)
                        {
                            fanOOVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            fanOOVal = new ResultValue(ResultState.CRITICAL);
                            result.State = ResultState.CRITICAL;
                        }
                        fanOOVal.addValue("succCnt", fansSuccCnt);
                        fans.ForEach(items => fanOOVal.addValue("items", items));
                        result.addValue("fan", fanOOVal);
                    }
                    else
                    {
                        // An empty fan table is treated as a failure rather than as nothing to
                        // check.
                        result.addValue("noFan", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }

                    sb.AppendLine();
                    //cooling

                    List<ResultValue> cooling = new List<ResultValue>();
                    int coolingSuccCnt = 0;
                    // Cooling rows come from getSNMPTable instead of a walk. Row position 3 holds
                    // the component code and position 2 the zone state code, and both are cast to
                    // enums.
                    ret = snmp.getSNMPTable(ipAdress, COOLING_OID, community);
                    int coolingCount = ret.GetLength(0);
                    sb.AppendLine("--Cooling: ");
                    for (int i = 0; i < coolingCount; i++)
                    {
                        Component component = (Component)int.Parse(ret[i, 3].Data.ToString());
                        CoolingZoneState coolingState = (CoolingZoneState)int.Parse(ret[i, 2].Data.ToString());
                        sb.AppendLine("----Component: " + component.ToString());
                        ResultValue itemCool = null;
                        // Only CoolingZoneState.Good passes. The report line and the stored
                        // stateStr both use the enum name, or the raw number when it has no name.
                        if (coolingState == CoolingZoneState.Good)
                        {
                            itemCool = new ResultValue(ResultState.OK);
                            coolingSuccCnt++;
                            sb.AppendLine("-----OK: " + component.ToString() + " has the state" + coolingState.ToString());
                        }
                        else
                        {
                            itemCool = new ResultValue(ResultState.CRITICAL);
                            sb.AppendLine("-----ERROR: " + component.ToString() + " has the state" + coolingState.ToString());
                        }
                        itemCool.addValue("component", component.ToString());
                        itemCool.addValue("stateStr", coolingState.ToString());
                        cooling.Add(itemCool);
                    }

                    // Same aggregation as for the fans: all zones Good gives OK, and an empty
                    // table gives noCooling and CRITICAL.
                    if (cooling.Count > 0)
                    {
                        ResultValue coolingOOVal = null;
                        if (cooling.Count == coolingSuccCnt)
                        {
                            coolingOOVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            coolingOOVal = new ResultValue(ResultState.CRITICAL);
                            result.State = ResultState.CRITICAL;
                        }
                        coolingOOVal.addValue("succCnt", coolingSuccCnt);
                        cooling.ForEach(items => coolingOOVal.addValue("items", items));
                        result.addValue("cooling", coolingOOVal);
                    }
                    else
                    {
                        result.addValue("noCooling", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }

                    sb.AppendLine();
                    //blades
                    List<ResultValue> blades = new List<ResultValue>();
                    int bladesSuccCnt = 0;
                    ret = null;
                    try
                    {
                        // A failed walk of the blade state table gets one retry after 10 seconds.
                        // A second failure propagates to the outer catch, which adds unknownErr,
                        // and no blade node is written.
                        ret = snmp.getSnmpTableViaWalk(ipAdress, BLADE_STATE_Table, community, 1, 6);
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(10000);
                        ret = snmp.getSnmpTableViaWalk(ipAdress, BLADE_STATE_Table, community, 1, 6);
                    }
                    // The system table walk has no retry. Row i here is taken to describe the same
                    // blade as row i of the state table, since both are read with the same index.
                    Variable[,] systemTable = snmp.getSnmpTableViaWalk(ipAdress, BLADE_SYSYEM_TABLE, community, 1, 7);
                    // The loop runs over the state table's rows. If the system table has fewer
                    // rows, the read below throws and is swallowed, leaving the blade unnamed and
                    // therefore skipped.
                    int bladeCount = ret.GetLength(0);
                    for (int i = 0; i < bladeCount; i++)
                    {
                        string descr = "N/A";
                        int id = -1;
                        string name;
                        string bladeName = string.Empty;
                        BladeSubState subState = BladeSubState.Unknown;
                        // Name and sub-state are read in one try. If the sub-state parse fails
                        // after the name was read, subState stays Unknown, which is not Good, so
                        // the blade then fails.
                        try
                        {
                            bladeName = systemTable[i, 5].Data.ToString();
                            subState = (BladeSubState)int.Parse(systemTable[i, 4].Data.ToString());
                        }
                        catch (Exception)
                        { }
                        // Description and id fall back to N/A and -1 when their cells are missing
                        // or unparsable, so they never stop a blade from being reported.
                        try
                        {
                            descr = ret[i, 3].Data.ToString();
                        }
                        catch (Exception)
                        {
                            descr = "N/A";
                        }
                        try
                        {
                            id = int.Parse(ret[i, 1].Data.ToString());
                        }
                        catch (Exception)
                        { }

                        //we want to make sure the blades are labled somehow (no name often means there is no blade at this position)
                        if (!string.IsNullOrEmpty(bladeName) && !bladeName.ToLower().Contains("no name"))
                        {
                            // Reached only for slots whose name is non-empty and does not contain
                            // no name in any letter case; skipped slots count neither as success
                            // nor failure. This read of the state cell has no try, so a missing
                            // cell throws to the outer catch.
                            name = ret[i, 2].Data.ToString();
                            bool itemOk = true;
                            ResultValue itemBlade = null;
                            string nameStr = string.Empty;
                            // Blade state is judged from text: any state string containing good,
                            // in any letter case, passes, and everything else fails.
                            if (name.ToLower().Contains("good"))
                            {
                                nameStr = ResultState.OK.ToString();
                            }
                            else
                            {
                                nameStr = ResultState.CRITICAL.ToString();
                                itemOk = false;
                            }

                            string subStateStr = string.Empty;
                            // The blade also needs sub-state Good; a blade passes only when both
                            // the text state and the sub-state pass.
                            if (subState == BladeSubState.Good)
                            {
                                subStateStr = ResultState.OK.ToString();
                            }
                            else
                            {
                                subStateStr = ResultState.CRITICAL.ToString();
                                itemOk = false;
                            }

                            if (itemOk)
                            {
                                bladesSuccCnt++;
                                itemBlade = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                itemBlade = new ResultValue(ResultState.CRITICAL);
                            }
                            // Stores both the raw device strings and the derived OK or CRITICAL
                            // names, so consumers can show the device wording alongside the
                            // verdict.
                            itemBlade.addValue("bladeName", bladeName);
                            itemBlade.addValue("id", id);
                            itemBlade.addValue("descr", descr);
                            itemBlade.addValue("bladeStateStr", name);
                            itemBlade.addValue("bladeState", nameStr);
                            itemBlade.addValue("bladeSubStateStr", subState.ToString());
                            itemBlade.addValue("bladeSubState", subStateStr);
                            // The report labels a blade by its id, which is -1 when the id cell
                            // could not be parsed.
                            sb.AppendLine("--Blade: " + id.ToString());
                            sb.AppendLine("-----Name: " + bladeName);
                            sb.AppendLine("-----description: " + descr);
                            sb.AppendLine("-----state: " + name);
                            blades.Add(itemBlade);
                        }

                    }
                    // If no slot carried a usable name, the result is noBlades and CRITICAL, so a
                    // chassis whose system table named no blade is reported as failing.
                    if (blades.Count > 0)
                    {
                        ResultValue bladeOOVal = null;
                        if (blades.Count == bladesSuccCnt)
                        {
                            bladeOOVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            bladeOOVal = new ResultValue(ResultState.CRITICAL);
                            result.State = ResultState.CRITICAL;
                        }
                        bladeOOVal.addValue("succCnt", bladesSuccCnt);
                        blades.ForEach(items => bladeOOVal.addValue("items", items));
                        result.addValue("blades", bladeOOVal);

                    }
                    else
                    {
                        result.addValue("noBlades", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                    }
                }
                catch (Exception ex)
                {
                    // Anything uncaught inside the device sections lands here and adds unknownErr
                    // and CRITICAL. Sections after the failing point are skipped, while values
                    // stored by earlier sections remain in the result.
                    log4.Debug("LenovoFlexHealthAgent, funcs, unknown error", ex);
                    sb.AppendLine("An unknown error occured during the execution of our Lenovo Flex Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.CRITICAL));
                    result.State = ResultState.CRITICAL;
                }
            }

            // The report is attached, and the same result instance the caller passed in is
            // returned.
            result.Message = sb.ToString();
            return result;
        }


        /// <summary>
        /// Reads every chassis value as a separate SNMP get by appending a sub-identifier and .0 to
        /// CHASSIS_BASE_OID. Count values stay strings. The LED card values and the twelve
        /// self-test results go through int.Parse, so a non-numeric reply throws out of this method
        /// into the chassis try in getLenovoHealth.
        /// </summary>
        private Chassis getChassisObj(QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp, string ip, string community)
        {
            Chassis chassis = new Chassis();
            // Counts are kept as text, exactly as returned, for the string comparisons in
            // getLenovoHealth.
            chassis.BistBladesInstalled = snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".33.0", community);
            chassis.BistBladesCommunicating = snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".49.0", community);
            chassis.BistPowerModulesFunctional = snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".89.0", community);
            chassis.BistPowerModulesInstalled = snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".81.0", community);
            chassis.BistSwitchModulesCommunicating = snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".113.0", community);
            chassis.BistSwitchModulesInstalled = snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".97.0", community);
            chassis.BistFansInstalled = snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".65.0", community);
            chassis.BistFansFunctional = snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".73.0", community);
            // These two ints replace the -1 defaults of Chassis; a parse failure here abandons the
            // whole chassis object.
            chassis.BistLEDCardCommunicating = int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".75.0", community));
            chassis.BistLEDCardInstalled = int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".74.0", community));

            // Self-test codes are cast straight to TestChassisResult. A number with no named
            // member still becomes a value, which getLenovoHealth treats as a failure because it
            // is not OK.
            chassis.BistRtc = (TestChassisResult)int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".5.0", community));
            chassis.BistLocalI2CBus = (TestChassisResult)int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".7.0", community));
            chassis.BistPrimaryMainAppFlashImage = (TestChassisResult)int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".8.0", community));
            chassis.BistSecondaryMainAppFlashImage = (TestChassisResult)int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".9.0", community));
            chassis.BistBootRomFlashImage = (TestChassisResult)int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".10.0", community));
            chassis.BistEthernetPort1 = (TestChassisResult)int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".11.0", community));
            chassis.BistExternalI2CDevices = (TestChassisResult)int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".14.0", community));
            chassis.BistInternalEthernetSwitch = (TestChassisResult)int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".19.0", community));
            chassis.BistPrimaryKernel = (TestChassisResult)int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".25.0", community));
            chassis.BistSecondaryKernel = (TestChassisResult)int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".26.0", community));
            chassis.BistPhysicalNetworkLink = (TestChassisResult)int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".29.0", community));
            chassis.BistLogicalNetworkLink = (TestChassisResult)int.Parse(snmp.getSNMPValue(ip, CHASSIS_BASE_OID + ".30.0", community));

            // The dictionary maps a display label to each self-test result, and getLenovoHealth
            // iterates it. The labels must stay distinct, because Add throws on a duplicate key.
            // Some labels end with a space, which shows up in the report text.
            chassis.TestResults = new Dictionary<string, TestChassisResult>();
            chassis.TestResults.Add("BIST Real Time Clock", chassis.BistRtc);
            chassis.TestResults.Add("BIST Local I2C bus", chassis.BistLocalI2CBus);
            chassis.TestResults.Add("BIST Primary Main Application", chassis.BistPrimaryMainAppFlashImage);
            chassis.TestResults.Add("BIST Secondary Main Application", chassis.BistSecondaryMainAppFlashImage);
            chassis.TestResults.Add("BIST Boot Firmware ", chassis.BistBootRomFlashImage);
            chassis.TestResults.Add("BIST external eth0 ethernet port", chassis.BistEthernetPort1);
            chassis.TestResults.Add("BIST external I2C devices", chassis.BistExternalI2CDevices);
            chassis.TestResults.Add("BIST internal external switch", chassis.BistInternalEthernetSwitch);
            chassis.TestResults.Add("BIST primary kernel", chassis.BistPrimaryKernel);
            chassis.TestResults.Add("BIST secondary kernel", chassis.BistSecondaryKernel);
            chassis.TestResults.Add("BIST Physical Network Link ", chassis.BistPhysicalNetworkLink);
            chassis.TestResults.Add("BIST Logical Network Link", chassis.BistLogicalNetworkLink);

            return chassis;
        }

        /// <summary>
        /// Plain data holder filled by getChassisObj. It carries string counts for installed versus
        /// working parts, int LED card values that default to -1, and TestChassisResult self-test
        /// values that are also collected in TestResults.
        /// </summary>
        private class Chassis
        {
            TestChassisResult bistBootRomFlashImage;
            TestChassisResult bistEthernetPort1;
            /// <summary>
            /// The count fields are strings, so they start as null and stay null only when they are
            /// assigned null.
            /// </summary>
            string bistSwitchModulesCommunicating;
            TestChassisResult bistExternalI2CDevices;
            TestChassisResult bistInternalEthernetSwitch;
            TestChassisResult bistPrimaryKernel;
            TestChassisResult bistSecondaryKernel;
            TestChassisResult bistPhysicalNetworkLink;
            TestChassisResult bistLogicalNetworkLink;
            string bistBladesInstalled;
            string bistBladesCommunicating;
            TestChassisResult bistRtc;
            string bistFansInstalled;
            TestChassisResult bistLocalI2CBus;
            string bistFansFunctional;
            TestChassisResult bistPrimaryMainAppFlashImage;
            string bistPowerModulesInstalled;
            string bistPowerModulesFunctional;
            TestChassisResult bistSecondaryMainAppFlashImage;
            string bistSwitchModulesInstalled;
            /// <summary>
            /// -1 is the value before getChassisObj assigns a parsed one; getLenovoHealth reports
            /// the LED card as N/A when either value is -1.
            /// </summary>
            int bistLEDCardInstalled = -1;
            int bistLEDCardCommunicating = -1;

            /// <summary>
            /// Stays null until TestResults is assigned; getChassisObj always assigns it before
            /// returning the object.
            /// </summary>
            Dictionary<string, TestChassisResult> testResults;

            public TestChassisResult BistBootRomFlashImage
            {
                get
                {
                    return bistBootRomFlashImage;
                }

                set
                {
                    bistBootRomFlashImage = value;
                }
            }

            public TestChassisResult BistEthernetPort1
            {
                get
                {
                    return bistEthernetPort1;
                }

                set
                {
                    bistEthernetPort1 = value;
                }
            }

            public string BistSwitchModulesCommunicating
            {
                get
                {
                    return bistSwitchModulesCommunicating;
                }

                set
                {
                    bistSwitchModulesCommunicating = value;
                }
            }

            public TestChassisResult BistExternalI2CDevices
            {
                get
                {
                    return bistExternalI2CDevices;
                }

                set
                {
                    bistExternalI2CDevices = value;
                }
            }

            public TestChassisResult BistInternalEthernetSwitch
            {
                get
                {
                    return bistInternalEthernetSwitch;
                }

                set
                {
                    bistInternalEthernetSwitch = value;
                }
            }

            public TestChassisResult BistPrimaryKernel
            {
                get
                {
                    return bistPrimaryKernel;
                }

                set
                {
                    bistPrimaryKernel = value;
                }
            }

            public TestChassisResult BistSecondaryKernel
            {
                get
                {
                    return bistSecondaryKernel;
                }

                set
                {
                    bistSecondaryKernel = value;
                }
            }

            public TestChassisResult BistPhysicalNetworkLink
            {
                get
                {
                    return bistPhysicalNetworkLink;
                }

                set
                {
                    bistPhysicalNetworkLink = value;
                }
            }

            public TestChassisResult BistLogicalNetworkLink
            {
                get
                {
                    return bistLogicalNetworkLink;
                }

                set
                {
                    bistLogicalNetworkLink = value;
                }
            }

            /// <summary>
            /// Compared as a string against BistBladesCommunicating in getLenovoHealth; a null on
            /// either side is reported as N/A.
            /// </summary>
            public string BistBladesInstalled
            {
                get
                {
                    return bistBladesInstalled;
                }

                set
                {
                    bistBladesInstalled = value;
                }
            }

            public string BistBladesCommunicating
            {
                get
                {
                    return bistBladesCommunicating;
                }

                set
                {
                    bistBladesCommunicating = value;
                }
            }

            public TestChassisResult BistRtc
            {
                get
                {
                    return bistRtc;
                }

                set
                {
                    bistRtc = value;
                }
            }

            public string BistFansInstalled
            {
                get
                {
                    return bistFansInstalled;
                }

                set
                {
                    bistFansInstalled = value;
                }
            }

            public TestChassisResult BistLocalI2CBus
            {
                get
                {
                    return bistLocalI2CBus;
                }

                set
                {
                    bistLocalI2CBus = value;
                }
            }

            public string BistFansFunctional
            {
                get
                {
                    return bistFansFunctional;
                }

                set
                {
                    bistFansFunctional = value;
                }
            }

            /// <summary>
            /// Compared with BistLEDCardCommunicating as integers; -1 on either side gives N/A.
            /// </summary>
            public int BistLEDCardInstalled
            {
                get
                {
                    return bistLEDCardInstalled;
                }

                set
                {
                    bistLEDCardInstalled = value;
                }
            }

            public int BistLEDCardCommunicating
            {
                get
                {
                    return bistLEDCardCommunicating;
                }

                set
                {
                    bistLEDCardCommunicating = value;
                }
            }

            public TestChassisResult BistPrimaryMainAppFlashImage
            {
                get
                {
                    return bistPrimaryMainAppFlashImage;
                }

                set
                {
                    bistPrimaryMainAppFlashImage = value;
                }
            }

            public string BistPowerModulesInstalled
            {
                get
                {
                    return bistPowerModulesInstalled;
                }

                set
                {
                    bistPowerModulesInstalled = value;
                }
            }

            public string BistPowerModulesFunctional
            {
                get
                {
                    return bistPowerModulesFunctional;
                }

                set
                {
                    bistPowerModulesFunctional = value;
                }
            }

            public TestChassisResult BistSecondaryMainAppFlashImage
            {
                get
                {
                    return bistSecondaryMainAppFlashImage;
                }

                set
                {
                    bistSecondaryMainAppFlashImage = value;
                }
            }

            public string BistSwitchModulesInstalled
            {
                get
                {
                    return bistSwitchModulesInstalled;
                }

                set
                {
                    bistSwitchModulesInstalled = value;
                }
            }

            /// <summary>
            /// Keys are the display labels written into the report and into each test entry's name
            /// value.
            /// </summary>
            public Dictionary<string, TestChassisResult> TestResults
            {
                get
                {
                    return testResults;
                }

                set
                {
                    testResults = value;
                }
            }
        }

    }
}
