/*
 * Reads a Cisco router's CPU load over SNMP and folds it into the Result passed in by the caller.
 * getHealth tries a fixed chain of OIDs, moving to the next one whenever the read or its integer
 * parse throws. It ends with either one load value or a list of per-index values. Each value is
 * compared with the caller's maximum and recorded both as a measurement and as an item under
 * "cpuInfo"; any value above the maximum sets the result state to Unknown. The text report built
 * along the way becomes result.Message, even when an exception ends the check early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.Agent.Common;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.CiscoRouterCpuAgent
{
    using System.Net;

    /// <summary>
    /// Holds no instance state, so one instance can serve repeated getHealth calls.
    /// </summary>
    public class CiscoRouterFuncs
    {
        /// <summary>
        /// represents log4net. Using for logging
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(CiscoRouterCpuAgent));
        /// <summary>
        /// These constants are used only as OIDs; the table OIDs get a "." plus index appended
        /// before they are queried.
        /// </summary>
        private const string CISCO_SINGLE_OID_1203 = ".1.3.6.1.4.1.9.2.1.58.0";
        private const string CISCO_SINGLE_OID_1203L = ".1.3.6.1.4.1.9.9.109.1.1.1.1.5";
        private const string CISCO_SINGLE_OID_12035 = ".1.3.6.1.4.1.9.9.109.1.1.1.1.8";

        private const string CISCO_ANOTHER_OID = ".1.3.6.1.4.1.9.6.1.101.1.9.0";
        private const string CISCO_CAT_OID = ".1.3.6.1.4.1.9.2.1.56.0";

        /// <summary>
        /// checks the CPU load of a Cisco router via SNMP.
        /// </summary>
        /// <param name="ip">IP of the router</param>
        /// <param name="maxCPU">maximum allowed CPU load</param>
        /// <param name="community">SNMP community</param>
        /// <param name="result">referencing QuaneVex agents result</param>
        /// <returns>A QuaneVex Agent result</returns>
        public Result getHealth(string ip, string maxCPU, string community, Result result)
        {
            // The header lines stay in the message even when no reading succeeds or the outer
            // catch runs.
            StringBuilder sbResult = new StringBuilder(); // for every message, which should be generated at the end
            sbResult.AppendLine("Cisco Router CPU Overview");
            sbResult.AppendLine("----------------------------------------------------");

            try
            {
                // A malformed ip or maxCPU throws here and lands in the outer catch, so no SNMP
                // query is made.
                IPAddress address = IPAddress.Parse(ip);
                int maxCpu = int.Parse(maxCPU);
                SNMP snmp = new SNMP();

                // 777 marks "no single reading yet"; the later checks treat cpuLoad != 777 as "a
                // single value was read".
                int cpuLoad = 777;

                // Filled only by the table scans, one entry per index that answered with an
                // integer.
                List<int> multiResults = new List<int>();

                try
                {
                    // The first probe; each nested catch below tries the next OID only when every
                    // earlier one threw.
                    cpuLoad = int.Parse(snmp.getSNMPValue(address, CISCO_ANOTHER_OID, community));
                }
                catch(Exception)
                {
                    try
                    {
                        cpuLoad = int.Parse(snmp.getSNMPValue(address, CISCO_CAT_OID, community));
                    }
                    catch (Exception)
                    {
                        try
                        {
                            cpuLoad = int.Parse(snmp.getSNMPValue(address, CISCO_SINGLE_OID_1203, community));
                        }
                        catch
                        {
                           
                            try
                            {
                                // Reads index 1 of the first table as a single value before
                                // scanning the whole table.
                                cpuLoad = int.Parse(snmp.getSNMPValue(address, CISCO_SINGLE_OID_1203L + ".1", community));
                            }
                            catch
                            {
                                
                                // Indexes 1 to 9 are probed, and any that fail are skipped.
                                // cpuLoad keeps 777, so the values are reported per processor.
                                for (int i = 1; i < 10; i++)
                                {
                                    try
                                    {
                                        multiResults.Add(int.Parse(snmp.getSNMPValue(address, CISCO_SINGLE_OID_1203L + "." + i.ToString(), community)));
                                    }
                                    catch
                                    {

                                    }
                                }

                                // The second table is consulted only if the first table scan found
                                // nothing.
                                if (multiResults.Count == 0)
                                {
                                    try
                                    {
                                        // If this succeeds, cpuLoad is set and multiResults stays
                                        // empty, so the single-value path below is used.
                                        cpuLoad = int.Parse(snmp.getSNMPValue(address, CISCO_SINGLE_OID_12035 + ".1", community));
                                    }
                                    catch
                                    {
                                        // Unlike the first table, this scan runs only when reading
                                        // index 1 as a single value failed.
                                        for (int i = 1; i < 10; i++)
                                        {
                                            try
                                            {
                                                multiResults.Add(int.Parse(snmp.getSNMPValue(address, CISCO_SINGLE_OID_12035 + "." + i.ToString(), community)));
                                            }
                                            catch
                                            {

                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
                // Reached when every probe failed; execution still continues into the branch with
                // an empty list below.
                if (multiResults.Count == 0 && cpuLoad == 777)
                {
                    log4.Debug("CPU Check failed");
                    result.State = ResultState.Unknown;
                    result.addValue("noCPU", new ResultValue(ResultState.Unknown));
                }

                // cpu check

                List<ResultValue> cpuResults = new List<ResultValue>();

                // Counts readings within the limit; compared later with cpuResults.Count to set
                // the summary state.
                int cpuOK = 0;

                // Only a single reading sets cpuLoad; table values are reported one per processor
                // below.
                if (cpuLoad != 777)
                {
                    // The maximum is passed along with the unit, and the single reading is stored
                    // under one fixed label.
                    result.MeasurementValues = new MeasurementValues(maxCpu, MeasurementUnit.percent);
                    result.MeasurementValues.setValue("CPU Load ", cpuLoad);

                    ResultValue cpuOOVal = null;
                    // A load equal to maxCpu counts as OK; only a strictly greater value is
                    // flagged.
                    if (cpuLoad > maxCpu)
                    {
                        result.State = ResultState.Unknown;
                        cpuOOVal = new ResultValue(ResultState.Unknown);
                        sbResult.AppendLine("--CPU Load too high: " + cpuLoad.ToString());
                    }
                    else
                    {
                        cpuOOVal = new ResultValue(ResultState.OK);
                        sbResult.AppendLine("--CPU Load OK: " + cpuLoad.ToString());
                        cpuOK++;
                    }
                    cpuOOVal.addValue("name", "1");
                    cpuOOVal.addValue("load", cpuLoad);
                    cpuResults.Add(cpuOOVal);
                }
                else
                { // multi result!
                    // Per-processor numbering starts at 1 and follows list order, not the SNMP
                    // index, so skipped indexes shift the numbers.
                    int cnt = 1;
                    // With an empty list this still replaces MeasurementValues, just with no
                    // values set.
                    MeasurementValues cpuValues = new MeasurementValues(maxCpu, MeasurementUnit.percent);
                    result.MeasurementValues = cpuValues;

                    ResultValue cpuOOVal = null;
                    // Example: maxCpu 80 and readings [40, 95] give "CPU 1 OK : 40" and "CPU 2 was
                    // too high : 95", result state Unknown and cpuOK 1.
                    foreach (int temp in multiResults)
                    {
                        if (temp > maxCpu)
                        {
                            result.State = ResultState.Unknown;
                            cpuOOVal = new ResultValue(ResultState.Unknown);
                            sbResult.AppendLine("CPU " + cnt.ToString() + " was too high : " + temp.ToString());
                        }
                        else
                        {
                            cpuOOVal = new ResultValue(ResultState.OK);
                            sbResult.AppendLine("CPU " + cnt.ToString() + " OK : " + temp.ToString());
                            cpuOK++;
                        }
                        cpuValues.setValue("CPU " + cnt.ToString() + " Load ", temp);
                        cpuOOVal.addValue("name", cnt);
                        cpuOOVal.addValue("load", temp);
                        cpuResults.Add(cpuOOVal);
                        cnt++;
                    }
                }

                // Skipped when no reading succeeded, so "cpuInfo" is added only if at least one
                // CPU value exists.
                if (cpuResults.Count > 0)
                {
                    ResultValue cpuOOVal = null;
                    // In the [40, 95] example cpuOK is 1 against 2 items, so the summary value is
                    // Unknown with succCnt 1.
                    if (cpuOK == cpuResults.Count)
                    {
                        cpuOOVal = new ResultValue(ResultState.OK);
                    }
                    else
                    {
                        cpuOOVal = new ResultValue(ResultState.Unknown);

                    }

                    // Each per-CPU value is attached under the same "items" key of the summary
                    // value.
                    cpuResults.ForEach(items => cpuOOVal.addValue("items", items));
                    cpuOOVal.addValue("succCnt", cpuOK);
                    result.addValue("cpuInfo", cpuOOVal);
                }


            }
            catch (Exception ex)
            {
                // should'nt be called
                log4.Debug("Unknown Error ocurred", ex);
                // Earlier state, values and message lines are kept; only the state is overwritten
                // and "unknownErr" is added.
                result.State = ResultState.Unknown;
                result.addValue("unknownErr", new ResultValue(ResultState.Unknown));
            }

            // Assigned after the try so the message is set on both the normal and the exception
            // path.
            result.Message = sbResult.ToString();
            return result;
        }
    }
}
