/*
 * Runs an SNMP health check against one wireless device and builds both a text report (placed in
 * Result.Message) and structured ResultValue entries. getUnifyAirmaxStatus works in two stages.
 * First it makes two ping attempts, then two SNMP availability attempts, each retry 10 seconds
 * after a failure. Only if the result state is still SUCCESS does it read CPU load, memory, and
 * the signal and CCQ columns of the WLAN statistics table. A threshold breach sets FAILURE but the
 * remaining checks still run and are reported. getAccessPoints reads the same table to build an
 * SSID-to-signal map for selection lists.
 */
using QuaneVex.Agent.Common;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using log4net;
using Lextm.SharpSnmpLib;

namespace QuaneVex.Agents.UnifyAirmaxAgent
{
    public class UnifyAirmaxFuncs
    {
        /// <summary>
        /// The logger is keyed on the agent type, so messages from here appear under the agent's
        /// logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UnifyAirmaxAgent));

        private const string CPU_LOAD_5_AVERAGE = ".1.3.6.1.4.1.10002.1.1.1.4.2.1.3.2";

        private const string TOTAL_RAM_BYTES = ".1.3.6.1.4.1.10002.1.1.1.1.1.0";
        private const string FREE_RAM_BYTES = ".1.3.6.1.4.1.10002.1.1.1.1.2.0";

        /// <summary>
        /// Cells in this table are addressed by the 1-based column numbers below. Each lookup
        /// subtracts 1 because the returned Variable array is zero-based.
        /// </summary>
        private const string WLAN_STAT_TABLE = ".1.3.6.1.4.1.41112.1.4.5";
        private const int WLAN_SSID = 2;
        private const int WLAN_SIGNAL = 5;
        private const int WLAN_CCQ = 7;



        private const int SNMPVERS = 1;

        public Result getUnifyAirmaxStatus(string ip, string community, int maxCpu, int maxRAM, int statusSignalThresh, int minCCQvalue, string selectedAPsRAW, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Unify Airmax Overview");
            sb.AppendLine("---------------------------------------------");

            SNMP snmp = new SNMP(SNMPVERS);
            snmp.Timeout = 25 * 1000;

            IPAddress ipAddress = null;

            // An empty parsed list means no filter: the AP loop tests Count > 0 before checking
            // membership.
            List<string> selectedAPs = OCCRemoteListParser.parseRemoteList(selectedAPsRAW);

            try
            {
                // A caller-supplied MeasurementValues is kept, and a Percent-based one is created
                // only when none exists.
                if(result.MeasurementValues == null)
                {
                    result.MeasurementValues = new DataTypes.Agents.MeasurementValues(MeasurementUnit.Percent);
                }
                

                ipAddress = SNMP.getIPFromHostName(ip);

                // If both pings fail, only a "pingFail" value is added and the state is left
                // unchanged, so the SNMP check below still runs.
                if (!snmp.isDeviceOnline(ipAddress))
                {
                    Thread.Sleep(10 * 1000);

                    if (!snmp.isDeviceOnline(ipAddress))
                    {
                        sb.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.FAILURE));
                    }
                }

                // This check depends on the state the result already had. If the caller passed in
                // anything other than SUCCESS, the availability test and all measurements are
                // skipped.
                if(result.State == ResultState.SUCCESS)
                {
                    if(!snmp.isPossible(ip, community))
                    {
                        Thread.Sleep(10 * 1000);

                        // The second failure sets FAILURE, which gates off every measurement
                        // below.
                        if (!snmp.isPossible(ip, community))
                        {
                            sb.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(ResultState.FAILURE));
                            result.State = ResultState.FAILURE;
                        }
                    }
                }

                
            }
            catch (Exception ex)
            {
                log4.Debug("UnifyAirmax, execute init", ex);
                result.State = ResultState.FAILURE;
                sb.AppendLine("An unknown error occured during the initialisation of our Unify Airmax health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.FAILURE));
            }


            if (result.State == ResultState.SUCCESS)
            {
                try
                {
                    //CPU
                    double cpu = DoubleParser.parseDouble(snmp.getSNMPValue(ipAddress, CPU_LOAD_5_AVERAGE, community));

                    //Memory
                    double freeMemBytes = DoubleParser.parseDouble(snmp.getSNMPValue(ipAddress, FREE_RAM_BYTES, community));
                    double totalMemBytes = DoubleParser.parseDouble(snmp.getSNMPValue(ipAddress, TOTAL_RAM_BYTES, community));
                    // Worked example: with 64000 free and 256000 total, free is 25.0 percent, so
                    // used is 75.0. A total of zero would make this NaN or infinite instead of
                    // throwing.
                    double usedMemPerc = 100 - Math.Round(((freeMemBytes / totalMemBytes) * 100), 1);

                    ResultValue RvPerf = new ResultValue(ResultState.UNKNOWN);

                    // The comparison is strict, so a CPU value equal to maxCpu counts as OK.
                    if (cpu > maxCpu)
                    {
                        sb.AppendLine("--ERROR: CPU usage is " + cpu + "% (5 minute average)");
                        result.State = ResultState.FAILURE;
                        RvPerf.addValue("cpuState", ResultState.FAILURE);

                    }
                    else
                    {
                        sb.AppendLine("--OK: CPU usage is " + cpu + "% (5 minute average)");
                        RvPerf.addValue("cpuState", ResultState.SUCCESS);
                    }
                    RvPerf.addValue("cpuUsage", cpu);

                    // Both figures are divided by 1024 and rounded to one decimal before
                    // subtracting, so usedMemMB is the difference of rounded values. For example,
                    // 256000 gives 250.0.
                    double freeMemMB = Math.Round(freeMemBytes / 1024, 1);
                    double totalMemMB = Math.Round(totalMemBytes / 1024, 1);
                    double usedMemMB = totalMemMB - freeMemMB;

                    

                    if (usedMemPerc > maxRAM)
                    {
                        sb.AppendLine("--ERROR: RAM usage is " + usedMemPerc + "% ( " + usedMemMB + "/" + totalMemMB + ")");
                        result.State = ResultState.FAILURE;
                        RvPerf.addValue("ramState", ResultState.FAILURE);
                    }
                    else
                    {
                        sb.AppendLine("--OK: RAM usage is " + usedMemPerc + "% ( " + usedMemMB + "/" + totalMemMB + ")");
                        RvPerf.addValue("ramState", ResultState.SUCCESS);
                    }

                    RvPerf.addValue("totRAMmb", totalMemMB);
                    RvPerf.addValue("usedRAMmb", usedMemMB);
                    RvPerf.addValue("percRAM", usedMemPerc);
                    // The CPU and RAM figures are grouped under one "perfInfo" entry before any AP
                    // data is read.
                    result.addValue("perfInfo", RvPerf);

                    //Airmax
                    //1. Channel 
                    //2. SSID    
                    //3. BSSID 
                    //4. Mac 
                    //5. Signal Strength 
                    //6. Noise 
                    //7. CCQ                   
                    //8. Tx Power 

                    Variable[,] apWLANs = snmp.getSNMPTable(ipAddress, WLAN_STAT_TABLE, community);

                    // Each row of the returned table is one WLAN entry. The column count follows
                    // the eight fields listed above.
                    int apCount = apWLANs.GetLength(0);

                    sb.AppendLine();
                    sb.AppendLine("AP Overview");
                    sb.AppendLine("--------------------------------");

                    for (int i = 0; i < apCount; i++)
                    {
                        string name = apWLANs[i, WLAN_SSID - 1].Data.ToString();

                        // A row is kept when there is no filter or when its SSID appears in the
                        // filter list. Other rows are skipped silently.
                        if (!(selectedAPs.Count > 0 && !selectedAPs.Contains(name)))
                        {
                            ResultValue RvAP = new ResultValue(ResultState.UNKNOWN);
                            RvAP.addValue("name", name);

                            // A cell that does not parse as an integer throws into the catch
                            // below, and any remaining rows are left unchecked.
                            int CCQ = int.Parse(apWLANs[i, WLAN_CCQ - 1].Data.ToString());

                            int signal = int.Parse(apWLANs[i, WLAN_SIGNAL - 1].Data.ToString());

                            //Signal
                            if (signal < statusSignalThresh)
                            {
                                // Example: with the default -67 threshold, -70 fails and -60
                                // passes. A weak AP sets the whole result to FAILURE.
                                result.State = ResultState.FAILURE;
                                sb.AppendLine("--ERROR: Signal strength of " + name + " too weak, " + signal + " dBm");
                                RvAP.addValue("signalState", ResultState.FAILURE);
                            }
                            else
                            {
                                sb.AppendLine("--OK: Signal strength of " + name + " is " + signal + " dBm");
                                RvAP.addValue("signalState", ResultState.SUCCESS);
                            }

                            //CCQ
                            if (CCQ < minCCQvalue)
                            {
                                result.State = ResultState.FAILURE;
                                sb.AppendLine("--ERROR: CCQ too low, " + CCQ + " %");
                                RvAP.addValue("ccqState", ResultState.FAILURE);
                            }
                            else
                            {
                                sb.AppendLine("--OK: CCQ is " + CCQ + " %");
                                RvAP.addValue("ccqState", ResultState.SUCCESS);
                            }
                            RvAP.addValue("ccq", CCQ);
                            RvAP.addValue("signal", signal);

                            // Each AP is added under the same "apInfo" key, one entry per kept
                            // row.
                            result.addValue("apInfo", RvAP);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Synology Health snmp process err", ex);
                    // Any exception in the measurement stage, whether from SNMP reads, parsing or
                    // table indexing, ends up here as a generic failure.
                    result.State = ResultState.FAILURE;
                    sb.AppendLine("An unknown error occured during the execution of our Unify Airmax health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.FAILURE));
                }
            }

            // The message is assigned on every path, so earlier report lines stay even after a
            // failure.
            result.Message = sb.ToString();

            return result;
        }


        /// <summary>
        /// Errors are logged and swallowed, so callers receive whatever rows were read before the
        /// failure, possibly none.
        /// </summary>
        public Dictionary<string, string> getAccessPoints(string ip, string community)
        {
            SNMP snmp = new SNMP(SNMPVERS);
            snmp.Timeout = 25 * 1000;

            //<apName, signalStrength>
            Dictionary<string, string> retApList = new Dictionary<string, string>();

            try
            {

                IPAddress ipAddress = SNMP.getIPFromHostName(ip);

                //Airmax
                Variable[,] apWLANs = snmp.getSNMPTable(ipAddress, WLAN_STAT_TABLE, community);

                int apCount = apWLANs.GetLength(0);

                for (int i = 0; i < apCount; i++)
                {
                    string name = apWLANs[i, WLAN_SSID - 1].Data.ToString();
                    int signal = int.Parse(apWLANs[i, WLAN_SIGNAL - 1].Data.ToString());

                    // When SSIDs repeat, the first row's signal is kept and later duplicates are
                    // ignored, which avoids the exception Dictionary.Add throws on a repeated key.
                    if(!retApList.ContainsKey(name))
                    {
                        retApList.Add(name, signal.ToString());
                    }

                   

                }


            }
            catch (Exception ex)
            {
                log4.Debug("UniFi AirMax, get APs", ex);
            }

            return retApList;
            

        }

    }
}
