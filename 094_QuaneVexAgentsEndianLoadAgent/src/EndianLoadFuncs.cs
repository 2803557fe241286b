/*
 * Reads a device's load value over SNMP and records it in the given Result.
 * getEndianLoadInformation runs three gates in order: an online check with one retry after a
 * pause, an SNMP availability check tried twice, and then a single read of an OID chosen by the
 * interval. Each gate sets the result state to error on failure, and later gates are skipped once
 * it is error. The message lines are collected in one StringBuilder and written to the result at
 * the end, including after an exception.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.EndianLoadAgent
{
    public class EndianLoadFuncs
    {
        #region OIDs
        private const string oidLoad01 = ".1.3.6.1.4.1.2021.10.1.3.1";
        private const string oidLoad05 = ".1.3.6.1.4.1.2021.10.1.3.2";
        private const string oidLoad15 = ".1.3.6.1.4.1.2021.10.1.3.3";
        #endregion

        public Result getEndianLoadInformation(IPAddress targetIp, double maxLoad, int interval, Result result)
        {
            StringBuilder resultMessage = new StringBuilder();
            try
            {
                SNMP snmpCli = new SNMP(2);
                snmpCli.Timeout = 15000;
                // A failed first check is retried once after 3.5 seconds, so only two consecutive
                // failures mark the device as unreachable.
                if (!snmpCli.isDeviceOnline(targetIp))
                {
                    log4.Debug("First ping failed");
                    Thread.Sleep(3500);
                    if (!snmpCli.isDeviceOnline(targetIp))
                    {
                        result.State = ResultState.error;
                        resultMessage.AppendLine("Endian device with ip " + targetIp + " is not reachable");
                    }
                }
                

                // The second isPossible call runs only when the first returns false, which gives
                // the SNMP check one retry.
                if ((result.State != ResultState.error) && !snmpCli.isPossible(targetIp.ToString()) && !snmpCli.isPossible(targetIp.ToString()))
                {
                    result.State = ResultState.error;
                    resultMessage.AppendLine("Endian device with ip " + targetIp + " was not reachable via SNMP");
                    result.addValue("snmpErr", new ResultValue(ResultState.error));
                }
                if (result.State != ResultState.error)
                {
                    string oid = "";
                    // Interval 1 selects oidLoad01, 2 to 5 select oidLoad05, and anything above 5
                    // selects oidLoad15; 0 or a negative interval also falls to oidLoad05.
                    if (interval == 1)
                    {
                        oid = oidLoad01;
                    }
                    else if (interval <= 5)
                    {
                        oid = oidLoad05;
                    }
                    else
                    {
                        oid = oidLoad15;
                    }

                    ResultValue resultVal = null;
                    double load = NumberTools.convert(snmpCli.getSNMPValue(targetIp, oid));
                    result.MeasurementValues = new MeasurementValues(25, maxLoad, MeasurementUnit.none);
                    result.MeasurementValues.setValue("Load", load);
                    // The limit is inclusive: with maxLoad 2.0, a load of exactly 2.0 is reported
                    // as an error.
                    if (load >= maxLoad)
                    {
                        resultMessage.AppendLine("High load! Actual: " + NumberTools.format(load));
                        result.State = ResultState.error;
                        resultVal = new ResultValue(ResultState.error);
                    }
                    else
                    {
                        resultMessage.AppendLine("Load OK. Actual: " + NumberTools.format(load));
                        resultVal = new ResultValue(ResultState.ok);
                    }
                    resultVal.addValue("loadVal", load);
                    result.addValue("load", resultVal);
                }
            }
            catch(Exception ex)
            {
                log4.Error("Endian Load getLoadInformation", ex);
                result.State = ResultState.error;
                resultMessage.AppendLine("Could not read endian load");
            }
            // This replaces any message already on the passed-in result.
            result.Message = resultMessage.ToString();
            return result;
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(EndianLoadAgent));
    }
}
