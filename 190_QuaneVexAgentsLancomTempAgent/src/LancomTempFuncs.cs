/*
 * Queries a device over SNMP for its temperature and records the outcome in the caller's Result.
 * getLancomTempInformation first checks reachability and SNMP access, retrying each once after ten
 * seconds, then asks Lancom.initDeviceOID for a fragment that is formatted into the temperature
 * OID templates. It reads the device name, an optional version and the temperature only while the
 * result state is Ok, and it compares the reading against maxTemp. Each failing stage adds a named
 * Critical value. Text gathered in a StringBuilder becomes the Message at the end.
 */
namespace QuaneVex.Agents.LancomTempAgent
{
    using log4net;
    using QuaneVex.Agent.Common.SnmpWrapper;
    using QuaneVex.DataTypes.Agents;
    using QuaneVex.DataTypes.Enums;
    using QuaneVex.Agents.Helpers.Network.Lancom;
    using System;
    using System.Net;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Our Checker class for the Lancom Temp functions
    /// </summary>
    public class LancomTempFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LancomTempAgent));
        /// <summary>
        /// The {0} placeholder takes the fragment returned by Lancom.initDeviceOID; TEMP is read
        /// first, and TEMP_OTHER is read only when reading or parsing TEMP throws.
        /// </summary>
        public static readonly string TEMP = ".1.3.6.1.4.1.2356.{0}1.47.20.0";
        public static readonly string TEMP_OTHER = ".1.3.6.1.4.1.2356.{0}1.49.18.0";
        private const string TEMP_STATUS = ".1.3.6.1.4.1.2356.{0}1.49.17.0";

        /// <summary>
        /// Our main function, producing the result, what can be used to feed our
        /// server.
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="community"></param>
        /// <returns></returns>
        public Result getLancomTempInformation(string ip, int maxTemp, string community, Result result)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Lancom Temperature Overview");
            builder.AppendLine("--------------------------------------");

            // Declared outside the try so the second block can use them; if initialisation throws,
            // the catch sets Critical and the second block skips all queries.
            SNMP snmp = null;
            IPAddress host = null;
            string snmpTypeOID = String.Empty;
            try
            {
                snmp = new SNMP(2);
                host = SNMP.getIPFromHostName(ip);
                snmp.Timeout = 15000;
                // Created before any device query, so the limit is recorded even when the device
                // is unreachable and setValue later has a target.
                result.MeasurementValues = new MeasurementValues(maxTemp, MeasurementUnit.TempC);

                // A failed ping is retried once after 10 seconds, and only a second failure marks
                // Critical; the SNMP check below runs either way.
                if (snmp.isDeviceOnline(host) == false)
                {
                    Thread.Sleep(10000);
                    if (snmp.isDeviceOnline(host) == false)
                    {
                        builder.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }

                // Same retry-once pattern, here testing that SNMP requests with the given
                // community succeed.
                if (snmp.isPossible(ip, community) == false)
                {
                    Thread.Sleep(10000);

                    if (snmp.isPossible(ip, community) == false)
                    {
                        builder.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }

                // The OID fragment is resolved only when both checks left the state Ok; otherwise
                // snmpTypeOID stays empty.
                if (result.State == ResultState.Ok)
                {
                    snmpTypeOID = Lancom.initDeviceOID(host, community);
                }
            }
            catch (Exception e)
            {
                log4.Error("Lancom Temp , init snmp. ", e);
                builder.AppendLine("An unknown error occured during the initialisation of our Lancom Temp check.");
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            try
            {
                if (result.State == ResultState.Ok)
                {
                    try
                    {
                        // The version lookup is optional: any failure is ignored, and then no
                        // versionInfo value is added.
                        var oid = snmp.getSNMPValue(host, ".1.3.6.1.4.1.2356.11.3.1.1.3.1", community);
                        var versionResult = new ResultValue(ResultState.Info);
                        versionResult.addValue("vers", oid);
                        result.addValue("versionInfo", versionResult);
                    }
                    catch (Exception)
                    { }
                    // Not guarded on its own; an exception here reaches the outer catch, which
                    // adds unknownErr.
                    var identifier = snmp.getSNMPValue(host, ".1.3.6.1.2.1.1.5.0", community);

                    builder.AppendLine("--Device: " + identifier);

                    // -1 marks "no reading"; it stays -1 when both OID formats fail to return a
                    // parsable integer.
                    int temperature = -1;
                    try
                    {
                        log4.Debug("TEMP1: " + snmp.getSNMPValue(host, string.Format(TEMP, snmpTypeOID), community));
                        temperature = int.Parse(snmp.getSNMPValue(host, string.Format(TEMP, snmpTypeOID), community));
                    }
                    catch (Exception)
                    {
                        log4.Debug("TEMP2: " + snmp.getSNMPValue(host, string.Format(TEMP_OTHER, snmpTypeOID), community));
                        try
                        {
                            temperature = int.Parse(snmp.getSNMPValue(host, string.Format(TEMP_OTHER, snmpTypeOID), community));
                        }
                        catch (Exception)
                        { }
                    }

                    if (temperature != -1)
                    {
                        result.MeasurementValues.setValue("Temperature", temperature);
                        ResultValue res = null;
                        // Strictly greater: with maxTemp 50, a reading of 51 is Critical while 50
                        // is still Ok.
                        if (temperature > maxTemp)
                        {
                            res = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            builder.AppendLine("--ERROR: Temperature is " + temperature + "C");
                        }
                        else {
                            res = new ResultValue(ResultState.Ok);
                            builder.AppendLine("--OK: Temperature is " + temperature + "C");
                        }

                        res.addValue("temp", temperature);
                        res.addValue("model", identifier);

                        // Under tempInf, the reading is stored together with the device name read
                        // earlier.
                        result.addValue("tempInf", res);
                    }
                    else {
                        // Reached when neither OID gave a number, and this is treated as a
                        // Critical failure.
                        builder.AppendLine("--ERROR: This device does not support temperature monitoring!");
                        result.State = ResultState.Critical;
                        result.addValue("noTempMon", new ResultValue(ResultState.Critical));
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Lancom Temp , exec snmp. ", e);
                builder.AppendLine("An unknown error occured during the execution of our Lancom Temp check.");
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }
            // Set after both blocks so the message keeps every line written, including lines added
            // by the catch handlers.
            result.Message = builder.ToString();
            return result;
        }
    }
}
