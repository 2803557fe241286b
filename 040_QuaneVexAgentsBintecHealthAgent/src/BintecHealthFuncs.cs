/*
 * Runs an SNMP health check against a router and reports the outcome through a Result supplied by
 * the caller. It also builds plain name-to-state lists of interfaces, IPsec tunnels and DynDNS
 * entries. getBintecHealthInformation resolves the host and confirms reachability and SNMP access.
 * It then checks device info, CPU and memory, the configured DynDNS entries, the configured
 * interfaces with optional bandwidth, and the configured VPN tunnels. Each stage catches its own
 * errors and appends to one text report. Bandwidth figures need two calls on the same instance,
 * because octet counters and the time of the last interface pass are kept in instance fields
 * between calls.
 */
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.BintecHealthAgent
{
    /// <summary>
    /// Holds the OIDs, the table column numbers and the per-instance bandwidth baseline used by the
    /// check and listing methods; one instance has to stay alive across checks for bandwidth
    /// figures to appear.
    /// </summary>
    class BintecHealthFuncs
    {
        /// <summary>
        /// Logs under the category of the agent class rather than this one, so its output is
        /// grouped with the agent's other messages.
        /// </summary>
        static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(BintecHealthAgent));

        //general
        //stable
        string UPTIME = ".1.3.6.1.2.1.1.3.0";
        /// <summary>
        /// Scalar OIDs, each read as one value with getSNMPValue; the returned strings are shown as
        /// they come, without parsing.
        /// </summary>
        string FIRMWARE = ".1.3.6.1.4.1.272.4.1.26.0";
        string SYS_DESC = ".1.3.6.1.2.1.1.1.0";

        //IPSec
        //stable
        const string IPSEC_PEER = ".1.3.6.1.4.1.272.4.26.5.1";
        /// <summary>
        /// Column numbers in the IPsec peer table; the name is read at array index IPSEC_PEER_NAME
        /// + 1, that is 4, so changing this value moves that lookup.
        /// </summary>
        const int IPSEC_PEER_INDEX = 1;
        const int IPSEC_PEER_NAME = 3;
        //unstable
        const string IPSEC_PEER_STAT = ".1.3.6.1.4.1.272.4.26.28.1";
        /// <summary>
        /// Rows in this status table are paired with peer table rows by row position, not by a
        /// shared key; operational status is read at array index IPSEC_PEER_STAT_OPSTATUS - 1, that
        /// is 19.
        /// </summary>
        const int IPSEC_PEER_STAT_INDEX = 1;
        const int IPSEC_PEER_STAT_OPSTATUS = 20;

        // Performance
        // stable
        string CPU_60_USER = ".1.3.6.1.4.1.272.4.17.4.1.1.15.1.0";
        /// <summary>
        /// The three CPU values are summed into one percentage. The two memory OIDs give used and
        /// total bytes, which must parse as int or the whole performance stage fails.
        /// </summary>
        string CPU_60_SYS = ".1.3.6.1.4.1.272.4.17.4.1.1.16.1.0";
        string CPU_60_STREAM = ".1.3.6.1.4.1.272.4.17.4.1.1.17.1.0";
        string MEMORY_TOTAL_BYTES = ".1.3.6.1.4.1.272.4.17.4.2.1.4.2.1";
        string MEMORY_USAGE_BYTES = ".1.3.6.1.4.1.272.4.17.4.2.1.5.2.1";

        //DynDns
        //stable
        string DYNDNS_TABLE = ".1.3.6.1.4.1.272.4.5.24";
        /// <summary>
        /// One-based column numbers in the DynDNS table; each is used as value - 1 to index the
        /// zero-based walk result, so DYN_HOSTNAME 21 reads index 20.
        /// </summary>
        int DYN_HOSTNAME = 21;
        int DYN_STATUS = 3;
        int DYN_LASTUPDATE = 8;

        //Interface
        //stable
        const string IF_TABLE = ".1.3.6.1.2.1.2.2";
        /// <summary>
        /// One-based interface table columns, indexed as value - 1; IF_OCTECTS_IN 10 reads index 9
        /// and IF_OCTECTS_OUT 16 reads index 15, the byte counters used for bandwidth.
        /// </summary>
        const int IF_DESC = 2;
        const int IF_TYPE = 3;
        const int IF_SPEED = 5;
        const int IF_OPSTATUS = 8;
        const int IF_OCTECTS_IN = 10;
        const int IF_OCTECTS_OUT = 16;

        /// <summary>
        /// Time at which the interface stage last finished. It is updated only when that stage runs
        /// with a non-empty interface list and reaches its end, and the bandwidth rate divides by
        /// the seconds since then.
        /// </summary>
        DateTime lastCheckIf = DateTime.MinValue;
        /// <summary>
        /// Last octet counters per interface description, kept across calls. The first sighting of
        /// an UP interface only stores a baseline; later calls compute usage from the difference
        /// and then replace it.
        /// </summary>
        Dictionary<string, BandwidthIF> lastValuesPerInterface = new Dictionary<string, BandwidthIF>();

        public BintecHealthFuncs()
        {
        }

        // get information
        public Result getBintecHealthInformation(string ip, string interfacesRaw, string dynDnsIfcRaw, string vpnTunnelsRaw, string community, bool checkBandwidth, double maxBandwidth, Result result)
        {
            // Each call creates its own SNMP wrapper, so only the instance fields carry state over
            // between checks.
            SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(1);
            snmp.Timeout = 25000;
            IPAddress addr = null;
            // The caller may pass a result without measurement values; a Percent container is then
            // created so the CPU and memory figures have a place to go, and an existing container
            // is reused as is.
            if (result.MeasurementValues is null)
            {
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);
            }

            // Every stage appends to this one report, which becomes result.Message at the end even
            // when an early stage fails.
            StringBuilder strBld = new StringBuilder();
            strBld.AppendLine("Bintec Health");
            strBld.AppendLine("------------------------------------");
            try
            {
                //init funcs
                //is device online?
                addr = SNMP.getIPFromHostName(ip);
                // A failed reachability test gets one retry after a 10 second pause; only two
                // failures in a row mark the result as error, which then skips every later stage.
                if (!snmp.isDeviceOnline(addr))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(addr))
                    {
                        strBld.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                        
                }
                // This stage and each later one run only while result.State is Ok, so a result
                // passed in with any other state skips straight to the message.
                if (result.State == ResultState.Ok)
                {
                    // snmp v2 possible
                    if (!snmp.isPossible(ip, community))
                    {
                        // Same retry pattern for SNMP access: a 10 second wait, then a second
                        // probe with the same community before giving up.
                        System.Threading.Thread.Sleep(10000);
                        if (!snmp.isPossible(ip, community))
                        {
                            strBld.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(ResultState.Error));
                            result.State = ResultState.Error;
                        }
                        
                    }
                }
            }
            catch (Exception e)
            {
                // Failures such as an unresolvable host name land here; the state is set to error,
                // so no checks run and only the report text is returned.
                log4.Error("Bintec Health, init funcs", e);
                result.State = ResultState.Error;
                strBld.AppendLine("An unknown error occured during the initialisation of our Bintec Health check.");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            if (result.State == ResultState.Ok)
            {
                //DeviceInfo
                string deviceName = "unknown";
                string uptime = string.Empty;
                string firmware = string.Empty;
                // Device info is collected on a best-effort basis: a failing read leaves the
                // defaults, so the name shows "unknown", uptime and firmware are left out, and
                // result.State is not changed.
                ResultValue devInfo = new ResultValue(ResultState.Unknown);
                try
                {
                    // The reads run in order and the first exception stops the rest, so an uptime
                    // failure also leaves firmware empty.
                    deviceName = snmp.getSNMPValue(addr, SYS_DESC, community);
                    uptime = snmp.getSNMPValue(addr, UPTIME, community);
                    firmware = snmp.getSNMPValue(addr, FIRMWARE, community);


                }
                catch (Exception e)
                {
                    log4.Error("Bintec Device Info Error: ",e);
                }
                devInfo.addValue("name", deviceName);
                strBld.AppendLine("--Name: " + deviceName);
                if (!string.IsNullOrEmpty(uptime))
                {
                    devInfo.addValue("uptime", uptime);
                    strBld.AppendLine("--Uptime: " + uptime);
                }
                if (!string.IsNullOrEmpty(firmware))
                {
                    devInfo.addValue("firmware", firmware);
                    strBld.AppendLine("--Firmware: " + firmware);
                }
                result.addValue("devInfo", devInfo);

                // Performance + HealthState
                strBld.AppendLine();
                strBld.AppendLine("Performance Overview");
                strBld.AppendLine("------------------------------------");
                try
                {
                    // perfInf is added to result only if every read and parse in this block
                    // succeeds; otherwise the catch adds perfErr instead, though CPU Usage may
                    // already be stored in the measurement values.
                    ResultValue perfInf = new ResultValue(ResultState.Unknown);
                    string rawCPUUser = snmp.getSNMPValue(addr, CPU_60_USER, community);
                    string rawCPUSys = snmp.getSNMPValue(addr, CPU_60_SYS, community);
                    string rawCPUStream = snmp.getSNMPValue(addr, CPU_60_STREAM, community);
                    int cpuUsage = 0;
                    log4.Debug("rawCPUUser:   " + rawCPUUser);
                    log4.Debug("rawCPUSys:    " + rawCPUSys);
                    log4.Debug("rawCPUStream: " + rawCPUStream);

                    try
                    {
                        // The three values are summed, e.g. 20 + 15 + 60 gives 95; if any of them
                        // fails to parse, the whole sum is reset to 0 rather than keeping the
                        // parts already added.
                        cpuUsage += int.Parse(rawCPUUser);
                        cpuUsage += int.Parse(rawCPUSys);
                        cpuUsage += int.Parse(rawCPUStream);
                    }
                    catch (Exception e)
                    {
                        cpuUsage = 0;
                        log4.Debug("Error while converting cpuUsage: ", e);
                    }

                    result.MeasurementValues.setValue("CPU Usage", cpuUsage);
                    perfInf.addValue("cpuUsage", cpuUsage);

                    // Unlike the CPU values, a memory value that does not parse as int throws to
                    // the outer catch and ends the performance stage with perfErr.
                    int memBtsUsage = int.Parse(snmp.getSNMPValue(addr, MEMORY_USAGE_BYTES, community));
                    int memBtsTotal = int.Parse(snmp.getSNMPValue(addr, MEMORY_TOTAL_BYTES, community));
                    // The ratio is scaled to a percentage and then rounded to one decimal, e.g.
                    // 60 MB of 128 MB gives 46.875, then 46.9.
                    double memPercUsage = Math.Round((double)((double)memBtsUsage / (double)memBtsTotal) * 100, 1);
                    result.MeasurementValues.setValue("Memory Usage", memPercUsage);
                    perfInf.addValue("memUsage", memPercUsage);

                    // Only a value above 90 counts as an error: 95 is an error, 90 is OK.
                    if (cpuUsage > 90)
                    {
                        result.State = ResultState.Error;
                        strBld.AppendLine("--ERROR: CPU Usage is " + cpuUsage.ToString() + " %");
                        perfInf.addValue("cpuState", ResultState.Error);
                    }
                    else
                    {
                        strBld.AppendLine("--OK: CPU Usage is " + cpuUsage.ToString() + " %");
                        perfInf.addValue("cpuState", ResultState.Ok);
                    }

                    // These megabyte figures are used only in the report text; they are not stored
                    // in perfInf.
                    double memInMb = Math.Round((double)(memBtsUsage / 1024 / 1024), 1);
                    double totalInMb = Math.Round((double)(memBtsTotal / 1024 / 1024), 1);
                    // Same strict threshold as CPU, applied to the rounded percentage, so 90.04
                    // rounds to 90.0 and stays OK.
                    if (memPercUsage > 90)
                    {
                        result.State = ResultState.Error;
                        strBld.AppendLine("--ERROR: Memory Usage is " + memPercUsage.ToString() + " %, " + memInMb.ToString() + " / " + totalInMb.ToString() + " MB");
                        perfInf.addValue("memState", ResultState.Error);
                    }
                    else
                    {
                        strBld.AppendLine("--OK: Memory Usage is " + memPercUsage.ToString() + " %, " + memInMb.ToString() + " / " + totalInMb.ToString() + " MB");
                        perfInf.addValue("memState", ResultState.Ok);
                    }
                    result.addValue("perfInfo", perfInf);
                }
                catch (Exception e)
                {
                    log4.Error("Bintec Performance Error", e);
                    strBld.AppendLine("--ERROR: No performance values available");
                    result.State = ResultState.Error;
                    result.addValue("perfErr", new ResultValue(ResultState.Error));
                }

                // DynDNS
                // check interfaces and status if it is up, else status err and alert
                try
                {
                    // The DynDNS stage runs only when the caller supplied at least one entry; an
                    // empty parsed list skips it without touching the state.
                    List<string> dynDnsLs = OCCRemoteListParser.parseRemoteList(dynDnsIfcRaw);
                    if (dynDnsLs.Count != 0)
                    {
                        strBld.AppendLine();
                        strBld.AppendLine("DynDNS Interfaces Overview");
                        strBld.AppendLine("------------------------------------");


                        // The walk result holds one row per entry; lines is recomputed after the
                        // possible second walk below.
                        Variable[,] result_table = snmp.getSnmpTableViaWalk(addr, DYNDNS_TABLE, community, 2, 23);
                        int lines = result_table.GetLength(0);
                        List<string> ifcFound = new List<string>();

                        //test endable/dissable
                        try
                        {
                            // Probing row 0 at the hostname column decides which walk to use. If
                            // that cell cannot be read, including when the table has no rows, the
                            // table is walked again with 3 instead of 2 as the fourth argument.
                            string testRow = result_table[0, DYN_HOSTNAME - 1].Data.ToString();
                            log4.Debug("no exception " + testRow);
                        }
                        catch (Exception ex)
                        {
                            result_table = snmp.getSnmpTableViaWalk(addr, DYNDNS_TABLE, community, 3, 23);
                            log4.Debug("exception", ex);
                        }
                        lines = result_table.GetLength(0);
                        List<ResultValue> foundInterfacesRV = new List<ResultValue>();
                        // Counts matched entries whose state is anything but failed; this count is
                        // compared with the number of matched entries to set the overall DynDNS
                        // verdict.
                        int interfacesUp = 0;


                        for (int i = 0; i < lines; i++)
                        {
                            string name = string.Empty;
                            try
                            {
                                // Rows whose hostname cell cannot be read are skipped entirely and
                                // do not count as found, so a configured name on such a row is
                                // later reported missing.
                                name = result_table[i, DYN_HOSTNAME - 1].Data.ToString();
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("exception ex not remote ",ex);
                                continue;
                            }

                            // The status must parse as int, or the whole stage ends in the catch
                            // with dynDNSErr; values outside the enum still cast and print as the
                            // bare number.
                            DynDnsState state = (DynDnsState)int.Parse(result_table[i, DYN_STATUS - 1].Data.ToString());
                            string lastUpdateStr = result_table[i, DYN_LASTUPDATE - 1].Data.ToString();
                            // Every readable row is recorded as found, whether or not it was
                            // configured, so the missing check below looks only at configured
                            // names.
                            ifcFound.Add(name);
                            if (dynDnsLs.Contains(name))
                            {
                                DateTime lastUpdate = DateTime.MinValue;
                                try
                                {
                                    // A last update of "0", or text that DateTime.Parse rejects,
                                    // leaves MinValue, which means no update time is shown or
                                    // stored.
                                    if (lastUpdateStr != "0")
                                    {
                                        lastUpdate = DateTime.Parse(lastUpdateStr);
                                    }

                                }
                                catch (Exception)
                                {
                                }
                                ResultValue dynValue = null;
                                // Only failed counts as an error; update, updating, checking,
                                // upToDate and any unknown value all count as up.
                                if (state != DynDnsState.failed)
                                {
                                    dynValue = new ResultValue(ResultState.Ok);
                                    strBld.AppendLine("--OK: " + name + " has state " + state.ToString());
                                    interfacesUp++;
                                }
                                else
                                {
                                    dynValue = new ResultValue(ResultState.Error);
                                    strBld.AppendLine("--ERROR: " + name + " has state " + state.ToString());
                                    result.State = ResultState.Error;
                                }
                                dynValue.addValue("hostname", name);
                                dynValue.addValue("dynDnsState", state.ToString());
                                if (lastUpdate != DateTime.MinValue)
                                {
                                    strBld.AppendLine("------Info: Last update at " + lastUpdate.ToString());
                                    dynValue.addValue("lastUpdate", lastUpdate);
                                }
                                foundInterfacesRV.Add(dynValue);
                            }


                        }

                        // missing interfaces
                        List<ResultValue> missingInterfacesOO = new List<ResultValue>();
                        // Configured names never seen in the table each become an error item under
                        // missDynDNS, and a single missing name makes the whole result an error.
                        foreach (string ifc in dynDnsLs)
                        {
                            if (!ifcFound.Contains(ifc))
                            {
                                ResultValue miss = new ResultValue(ResultState.Error);
                                miss.addValue("name", ifc);
                                missingInterfacesOO.Add(miss);
                            }
                        }
                        if (missingInterfacesOO.Count > 0)
                        {
                            ResultValue missingOOVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                            missingInterfacesOO.ForEach(item =>
                            {
                                missingOOVal.addValue("item", item);
                            });
                            result.addValue("missDynDNS", missingOOVal);
                        }
                        // The summary is Ok only when every matched entry was up; for example, 3
                        // matched with 2 up gives Error with succCnt 2. With no matches at all,
                        // dynDNSErr is reported instead.
                        if (foundInterfacesRV.Count > 0)
                        {
                            ResultValue dynOOValue = null;
                            if (foundInterfacesRV.Count == interfacesUp)
                            {
                                dynOOValue = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                dynOOValue = new ResultValue(ResultState.Error);
                            }
                            foundInterfacesRV.ForEach(items =>
                            {
                                dynOOValue.addValue("items", items);
                            });
                            dynOOValue.addValue("succCnt", interfacesUp);
                            result.addValue("dynDnsInfo", dynOOValue);
                        }
                        else
                        {
                            strBld.AppendLine("--ERROR: No DynDNS interfaces available");
                            result.State = ResultState.Error;
                            result.addValue("dynDNSErr", new ResultValue(ResultState.Error));
                        }
                        
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Bintec DynDNS Error: ", e);
                    strBld.AppendLine("--ERROR: No DynDNS interfaces available");
                    result.State = ResultState.Error;
                    result.addValue("dynDNSErr", new ResultValue(ResultState.Error));
                }


                //interface check health
                try
                {
                    // Runs only for a non-empty configured interface list; lastCheckIf is updated
                    // only on this path.
                    List<string> interfaces = OCCRemoteListParser.parseRemoteList(interfacesRaw);
                    if (interfaces.Count != 0)
                    {
                        strBld.AppendLine();
                        strBld.AppendLine("Interfaces Overview");
                        strBld.AppendLine("------------------------------------");


                        Variable[,] result_table = null;
                        try
                        {
                            // The table read is retried once: after a failure the code waits 10
                            // seconds and falls back to a walk, and a failure there goes to the
                            // stage's catch.
                            result_table = snmp.getSNMPTable(addr, IF_TABLE, community);
                        }
                        catch (Exception)
                        {
                            System.Threading.Thread.Sleep(10000);
                            result_table = snmp.getSnmpTableViaWalk(addr, IF_TABLE, community, 1, 22);
                        }
                        
                        int lines = result_table.GetLength(0);
                        List<ResultValue> ifcInfo = new List<ResultValue>();
                        int interfacesUp = 0;
                        // Every row must have a parsable type and a readable description, or the
                        // exception ends the whole interface stage; apart from that, rows not in
                        // the list are ignored.
                        for (int i = 0; i < lines; i++)
                        {
                            bool allOk = true;
                            int type = int.Parse(result_table[i, IF_TYPE - 1].Data.ToString());
                            string intName = result_table[i, IF_DESC - 1].Data.ToString();
                            // Matching is by exact description text, so the configured names must
                            // equal the table's description strings.
                            if (interfaces.Contains(intName))
                            {
                                OperState ifstate = (OperState)int.Parse(result_table[i, IF_OPSTATUS - 1].Data.ToString());
                                ResultValue ifc = new ResultValue(ResultState.Unknown);
                                strBld.AppendLine("--" + intName + ": ");
                                // UP and DORMANT both count as healthy, but only UP goes on to the
                                // bandwidth check, so dormant interfaces never get or update a
                                // baseline.
                                if (ifstate == OperState.UP || ifstate == OperState.DORMANT)
                                {
                                    if (ifstate == OperState.DORMANT)
                                    {
                                        ifc.addValue("ifcState", ResultState.Ok);
                                        strBld.AppendLine("------OK: Operational state is " + ifstate.ToString());
                                        ifc.addValue("desc", intName);
                                        ifc.addValue("operState", ifstate.ToString());
                                    }
                                    else
                                    {
                                        ifc.addValue("ifcState", ResultState.Ok);
                                        strBld.AppendLine("------OK: Operational state is " + ifstate.ToString());
                                        ifc.addValue("desc", intName);
                                        ifc.addValue("operState", ifstate.ToString());

                                        if (checkBandwidth)
                                        {

                                            // The first time an UP interface is seen with
                                            // bandwidth checking on, its counters are stored and
                                            // no usage is reported; the percentage appears from
                                            // the next call on the same instance.
                                            if (!lastValuesPerInterface.ContainsKey(intName))
                                            {

                                                long valIn = long.Parse(result_table[i, IF_OCTECTS_IN - 1].Data.ToString());
                                                long valOut = long.Parse(result_table[i, IF_OCTECTS_OUT - 1].Data.ToString());

                                                BandwidthIF bandValIF = new BandwidthIF();
                                                bandValIF.inBand = valIn;
                                                bandValIF.outBand = valOut;

                                                lastValuesPerInterface.Add(intName, bandValIF);
                                                strBld.AppendLine("------Info: Bandwitdth monitoring started!");


                                            }
                                            else
                                            {

                                                long valIn = long.Parse(result_table[i, IF_OCTECTS_IN - 1].Data.ToString());
                                                long valOut = long.Parse(result_table[i, IF_OCTECTS_OUT - 1].Data.ToString());

                                                BandwidthIF bandValIF = lastValuesPerInterface[intName];
                                                // If either counter went down since the baseline,
                                                // for example after a counter reset, no usage is
                                                // computed this time, but the new values still
                                                // replace the baseline below.
                                                if (valIn >= bandValIF.inBand && valOut >= bandValIF.outBand)
                                                {

                                                    long diffIn = valIn - bandValIF.inBand;
                                                    long diffOut = valOut - bandValIF.outBand;

                                                    // A reported speed of 0 becomes 1, so the divisor of
                                                    // the rate below is not zero.
                                                    int speed = int.Parse(result_table[i, IF_SPEED - 1].Data.ToString());
                                                    if (speed == 0)
                                                    {
                                                        speed = 1;
                                                    }

                                                    // The elapsed time since the previous completed
                                                    // interface pass, in seconds.
                                                    double diffTime = (DateTime.Now - lastCheckIf).TotalSeconds;

                                                    log4.Debug("CurrentIFC: " + intName + ", lastIN: " + bandValIF.inBand + ",newIN: " + valIn + ",lastOut:" + bandValIF.outBand + ",newOut:" + valOut + ", speed: " + speed + ", Last Date: " + lastCheckIf.ToString() + ",DiffMins: " + diffTime);

                                                    // The total octet delta in both directions, times 8,
                                                    // over 1048576; for example, 131072 octets in total
                                                    // gives 1.0.
                                                    double mbUsed = (double)(diffIn + diffOut) * (double)(8.0 / 1048576);
                                                    mbUsed = Math.Round(mbUsed, 1);

                                                    // The percentage uses the inbound delta only: bits
                                                    // times 100 over seconds times speed. For example,
                                                    // 75,000,000 octets in over 60 seconds at speed
                                                    // 100,000,000 gives 75e6 * 8 * 100 / (60 * 1e8) =
                                                    // 10.0.
                                                    double percUsage = ((diffIn * 8 * 100) / (diffTime * speed));
                                                    percUsage = Math.Round(percUsage, 1);

                                                    // maxBandwidth is compared with the rounded
                                                    // percentage and must be exceeded, not just reached,
                                                    // to mark the interface and the result as error.
                                                    if (percUsage > maxBandwidth)
                                                    {
                                                        strBld.AppendLine("------ERROR: Bandwidth usage is " + percUsage.ToString() + " %");
                                                        ifc.addValue("bwdthState", ResultState.Error);
                                                        result.State = ResultState.Error;
                                                        allOk = false;
                                                    }
                                                    else
                                                    {
                                                        ifc.addValue("bwdthState", ResultState.Ok);
                                                        strBld.AppendLine("------OK: Bandwidth usage is " + percUsage.ToString() + " %");
                                                    }

                                                    strBld.AppendLine("------Info: Traffic was " + mbUsed.ToString() + "MB");
                                                    ifc.addValue("bdwthStateStr", percUsage);
                                                    ifc.addValue("trafficInMB", mbUsed);

                                                }

                                                // The baseline is replaced on every call for an UP
                                                // interface, whether or not usage was computed.
                                                bandValIF.inBand = valIn;
                                                bandValIF.outBand = valOut;
                                                lastValuesPerInterface[intName] = bandValIF;
                                            }

                                        }


                                    }


                                }
                                else
                                {
                                    // DOWN, TESTING, UNKNOWN, NOT_PRESENT, LOWER_LAYER_DOWN and
                                    // any other value mark both the interface and the result as
                                    // error.
                                    ifc.addValue("ifcState", ResultState.Error);
                                    strBld.AppendLine("------ERROR: Operational state is " + ifstate.ToString());
                                    result.State = ResultState.Error;
                                    allOk = false;

                                }

                                // An interface counts as up only if its state was healthy and,
                                // when measured, its bandwidth stayed within maxBandwidth.
                                if (allOk)
                                {
                                    interfacesUp++;
                                }

                                ifcInfo.Add(ifc);

                            }



                        }


                        // The summary is Ok only when all matched interfaces counted as up. With
                        // no matched interfaces nothing is added, unlike the DynDNS stage, which
                        // reports an error in that case.
                        if (ifcInfo.Count > 0)
                        {
                            ResultValue ifcOOVal = null;
                            if (ifcInfo.Count == interfacesUp)
                            {
                                ifcOOVal = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                ifcOOVal = new ResultValue(ResultState.Error);
                            }
                            ifcOOVal.addValue("succCnt", interfacesUp);
                            ifcInfo.ForEach(items =>
                            {
                                ifcOOVal.addValue("items", items);
                            });
                            result.addValue("ifcInf", ifcOOVal);
                        }

                        // Set after all rows are handled, so the next call's elapsed time runs
                        // from the end of this pass; an exception earlier in the stage leaves the
                        // old time in place.
                        lastCheckIf = DateTime.Now;
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Bintec interface Error: ", e);
                    strBld.AppendLine("--ERROR: No interfaces available");
                    result.State = ResultState.Error;
                    result.addValue("ifcErr", new ResultValue(ResultState.Error));
                }

                // tunnels
                try
                {
                    // Runs only for a non-empty configured tunnel list; names are matched against
                    // the peer table's name column.
                    List<string> tunnels = OCCRemoteListParser.parseRemoteList(vpnTunnelsRaw);
                    if (tunnels.Count > 0)
                    {
                        // Both maps are keyed by row position, so a tunnel's state is taken from
                        // the same row number in the status table as its name in the peer table.
                        Dictionary<int, string> tunnelIndections = new Dictionary<int, string>();
                        Dictionary<int, OperState> tunnelState = new Dictionary<int, OperState>();
                        strBld.AppendLine();
                        strBld.AppendLine("VPN Tunnels Overview");
                        strBld.AppendLine("------------------------------------");
                        // This uses the resolved addr, so ip may be a hostname or a literal
                        // address.
                        Variable[,] result_table = snmp.getSnmpTableViaWalk(addr, IPSEC_PEER, community, 2, 86);
                        int rows = result_table.GetLength(0);
                        int colms = result_table.GetLength(1);

                        // The inner loop only serves to reach one column; cells that throw are
                        // skipped, so a row without a readable name gets no entry.
                        for (int i = 0; i < rows; i++)
                        {
                            for (int j = 0; j < colms; j++)
                            {
                                try
                                {
                                    if (j == IPSEC_PEER_NAME + 1)
                                    {
                                        string name = result_table[i, j].Data.ToString();
                                        tunnelIndections.Add(i, name);
                                        break;
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }

                        // A second walk for the operational status; a row whose cell does not
                        // parse as int gets no state entry.
                        result_table = snmp.getSnmpTableViaWalk(addr, IPSEC_PEER_STAT, community, 2, 47);
                        rows = result_table.GetLength(0);
                        colms = result_table.GetLength(1);

                        for (int i = 0; i < rows; i++)
                        {
                            for (int j = 0; j < colms; j++)
                            {
                                try
                                {
                                    if (j == IPSEC_PEER_STAT_OPSTATUS - 1)
                                    {
                                        OperState stat = (OperState)int.Parse(result_table[i, j].Data.ToString());
                                        tunnelState.Add(i, stat);
                                        break;
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }

                        List<ResultValue> vpnInf = new List<ResultValue>();
                        int tunnelUp = 0;
                        // Every configured name is compared with every peer name, so a name that
                        // appears on two rows yields two items, while a configured name that is
                        // not found adds nothing and raises no error.
                        foreach (string tun in tunnels)
                        {

                            foreach (KeyValuePair<int, string> val in tunnelIndections)
                            {
                                if (val.Value == tun)
                                {
                                    // If the matching row has no state entry, this lookup throws
                                    // and the whole tunnel stage ends with vpnErr.
                                    OperState stat = tunnelState[val.Key];

                                    ResultValue intInf = null;
                                    // Only UP is healthy here; DORMANT, which passes for
                                    // interfaces, marks the tunnel and the result as error.
                                    if (stat != OperState.UP)
                                    {
                                        intInf = new ResultValue(ResultState.Error);
                                        result.State = ResultState.Error;
                                        strBld.AppendLine("--ERROR: Tunnel " + tun + " state: " + stat.ToString());
                                    }
                                    else
                                    {
                                        strBld.AppendLine("--OK: Tunnel " + tun + " state: " + stat.ToString());
                                        intInf = new ResultValue(ResultState.Ok);
                                        tunnelUp++;
                                    }
                                    intInf.addValue("name", tun);
                                    intInf.addValue("stateStr", stat.ToString());
                                    vpnInf.Add(intInf);
                                }
                            }


                        }

                        // Same summary rule as for interfaces: Ok only when all found tunnels are
                        // up, and nothing is added when none matched.
                        if (vpnInf.Count > 0)
                        {
                            ResultValue vpnOOVal = null;
                            if (vpnInf.Count == tunnelUp)
                            {
                                vpnOOVal = new ResultValue(ResultState.Ok);
                            }
                            else
                            {
                                vpnOOVal = new ResultValue(ResultState.Error);
                            }
                            vpnOOVal.addValue("succCnt", tunnelUp);
                            vpnInf.ForEach(items =>
                            {
                                vpnOOVal.addValue("items", items);
                            });
                            result.addValue("vpnInf", vpnOOVal);
                        }
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Bintec vpn tunnel Error: ", e);
                    strBld.AppendLine("--ERROR: No vpn tunnels available");
                    result.State = ResultState.Error;
                    result.addValue("vpnErr", new ResultValue(ResultState.Error));
                }

            }

            // The message is set even when the initial checks failed, so callers get the report
            // text whenever the method returns.
            result.Message = strBld.ToString();
            return result;
        }

        //dynagent & webapp gui methods
        public Dictionary<string, string> getInterfaces(string ip, int typeChosen, string community)
        {
            // Lists names with their current state as text: the 131 branch reads the IPsec peer
            // and status tables, and any other typeChosen reads the interface table.
            SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(1);
            // A smaller timeout value than the 25000 used by the health check and the DynDNS
            // listing.
            snmp.Timeout = 10000;
            // The address is resolved, so ip may be a hostname or a literal address.
            IPAddress addr = SNMP.getIPFromHostName(ip);
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            if (typeChosen == 131)
            {
                try
                {
                    Dictionary<int, string> tunnelIndections = new Dictionary<int, string>();
                    Dictionary<int, string> tunnelState = new Dictionary<int, string>();
                    // Rows are paired by position, the same way as in the health check's tunnel
                    // stage.
                    Variable[,] result_table = snmp.getSnmpTableViaWalk(addr, IPSEC_PEER, community, 2, 86);
                    int rows = result_table.GetLength(0);
                    int colms = result_table.GetLength(1);

                    for (int i = 0; i < rows; i++)
                    {
                        for (int j = 0; j < colms; j++)
                        {
                            try
                            {
                                if (j == IPSEC_PEER_NAME + 1)
                                {
                                    string name = result_table[i, j].Data.ToString();
                                    tunnelIndections.Add(i, name);
                                    break;
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }

                    result_table = snmp.getSnmpTableViaWalk(addr, IPSEC_PEER_STAT, community, 2, 47);
                    rows = result_table.GetLength(0);
                    colms = result_table.GetLength(1);

                    for (int i = 0; i < rows; i++)
                    {
                        for (int j = 0; j < colms; j++)
                        {
                            try
                            {
                                if (j == IPSEC_PEER_STAT_OPSTATUS - 1)
                                {
                                    OperState stat = (OperState)int.Parse(result_table[i, j].Data.ToString());
                                    tunnelState.Add(i, stat.ToString());
                                    break;
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }


                    // A name without a state for its row, or a name that repeats, throws on lookup
                    // or Add; each such name is logged and skipped rather than failing the whole
                    // list.
                    foreach (KeyValuePair<int, string> val in tunnelIndections)
                    {
                        try
                        {
                            retVal.Add(val.Value, tunnelState[val.Key]);
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("exception occured at adding interfaces",ex);
                        }


                    }

                }
                catch (Exception e)
                {
                    log4.Error("BintecHealth vpn", e);
                    // Any other failure, such as a failed walk, is logged and replaced by a
                    // generic exception, so callers see only this message, not the original cause.
                    throw new Exception("Interfaces could not be obtained");
                }
            }
            else
            {
                try
                {
                    // Unlike the health check, there is no retry or walk fallback here; a failed
                    // table read reaches the caller as the generic exception.
                    Variable[,] result_table = snmp.getSNMPTable(addr, IF_TABLE, community);
                    int lines = result_table.GetLength(0);
                    for (int i = 0; i < lines; i++)
                    {
                        int type = int.Parse(result_table[i, IF_TYPE - 1].Data.ToString());
                        string intName = result_table[i, IF_DESC - 1].Data.ToString();

                        OperState ifstate = (OperState)int.Parse(result_table[i, IF_OPSTATUS - 1].Data.ToString());
                        // Every row is listed regardless of type; a repeated description makes Add
                        // throw, which ends the listing with the generic exception.
                        retVal.Add(intName, ifstate.ToString());
                    }
                }
                catch (Exception e)
                {
                    log4.Error("BintecHealth getInterfaces", e);
                    throw new Exception("Interfaces could not be obtained");
                }
            }

            return retVal;
        }

        // dyn
        public Dictionary<string, string> getDynDNS(string ip, string community)
        {
            // Returns hostname to DynDNS state text for every readable row. There is no try around
            // the walks, so a failed walk or a status that does not parse reaches the caller
            // unchanged.
            SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(1);
            snmp.Timeout = 25000;
            IPAddress addr = null;
            addr = SNMP.getIPFromHostName(ip);

            Dictionary<string, string> retVal = new Dictionary<string, string>();

            Variable[,] result_table = snmp.getSnmpTableViaWalk(addr, DYNDNS_TABLE, community, 2, 23);
            int lines = result_table.GetLength(0);
            log4.Debug("before try");
            try
            {
                // Same probe as in the health check: if row 0's hostname cell cannot be read, the
                // walk is repeated with 3 instead of 2.
                string testRow = result_table[0, DYN_HOSTNAME - 1].Data.ToString();

            }
            catch (Exception)
            {
                result_table = snmp.getSnmpTableViaWalk(addr, DYNDNS_TABLE, community, 3, 23);
            }
            lines = result_table.GetLength(0);
            

            for (int i = 0; i < lines; i++)
            {
                string name = string.Empty;
                try
                {
                    name = result_table[i, DYN_HOSTNAME-1].Data.ToString();
                }
                catch (Exception ex)
                {
                    log4.Debug("remote ex ", ex);
                    
                    continue;
                } 
                
                DynDnsState state = (DynDnsState)int.Parse(result_table[i, DYN_STATUS - 1].Data.ToString());
                
                log4.Debug("after try" + name + " " + state.ToString());

               
                // A hostname that appears on two rows makes Add throw, and that exception is not
                // caught here.
                retVal.Add(name, state.ToString());

            }

            return retVal;


        }
    }

    /// <summary>
    /// Values cast directly from the operational status columns, following the standard interface
    /// operational status codes; a number outside 1 to 7 still casts and prints as the bare number.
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
    /// Cast from the DynDNS status column; the health check treats only failed as an error.
    /// </summary>
    enum DynDnsState
    {
        failed = 1,
        update = 2,
        updating = 3,
        checking = 4,
        upToDate = 5
    }

    /// <summary>
    /// Mutable pair of the last seen octet counters for one interface, stored per description in
    /// lastValuesPerInterface.
    /// </summary>
    class BandwidthIF
    {
        public long outBand;
        public long inBand;

        public BandwidthIF()
        {
        }
    }
}
