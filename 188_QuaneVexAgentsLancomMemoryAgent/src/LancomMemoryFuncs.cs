/*
 * Queries a device over SNMP for its total and free memory, turns them into a percentage and
 * compares that with a minimum. It writes a text report into the result's Message and structured
 * values into the result itself. The work runs in two guarded phases: first initialisation
 * (reachability ping, SNMP availability, device OID prefix), then measurement. The second phase
 * only runs while the result state is still Ok. The counter field persists across calls and
 * tolerates a run of missing-instance replies before the check is marked failed.
 */
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using System;
using System.Linq;
using System.Text;
using System.Net;
using log4net;
using QuaneVex.Agents.Helpers.Network.Lancom;

namespace QuaneVex.Agents.LancomMemoryAgent
{
    public class LancomMemoryFuncs
    {
        /// <summary>
        /// The {0} slot is filled with the device-specific prefix returned by Lancom.initDeviceOID,
        /// so these templates are only usable after initialisation succeeded.
        /// </summary>
        private string MEMORY_FREE = ".1.3.6.1.4.1.2356.{0}1.47.5.0";
        private string MEMORY_TOTAL = ".1.3.6.1.4.1.2356.{0}1.47.4.0";


        private static readonly ILog log4 = LogManager.GetLogger(typeof(LancomMemoryAgent));

        /// <summary>
        /// Counts consecutive calls where total or free memory came back as NoSuchInstance; any
        /// successful read resets it to zero.
        /// </summary>
        private int counter = 0;

        public LancomMemoryFuncs()
        {
        }

        public Result getLancomMemoryInformation(string ip, int minFeeMemory, string community, Result result)
        {
            StringBuilder output = new StringBuilder();
            output.AppendLine("Lancom Memory Overview");
            output.AppendLine("--------------------------------------");

            SNMP wrapper = null;
            IPAddress addr = null;
            string oidPrefix = string.Empty;

            try
            {
                wrapper = new SNMP(2);
                addr = SNMP.getIPFromHostName(ip);
                wrapper.Timeout = 15000;
                // Thresholds above 100 percent fall back to 10; values at or below 100, including
                // negatives, pass through unchanged.
                if (minFeeMemory > 100)
                    minFeeMemory = 10;

                result.MeasurementValues = new MeasurementValues(minFeeMemory,
                    QuaneVex.DataTypes.Enums.MeasurementUnit.Percent);

                // Each reachability test is retried once after a 10 second pause, so an
                // unreachable device can add about 20 seconds of sleep to one run; a failed ping
                // does not skip the SNMP test below.
                if (!wrapper.isDeviceOnline(addr))
                {
                    System.Threading.Thread.Sleep(10 * 1000);

                    if (!wrapper.isDeviceOnline(addr))
                    {
                        output.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Failed));
                        result.State = ResultState.Failed;
                    }
                }
                if (!wrapper.isPossible(ip, community))
                {
                    System.Threading.Thread.Sleep(10 * 1000);

                    if (!wrapper.isPossible(ip, community))
                    {
                        output.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Failed));
                        result.State = ResultState.Failed;
                    }
                }

                // The device OID prefix is looked up only when both tests left the state at Ok,
                // and that same state check gates the measurement phase.
                if (result.State == ResultState.Ok)
                {
                    oidPrefix = Lancom.initDeviceOID(addr, community);
                }
            }
            catch (Exception ex) {
                log4.Error("Lancom Memory , init snmp. ",ex);
                output.AppendLine("An unknown error occured during the initialisation of our Lancom Memory check.");
                result.State = ResultState.Failed;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
            }


            try
            {
            

            if (result.State == ResultState.Ok)
            {
                // Version information is optional: any failure while reading it is swallowed, and
                // versionInfo is simply left out.
                try
                {
                    string vers = wrapper.getSNMPValue(addr, ".1.3.6.1.4.1.2356.11.3.1.1.3.1", community);
                    ResultValue resVers = new ResultValue(ResultState.Info);
                    resVers.addValue("vers", vers);
                    result.addValue("versionInfo", resVers);
                }
                catch (Exception)
                {
                }

                string model = wrapper.getSNMPValue(addr, ".1.3.6.1.2.1.1.5.0", community);
                output.AppendLine("--Device: " + model);

                //get memory FREE
                string memTotal = wrapper.getSNMPValue(addr, string.Format(MEMORY_TOTAL, oidPrefix), community);
                string memFree = wrapper.getSNMPValue(addr, string.Format(MEMORY_FREE, oidPrefix), community);
                
                    // A missing value does not fail the check at first: with counter starting at
                    // 0, the first six consecutive misses only increment it, and the seventh
                    // (counter 6) marks the result Failed; no memInf value is added on any miss.
                    if (memTotal.Contains("NoSuchInstance") || memFree.Contains("NoSuchInstance"))
                    {
                        if (counter > 5)
                        {
                            result.State = ResultState.Failed;
                            output.AppendLine("An unknown error occured during the execution of our Lancom Memory check.");
                            result.State = ResultState.Failed;
                            result.addValue("unknownErr", new ResultValue(ResultState.Failed));
                        }
                        counter++;
                    }
                    else
                    {
                        counter = 0;
                        int tkb = int.Parse(memTotal);
                        int fkb = int.Parse(memFree);
                        log4.Debug("Memory load kb: Total: " + tkb + "; Free: " + fkb);

                        // For example, 16384 kB free of 65536 kB total gives 25.0 percent, shown
                        // as 16.0 of 64.0 MB, which passes a threshold of 10.
                        double feePerc = ((double)fkb / (double)tkb) * 100;
                        feePerc = Math.Round(feePerc, 1);
                        result.MeasurementValues.setValue("Free Memory", feePerc);
                        double fmb = Math.Round((fkb / 1024d), 1);
                        double tmb = Math.Round((tkb / 1024d), 1);

                        ResultValue resMem = null;

                        // Only a value strictly below the threshold fails, so a value equal to the
                        // minimum is still Ok.
                        if (feePerc < minFeeMemory)
                        {
                            resMem = new ResultValue(ResultState.Failed);
                            output.AppendLine("--ERROR: Free memory is " + feePerc + "% ( " + fmb + " of " + tmb + " MB )");
                            result.State = ResultState.Failed;
                        }
                        else
                        {
                            resMem = new ResultValue(ResultState.Ok);
                            output.AppendLine("--OK: Free memory is " + feePerc + "% ( " + fmb + " of " + tmb + " MB )");
                        }

                        resMem.addValue("model", model);
                        resMem.addValue("percFree", feePerc);
                        resMem.addValue("freeMB", fmb);
                        resMem.addValue("totMB", tmb);

                        result.addValue("memInf", resMem);
                    }
                }
            }
            catch(Exception ex){
                log4.Error("Lancom Memory , exec snmp. ",ex);
                output.AppendLine("An unknown error occured during the execution of our Lancom Memory check.");
                result.State = ResultState.Failed;
                result.addValue("unknownErr", new ResultValue(ResultState.Failed));
            }
            // The report is assigned last so that it includes lines written by either catch block.
            result.Message = output.ToString();
            return result;
        }
    }
}
