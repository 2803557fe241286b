/*
 * Checks one humidity sensor on an Infratec device over SNMP and writes the verdict into the
 * Result the caller passes in. getInfratecHum runs its gates in order: ping, basic SNMP
 * reachability, sensor-number range, then device model. Any gate may mark the result
 * ERROR_VERY_BAD, and the device reads after them happen only while State is still OKAY.
 * detectInfratecVersion finds the model by matching text in the device description, and the model
 * decides which OID family is queried for the sensor's value and label. A readable summary grows
 * in a StringBuilder throughout and is stored as result.Message on both the normal and the
 * exception path.
 */
using System;
using System.Linq;
using System.Text;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Net;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.InfratecHumSensorAgent
{
    /// <summary>
    /// Keeps no per-instance state; each call builds its own SNMP wrapper and message, so one
    /// instance can serve repeated checks.
    /// </summary>
    class InfratecHumFuncs
    {
        /// <summary>
        /// UNKNOWN is the fallback when no model marker matches. RMS200IO is recognised only so
        /// that getInfratecHum can reject it.
        /// </summary>
        public enum InfratecVersion
        {
            RMS200TH,
            RMS200IO,
            RMSEC,
            RMSADVANCED,
            RMSSTANDARD,
            RMS300,
            RMS310,
            RMS320,
            UNKNOWN
        }

        /// <summary>
        /// This is the standard SNMP sysDescr OID. detectInfratecVersion searches its text for
        /// model markers.
        /// </summary>
        const string INFRATEC_SYS_DESCR = "1.3.6.1.2.1.1.1.0";
        /// <summary>
        /// Valid sensor numbers run from MIN_SENSOR_COUNT to MAX_SENSOR_COUNT inclusive, so 1 to 4.
        /// A value such as 0 or 5 fails the range gate, and the device is never asked for a
        /// reading.
        /// </summary>
        const int MAX_SENSOR_COUNT = 4;
        const int MIN_SENSOR_COUNT = 1;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(InfratecHumFuncs));

        /// <summary>
        /// Receive the infratec humidity value and check it
        /// </summary>
        /// <param name="ipAdressString">Ip adress of the infratec device</param>
        /// <param name="community">Community for the device (SNMP)</param>
        /// <param name="sensor">Sensornumber for humidity sensor</param>
        /// <param name="maxHum">maximum humidity in percent</param>
        /// <param name="minHum">minimum humidity in percent</param>
        /// <param name="result">QuaneVex result object</param>
        /// <returns>result with message and state</returns>
        public QuaneVex.DataTypes.Agents.Result getInfratecHum(string ipAdressString, string community, int sensor,
            int maxHum, int minHum, QuaneVex.DataTypes.Agents.Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("");
            message.AppendLine("Infratec Humidity Summary");
            message.AppendLine("------------------------------------");
            QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP(1);
            try
            {
                // MeasurementValues is attached before any device contact so it exists on every
                // return path. The reading itself is added only in the success branch.
                result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(maxHum,
                    QuaneVex.DataTypes.Enums.MeasurementUnit.PERCENT);

                // Name resolution is inside the try, so if it throws the run ends in the
                // unknownErr branch.
                IPAddress dest_ip = SNMP.getIPFromHostName(ipAdressString);
                snmp.Timeout = 10000;
                snmp.RetryCount = 2;

                // Pingable?
                if (!snmp.isDeviceOnline(dest_ip))
                {
                    // Second Ping -> new attempt
                    System.Threading.Thread.Sleep(10 * 1000);
                    // After a failed ping the check waits ten seconds and tries once more; only
                    // two failures in a row count as offline. Nothing returns early here: the SNMP
                    // probe below still runs, and the OKAY gates are what keep the sensor reads
                    // from happening.
                    if (!snmp.isDeviceOnline(dest_ip))
                    {
                        message.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail",
                            new DataTypes.Agents.ResultValue(
                                DataTypes.Agents.ResultState.ERROR_VERY_BAD));
                        result.State = DataTypes.Agents.ResultState.ERROR_VERY_BAD;
                    }
                }
                // SNMP possible? Timeouts could be possible -> stop check...

                if (!snmp.isPossible(ipAdressString, community))
                {
                    System.Threading.Thread.Sleep(10 * 1000);
                    // The SNMP probe gets the same second attempt after a ten-second pause.
                    if (!snmp.isPossible(ipAdressString, community))
                    {
                        message.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled " +
                            "and provide us with walk data from the system");
                        result.addValue("snmpFail",
                            new DataTypes.Agents.ResultValue(
                                DataTypes.Agents.ResultState.ERROR_VERY_BAD));
                        result.State = DataTypes.Agents.ResultState.ERROR_VERY_BAD;
                    }
                }

                // check sensor-number
                if (sensor > MAX_SENSOR_COUNT
                    || sensor < MIN_SENSOR_COUNT)
                {
                    // This runs regardless of earlier failures, so one run can report several
                    // problems, each under its own result key.
                    message.AppendLine(String.Format("--Error: The number of humidity sensors must be between {0} and {1}", 
                        MIN_SENSOR_COUNT, MAX_SENSOR_COUNT));
                    result.addValue("sensNrErr",
                        new DataTypes.Agents.ResultValue(
                            DataTypes.Agents.ResultState.ERROR_VERY_BAD));
                    result.State = DataTypes.Agents.ResultState.ERROR_VERY_BAD;
                }

                InfratecVersion infratecVer = InfratecVersion.UNKNOWN;
                // Device queries start only if no earlier gate has moved State away from OKAY.
                if (result.State == ResultState.OKAY)
                {
                    // get current humidity of given sensor from infratec device
                    string sysDesc = snmp.getSNMPValue(dest_ip, INFRATEC_SYS_DESCR, community);
                    // The detected version decides the OID layout below. UNKNOWN and RMS200IO both
                    // flip State here, so the switch never sees them.
                    infratecVer = detectInfratecVersion(sysDesc);
                    if (infratecVer == InfratecVersion.UNKNOWN)
                    {
                        message.AppendLine("--Error: We could not detect the version of your Infratec device");
                        result.addValue("versionErr",
                            new DataTypes.Agents.ResultValue(
                                DataTypes.Agents.ResultState.ERROR_VERY_BAD));
                        result.State = DataTypes.Agents.ResultState.ERROR_VERY_BAD;
                    }
                    if (infratecVer == InfratecVersion.RMS200IO)
                    {
                        message.AppendLine("--Error: RMS200IO does not support humidity sensors!");
                        result.addValue("version200IOErr",
                            new DataTypes.Agents.ResultValue(
                                DataTypes.Agents.ResultState.ERROR_VERY_BAD));
                        result.State = DataTypes.Agents.ResultState.ERROR_VERY_BAD;
                    }
                }

                if (result.State == ResultState.OKAY)
                {
                    string sensorHumOid = String.Empty, sensorDescOid = String.Empty;
                    switch (infratecVer)
                    {
                        case InfratecVersion.RMS200TH:      // RMS-200TH
                            sensorHumOid = "1.3.6.1.4.1.1909.13.2.1.1.5";
                            sensorDescOid = "1.3.6.1.4.1.1909.13.2.1.1.2";
                            break;

                        case InfratecVersion.RMSEC:
                        case InfratecVersion.RMSADVANCED:
                        case InfratecVersion.RMSSTANDARD:
                        case InfratecVersion.RMS300:
                        case InfratecVersion.RMS310:
                        case InfratecVersion.RMS320:
                            // For these models the OIDs are built from the value the device
                            // returns for 1.3.6.1.2.1.1.2.0, with the sensor-table suffixes
                            // appended to it.
                            string idOid = snmp.getSNMPValue(dest_ip, "1.3.6.1.2.1.1.2.0", community);
                            sensorHumOid = idOid + ".5.1.1.3";
                            sensorDescOid = idOid + ".5.1.1.2";
                            break;
                    }
                    // The sensor number is the table index. For an RMS200TH and sensor 2, the
                    // humidity OID becomes 1.3.6.1.4.1.1909.13.2.1.1.5.2.
                    sensorHumOid += "." + sensor.ToString();
                    sensorDescOid += "." + sensor.ToString();
                    // get humidity from infratec device
                    double actualHum = Double.Parse(snmp.getSNMPValue(dest_ip, sensorHumOid, community));
                    string sensorDescr = snmp.getSNMPValue(dest_ip, sensorDescOid, community);
                    // A reading above 100 is treated as an empty port rather than as too humid.
                    // Exactly 100 passes on to the range check.
                    if (actualHum > 100d)
                    {
                        message.AppendLine("No Humidity Sensor on Port (Value: "+actualHum.ToString()+")");
                        result.addValue("sensHumErr",
                            new DataTypes.Agents.ResultValue(
                                DataTypes.Agents.ResultState.ERROR_VERY_BAD));
                        result.State = DataTypes.Agents.ResultState.ERROR_VERY_BAD;
                    }

                    if (result.State == ResultState.OKAY)
                    {
                        log4.Debug("actual humidity " + actualHum.ToString());
                        DataTypes.Agents.ResultValue humVal = null;

                        // check whether humidity is right
                        if (minHum > actualHum)
                        {
                            message.AppendLine("--Error: The humidity of sensor " + sensor.ToString() +
                                "(" + sensorDescr + ") is too low: " +
                                actualHum.ToString() + "%, Minimum: " +
                                minHum.ToString() + "%");
                            humVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR_VERY_BAD);
                            result.State = DataTypes.Agents.ResultState.ERROR_VERY_BAD;
                        }
                        else if (maxHum < actualHum)
                        {
                            message.AppendLine("--Error: The humidity of sensor " + sensor.ToString() +
                                "(" + sensorDescr + ") is too high: " +
                                actualHum.ToString() + "%, Maximum: " +
                                maxHum.ToString() + "%");
                            humVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.ERROR_VERY_BAD);
                            result.State = DataTypes.Agents.ResultState.ERROR_VERY_BAD;
                        }
                        else
                        {
                            message.AppendLine("--OK: The humidity of sensor " + sensor.ToString() +
                                "(" + sensorDescr + ") is okay: " +
                                actualHum.ToString() + "%, between " +
                                minHum.ToString() + "% and " +
                                maxHum.ToString() + "%");
                            humVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.OKAY);
                            result.State = DataTypes.Agents.ResultState.OKAY;
                        }
                        // The measurement key joins the sensor number and its device description,
                        // in the form "Sensor 2(" + description + ") Hum".
                        result.MeasurementValues.setValue("Sensor " + sensor.ToString() +"("+sensorDescr+") Hum", actualHum);
                        // One of the three branches above always assigns humVal, so these calls
                        // never see null. The limits, the reading and the sensor details travel
                        // together under the humVal key.
                        humVal.addValue("minAllowed", minHum);
                        humVal.addValue("maxAllowed", maxHum);
                        humVal.addValue("currentHum", actualHum);
                        humVal.addValue("sensorNr", sensor);
                        humVal.addValue("sensorDescr", sensorDescr);
                        result.addValue("humVal", humVal); // this is to be custom-worked with
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception inside the try is logged and reported as unknownErr, including
                // resolution, SNMP and parse failures. The summary lines gathered so far are kept
                // and this line is added after them.
                log4.Error("InfraTec Hum, funcs, unknown error", e);
                // If an error occured...
                message.AppendLine("An unknown error occured during the execution of our Infratec Humidity check");
                result.addValue("unknownErr",
                    new DataTypes.Agents.ResultValue(
                        DataTypes.Agents.ResultState.ERROR_VERY_BAD));
                result.State = DataTypes.Agents.ResultState.ERROR_VERY_BAD;
            }
            // Message is set outside the try, so it is stored after a normal run and after an
            // exception alike.
            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// Returns the first model whose marker appears in the description, checked in the order
        /// written. A description with none of the markers yields UNKNOWN. Matching is a
        /// case-sensitive substring search, and a null description throws.
        /// </summary>
        public InfratecVersion detectInfratecVersion(string description)
        {
            InfratecVersion result = InfratecVersion.UNKNOWN;

            if (description.Contains("RMS200-TH"))
                result = InfratecVersion.RMS200TH;
            else if (description.Contains("RMS200-IO"))
                result = InfratecVersion.RMS200IO;
            else if (description.Contains("RMSEC"))
                result = InfratecVersion.RMSEC;
            else if (description.Contains("RMSADVANCED"))
                result = InfratecVersion.RMSADVANCED;
            else if (description.Contains("RMSSTANDARD"))
                result = InfratecVersion.RMSSTANDARD;
            else if (description.Contains("RMS300"))
                result = InfratecVersion.RMS300;
            else if (description.Contains("RMS310"))
                result = InfratecVersion.RMS310;
            else if (description.Contains("RMS320"))
                result = InfratecVersion.RMS320;
            return result;
        }
    }
}
