/*
 * Runs an SNMP health check of selected switch ports. getSwitchPortInfo checks reachability by
 * ping and then by an SNMP probe, and restores each port's previous counter readings from the
 * saved data. It reads the interface table and the IFX subtree, then reports for each selected
 * port its operational state and its in/out bandwidth usage, computed from the change since the
 * saved readings; it can also report selected spanning-tree ports that are blocking. The rows it
 * adds carry the port, date, curIn and curOut keys that initPortData reads back. getPorts and
 * getSTPPorts list interfaces and spanning-tree ports with their state, keyed the way the check
 * matches them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers.OCC;

using Lextm.SharpSnmpLib;
using System.Threading;
using Newtonsoft.Json;

using Newtonsoft.Json.Linq;
using log4net;
using System.Globalization;

namespace QuaneVex.Agents.SwitchPortMonitorAgent
{
    class SwitchPortFuncs
    {
        /// <summary>
        /// Roots of the standard ifTable, the ifXTable and the bridge MIB's spanning-tree port
        /// table, each read as a whole table.
        /// </summary>
        const string IF_TABLE = ".1.3.6.1.2.1.2.2";
        const string IFX_TABLE = ".1.3.6.1.2.1.31.1.1";
        const string SPANNING_TREE_TABLE = ".1.3.6.1.2.1.17.2.15.1";

        /// <summary>
        /// 1-based ifTable column numbers. Rows are indexed with the value minus 1, so IF_DESC (2)
        /// reads array column 1; this holds only if the returned table keeps every column in
        /// standard order.
        /// </summary>
        const Int32 IF_INDEX = 1;
        const Int32 IF_DESC = 2;
        const Int32 IF_TYPE = 3;
        const Int32 IF_SPEED = 5;
        const Int32 IF_OPSTATUS = 8;
        const Int32 IF_OCTECTS_IN = 10;
        const Int32 IF_OCTECTS_OUT = 16;

        /// <summary>
        /// Prefixes of ifXTable columns 6, 10, 15 and 18 (64-bit in/out octet counters, speed,
        /// alias), compared with StartsWith against each walked id. For example,
        /// 1.3.6.1.2.1.31.1.1.1.6.89 is the in-counter of ifIndex 89. The trailing dot keeps a
        /// column prefix from matching a longer column number.
        /// </summary>
        const String IFX_OCTECTS_IN = "1.3.6.1.2.1.31.1.1.1.6.";
        const String IFX_OCTECTS_OUT = "1.3.6.1.2.1.31.1.1.1.10.";
        const String IFX_SPEED = "1.3.6.1.2.1.31.1.1.1.15.";
        const String IFX_ALIAS = "1.3.6.1.2.1.31.1.1.1.18.";

        /// <summary>
        /// sysDescr.0, read once per check for the device line of the report.
        /// </summary>
        const String SYS_DESC = ".1.3.6.1.2.1.1.1.0";

        /// <summary>
        /// Spanning-tree table columns for the port number and the port state.
        /// </summary>
        const Int32 SPAN_TREE_PORT_STATE = 3;
        const Int32 SPAN_TREE_PORT_NUMBER = 1;

        const int BytesPerMinute = 60;
        /// <summary>
        /// ifHighSpeed counts megabits per second, so multiplying by 1,000,000 gives bits per
        /// second, the unit of ifTable's ifSpeed that serves as the fallback speed.
        /// </summary>
        const long IFXSPEED_TO_BYTES = 1000000;

        /// <summary>
        /// Per-port choice between IFX counters (false) and the 32-bit ifTable counters (true). It
        /// is reassigned for every selected port before it is read or passed to calculateUsage, so
        /// a value left by an earlier port or call never carries over.
        /// </summary>
        bool useOldIfIndexValues = false;

        /// <summary>
        /// Convenience overload: it checks port state as usual and passes interfaceSpeed 0, so the
        /// speed comes from the device.
        /// </summary>
        public Result getSwitchPortInfo(String ip, String selectedPort, int maxBandWidthUsage, int snmpVers, String community,
            bool useCompMode, Dictionary<String, object> savedData, bool alreadyRan, Result result)
        {
            return getSwitchPortInfo(ip, selectedPort, maxBandWidthUsage, snmpVers, community, useCompMode, savedData, alreadyRan,
                false, 0, "", result);
        }
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SwitchPortMonitorAgent));
        /// <summary>
        /// Fills result and returns the same instance. The caller's result must arrive with State
        /// OK, because every later phase runs only while State is still OK; a failed ping, SNMP
        /// probe or init therefore skips the scan. alreadyRan tells whether a missing baseline is
        /// expected. A non-zero interfaceSpeed overrides the device speed, in the same megabit
        /// units as ifHighSpeed. Each selected port gets a row under ports, and each selected
        /// spanning-tree port gets a row under spanningTreePortInfo.
        /// </summary>
        public Result getSwitchPortInfo(String ip, String selectedPort, int maxBandWidthUsage, int snmpVers, String community,
            bool useCompMode, Dictionary<String, object> savedData, bool alreadyRan,
            bool ignorePortState, long interfaceSpeed, string selectedSpanningTree, Result result)
        {
            // Collects the readable report that becomes result.Message at the end.
            StringBuilder sb = new StringBuilder();
            QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(snmpVers);
            snmp.Timeout = 30000;
            snmp.RetryCount = 3;
            IPAddress ipAdr = null;
            List<string> selectedPortList = new List<string>();
            // Each selection entry is either a bare interface description or an
            // ifIndex||description key as built by getPorts; foundInterfaceEqual handles both
            // forms.
            selectedPortList = OCCRemoteListParser.parseRemoteList(selectedPort);

            List<string> selectedSTPPortList = new List<string>();
            selectedSTPPortList = OCCRemoteListParser.parseRemoteList(selectedSpanningTree);

            // Previous readings, keyed by ifIndex||description, or by the first selection entry
            // when they were restored from the older in/out/date format.
            Dictionary<string, Port> portData = new Dictionary<string, Port>();
            sb.AppendLine("Switch Port Overview");
            sb.AppendLine("-----------------------------------");
            try
            {
                // Threshold for the per-port IN and OUT percentages set further down.
                result.MeasurementValues = new MeasurementValues(maxBandWidthUsage, MeasurementUnit.Percent);

                //provide some more info
                ipAdr = SNMP.getIPFromHostName(ip);

                //check connectivity
                if (!snmp.isDeviceOnline(ipAdr))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ipAdr))
                    {
                        sb.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }

                //ping seemingly fails under some circumstances despite reponse from snmp maybe..
                //second approach via snmp GET
                if (result.State == ResultState.OK)
                {
                    if (!snmp.isPossible(ip, community))
                    {
                        Thread.Sleep(30000);
                        if (!snmp.isPossible(ip, community))
                        {
                            sb.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;
                        }
                    }
                }

                // A parse error in the saved data lands in the catch below, marks the check
                // Critical and so skips the scan.
                portData = loadSaveData(savedData, selectedPortList);
            }
            catch (System.Exception e)
            {
                // Any exception from host resolution, the probes or loading saved data ends here,
                // and the Critical state stops the scan below.
                log4.Error("Switch Port Health, init funcs", e);

                result.State = ResultState.Critical;
                sb.AppendLine("Could not init Switch Port health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // The scan runs only if connectivity and init left the state OK.
            if (result.State == ResultState.OK)
            {
                Variable[,] tableResult = null;
                try
                {
                    String sysDesc = String.Empty;
                    //provide some more info
                    try
                    {
                        // One retry after 10 seconds; a second failure propagates to the outer
                        // handler, which marks the check Critical.
                        sysDesc = snmp.getSNMPValue(ipAdr, SYS_DESC, community);
                    }
                    catch (Exception)
                    {
                        //device error, retry
                        Thread.Sleep(10000);
                        sysDesc = snmp.getSNMPValue(ipAdr, SYS_DESC, community);
                    }

                    // Informational entry carrying the device description and the raw selection
                    // text.
                    ResultValue sysInfo = new ResultValue(ResultState.Warning);
                    sysInfo.addValue("name", sysDesc);
                    sysInfo.addValue("selPort", selectedPort);
                    result.addValue("sysInfo", sysInfo);
                    sb.AppendLine("--Device: " + sysDesc);
                    sb.AppendLine("--Selected port: " + selectedPort);

                    // One timestamp for the whole scan: it becomes LastCheck for ports that take a
                    // baseline and is the end point of every usage interval.
                    DateTime dtNow = DateTime.Now;

                    log4.Debug("useCompMode: " + useCompMode.ToString() + " for ip: " + ip); ;
                    log4.Debug("community: " + community);
                    // The default mode walks the table and compatibility mode requests it as a
                    // table. getPorts maps its flag the other way round: there, true means walk.
                    if (!useCompMode)
                    {
                        log4.Debug("in tableViaWalk mode");
                        tableResult = snmp.getSnmpTableViaWalk(ipAdr, IF_TABLE, community);
                    }
                    else
                    {
                        tableResult = snmp.getSNMPTable(ipAdr, IF_TABLE, community);
                    }
                    // A null table is only logged here; GetLength below then throws, and the outer
                    // handler marks the check Critical.
                    if (tableResult == null)
                    {
                        log4.Debug("tableResult is null");
                    }

                    //get interface alias, speed and octects in/out for ix interfaces
                    //some Meraki stuff
                    //via custom snmp request
                    Dictionary<int, IFXInterface> ifxInterfaces = new Dictionary<int, IFXInterface>();

                    // Up to three attempts, 10 seconds apart. getIFXInterfaceData catches its own
                    // walk errors and returns what it has, so these retries fire only on
                    // exceptions that escape it.
                    try
                    {
                        ifxInterfaces = getIFXInterfaceData(snmp, ipAdr, snmpVers, community, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty);
                    }
                    catch
                    {
                        try
                        {
                            Thread.Sleep(10000);
                            ifxInterfaces = getIFXInterfaceData(snmp, ipAdr, snmpVers, community, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty);
                        }
                        catch
                        {
                            try
                            {
                                Thread.Sleep(10000);
                                ifxInterfaces = getIFXInterfaceData(snmp, ipAdr, snmpVers, community, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty);
                            }
                            catch
                            {
                            }
                        }
                    }


                    sb.AppendLine("");
                    sb.AppendLine("Port Overview");
                    sb.AppendLine("------------------------------");
                    // Rows of the interface table. Zero rows means no interface was returned at
                    // all, which is Critical.
                    int count = tableResult.GetLength(0);
                    List<ResultValue> processedIFs = new List<ResultValue>();
                    int numSuccessfulSPs = 0;
                    if (count == 0)
                    {
                        result.State = ResultState.Critical;
                        sb.AppendLine("--ERROR: No ports detected!");
                        result.addValue("noPorts", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        for (int i = 0; i < count; i++)
                        {
                            String curPortName = tableResult[i, IF_DESC - 1].Data.ToString();
                            // NUL characters are stripped so the name equals the one getPorts put
                            // into its keys.
                            curPortName = curPortName.Replace("\0", String.Empty);
                            // A non-numeric ifIndex throws and fails the whole check through the
                            // outer handler.
                            int curPortID = int.Parse(tableResult[i, IF_INDEX - 1].Data.ToString());
                            curPortName = curPortName.Replace('\0', ' ');
                            // Rows that match no selection entry are skipped and leave no row or
                            // measurement.
                            if (!foundInterfaceEqual(selectedPortList, curPortName, curPortID))
                            {
                                log4.Debug("skipped, " + curPortName + " ||| " + selectedPort);
                                continue;
                            }
                            // Falls back to 32-bit counters when the IFX walk has no entry for
                            // this ifIndex or no in-counter for it.
                            this.useOldIfIndexValues = !ifxInterfaces.ContainsKey(curPortID) || ifxInterfaces[curPortID].OctectsIN == -1;

                            Port curPort = null;
                            // Looks up the saved port by ifIndex||description. If that key is
                            // absent and the port matches the first selection entry, the lookup is
                            // retried under that entry, which is the key loadSaveData gives legacy
                            // data. For example, with selection eth1 and legacy data saved under
                            // eth1, the current key 3||eth1 misses but the retry finds the old
                            // readings. First() never sees an empty list here, because a port only
                            // gets this far when some entry matched it.
                            if (!portData.TryGetValue(curPortID + "||" + curPortName, out curPort)
                                && foundInterfaceEqual(new List<string> { selectedPortList.First() }, curPortName, curPortID))
                            {
                                portData.TryGetValue(selectedPortList.First(), out curPort);
                            }

                            // A new Port has -1 counters and a MinValue LastCheck, which sends it
                            // into the baseline branch below.
                            if (curPort == null)
                            {
                                curPort = new Port();
                            }

                            // The row state starts at Warning; each check's outcome is added as a
                            // pState, inState or outState value.
                            ResultValue tableRow = new ResultValue(ResultState.Warning);
                            bool isError = false;

                            // ifOperStatus is cast to OperState. Any value other than UP makes
                            // this row an error unless ignorePortState is set.
                            OperState portState = (OperState)int.Parse(tableResult[i, IF_OPSTATUS - 1].Data.ToString());
                            if (!ignorePortState)
                            {
                                if (portState != OperState.UP)
                                {
                                    sb.AppendLine("--ERROR: Port state is " + portState.ToString());
                                    tableRow.addValue("pState", ResultState.Critical);
                                    isError = true;
                                }
                                else
                                {
                                    sb.AppendLine("--OK: Port state is " + portState.ToString());
                                    tableRow.addValue("pState", ResultState.OK);
                                }
                            }
                            else
                            {
                                // With ignorePortState the state is reported at Warning level and
                                // never counts as an error.
                                sb.AppendLine("--INFO: Port state is " + portState.ToString());
                                tableRow.addValue("pState", ResultState.Warning);
                            }
                            tableRow.addValue("pStateStr", portState.ToString());

                            // Speed in bits per second, taken in this order: the caller's
                            // interfaceSpeed, then the IFX speed, then ifSpeed from the interface
                            // table.
                            long Bps = 0;
                            if (interfaceSpeed != 0)
                            {
                                // For example, interfaceSpeed 1000 gives 1,000,000,000.
                                Bps = interfaceSpeed * IFXSPEED_TO_BYTES;
                            }
                            else
                            {
                                //try if ifx interfaces possible, use the right speed!
                                try
                                {
                                    // Falls back to the ifTable speed below when the IFX walk
                                    // returned nothing for this index.
                                    if (ifxInterfaces.ContainsKey(curPortID) && ifxInterfaces[curPortID].Speed != -1)
                                    {
                                        // Speed is an int but the constant is a long, so the
                                        // product is computed in 64 bits: 100000 gives
                                        // 100,000,000,000 without overflow. An IFX speed of 0
                                        // leaves Bps at 0, so the ifSpeed fallback below applies.
                                        Bps = ifxInterfaces[curPortID].Speed * IFXSPEED_TO_BYTES;

                                        if (ifxInterfaces[curPortID].OctectsIN == -1)
                                        {
                                            log4.Debug("-Used normal IF SPEED values, IFX Table failed");
                                            // useOldIfIndexValues is reset for each port, so this
                                            // switches only the current port to the 32-bit
                                            // ifTable counters.
                                            this.useOldIfIndexValues = true;

                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Any failure while reading the IFX entry switches this port
                                    // to the 32-bit counters.
                                    log4.Debug("-Used normal IF SPEED values, IFX Table failed");
                                    this.useOldIfIndexValues = true;
                                }

                                if (Bps == 0)
                                {
                                    // Reached when neither the override nor the IFX speed gave a
                                    // value; a failed parse leaves Bps at 0.
                                    long.TryParse(tableResult[i, IF_SPEED - 1].Data.ToString(), out Bps);
                                }
                            }

                            // These stay 0 when no source fills them, and are written into the row
                            // either way.
                            long curBandIn = 0;
                            long curBandOut = 0;

                            // Baseline branch, taken when any part of the previous reading is
                            // missing. It records the current counters and dtNow but computes no
                            // usage.
                            if (curPort.LastBandwithIn == -1 || curPort.LastBandwithOut == -1 || curPort.LastCheck == DateTime.MinValue)
                            {
                                curPort.LastCheck = dtNow;
                                //first run without SpanTree
                                //IfIndex table got Octects in 32-Bit, but IfXTable can do 64-Bit self

                                //check second, if triggered normal in use
                                if (!this.useOldIfIndexValues)
                                {
                                    // The 32-bit fallback flag is set for any ifIndex the IFX
                                    // walk did not return, so the entry exists here.
                                    curBandIn = ifxInterfaces[curPortID].OctectsIN;
                                }

                                //can check it faster like this, we need both checks with "first run"
                                if (curBandIn == 0 && Bps < 20000000 || this.useOldIfIndexValues)
                                {
                                    // ifTable column 10 holds ifInOctets; a non-numeric value
                                    // throws to the outer handler.
                                    curBandIn = long.Parse(tableResult[i, IF_OCTECTS_IN - 1].Data.ToString());
                                }

                                //check second, if triggered normal in use
                                if (!this.useOldIfIndexValues)
                                {
                                    curBandOut = ifxInterfaces[curPortID].OctectsOUT;
                                }

                                // Same rule for the outgoing counter, read from ifTable column 16
                                // (ifOutOctets).
                                if (curBandOut == 0 && Bps < 20000000 || this.useOldIfIndexValues)
                                {
                                    curBandOut = long.Parse(tableResult[i, IF_OCTECTS_OUT - 1].Data.ToString());
                                }

                                // On a first run the baseline is expected and reported as OK. On a
                                // later run the overall state becomes Unknown, because this port
                                // has no usage value.
                                if (!alreadyRan)
                                {
                                    sb.AppendLine("Monitoring started");
                                    result.addValue("monStarted", new ResultValue(ResultState.OK));
                                }
                                else
                                {
                                    result.State = ResultState.Unknown;
                                }
                            }
                            else
                            {
                                //check second, if triggered normal in use
                                if (!this.useOldIfIndexValues)
                                {
                                    // Measuring branch: the counters are read by the same rules as
                                    // in the baseline branch and then compared with the saved
                                    // ones.
                                    curBandIn = ifxInterfaces[curPortID].OctectsIN;
                                }


                                if (curBandIn == 0 && Bps < 20000000 || this.useOldIfIndexValues)
                                {
                                    curBandIn = long.Parse(tableResult[i, IF_OCTECTS_IN - 1].Data.ToString());
                                }

                                //check second, if triggered normal in use
                                if (!this.useOldIfIndexValues)
                                {
                                    curBandOut = ifxInterfaces[curPortID].OctectsOUT;
                                }

                                if (curBandOut == 0 && Bps < 20000000 || this.useOldIfIndexValues)
                                {
                                    curBandOut = long.Parse(tableResult[i, IF_OCTECTS_OUT - 1].Data.ToString());
                                }

                                //catch counter overflow
                                if (curBandIn < curPort.LastBandwithIn || curBandOut < curPort.LastBandwithOut)
                                {
                                    sb.AppendLine("Monitoring started (counter exceeded)");
                                    result.addValue("monStarted", new ResultValue(ResultState.OK));
                                }
                                else
                                {
                                    // calculateUsage receives both counter pairs, the speed, both
                                    // timestamps and the counter-width flag. UsageIN and UsageOUT
                                    // are percentages compared with maxBandWidthUsage, and Traffic
                                    // is reported below.
                                    UsageData usageData = new UsageData();
                                    usageData.calculateUsage(curBandIn, curPort.LastBandwithIn,
                                        curBandOut, curPort.LastBandwithOut, Bps, dtNow, curPort.LastCheck, this.useOldIfIndexValues);

                                    bool falseValues = false;

                                    //check max (to high) traffic, skip
                                    if (usageData.UsageIN > 30000 || usageData.UsageOUT > 30000)
                                    {
                                        if (usageData.Traffic < 40)
                                        {
                                            log4.Debug("Detected false values..skipped");
                                            result.State = ResultState.Unknown;
                                            falseValues = true;
                                        }
                                    }

                                    if (!falseValues)
                                    {
                                        // Only incoming overload sets result.State here. Outgoing
                                        // overload marks the row as an error, and the aggregate
                                        // below then makes the result Critical as well.
                                        if (usageData.UsageIN > maxBandWidthUsage)
                                        {
                                            result.State = ResultState.Critical;
                                            sb.AppendLine("--ERROR: Bandwidth usage incoming is " + usageData.UsageIN.ToString() + "%");
                                            tableRow.addValue("inState", ResultState.Critical);
                                            isError = true;
                                        }
                                        else
                                        {
                                            sb.AppendLine("--OK: Bandwidth usage incoming is " + usageData.UsageIN.ToString() + "%");
                                            tableRow.addValue("inState", ResultState.OK);
                                        }
                                        tableRow.addValue("inStateStr", usageData.UsageIN);

                                        if (usageData.UsageOUT > maxBandWidthUsage)
                                        {
                                            sb.AppendLine("--ERROR: Bandwidth usage outgoing is " + usageData.UsageOUT.ToString() + "%");
                                            tableRow.addValue("outState", ResultState.Critical);
                                            isError = true;
                                        }
                                        else
                                        {
                                            sb.AppendLine("--OK: Bandwidth usage outgoing is " + usageData.UsageOUT.ToString() + "%");
                                            tableRow.addValue("outState", ResultState.OK);
                                        }
                                        tableRow.addValue("outStateStr", usageData.UsageOUT);

                                        // Traffic is divided by 8 and rounded to one decimal; for
                                        // example, 100 gives 12.5.
                                        sb.AppendLine("--INFO: Bandwidth traffic in MByte " + Math.Round(usageData.Traffic / 8.0, 1));
                                        tableRow.addValue("trafficMB", Math.Round(usageData.Traffic / 8.0, 1));
                                        // Measurement keys are the port key plus IN or OUT, for
                                        // example 3||eth1 IN.
                                        result.MeasurementValues.setValue(curPortID + "||" + curPortName + " IN", usageData.UsageIN);
                                        result.MeasurementValues.setValue(curPortID + "||" + curPortName + " OUT", usageData.UsageOUT);
                                    }

                                    // Updates only the in-memory Port, which lives in a local map;
                                    // what can carry over to the next run are the curIn, curOut
                                    // and date values of the row.
                                    curPort.LastBandwithIn = curBandIn;
                                    curPort.LastBandwithOut = curBandOut;
                                }
                            }
                            //always the same
                            tableRow.addValue("curIn", (long)curBandIn);
                            tableRow.addValue("curOut", (long)curBandOut);
                            // Formatted with the current culture; parsePortDate reads it back by
                            // trying de-DE and then the invariant culture.
                            tableRow.addValue("date", DateTime.Now.ToString());
                            // initPortData reads these four keys back, and this port key is the
                            // same one looked up above.
                            tableRow.addValue("port", curPortID + "||" + curPortName);

                            processedIFs.Add(tableRow);
                            if (!isError)
                            {
                                numSuccessfulSPs++;
                            }
                        }

                        ResultValue portOOVal = null;
                        // OK when no row has an error, otherwise Critical. If no row matched the
                        // selection, both counts are 0, so the ports value is OK with no items.
                        if (numSuccessfulSPs == processedIFs.Count)
                        {
                            portOOVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            portOOVal = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                        }

                        processedIFs.ForEach(portVal => { portOOVal.addValue("item", portVal); });
                        portOOVal.addValue("succCnt", numSuccessfulSPs);
                        result.addValue("ports", portOOVal);
                    }

                    // The spanning-tree check runs only when spanning-tree ports were selected,
                    // and its table is always walked, whatever useCompMode says.
                    if (selectedSTPPortList.Count > 0)
                    {
                        sb.AppendLine("");
                        sb.AppendLine("Spanning Tree Port Overview");
                        sb.AppendLine("------------------------------");

                        Variable[,] stpTableResult = null;
                        stpTableResult = snmp.getSnmpTableViaWalk(ipAdr, SPANNING_TREE_TABLE, community);

                        List<ResultValue> stpSPProcessedList = new List<ResultValue>();
                        // The counter is reused for the spanning-tree rows.
                        numSuccessfulSPs = 0;

                        for (int i = 0; i < stpTableResult.Length; i++)
                        {
                            ResultValue row = null;
                            string nameStr = String.Empty;
                            try
                            {
                                // Rows whose port-number cell cannot be read are skipped.
                                nameStr = stpTableResult[i, SPAN_TREE_PORT_NUMBER - 1].Data.ToString();
                            }
                            catch (Exception)
                            {
                                continue;
                            }

                            // Selections are matched against the dot1dStpPort value as text, the
                            // same keys getSTPPorts returns.
                            if (selectedSTPPortList.Contains(nameStr))
                            {
                                // A non-numeric state is not caught here and fails the whole check
                                // through the outer handler.
                                SpanningTreePortState state = (SpanningTreePortState)int.Parse(stpTableResult[i, SPAN_TREE_PORT_STATE - 1].Data.ToString());
                                // Only Blocking counts as a failure; every other state is OK.
                                if (state == SpanningTreePortState.Blocking)
                                {
                                    row = new ResultValue(ResultState.Critical);
                                }
                                else
                                {
                                    row = new ResultValue(ResultState.OK);
                                    numSuccessfulSPs++;
                                }

                                string portIdentifierStr = "Port " + nameStr;
                                row.addValue("name", portIdentifierStr);
                                row.addValue("stateStr", state.ToString());
                                stpSPProcessedList.Add(row);
                            }
                        }

                        // If none of the selected spanning-tree ports was found, no entry is added
                        // and the state is left unchanged.
                        if (stpSPProcessedList.Count > 0)
                        {
                            ResultValue stpOOValue = null;
                            if (numSuccessfulSPs == stpSPProcessedList.Count)
                            {
                                stpOOValue = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                stpOOValue = new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                            }

                            stpSPProcessedList.ForEach(item => { stpOOValue.addValue("item", item); });
                            stpOOValue.addValue("succCnt", numSuccessfulSPs);
                            result.addValue("spanningTreePortInfo", stpOOValue);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure during the scan marks the check Critical and adds an unknownErr
                    // entry.
                    log4.Error("SwitchPort Health snmp process err", e);
                    result.State = ResultState.Critical;
                    result.Message = "Could not execute Switch Port check";
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }
            }

            // Set only on this instance's first call; later calls keep that first selection.
            if (lastSelectedPort == String.Empty)
            {
                lastSelectedPort = selectedPort;
            }

            // The collected report becomes the result message.
            result.Message = sb.ToString();
            return result;

        }

        /// <summary>
        /// Returns true at the first selection entry that names this interface. An entry containing
        /// || must equal ifIndex||description exactly; any other entry is compared with the
        /// description alone, so a bare entry matches every interface with that description. For
        /// example, entry 3||eth1 matches only ifIndex 3, while entry eth1 matches any index. An
        /// empty list gives false, and an exception, such as one from a null entry, also ends the
        /// search with false.
        /// </summary>
        private bool foundInterfaceEqual(List<string> chosenList, string currentEntry, int currentID)
        {
            bool found = false;
            try
            {
                foreach (string chosen in chosenList)
                {
                    if (chosen.Contains("||"))
                    {
                        if (chosen == currentID.ToString() + "||" + currentEntry)
                        {
                            found = true;
                            break;
                        }

                        continue;
                    }

                    if (chosen == currentEntry)
                    {
                        found = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {

            }

            return found;
        }


        /// <summary>
        /// Lists interfaces for selection as ifIndex||description mapped to the name of the
        /// operational state. useModeB true walks the table; false requests it as a table. A row
        /// with a non-numeric type or status, or with a duplicate key, is logged and skipped. A
        /// failed table read is not caught and reaches the caller.
        /// </summary>
        public Dictionary<String, String> getPorts(String ip, int snmpVers, String community, bool useModeB)
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            IPAddress ipAdr = null;

            ipAdr = SNMP.getIPFromHostName(ip);
            Variable[,] tableResult = null;

            SNMP snmp = new SNMP(snmpVers);
            snmp.Timeout = 25000;
            if (!useModeB)
            {
                log4.Debug("use normal table method with community: " + community);
                log4.Debug("targetIP is = " + ipAdr.ToString());
                log4.Debug("snmp vers is = " + snmp.DefaultVersion.ToString());
                tableResult = snmp.getSNMPTable(ipAdr, IF_TABLE, community);
            }
            else
            {
                tableResult = snmp.getSnmpTableViaWalk(ipAdr, IF_TABLE, community);
            }
            
            int count = tableResult.GetLength(0);
            // No rows gives an empty map.
            if (count == 0)
            {
                return retVal;
            }

            for (int i = 0; i < count; i++)
            {
                try 
                { 
                    string portName = tableResult[i, IF_DESC - 1].Data.ToString();
                    string nameIdent = tableResult[i, IF_INDEX - 1].Data.ToString();
                    string opState = tableResult[i, IF_OPSTATUS - 1].Data.ToString();
                    int tableResultInt = Int32.Parse(tableResult[i, IF_TYPE - 1].Data.ToString());

                    int portState = int.Parse(opState);
                    OperState state = (OperState)portState;

                    //remove special chars
                    portName = portName.Replace("\0", string.Empty);
                    string uniqueId = nameIdent + "||" + portName;

                    //use conctat id+portname as unique so some similar ports from non standard switches may work
                    retVal.Add(uniqueId, state.ToString());
                }
                catch(Exception ex)
                {
                    log4.Debug("SwitchPortMonitorAgent getList Ports", ex);
                    continue;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Walks the ifXTable subtree, using the given security settings for version 3 and the
        /// community otherwise, and returns one IFXInterface per ifIndex. Values that are missing
        /// or fail to parse keep their defaults. Any failure outside the per-value parsing is
        /// logged and returns what was built so far, which is empty unless the failure came during
        /// the final loop.
        /// </summary>
        private Dictionary<int, IFXInterface> getIFXInterfaceData(SNMP snmp, IPAddress address, int snmpVersion, String community,
            String securityMode, String username, String authentication, String phrase, String privatephrase)
        {
            //walk substree of IFX interfaces and get the interface id, octects-in, octects-out and the alias name of the port
            Dictionary<int, IFXInterface> dictData = new Dictionary<int, IFXInterface>();

            try
            {
                List<Variable> walkResult = new List<Variable>();
                if (snmpVersion != 3)
                {
                    walkResult = snmp.getSNMPWalkData(address, community, IFX_TABLE);
                }
                else
                {
                    walkResult = snmp.getSNMPWalkDataV3(address, community, IFX_TABLE, username, securityMode, authentication, phrase, privatephrase);
                }

                Dictionary<string, List<Variable>> groupedByInterface = new Dictionary<String, List<Variable>>();

                //group by if index
                //1.3.6.1.2.1.31.1.1.1.6.89
                foreach (Variable var in walkResult)
                {
                    // Strips the table root and splits the rest: 1.3.6.1.2.1.31.1.1.1.6.89 becomes
                    // 1, 6 and 89, giving column 1.6 and the index key 89 with a trailing dot. An
                    // id with fewer than two parts left throws and ends the whole walk through the
                    // outer handler.
                    string[] silpit = var.Id.ToString().Replace("1.3.6.1.2.1.31.1.1.", "").Split(new string[] { "." }, StringSplitOptions.None);
                    string opOid = silpit[0] + "." + silpit[1];
                    string ifIndex = string.Empty;
                    for (int i = 2; i < silpit.Length; i++)
                    {
                        ifIndex += silpit[i] + ".";
                    }

                    if (groupedByInterface.ContainsKey(ifIndex))
                    {
                        groupedByInterface[ifIndex].Add(var);
                    }
                    else
                    {
                        groupedByInterface.Add(ifIndex, new List<Variable> { var });
                    }

                }

                if (groupedByInterface.Count == 0)
                {
                    log4.Debug("no ifx variables found!");
                    return dictData;
                }

                foreach (KeyValuePair<string, List<Variable>> entry in groupedByInterface)
                {
                    IFXInterface iDat = new IFXInterface();
                    // The ifIndex is the key up to its first dot, so 89 with a trailing dot gives
                    // 89; for a multi-part suffix such as 5.2 only 5 is used.
                    int ifIndex = int.Parse(entry.Key.Substring(0, entry.Key.IndexOf(".")));
                    foreach (Variable ifSubEntry in entry.Value)
                    {
                        string curVal = ifSubEntry.Id.ToString();
                        try
                        {
                            // Each variable fills at most one field, chosen by its column prefix.
                            // Other columns are ignored, and a value that fails to parse leaves
                            // that field at its default.
                            if(curVal.StartsWith(IFX_OCTECTS_IN))
                            {
                                // ifHCInOctets is an unsigned 64-bit counter, so a value above
                                // long.MaxValue fails long.Parse and leaves -1.
                                iDat.OctectsIN = long.Parse(ifSubEntry.Data.ToString());
                                continue;
                            }

                            if (curVal.StartsWith(IFX_OCTECTS_OUT)) 
                            { 
                                iDat.OctectsOUT = long.Parse(ifSubEntry.Data.ToString());
                                continue;
                            }

                            if (curVal.StartsWith(IFX_SPEED)) 
                            { 
                                iDat.Speed = int.Parse(ifSubEntry.Data.ToString());
                                continue;
                            }

                            if (curVal.StartsWith(IFX_ALIAS)) 
                            {
                                iDat.Alias = ifSubEntry.Data.ToString().Trim();
                                continue;
                            }
                        }
                        catch (Exception e)
                        {
                            continue;
                        }
                    }

                    // When several groups yield the same ifIndex, the first one added is kept.
                    if (!dictData.ContainsKey(ifIndex))
                    {
                        dictData.Add(ifIndex, iDat);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("IFX interfaces, get data via substree walk!", e);
            }

            return dictData;
        }

        /// <summary>
        /// Lists spanning-tree ports as port number mapped to state name, always by walking the
        /// table. Rows that fail to parse are skipped. For a duplicate port number Add throws, that
        /// row is skipped, and the first row stays. A failed walk is not caught and reaches the
        /// caller.
        /// </summary>
        public Dictionary<string, string> getSTPPorts(string ip, int snmpVers, string community)
        {
            IPAddress ipAdr = null;
            ipAdr = SNMP.getIPFromHostName(ip);
            Variable[,] stpTableResult = null;
            SNMP snmp = new SNMP(snmpVers);
            snmp.Timeout = 25000;
            stpTableResult = snmp.getSnmpTableViaWalk(ipAdr, SPANNING_TREE_TABLE, community);

            Dictionary<string, string> portWithState = new Dictionary<string, string>();
            for (int i = 0; i < stpTableResult.Length; i++)
            {
                try
                {
                    SpanningTreePortState state = (SpanningTreePortState)int.Parse(stpTableResult[i, SPAN_TREE_PORT_STATE - 1].Data.ToString());
                    string port = stpTableResult[i, SPAN_TREE_PORT_NUMBER - 1].Data.ToString();
                    portWithState.Add(port, state.ToString());
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return portWithState;
        }


        /// <summary>
        /// Restores previous readings. The current format, a saved ports entry, is tried first.
        /// Only if it yields no port does the legacy in/out/date format apply, giving a single Port
        /// keyed by the first selection entry, the key getSwitchPortInfo retries. Parse errors, or
        /// an empty selection list on the legacy path, throw to the caller's init handler.
        /// </summary>
        private Dictionary<string, Port> loadSaveData(Dictionary<string, object> savedData, List<string> selectedPortList)
        {
            Dictionary<string, Port> retData = new Dictionary<string, Port>();
            if (savedData.ContainsKey("ports"))
            {
                retData = initPortData(savedData["ports"].ToString());
            }

            if (retData.Count == 0)
            {
                //is there old data
                if (savedData.ContainsKey("in") &&
                savedData.ContainsKey("out") &&
                savedData.ContainsKey("date"))
                {
                    Port aPort = new Port();
                    aPort.PortName = selectedPortList.First();
                    aPort.LastCheck = DateTime.Parse(savedData["date"].ToString());
                    aPort.LastBandwithOut = long.Parse(savedData["out"].ToString());
                    aPort.LastBandwithIn = long.Parse(savedData["in"].ToString());
                    retData.Add(aPort.PortName, aPort);
                }
            }

            return retData;
        }

        
        //above a certain point Int64 are serialized to Int32 or Int64
        //this might effect users with a lot of traffic..
        //or maybe the user used the monitor for several days
        private Dictionary<string, Port> initPortData(string jsonData)
        {
            // Expects a JSON array whose first element holds an item array of saved port rows;
            // later elements are ignored. Each row supplies the port key, date, curIn and curOut,
            // and missing counters read as 0. Rows with an empty port key, or a key already seen,
            // are skipped. JSON that is not an array, or a first element that is not an object,
            // throws to the caller.
            Dictionary<string, Port> retData = new Dictionary<string, Port>();
            log4.Debug("JSON Data:" + jsonData);
            JArray obj = JArray.Parse(jsonData);
            if (obj != null && obj.HasValues)
            {                
                JObject firstItem = (JObject)obj.First();
                if (firstItem.ContainsKey("item"))
                {
                    foreach(JObject res in ((JArray)firstItem["item"]).Children<JObject>())
                    {
                        string curPort = (string)res["port"];                        
                        DateTime checkDate = parsePortDate(res["date"]);
                        long curIn = (long?)res["curIn"] ?? default(long);
                        long curOutt = (long?)res["curOut"] ?? default(long);

                        if (!String.IsNullOrEmpty(curPort) && !retData.ContainsKey(curPort))
                        {
                            Port aPort = new Port();
                            aPort.LastBandwithOut = curOutt;
                            aPort.LastBandwithIn = curIn;
                            aPort.PortName = curPort;
                            aPort.LastCheck = checkDate;
                            retData.Add(curPort, aPort);
                        }
                    }

                }
            }

            return retData;
        }

        /// <summary>
        /// Turns a saved date into the port's LastCheck. Null, blank or unparseable values give
        /// DateTime.MinValue, which sends the port back to the baseline branch. A token that
        /// Json.NET already parsed as a date is used directly. Text is tried first with the de-DE
        /// culture, which reads dotted day-first forms, and then with the invariant culture, both
        /// as local time.
        /// </summary>
        private DateTime parsePortDate(JToken dateToken)
        {
            if (dateToken == null || dateToken.Type == JTokenType.Null)
            {
                return DateTime.MinValue;
            }

            if (dateToken.Type == JTokenType.Date)
            {
                return (DateTime)dateToken;
            }

            string dateString = dateToken.ToString();
            if (String.IsNullOrWhiteSpace(dateString))
            {
                return DateTime.MinValue;
            }

            DateTime parsedDate;
            // A string that is valid in both cultures is read the de-DE way, with the day before
            // the month.
            if (DateTime.TryParse(dateString, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.AssumeLocal, out parsedDate))
            {
                return parsedDate;
            }

            if (DateTime.TryParse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsedDate))
            {
                return parsedDate;
            }

            log4.Warn("Could not parse saved port date: " + dateString);
            return DateTime.MinValue;
        }

        /// <summary>
        /// Written once in getSwitchPortInfo, holding the selection passed on the first call.
        /// </summary>
        String lastSelectedPort = String.Empty;
    }

}
