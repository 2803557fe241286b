/*
 * Checks a storage array's volume usage over SNMP and writes the outcome into the Result the
 * caller passes in. getHPNimbleHealth first confirms that the device answers pings and SNMP
 * requests, retrying each once after a ten-second pause. Then, only if the result is still Ok, it
 * walks the volume table, compares each volume's used percentage with the threshold, and records
 * per-volume values plus a "volume" summary. A text report is built alongside and written to
 * result.Message at the end, and failures mark the result Critical instead of throwing.
 */
using System;
using System.Text;
using System.Threading;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common.SnmpWrapper;
using Lextm.SharpSnmpLib;
using System.Collections.Generic;
using System.Net;
using log4net;

namespace QuaneVex.Agents.HPNimbleStatusAgent
{
    public class HPNimbleStatusAgentFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPNimbleStatusAgent));
        private const string VOLUME_OID = ".1.3.6.1.4.1.37447.1.2.1";
        /// <summary>
        /// These are 1-based column positions in the walked volume table; the code subtracts 1 to
        /// index the 0-based array, so VOL_USAGE 6 reads column index 5.
        /// </summary>
        private const int VOL_NAME = 3;
        private const int VOL_SIZE = 4;
        private const int VOL_USAGE = 6;
        /// <summary>
        /// Checks the volume table via SNMP to see if any volume is overflowing the maximum usage.
        /// </summary>
        public Result getHPNimbleHealth(string ip, string community, int maxVolUsage, Result result)
        {
            StringBuilder errMsg = new StringBuilder();
            errMsg.AppendLine("HP Nimble Status Overview");
            errMsg.AppendLine("----------------------------------------------------");

            SNMP snmp = new SNMP(2);
            // 161 is the standard SNMP agent port.
            snmp.Port = 161;
            snmp.Timeout = 15000;

            // This lookup sits outside both try blocks, so anything it throws goes to the caller's
            // catch instead of the handlers here.
            IPAddress ipAddress = SNMP.getIPFromHostName(ip);

            #region Status Checks
            try
            {
                // A failed ping does not skip the SNMP check below; both run, and each failure
                // adds its own Critical value and can cost a ten-second wait.
                if (!snmp.isDeviceOnline(ip))
                {
                    // We wait some time cause snmp might not have opened successfully on older devices
                    Thread.Sleep(10 * 1000);

                    if (!snmp.isDeviceOnline(ip))
                    {
                        errMsg.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }

                if (!snmp.isPossible(ip, community))
                {
                    // We wait some time cause snmp might not have opened successfully on older devices
                    Thread.Sleep(10 * 1000);
                    if (!snmp.isPossible(ip, community))
                    {
                        errMsg.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }
            }
            catch (Exception e2)
            {
                log4.Error("HPNimble, funcs, unknown init error", e2);
                errMsg.AppendLine("An unknown error occured during the initialisation of our Agfeo health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }
            #endregion



            #region System Checks
            // The volume walk runs only if no earlier step has changed the state, so a Result
            // arriving in another state skips it entirely.
            if (result.State == ResultState.Ok)
            {
                // Measurement values are created only when absent, using the threshold and a
                // percent unit; an existing set is reused and added to.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(maxVolUsage, QuaneVex.DataTypes.Enums.MeasurementUnit.percent);
                }

                try
                {
                    // volume check...
                    Variable[,] volumes = null;
                    volumes = snmp.getSnmpTableViaWalk(ipAddress, VOLUME_OID, community, 1, 55);

                    // Each row of the walked table is one volume.
                    int volumeEntries = volumes.GetLength(0);
                    List<ResultValue> volumeValues = new List<ResultValue>();
                    int successCount = 0;

                    // Lets go through each volume found..
                    for (int i = 0; i < volumeEntries; i++)
                    {
                        string name = volumes[i, VOL_NAME - 1].Data.ToString();

                        double volSize = double.Parse(volumes[i, VOL_SIZE- 1].Data.ToString());
                        double volUsage = double.Parse(volumes[i, VOL_USAGE - 1].Data.ToString());
                        // For example, a size of 2048000 and a usage of 1638400 give 80%, rounded
                        // to a whole number. A size of zero yields Infinity or NaN instead of an
                        // exception, and both fail the threshold test below.
                        double percUsed = Math.Round((volUsage / volSize)*100, 0);

                        // The rounding affects only the reported figures, since the percentage is
                        // already computed; for example, 1638400 becomes 1.563.
                        volUsage = Math.Round(volUsage / 1024 / 1024, 3);
                        volSize = Math.Round(volSize / 1024 / 1024, 3);

                        ResultValue rv = null;
                        errMsg.AppendLine("--Volume: " + name);
                        errMsg.AppendLine("-----Used: " + Convert.ToString(volUsage)  + " / " + Convert.ToString(volSize) );
                        result.MeasurementValues.setValue(name + "(Used space in %)", percUsed);

                        // The comparison is strict, so a volume at exactly the threshold (80 of
                        // 80) is Critical.
                        if (percUsed < maxVolUsage)
                        {
                            rv = new ResultValue(ResultState.Ok);
                            successCount++;
                            errMsg.AppendLine("-----State: OK ");
                        }
                        else
                        {
                            rv = new ResultValue(ResultState.Critical);
                            errMsg.AppendLine("-----State: Error ");
                        }
                        rv.addValue("device", name);
                        rv.addValue("usedSpace", volUsage);
                        rv.addValue("percUsed", percUsed);
                        rv.addValue("total", volSize);
                        volumeValues.Add(rv);
                    }

                    // Evaluate the volume results...
                    if (volumeValues.Count > 0)
                    {
                        ResultValue spaceOOVal = null;
                        // One failing volume makes the whole check Critical. With zero rows, no
                        // "volume" value is added and the state stays unchanged.
                        if (successCount == volumeValues.Count)
                        {
                            spaceOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            spaceOOVal = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                        }
                        spaceOOVal.addValue("succCnt", successCount);
                        // Each per-volume value is nested under the repeated key "items" of the
                        // summary.
                        volumeValues.ForEach(delegate (ResultValue items) { spaceOOVal.addValue("items", items); });
                        result.addValue("volume", spaceOOVal);
                    }

                }
                catch (Exception e3)
                {
                    // A parse or walk failure on any row drops all collected per-volume values,
                    // but the measurement values already set for earlier rows remain.
                    log4.Error("HPNimbleStatusAgent, funcs, unknown error", e3);
                    errMsg.AppendLine("An unknown error occured during the execution of our HP Nimble Health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
            }
            #endregion

            // The message is always set, including after failures, so the report lines added so
            // far reach the caller.
            result.Message = errMsg.ToString();
            return result;
        }
    }
}
