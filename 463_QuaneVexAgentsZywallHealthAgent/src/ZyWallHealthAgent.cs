/*
 * Checks a ZyWALL device over SNMP and reports the outcome as a framework Result.
 * ZywallHealthAgent.execute reads its parameters, fills in defaults and hands them to
 * ZywallFuncs.getZywallHealth. That method first tests reachability by ping and by an SNMP probe.
 * It then reads system values, interface rows and VPN rows, writes a readable message and sets the
 * result to Error on any exceeded threshold or bad state. getRemoteData serves interface or tunnel
 * lists through getRemoteIF and getVpnTunnel, and getConfigurations proposes one configuration per
 * discovered device whose data mentions ZyWALL. The agent keeps one ZywallFuncs instance, which
 * stores per-interface octet counters between runs so that traffic rates can be derived.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;
using log4net;

using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using System.Threading;
using Lextm.SharpSnmpLib;

namespace QuaneVex.Agents.ZywallHealthAgent
{
    /// <summary>
    /// Holds the SNMP queries and the evaluation rules. An instance keeps state between calls, so
    /// its traffic figures depend on the same instance being used from one run to the next.
    /// </summary>
    class ZywallFuncs
    {
        private const string CPU_USAGE_5_MINS = ".1.3.6.1.4.1.890.1.6.22.1.5.0";
        private const string CPU_USAGE_1_MIN = ".1.3.6.1.4.1.890.1.6.22.1.5.0";
        private const string RAM_USAGE_PERC = ".1.3.6.1.4.1.890.1.6.22.1.2.0";
        private const string ACTIVE_CONNS = ".1.3.6.1.4.1.890.1.6.22.1.6.0";
        private const string IPSEC_TP = ".1.3.6.1.4.1.890.1.15.3.1.6.0";
        private const string DEV_NAME = ".1.3.6.1.4.1.890.1.15.3.1.11.0";
        private const string FIRMWARE = ".1.3.6.1.4.1.890.1.15.3.1.6.0";
        private const string SERIAL = ".1.3.6.1.4.1.890.1.15.3.1.12.0";
        /// <summary>
        /// Read as a table: each row is one interface, and the column constants below pick cells
        /// from a row.
        /// </summary>
        private const string IF_TABLE = ".1.3.6.1.2.1.2.2";


        /// <summary>
        /// Column numbers within a table row, counted from 1. Callers subtract 1 because the
        /// returned Variable array is indexed from 0, so IF_DESC reads index 1.
        /// </summary>
        private const int IF_DESC = 2;
        private const int IF_OPER = 8;
        private const int IF_OCT_IN = 10;
        private const int IF_OCT_OUT = 16;

        /// <summary>
        /// Both readers of this table fetch it by walk, whatever useModeB says.
        /// </summary>
        private const string VPN_TABLE = ".1.3.6.1.4.1.890.1.6.22.2.4";

        /// <summary>
        /// Same 1-based column convention as the interface columns.
        /// </summary>
        private const int VPN_CONNECTION_NAME = 2;
        private const int VPN_ACTIVE_STATUS = 5;
        private const int VPN_CONNECT_STATUS = 6;



        /// <summary>
        /// Last seen in/out octet counters and time, keyed by interface description. The dictionary
        /// lives as long as the instance and is never cleared, so the first run after creation only
        /// stores baselines.
        /// </summary>
        private Dictionary<string, TrafficInfo> ifcTraffic = new Dictionary<string, TrafficInfo>();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ZywallHealthAgent));
        /// <summary>
        /// Message text for one run. It is recreated at the start of getZywallHealth and copied
        /// into result.Message at the end.
        /// </summary>
        StringBuilder oldMessage;

        /// <summary>
        /// Separator between names in the interface and tunnel parameters; for example
        /// "wan1|,|lan1" yields two names.
        /// </summary>
        private const string SPLIT_STRING = "|,|";

        public ZywallFuncs()
        {
        }

        /// <summary>
        /// Runs the full check and returns the same Result object it was given, with State, Message
        /// and values filled in. A reachability failure sets Error, and the three check sections
        /// are entered only while State is still Ok. Otherwise the system, interface and VPN
        /// sections run in that order, each in its own try, so a failing section marks Error
        /// without stopping the next one. This method only ever sets State to Error, never back to
        /// Ok.
        /// </summary>
        public Result getZywallHealth(string host, string community, int maxConns, int maxCpu, int maxRam,bool useModeB, string interfaces, string vpnTunnel, Result result)
        {
            // An empty list means every interface is reported.
            List<string> usedIfcs = new List<string>();

            // init result
            if (result.MeasurementValues == null)
            {
                // Traffic rates are stored here in bits per second. The object is created only
                // when the caller did not supply one.
                result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.BITSPERSECOND);
            }

            SNMP mwSNMP = new SNMP(2);
            mwSNMP.Timeout = 15000;
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Zywall Overview");
            oldMessage.AppendLine("-----------------------------");
            IPAddress host_ip = null;
            try
            {
                // The host may be a literal address or a name to resolve.
                if (!IPAddress.TryParse(host, out host_ip))
                    host_ip = SNMP.getIPFromHostName(host);

                // A failed ping is retried once after a 10 second wait; only a second failure
                // marks the device offline.
                if (!mwSNMP.isDeviceOnline(host_ip))
                {
                    Thread.Sleep(10000);
                    if (!mwSNMP.isDeviceOnline(host_ip))
                    {
                        oldMessage.AppendLine("Device seems to be offline ( Ping failed twice )");
                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }

                // The SNMP probe runs only if the ping step left the state Ok. It also gets one
                // retry after 10 seconds.
                if (result.State == ResultState.Ok && !mwSNMP.isPossible(host_ip.ToString(), community))
                {
                    Thread.Sleep(10000);
                    if (!mwSNMP.isPossible(host_ip.ToString(), community))
                    {
                        oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
                // An empty parameter keeps usedIfcs empty, which later means no filtering.
                if (interfaces != string.Empty)
                {
                    usedIfcs = getUsedInterfacesList(interfaces);
                }
            }
            catch (Exception e)
            {
                // Any exception here, for example when name resolution fails, sets Error. Because
                // State is then not Ok, all check sections below are skipped.
                log4.Error("Zywall init error,", e);
                result.State = ResultState.Error;
                result.Message = "No Zywall health check could be made. Initialisation failed!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }


            if (result.State == ResultState.Ok)
            {
                // system health
                try
                {
                    // Each identity field falls back to "Unknown" if its query throws, so these
                    // lookups never abort the section.
                    string devName = "Unknown";
                    try
                    {
                        devName = mwSNMP.getSNMPValue(host_ip, DEV_NAME, community);
                    }
                    catch (Exception) { }
                    // If the name lookup failed, the host parameter is shown instead.
                    if (devName.Equals("Unknown"))
                        oldMessage.AppendLine("-Check on: " + host);
                    else
                        oldMessage.AppendLine("-Check on: " + devName);

                    string fw = "Unknown";
                    try
                    {
                        fw = mwSNMP.getSNMPValue(host_ip, IPSEC_TP, community);
                    }
                    catch (Exception) { }

                    string serial = "Unknown";
                    try
                    {
                        serial = mwSNMP.getSNMPValue(host_ip, SERIAL, community);
                    }
                    catch (Exception) { }
                    oldMessage.AppendLine("--Name: " + devName);
                    oldMessage.AppendLine("--FW: " + fw);
                    oldMessage.AppendLine("--SN: " + serial);


                    // Info value carrying the three identity strings under the keys name, fw and
                    // serial.
                    ResultValue deviceinfo = new ResultValue(ResultState.Info);
                    deviceinfo.addValue("name", devName);
                    deviceinfo.addValue("fw", fw);
                    deviceinfo.addValue("serial", serial);
                    result.addValue("devInfo", deviceinfo);

                    // -1 marks a value that could not be read or parsed. The check below treats
                    // any value not above 0 as unavailable, so a reading of exactly 0 is also left
                    // out.
                    int cpu = -1;
                    try
                    {
                        cpu = int.Parse(mwSNMP.getSNMPValue(host_ip, CPU_USAGE_5_MINS, community));

                    }
                    catch (Exception e)
                    {
                        log4.Debug("CPU usage not available: " + e.Message);
                    }
                    int ram = -1;
                    try
                    {
                        ram = int.Parse(mwSNMP.getSNMPValue(host_ip, RAM_USAGE_PERC, community));

                    }
                    catch (Exception e)
                    {
                        log4.Debug("RAM usage not available: " + e.Message);
                    }
                    // Unlike CPU and RAM, this parse has no try of its own. A failure jumps to the
                    // section catch, which marks Error and adds no sysInfo value at all.
                    int activeConns = int.Parse(mwSNMP.getSNMPValue(host_ip, ACTIVE_CONNS, community));




                    ResultValue sysInfo = new ResultValue(ResultState.Info);
                    // The threshold is strict: with maxCpu 90, a reading of 90 is OK and 91 is
                    // Error.
                    if (cpu > 0)
                    {
                        if (cpu > maxCpu)
                        {
                            oldMessage.AppendLine("---Error: CPU Usage was too high, " + cpu + " % ( over the last 5 minutes, Maximum: " + maxCpu + " %)");
                            sysInfo.addValue("cpuStat", ResultState.Error);
                            result.State = ResultState.Error;
                        }
                        else
                        {
                            oldMessage.AppendLine("---OK: CPU Usage was " + cpu + " % ( over the last 5 minutes )");

                            sysInfo.addValue("cpuStat", ResultState.Ok);
                        }

                        sysInfo.addValue("cpu", cpu);
                    }
                    else
                    {
                        log4.Debug("CPU Usage not available ");
                    }

                    // Same rule as CPU: with maxRam 90, a reading of 91 is Error and the result
                    // state drops.
                    if (ram > 0)
                    {
                        if (ram > maxRam)
                        {
                            oldMessage.AppendLine("---Error: RAM Usage was too high, " + ram + " %  (Maximum: " + maxRam + ")");
                            sysInfo.addValue("ramStat", ResultState.Error);
                            result.State = ResultState.Error;
                        }
                        else
                        {
                            oldMessage.AppendLine("---OK: RAM Usage was " + ram + " % ");
                            sysInfo.addValue("ramStat", ResultState.Ok);
                        }
                        sysInfo.addValue("ram", ram);
                    }
                    else
                    {
                        log4.Debug("RAM Usage not available ");
                    }

                    // Always evaluated, since activeConns has a parsed value whenever this line is
                    // reached. For example, maxConns 1000 with 1001 connections gives Error.
                    if (activeConns > maxConns)
                    {
                        oldMessage.AppendLine("---Error: Too many active connections , " + activeConns + " (Maximum: " + maxConns + ")");
                        sysInfo.addValue("aConStat", ResultState.Error);
                        result.State = ResultState.Error;
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: " + activeConns + " active connections");
                        sysInfo.addValue("aConStat", ResultState.Ok);
                    }
                    sysInfo.addValue("aconn", activeConns);

                    // The section is entered with Ok, so at this point overallState can be Error
                    // only through the three checks above.
                    if (result.State == ResultState.Error)
                        sysInfo.addValue("overallState", ResultState.Error);
                    else
                        sysInfo.addValue("overallState", ResultState.Ok);

                    result.addValue("sysInfo", sysInfo);
                }
                catch (Exception e)
                {
                    // Any exception in the section lands here, including the connection count
                    // parse. The interface and VPN sections still run.
                    log4.Error("Zywall sys info error,", e);
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("No system information available!");
                    result.addValue("unknownSysErr", new ResultValue(ResultState.Error));
                }

                // interfaces health
                try
                {
                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Interface Overview");
                    oldMessage.AppendLine("-----------------------------");
                    Variable[,] tab = null;


                    // useModeB chooses a walk-based table read instead of the plain table request.
                    // Both return a rows-by-columns array.
                    if (useModeB)
                    {
                        tab = mwSNMP.getSnmpTableViaWalk(host_ip, IF_TABLE, community);
                    }
                    else
                    {
                        tab = mwSNMP.getSNMPTable(host_ip, IF_TABLE, community);
                    }


                    // Number of rows, one per interface.
                    int vals = tab.GetLength(0);

                    // An empty table counts as an error in itself.
                    if (vals == 0)
                    {
                        result.State = ResultState.Error;
                        oldMessage.AppendLine("--No interfaces found!");
                        result.addValue("noIfcErr", new ResultValue(ResultState.Error));
                    }
                    else
                    {
                        List<ResultValue> ifcInfo = new List<ResultValue>();
                        int successInterfaceCnt = 0;
                        for (int cnt = 0; cnt < vals; cnt++)
                        {
                            // Filtering compares the description exactly, including case, with the
                            // names from the ifcs parameter.
                            string ifc = tab[cnt, IF_DESC - 1].Data.ToString();

                            // check if interface should be used or not ... only monitor interest
                            if (usedIfcs.Count > 0 && !usedIfcs.Contains(ifc))
                            {
                                continue;
                            }

                            // These parses sit outside the traffic try. A bad cell throws out of
                            // the loop to the section catch, and the remaining interfaces are not
                            // reported.
                            OperState ifcState = (OperState)int.Parse(tab[cnt, IF_OPER - 1].Data.ToString());
                            long inOct = long.Parse(tab[cnt, IF_OCT_IN - 1].Data.ToString());
                            long outOct = long.Parse(tab[cnt, IF_OCT_OUT - 1].Data.ToString());


                            // save traffic values
                            try
                            {
                                // Traffic is the difference from the previous run, kept in this
                                // instance; the first sighting of an interface only stores a
                                // baseline and reports no value. Example: 1,000 then 1,500 octets
                                // gives (1500 - 1000) * 8 = 4000 bits, divided by the seconds
                                // since the previous run. A counter that restarted lower gives a
                                // negative value.
                                if (ifcTraffic.ContainsKey(ifc))
                                {
                                    // TrafficInfo is a class, so ti refers to the stored entry
                                    // itself. Writing it back under the same key stores the same
                                    // object.
                                    TrafficInfo ti = ifcTraffic[ifc];
                                    DateTime now = DateTime.UtcNow;
                                    // Both times are taken in UTC, so the difference does not
                                    // depend on local clock adjustments.
                                    double secs = (now - ti.lastTime).TotalSeconds;
                                    double usedIn = ((inOct - ti.inOctets) * 8d) / secs;
                                    double usedOut = ((outOct - ti.outOctets) * 8d) / secs;
                                    // Rounded to one decimal, for example 4000.04 becomes 4000.0.
                                    usedIn = Math.Round(usedIn, 1);
                                    usedOut = Math.Round(usedOut, 1);
                                    // Keys are the description plus " IN" or " OUT", for example
                                    // "wan1 IN".
                                    result.MeasurementValues.setValue(ifc + " IN", usedIn);
                                    result.MeasurementValues.setValue(ifc + " OUT", usedOut);

                                    ti.inOctets = inOct;
                                    ti.outOctets = outOct;
                                    ti.lastTime = now;
                                    ifcTraffic[ifc] = ti;
                                }
                                else
                                {
                                    TrafficInfo ti = new TrafficInfo();
                                    ti.outOctets = outOct;
                                    ti.inOctets = inOct;
                                    ti.lastTime = DateTime.UtcNow;
                                    ifcTraffic.Add(ifc, ti);
                                }
                            }
                            catch (Exception e)
                            {
                                // A traffic error is only logged; the interface state is still
                                // evaluated below.
                                log4.Error("Zywall Traffic calc error", e);
                            }



                            ResultValue info = new ResultValue(ResultState.Info);
                            // Any state other than UP, including TESTING or DORMANT, counts as
                            // Error and lowers the whole result.
                            if (ifcState != OperState.UP)
                            {
                                oldMessage.AppendLine("---ERROR: " + ifc + " status is " + ifcState.ToString());
                                result.State = ResultState.Error;
                                info.addValue("ifcState", ResultState.Error);
                            }
                            else
                            {
                                oldMessage.AppendLine("---OK: " + ifc + " status is UP");
                                info.addValue("ifcState", ResultState.Ok);
                                successInterfaceCnt++;
                            }
                            info.addValue("ifc", ifc);
                            info.addValue("ifcStateStr", ifcState.ToString());
                            ifcInfo.Add(info);
                        }
                        // When the filter matched no interface, this block is skipped: no ifcInfo
                        // value is added and no error is raised for that case.
                        if (ifcInfo.Count > 0)
                        {
                            ResultValue ifcOVVal = null;

                            // The summary is Ok only if every reported interface was UP. For
                            // example, 3 interfaces with 2 UP give an Error summary with succCnt
                            // 2.
                            if (successInterfaceCnt == ifcInfo.Count)
                            {
                                ifcOVVal = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                ifcOVVal = new ResultValue(ResultState.Error);
                            }
                            // Each interface's info is added under the same key, "items".
                            ifcInfo.ForEach(items => ifcOVVal.addValue("items", items));
                            ifcOVVal.addValue("succCnt", successInterfaceCnt);
                            result.addValue("ifcInfo", ifcOVVal);
                        }
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Zywall sys IF error,", e);
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("No interface information available!");
                    result.addValue("unknownIfcErr", new ResultValue(ResultState.Error));
                }

                // VPN health
                try
                {
                    // VPN checks run only when tunnel names were given.
                    if (!string.IsNullOrEmpty(vpnTunnel))
                    {
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("VPN Tunnel ");
                        oldMessage.AppendLine("-----------------------------");

                        // Unlike the interface list, empty entries are kept here. Splitting a
                        // non-empty string always yields at least one entry, so the filter below
                        // is always active and only named tunnels are checked.
                        List<string> tunnelsToUse = vpnTunnel.Split(new[] { SPLIT_STRING }, StringSplitOptions.None).ToList();

                        Variable[,] tab = null;

                        tab = mwSNMP.getSnmpTableViaWalk(host_ip, VPN_TABLE, community, 1, 6);
                        int vals = tab.GetLength(0);
                        string tunnName = string.Empty;

                        // Resultvalue containing overall successfull status
                        List<ResultValue> vpnTunnelInfo = new List<ResultValue>();
                        int successVPNTunnelCnt = 0;
                        for (int cnt = 0; cnt < vals; cnt++)
                        {
                            // Starts true and is cleared by either failed state check.
                            bool tunnelOK = true;
                            tunnName = tab[cnt, VPN_CONNECTION_NAME - 1].Data.ToString();
                            // check if tunnel should be used or not ... only monitor interest
                            if (tunnelsToUse.Count > 0 && !tunnelsToUse.Contains(tunnName))
                            {
                                log4.Debug("Ignoring VPN: " + tunnName);
                                continue;
                            }

                            oldMessage.AppendLine("--VPNTunnel " + tunnName + ":");
                            ResultValue info = new ResultValue(ResultState.Info);

                            // These stay unknown if a cell fails to parse. The catch only logs, so
                            // such a tunnel is then reported with both checks failing.
                            VPNState tunnState = VPNState.unknown;
                            VPNActiveState tunnActivity = VPNActiveState.unknown;
                            int tunnInt = 0;
                            try
                            {
                                tunnInt = int.Parse(tab[cnt, VPN_CONNECT_STATUS - 1].Data.ToString());
                                int tunnActInt = int.Parse(tab[cnt, VPN_ACTIVE_STATUS - 1].Data.ToString());
                                // Casting an int to an enum does not validate it. A value such as
                                // 2 gives a VPNState with no named member; it is not connected and
                                // therefore counts as Error.
                                tunnState = (VPNState)tunnInt;
                                tunnActivity = (VPNActiveState)tunnActInt;
                            }
                            catch (Exception e)
                            {
                                log4.Debug("Resolving VPN-State: Unknown state! ConnState: '" + tunnState.ToString() + "', ActiveState: '" + tunnActivity.ToString() + "'", e);
                            }


                            // Resultvalue containing specific status for the actually checked tunnel
                            info.addValue("name", tunnName);
                            info.addValue("vpnStateStr", tunnState.ToString());
                            info.addValue("vpnActiveStateStr", tunnActivity.ToString());
                            // Only the value 1 counts as connected.
                            if (tunnState != VPNState.connected)
                            {
                                result.State = ResultState.Error;
                                oldMessage.AppendLine("----Error: Connection state is: " + tunnState.ToString());
                                info.addValue("vpnState", new ResultValue(ResultState.Error));
                                tunnelOK = false;
                            }
                            else
                            {
                                oldMessage.AppendLine("----OK: Connection state is " + tunnState.ToString());
                                info.addValue("vpnState", new ResultValue(ResultState.Ok));
                            }


                            // A tunnel counts as successful only if both its connection state and
                            // its active state are good.
                            if (tunnActivity != VPNActiveState.active)
                            {
                                result.State = ResultState.Error;
                                oldMessage.AppendLine("----Error: Active state is: " + tunnActivity.ToString());
                                info.addValue("vpnActiveState", new ResultValue(ResultState.Error));
                                tunnelOK = false;
                            }
                            else
                            {
                                oldMessage.AppendLine("----OK: Active state is: " + tunnActivity.ToString());
                                info.addValue("vpnActiveState", new ResultValue(ResultState.Ok));
                            }


                            if (tunnelOK)
                            {
                                info.addValue("summaryState", ResultState.Ok);
                                successVPNTunnelCnt++;
                            }
                            else
                            {
                                info.addValue("summaryState", ResultState.Error);
                            }

                            vpnTunnelInfo.Add(info);
                        }



                        // Assigning all tunnel-values to one generic ResultValue if at least one tunnel has been checked
                        if (vpnTunnelInfo.Count > 0)
                        {
                            ResultValue vpnOVVal = null;
                            // The summary is Ok only when every checked tunnel passed. A named
                            // tunnel that is absent from the table is neither counted nor flagged.
                            if (successVPNTunnelCnt == vpnTunnelInfo.Count)
                            {
                                vpnOVVal = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                vpnOVVal = new ResultValue(ResultState.Error);
                            }
                            vpnTunnelInfo.ForEach(items => vpnOVVal.addValue("items", items));
                            vpnOVVal.addValue("succCnt", successVPNTunnelCnt);
                            result.addValue("vpnInfo", vpnOVVal);
                        }
                    }


                }
                catch (Exception e)
                {
                    // Any VPN read or parse failure that escapes the loop ends up here and lowers
                    // the result to Error.
                    log4.Error("Zywall sys VPN error,", e);
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("No vpn information available!");
                    result.addValue("vpnErr", new ResultValue(ResultState.Error));
                }
            }

            // The message is replaced with the text built during this run, also when
            // initialisation failed.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Maps each interface description to its operational state name, for choosing interfaces
        /// to monitor. A row is skipped without notice if it fails to parse, or if its description
        /// repeats an earlier row, because Dictionary.Add throws on a duplicate key. Any other
        /// failure is logged, and whatever was collected so far is returned, possibly an empty
        /// dictionary. No reachability check is made first.
        /// </summary>
        public Dictionary<string, string> getRemoteIF(string host, string community, bool useModeB)
        {
            Dictionary<string, string> vals = new Dictionary<string, string>();
            try
            {
                IPAddress host_ip = null;
                SNMP mwSNMP = new SNMP(2);
                Variable[,] tab = null;
                if (!IPAddress.TryParse(host, out host_ip))
                    host_ip = SNMP.getIPFromHostName(host);
                // Same useModeB choice between plain table request and walk as in getZywallHealth.
                if (!useModeB)
                {
                    tab = mwSNMP.getSNMPTable(host_ip, IF_TABLE, community);
                }
                else
                {
                    tab = mwSNMP.getSnmpTableViaWalk(host_ip, IF_TABLE, community);
                }
                int rows = tab.GetLength(0);
                for (int cnt = 0; cnt < rows; cnt++)
                {
                    try
                    {
                        string ifc = tab[cnt, IF_DESC - 1].Data.ToString();
                        OperState ifcState = (OperState)int.Parse(tab[cnt, IF_OPER - 1].Data.ToString());
                        vals.Add(ifc, ifcState.ToString());
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Zywall interface getList error", e);
            }
            return vals;
        }

        /// <summary>
        /// Splits the ifcs parameter on SPLIT_STRING and drops empty entries. A string without the
        /// separator becomes a one-element list as it is. For example, "wan1|,|" and "wan1" both
        /// give ["wan1"], while "|,|" alone gives an empty list and so disables filtering.
        /// </summary>
        private List<string> getUsedInterfacesList(string interfaceString)
        {
            string[] vals;
            if (interfaceString.Contains(SPLIT_STRING))
            {
                vals = interfaceString.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                vals = new string[1];
                vals[0] = interfaceString;
            }
            return new List<string>(vals);
        }

        /// <summary>
        /// Numeric states from the interface table's operational status column; ToString supplies
        /// the names shown in messages. A value outside 1–7 still casts and prints as its number.
        /// </summary>
        public enum OperState
        {
            UP = 1,
            DOWN = 2,
            TESTING = 3,
            UNKNOWN = 4,
            DORMANT = 5,
            NOT_PRESENT = 6,
            LOWER_LAYER_DOWN = 7
        }

        /// <summary>
        /// Mutable counter snapshot stored per interface in ifcTraffic and updated in place on each
        /// run.
        /// </summary>
        internal class TrafficInfo
        {
            public long outOctets;
            public long inOctets;
            public DateTime lastTime;
        }

        /// <summary>
        /// Reads the whole VPN table and returns every tunnel by name with its connection and
        /// active states, for choosing tunnels to monitor. The host always goes through
        /// getIPFromHostName here, and the table is always walked. Reachability is checked as in
        /// getZywallHealth, but a failure is only logged and gives an empty dictionary. Any
        /// exception ends the read and returns the tunnels collected so far.
        /// </summary>
        public Dictionary<string, VPNInformation> getVpnTunnel(string ip, string community, bool useModeB)
        {
            Dictionary<string, VPNInformation> retVal = new Dictionary<string, VPNInformation>();

            try
            {
                // VPN health
                IPAddress host_ip = SNMP.getIPFromHostName(ip);
                // True while the device is still considered reachable; a failed ping or SNMP probe
                // clears it. Rows are read only while it stays true.
                bool pingfailed = true;
                SNMP mwSNMP = new SNMP(2);

                // First, PING the adapter if online
                if (!mwSNMP.isDeviceOnline(host_ip))
                {
                    Thread.Sleep(10000);
                    if (!mwSNMP.isDeviceOnline(host_ip))
                    {
                        log4.Debug("getVPNTunnels: Ping failed twice");
                        pingfailed = false;
                    }
                }

                // then check whether SNMP requests are possible
                if (pingfailed && !mwSNMP.isPossible(ip, community))
                {
                    Thread.Sleep(10000);
                    if (!mwSNMP.isPossible(ip, community))
                    {
                        log4.Debug("getVPNTunnels: SNMP-Requests have failed");
                        pingfailed = false;
                    }
                }

                if (pingfailed)
                {
                    int cnt;
                    // get table of the VPN-tunnel
                    Variable[,] tab = mwSNMP.getSnmpTableViaWalk(host_ip, VPN_TABLE, community, 1, 6);
                    int vals = tab.GetLength(0);
                    log4.Debug(vals.ToString() + " VPN-Connections found");
                    // now iterate through the checked VPN-tunnels in our table and check their overall state
                    for (cnt = 0; cnt < vals; cnt++)
                    {
                        VPNInformation vpnInfo = new VPNInformation();
                        string tunnName = tab[cnt, VPN_CONNECTION_NAME - 1].Data.ToString();
                        // These parses have no try per row. A bad cell throws to the outer catch
                        // and ends the loop.
                        int tunnInt = int.Parse(tab[cnt, VPN_CONNECT_STATUS - 1].Data.ToString());
                        int tunnActInt = int.Parse(tab[cnt, VPN_ACTIVE_STATUS - 1].Data.ToString());
                        log4.Debug("VPN-Connections: Name: '" + tunnName + "', Connection State: '" + tunnInt.ToString() + "', Active State: '" + tunnActInt.ToString() + "'");


                        // A null or empty name leaves vpnName null. ContainsKey then throws on the
                        // null key, which also ends the loop through the outer catch.
                        if(!String.IsNullOrEmpty(tunnName))
                            vpnInfo.vpnName = tunnName;

                        try
                        {
                            // Out-of-range numbers are kept as unnamed enum values and print as
                            // the number itself.
                            vpnInfo.vpnStatus = (VPNState)tunnInt;
                            vpnInfo.vpnActiveState = (VPNActiveState)tunnActInt;
                        }
                        catch (Exception e)
                        {
                            log4.Debug("Resolving VPN-State: Unknown state! ConnState: '" + tunnInt.ToString() + "', ActiveState: '" + tunnActInt.ToString() + "'", e);
                            vpnInfo.vpnStatus = VPNState.unknown;
                            vpnInfo.vpnActiveState = VPNActiveState.unknown;
                        }

                        // The first row with a given name wins; later rows with the same name are
                        // dropped.
                        if (!retVal.ContainsKey(vpnInfo.vpnName))
                        {
                            log4.Debug("Error adding vpn '" + vpnInfo.vpnName + "', is already in list");
                            retVal.Add(vpnInfo.vpnName, vpnInfo);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Error, getVPN, Error while resolving VPN tunnels! ", e);
            }

            return retVal;
        }
    }

    /// <summary>
    /// Registers the agent with the framework under this name and identifier, in the Network
    /// category.
    /// </summary>
    [AgentAttribute("ZywallHealthAgent", "6CB74FE7-2201-4592-B421-F36AA0FABDA4", true, Author = "Jordan Sample", Version = "1.0", CreateDate = "30.06.2014", Category = "Network")]
    public class ZywallHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ZywallHealthAgent));

        /// <summary>
        /// One ZywallFuncs per agent instance, so its traffic baselines carry over from one execute
        /// call to the next.
        /// </summary>
        private ZywallFuncs funcs = new ZywallFuncs();

        /// <summary>
        /// Implementation of the execute method called by the framework to execute the agent
        /// </summary>
        /// <returns>Returns the result of execution</returns>
        public override Result execute()
        {
            // getZywallHealth fills this object in place and returns it.
            Result lastResult = new Result("main", 101, Guid);

            #region checking args
            //  Checking commandline args
            if (no_args())
            {
                // no ip parameter defined
                lastResult.State = ResultState.Unknown;
                // Without an ip parameter the result is Unknown and has no summary value, because
                // this return skips the code below.
                return lastResult;
            }
            #endregion

            // Collecting health-info about zywall
            try
            {
                // Defaults used when a parameter is empty: community "public", 1000 connections,
                // and 90 for both CPU and RAM.
                string ip = Parameter["ip"]; // IP Adresse
                string community = "public"; // community
                bool useModeB = false;
                int maxConns = 1000; // Anzahl
                int maxCpu = 90; // prozent
                int maxRam = 90; // prozent

                #region Args Parsing
                if (!isParameterEmpty("community"))
                    community = Parameter["community"];

                // TryParse writes false or 0 when parsing fails, so a non-empty value that cannot
                // be parsed replaces the default. For example, maxCpu "abc" becomes 0, and then
                // any CPU reading above 0 is an Error.
                if (!isParameterEmpty("useModeB"))
                    bool.TryParse(Parameter["useModeB"], out useModeB);

                if (!isParameterEmpty("maxCpu"))
                    int.TryParse(Parameter["maxCpu"], out maxCpu);

                if (!isParameterEmpty("maxRam"))
                    int.TryParse(Parameter["maxRam"], out maxRam);

                if (!isParameterEmpty("maxConns"))
                    int.TryParse(Parameter["maxConns"], out maxConns);

                string wanted_ifcs = string.Empty;
                if (!isParameterEmpty("ifcs"))
                    wanted_ifcs = Parameter["ifcs"];

                string tunnel_ifcs = string.Empty;
                // If reading this parameter throws, tunnel_ifcs stays empty and no VPN check is
                // made.
                try
                {

                    if (!isParameterEmpty("vpnTunnel"))
                        tunnel_ifcs = Parameter["vpnTunnel"];


                }
                catch { }
                #endregion

                // Interface and tunnel strings are passed as they are. An empty string means all
                // interfaces for ifcs, and no VPN check for vpnTunnel.
                lastResult = funcs.getZywallHealth(ip, community, maxConns, maxCpu, maxRam, useModeB, wanted_ifcs, tunnel_ifcs, lastResult);


            }
            catch (Exception e)
            {
                log4.Error(" Zywall execute", e);
                lastResult.State = ResultState.Error;
                lastResult.Message = "No Zywall  check could be made. Initialisation failed!";
                lastResult.addValue("unknownErr", new ResultValue(ResultState.Error));
            }

            // Added on every path after the argument check; it mirrors the final state in a single
            // value.
            ResultValue sum = new ResultValue(lastResult.State);
            lastResult.addValue("summary", sum);


            log4.Debug("Raw Result: " + lastResult.ToString());
            return lastResult;
        }

        /// <summary>
        /// Returns remote data for the given host
        /// </summary>
        /// <param name="information"></param>
        /// <param name="messageId"></param>
        /// <returns></returns>
        public override RemoteData getRemoteData(string information, string messageId)
        {
            RemoteData rd = new RemoteData(35000);
            // Processing is acknowledged before any SNMP work starts. rd.finished is called on
            // every path that returns.
            ContainerLink.ackMessageProcessing(messageId, Guid, rd);
            try
            {
                #region checks method parameter for validity
                if (no_args_getList())
                {
                    rd.setError("Parameters missing...Fill out all parameters first!");
                    rd.finished();
                    return rd;
                }
                #endregion

                string ip = Parameter["ip"];
                string community = "public";
                bool useModeB = false;
                if (!isParameterEmpty("community"))
                    community = Parameter["community"];

                if (!isParameterEmpty("useModeB"))
                    bool.TryParse(Parameter["useModeB"], out useModeB);

                // Any information value other than "ifcs" is treated as a tunnel request.
                if (information.Equals("ifcs"))
                {
                    Dictionary<string, string> vals = funcs.getRemoteIF(ip, community, useModeB);
                    if (vals.Count == 0)
                    {
                        rd.setError("No interfaces found!");
                    }
                    else
                    {
                        foreach (KeyValuePair<string, string> kvp in vals)
                        {
                            rd.addValue(kvp.Key, kvp.Value);
                        }
                    }
                }
                else
                {
                    Dictionary<string,VPNInformation> tunnels = funcs.getVpnTunnel(ip, community, useModeB);
                    if(tunnels.Count > 0){
                            foreach (KeyValuePair<string,VPNInformation> tunnelItem in tunnels)
                            {
                                // Each tunnel is sent under its name as "<connection
                                // state>|<active state>", for example "connected|active".
                                string vpnInfoSTring = tunnelItem.Value.vpnStatus.ToString() + "|" + tunnelItem.Value.vpnActiveState.ToString();
                            rd.addValue(tunnelItem.Key, vpnInfoSTring);
                        }
                    }
                    else
                    {
                        rd.setError("no VPN tunnels available");
                    }
                }
            }
            catch (Exception)
            {
                // Any exception lands here, including one from the interface branch, and gets this
                // single error text.
                rd.setError("Could not read VPN data via snmp!");
            }

            rd.finished();
            return rd;
        }

        /// <summary>
        /// Methtod to check if no arguments are passed
        /// </summary>
        /// <returns></returns>
        private bool no_args()
        {
            // Only ip is required; every other parameter has a default.
            return (isParameterEmpty("ip"));
        }

        /// <summary>
        /// Method to check conditions to getRemoteData methodcall.
        /// </summary>
        /// <returns></returns>
        private bool no_args_getList()
        {
            return (isParameterEmpty("ip"));
        }

        /// <summary>
        /// Gets a list of AgentConfigurations which can be used to automatically monitor devices.
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            // Proposes one configuration per SNMP discovery result whose Data contains "ZyWALL"
            // (case-sensitive). Each configuration is named after the discovery key and uses that
            // key as its ip. Errors are logged, and whatever was collected so far is returned.
            List<AgentConfiguration> retvals = new List<AgentConfiguration>();
            try
            {

                Dictionary<string, DiscoverInfo> devices = QuaneVex.Agents.Helpers.SNMPDiscover.SNMPDiscover.getDiscoverResults();
                foreach (KeyValuePair<string, DiscoverInfo> kvp in devices)
                {
                    if (kvp.Value.Data.Contains("ZyWALL"))
                    {
                        string name = "ZyWall (" + kvp.Key + ")";
                        AgentConfiguration curRet = new AgentConfiguration(this.AgentType, name, 30);
                        curRet.addSetting("ip", kvp.Key);
                        retvals.Add(curRet);
                    }

                }

            }
            catch (Exception e)
            {
                log4.Error("ZyWall isInstallable", e);
            }

            return retvals;
        }
    }
}
