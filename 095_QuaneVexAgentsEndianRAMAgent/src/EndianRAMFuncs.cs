/*
 * Queries a host over SNMP for memory figures and judges its free RAM against a threshold, writing
 * state, measurement values and a message into the Result the agent passes in. The steps run in
 * order: a reachability check, an SNMP availability check, then the RAM reading. Each check is
 * retried once after a 3.5-second pause, and an Error set by one step makes the later steps skip.
 * Messages collect in a StringBuilder and replace result.Message at the end, even after an
 * exception.
 */
using System;
using System.Net;
using System.Text;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using log4net;

namespace QuaneVex.Agents.EndianRAMAgent
{
    public class EndianRAMFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EndianRAMAgent));
        private const string oidTotalFree = ".1.3.6.1.4.1.2021.4.11.0";
        private const string oidTotalSwap = ".1.3.6.1.4.1.2021.4.3.0";
        private const string oidTotalReal = ".1.3.6.1.4.1.2021.4.5.0";

        public Result getEndianRAMResult(IPAddress targetIp, GenericUnit freeRam, Result result)
        {
            var resultString = new StringBuilder();

            try
            {
                var snmp = new SNMP(2);
                snmp.Timeout = 15000;
                //Check if the device is reachable
                if (!snmp.isDeviceOnline(targetIp))
                {
                    log4.Debug("First ping failed");
                    System.Threading.Thread.Sleep(3500);
                    // The device is reported unreachable only if this second attempt also fails,
                    // so a single dropped probe does not fail the check.
                    if (!snmp.isDeviceOnline(targetIp))
                    {
                        result.State = ResultState.Error;
                        resultString.AppendLine("Endian device with ip " + targetIp + " is not reachable");
                    }
                }

                //Check if SNMP is possible
                if (result.State != ResultState.Error && !snmp.isPossible(targetIp.ToString()))
                {
                    log4.Debug("First snmp failed");
                    System.Threading.Thread.Sleep(3500);
                    if (!snmp.isPossible(targetIp.ToString()))
                    {
                        result.State = ResultState.Error;
                        resultString.AppendLine("Endian device with ip " + targetIp + " was not reachable via SNMP");
                    }
                }

                //Test RAM
                if (result.State == ResultState.Success)
                {
                    ResultValue resultValue = null;
                    try
                    {
                        //Get all informations needed
                        var totalReal = new GenericUnit(long.Parse(snmp.getSNMPValue(targetIp, oidTotalReal)) * 1024, MeasurementUnit.Byte);
                        var totalSwap = new GenericUnit(long.Parse(snmp.getSNMPValue(targetIp, oidTotalSwap)) * 1024, MeasurementUnit.Byte);
                        var maxRam = totalReal + totalSwap;
                        var freeRamNow = new GenericUnit(long.Parse(snmp.getSNMPValue(targetIp, oidTotalFree)) * 1024, MeasurementUnit.Byte);
                        // The measurement range runs up to real plus swap, with the threshold as
                        // the limit, both in bytes and shown in the threshold's own unit.
                        result.MeasurementValues = new MeasurementValues(Convert.ToDouble(maxRam.getAsByte()), Convert.ToDouble(freeRam.getAsByte()), freeRam.Unit);
                        result.MeasurementValues.setValue("RAM free", (double)freeRamNow.getAsByte());

                        //Check if free RAM is more than defined
                        if (freeRamNow <= freeRam)
                        {
                            resultString.AppendLine("Free RAM was less than " + freeRam + ". RAM free: " + freeRamNow.ToString(freeRam.Unit));
                            result.State = ResultState.Error;
                            resultValue = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            resultString.AppendLine("Enough free RAM. RAM free: " + freeRamNow.ToString(freeRam.Unit));
                            resultValue = new ResultValue(ResultState.Success);
                        }
                        // These figures are formatted in the threshold's unit so they read in the
                        // same unit that was configured.
                        resultValue.addValue("free", freeRamNow.ToString(freeRam.Unit));
                        resultValue.addValue("maxRam", maxRam.ToString(freeRam.Unit));
                        resultValue.addValue("realRam", totalReal.ToString(freeRam.Unit));
                        result.addValue("ramVal", resultValue);
                    }
                    catch (Exception ex)
                    {
                        log4.Error(ex);
                        resultString.AppendLine("Could not read endian ram usage");
                        result.State = ResultState.Error;
                        result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Endian Ram getLoadInformation", e);
                result.State = ResultState.Error;
                resultString.AppendLine("Could not read endian ram usage");
            }

            result.Message = resultString.ToString();
            return result;
        }
    }
}
