/*
 * Runs one temperature check against an Infratec device over SNMP and fills the caller's Result
 * with states, measurement values and a text summary. getInfratecTemp first probes whether the
 * device is online and reachable by SNMP, retrying each probe once after a pause, and then
 * validates the sensor number. Each failure appends a summary line, adds a Critical value and
 * marks the result Critical. Only while the result is still OK does it read sysDescr, map it
 * through detectInfratecVersion to an InfratecVersion, pick the sensor OIDs for that model and
 * compare the scaled reading with the limits. Any exception is logged and reported as unknownErr,
 * and the collected summary is written to result.Message at the end.
 */
namespace QuaneVex.Agents.InfratecTempSensorAgent
{
    using log4net;
    using QuaneVex.Agent.Common.SnmpWrapper;
    using QuaneVex.DataTypes.Agents;
    using QuaneVex.DataTypes.Enums;
    using System;
    using System.Net;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// This class provides neccessary functions to this InfratecTempAgent. I hold all most important values in this object.
    /// </summary>
    internal class InfratecTempFuncs
    {
        /// <summary>
        /// Standard MIB-II sysDescr object, whose text detectInfratecVersion searches for model
        /// names.
        /// </summary>
        private const string INFRATEC_SYS_DESCR = "1.3.6.1.2.1.1.1.0";
        /// <summary>
        /// Inclusive bounds for the sensor parameter: sensors 1 through 4 pass, while 0 or 5 make
        /// the check Critical with sensNrErr.
        /// </summary>
        private const int MAX_SENSOR_COUNT = 4;
        private const int MIN_SENSOR_COUNT = 1;

        /// <summary>
        /// Checks the temperature of a sensor of the device
        /// </summary>
        /// <param name="ipAdressString">IP-Adress of the device</param>
        /// <param name="community">The community of the device (Default: Public)</param>
        /// <param name="sensor">The number of the sensor to check</param>
        /// <param name="maxTemp">Maximum Temperature</param>
        /// <param name="minTemp">Minimum Temperature</param>
        /// <param name="result">The result object provided by the agent</param>
        /// <returns></returns>
        public Result getInfratecTemp(string ipAdressString, string community, int sensor, double maxTemp,
            double minTemp, Result result)
        {
            // Collects readable lines from every step, starting with a blank line and a header,
            // and becomes result.Message at the end.
            StringBuilder summaryBuilder = new StringBuilder();
            summaryBuilder.AppendLine("");
            summaryBuilder.AppendLine("Infratec Temperature Summary");
            summaryBuilder.AppendLine("------------------------------------");
            SNMP mySNMP = new SNMP(1);
            try
            {
                // Created before any probe, so the result carries a MeasurementValues object even
                // when a later step fails; the sensor reading is added to it only on success.
                result.MeasurementValues = new MeasurementValues(maxTemp, MeasurementUnit.TemperatureCelsius);

                IPAddress ipAdress = SNMP.getIPFromHostName(ipAdressString);
                // Set before the first probe, so the online check, the SNMP check and every later
                // get use these limits.
                mySNMP.Timeout = 10000;
                mySNMP.RetryCount = 2;

                // The ping and SNMP checks are independent: a failed ping does not skip the SNMP
                // check, so an offline device can end with both pingFail and snmpFail and two
                // summary lines.
                if (!mySNMP.isDeviceOnline(ipAdress))
                {
                    // Waits and tries once more before declaring the device offline, so a single
                    // lost probe does not raise an alarm.
                    Thread.Sleep(10000);
                    if (!mySNMP.isDeviceOnline(ipAdress))
                    {
                        summaryBuilder.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }

                // Same wait-and-retry pattern as the ping check, but using the host string and the
                // community.
                if (!mySNMP.isPossible(ipAdressString, community))
                {
                    Thread.Sleep(10000);
                    if (!mySNMP.isPossible(ipAdressString, community))
                    {
                        summaryBuilder.AppendLine(
                            "Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }
                


                // Validated after the network probes, so a wrong sensor number is reported
                // together with any connectivity errors rather than instead of them.
                if (sensor > MAX_SENSOR_COUNT || sensor < MIN_SENSOR_COUNT)
                {
                    summaryBuilder.AppendLine(String.Format("--Error: The number of temperature sensors must be between {0} and {1}", MIN_SENSOR_COUNT, MAX_SENSOR_COUNT));
                    result.addValue("sensNrErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }

                // Gate for all device reads: any Critical state set above skips version detection
                // and the sensor query.
                if (result.State == ResultState.OK)
                {
                    String sysdescr = mySNMP.getSNMPValue(ipAdress, InfratecTempFuncs.INFRATEC_SYS_DESCR, community);

                    // A null sysDescr makes detectInfratecVersion throw, which lands in the catch
                    // below as unknownErr.
                    InfratecVersion version = detectInfratecVersion(sysdescr);
                    if (version == InfratecVersion.UNKNOWN)
                    {
                        summaryBuilder.AppendLine("--Error: We could not detect the version of your Infratec device");
                        result.addValue("versionErr", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }

                    // RMS200IO is recognized but rejected here with its own error key, since it
                    // has no temperature sensors.
                    if (version == InfratecVersion.RMS200IO)
                    {
                        summaryBuilder.AppendLine("--Error: RMS200IO does not support temperatur sensors!");
                        result.addValue("version200IOErr", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }

                    // Second gate: only models that get a table base in the switch below reach the
                    // OID selection.
                    if (result.State == ResultState.OK)
                    {
                        // Both OIDs end up as a base plus the sensor number; the switch picks the
                        // base for each model.
                        String sensorTempOID = String.Empty;
                        String sensorDescrOID = String.Empty;

                        switch (version)
                        {
                            case InfratecVersion.RMS200TH:
                                // The RMS200TH uses fixed bases, one read as the temperature and
                                // one read as the description.
                                sensorTempOID = "1.3.6.1.4.1.1909.13.1.1.1.5";
                                sensorDescrOID = "1.3.6.1.4.1.1909.13.1.1.1.2";
                                break;
                            case InfratecVersion.RMSEC:
                            case InfratecVersion.RMSADVANCED:
                            case InfratecVersion.RMSSTANDARD:
                            case InfratecVersion.RMS300:
                            case InfratecVersion.RMS310:
                            case InfratecVersion.RMS320:
                                //Determine the base by load that value from the sysobjectid
                                String sysObjID = mySNMP.getSNMPValue(ipAdress, "1.3.6.1.2.1.1.2.0", community);

                                // Other models put the table under their own sysObjectID: for a
                                // sysObjectID S and sensor 2, the reads go to S.4.1.1.3.2 for the
                                // temperature and S.4.1.1.2.2 for the description.
                                sensorTempOID = sysObjID + ".4.1.1.3";
                                sensorDescrOID = sysObjID + ".4.1.1.2";
                                break;
                        }

                        //Attach the sensor number to the base
                        sensorTempOID += "." + sensor.ToString();
                        sensorDescrOID += "." + sensor.ToString();

                        //Request both values
                        Double actualTemp = Double.Parse(mySNMP.getSNMPValue(ipAdress, sensorTempOID, community));
                        // The temperature read just above must parse as a double; a non-numeric
                        // reply throws and is reported as unknownErr. The description is used only
                        // in text, the measurement name and the tempVal details.
                        String sensorDescr = mySNMP.getSNMPValue(ipAdress, sensorDescrOID, community);
                        // Stays 1 for readings already in degrees and becomes 100 when the raw
                        // value is scaled.
                        int dividingFactor = 1;

                        //The Value is divided by 100 if it is too high (> 200); a value under -200 means there is no sensor.
                        if (actualTemp > 200.0)
                        {
                            log4.Debug("dividing factor is 100 (Value: " + actualTemp.ToString() + ")");
                            // Example: a raw value of 2350 gives factor 100 and later 23.5, while
                            // a raw 23.5 keeps factor 1.
                            dividingFactor = 100;
                        }
                        // Checked on the raw value before any division; for example, -300 marks
                        // the port as having no sensor and sets sensTempErr.
                        if (actualTemp < -200)
                        {
                            summaryBuilder.AppendLine("No Temp Sensor on Port (Value: " + actualTemp.ToString() + ")");
                            result.addValue("sensTempErr", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;
                        }

                        if (result.State == ResultState.OK)
                        {
                            log4.Debug("actual temp " + actualTemp.ToString() + " , dividingFactor: " + dividingFactor.ToString());
                            // Division and rounding to one decimal happen only here, so the limits
                            // are compared with the scaled value; for example, raw 2347 becomes
                            // 23.47 and then 23.5.
                            actualTemp = Math.Round(actualTemp / dividingFactor, 1);

                            // Exactly one of the three branches below assigns this. The bounds are
                            // inclusive: with MinTemp 10 and MaxTemp 30, a reading of exactly 10
                            // or 30 is okay, but 9.9 or 30.1 is Critical.
                            ResultValue tempVal = null;

                            //Temperatur is too low
                            if (minTemp > actualTemp)
                            {
                                summaryBuilder.AppendLine("--Error: The temperature of sensor " + sensor.ToString() + "(" + sensorDescr + ") is too low: " + actualTemp.ToString() + "°C, Minimum: " + minTemp.ToString() + "°C");

                                tempVal = new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                            }
                            //Temperatur is too high
                            else if (maxTemp < actualTemp)
                            {
                                summaryBuilder.AppendLine("--Error: The temperature of sensor " + sensor.ToString() + "(" + sensorDescr + ") is too high: " + actualTemp.ToString() + "°C, Maximum: " + maxTemp.ToString() + "°C");

                                tempVal =new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                            }
                            //Temperature is okay
                            else
                            {
                                summaryBuilder.AppendLine("--OK: The temperature of sensor " + sensor.ToString() + "(" + sensorDescr + ") is okay: " + actualTemp.ToString() + "°C, between " + minTemp.ToString() + "°C and " + maxTemp.ToString() + "°C");

                                tempVal = new ResultValue(ResultState.OK);
                                // This branch is reached only while the state is OK, so the
                                // assignment keeps it OK.
                                result.State = ResultState.OK;
                            }

                            //Set the MeasurementValue
                            result.MeasurementValues.setValue("Sensor "+sensor.ToString()+"("+sensorDescr+") Temp", actualTemp);
                            //Create a new result just for the value to mark it as critical and create additional information
                            tempVal.addValue("minAllowed", minTemp);
                            // The per-sensor ResultValue carries the limits, the reading, the
                            // sensor number and the description as named details.
                            tempVal.addValue("maxAllowed", maxTemp);
                            tempVal.addValue("currentTemp", actualTemp);
                            tempVal.addValue("sensorNr", sensor);
                            tempVal.addValue("sensorDescr", sensorDescr);
                            // Stored under the fixed key tempVal, next to a measurement named
                            // after the sensor number and description, for example "Sensor 2(Room)
                            // Temp".
                            result.addValue("tempVal", tempVal);

                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catches every exception in the check, including parse errors and failures from
                // the SNMP wrapper; lines already in the summary are kept and this one is
                // appended.
                log4.Error("InfraTec Temp, funcs, unknown error", e);
                summaryBuilder.AppendLine("An unknown error occured during the execution of our Infratec Temperature check");
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            // Set after the try/catch, so the message holds whatever lines were collected, whether
            // the check succeeded or failed.
            result.Message = summaryBuilder.ToString();

            return result;
        }

        /// <summary>
        /// Tries to detect the infratec version based on the sysDescr String
        /// </summary>
        /// <param name="description">SysDescr String</param>
        public InfratecVersion detectInfratecVersion(string description)
        {
            // Matches by case-sensitive substring in a fixed order and returns the first hit; text
            // containing none of the names yields UNKNOWN.
            InfratecVersion version = InfratecVersion.UNKNOWN;

            // RMS200-TH and RMS200-IO are told apart by their hyphenated suffix, so text with only
            // RMS200 yields UNKNOWN.
            if (description.Contains("RMS200-TH"))
            {
                version = InfratecVersion.RMS200TH;
            }
            else if (description.Contains("RMS200-IO"))
            {
                version = InfratecVersion.RMS200IO;
            }
            else if (description.Contains("RMSEC"))
            {
                version = InfratecVersion.RMSEC;
            }
            else if (description.Contains("RMSADVANCED"))
            {
                version = InfratecVersion.RMSADVANCED;
            }
            else if (description.Contains("RMSSTANDARD"))
            {
                version = InfratecVersion.RMSSTANDARD;
            }
            else if (description.Contains("RMS300"))
            {
                version = InfratecVersion.RMS300;
            }
            else if (description.Contains("RMS310"))
            {
                version = InfratecVersion.RMS310;
            }
            else if (description.Contains("RMS320"))
            {
                version = InfratecVersion.RMS320;
            }

            return version;
        }

        // Create the logger
        private static readonly ILog log4 = LogManager.GetLogger(typeof(InfratecTempFuncs));

        #region Nested type: InfratecVersion

        /// <summary>
        /// Used by the detectInfratecVersion method to determine which types of infratec devices the agent is able to monitor
        /// </summary>
        public enum InfratecVersion
        {
            /// <summary>
            /// UNKNOWN is the fallback returned when no model name matches, and RMS200IO is
            /// detected only so it can be rejected.
            /// </summary>
            RMS200TH,
            RMS200IO,
            RMSEC,
            RMSADVANCED,
            RMSSTANDARD,
            RMS300,
            RMS310,
            RMS320,
            UNKNOWN,
            
        };

        #endregion
    }
}
