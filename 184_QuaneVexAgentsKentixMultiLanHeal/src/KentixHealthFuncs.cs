/*
 * Runs one health check of a multi-sensor device over SNMP and records the outcome in a
 * caller-supplied Result: its state, keyed values, measurements and a text report. The public
 * entry pings the host and probes SNMP, each with one retry after ten seconds. It then probes a
 * fixed set of OIDs to choose a firmware number and a scaling factor. Firmware 1 to 3 is read one
 * OID per value, and number 5 is read through SNMP tables. Both read paths compare readings with
 * device limits or caller overrides and append lines to the shared oldMessage builder, whose text
 * the entry copies into result.Message last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System.Threading;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Net;
using Lextm.SharpSnmpLib;

namespace QuaneVex.Agents.KentixMultiLanHealthAgent
{
    /// <summary>
    /// Keeps per-call state in instance fields: the report builder, the detected version and the
    /// scaling factor. One instance carries these from the entry method into the read paths it
    /// calls.
    /// </summary>
    public class KentixHealthFuncs
    {
        /// <summary>
        /// The logger is obtained for the KentixMultiLanHealthAgent type rather than this class, so
        /// these entries appear under that logger's name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(KentixMultiLanHealthAgent));

        /// <summary>
        /// Divisor applied only to raw temperature, humidity and dewpoint readings; limits and the
        /// other sensors are used unscaled. It starts at 1, and the entry sets it to 10 after a
        /// successful detection. Nothing sets it back, so it stays 10 for later calls on the same
        /// instance.
        /// </summary>
        private double DIVISION_FACTOR = 1;
        /// <summary>
        /// Stays -1 until detectVersion succeeds, and a failed detection stores -1 again. Otherwise
        /// it holds 1, 2, 3 or 5, which is both the number placed into the {0} slot of every
        /// per-value OID template and the value that picks the read path.
        /// </summary>
        private int kentixDeviceVersion = -1;
        /// <summary>
        /// Per-value OID templates: string.Format puts the firmware number into {0}, so for
        /// firmware 2 TEMP_VALUE becomes .1.3.6.1.4.1.37954.2.1.1.1.0. Within one sensor group the
        /// constants differ only in the arc before the trailing .0.
        /// </summary>
        const string TEMP_VALUE =   ".1.3.6.1.4.1.37954.{0}.1.1.1.0";
        const string TEMP_MIN =     ".1.3.6.1.4.1.37954.{0}.1.1.2.0";
        const string TEMP_MAX =     ".1.3.6.1.4.1.37954.{0}.1.1.3.0";
        const string TEMP_ALARM =   ".1.3.6.1.4.1.37954.{0}.1.1.4.0";
        const string TEMP_ARMED =   ".1.3.6.1.4.1.37954.{0}.1.1.6.0";

        const string HUMIDITY_VALUE =   ".1.3.6.1.4.1.37954.{0}.1.2.1.0";
        const string HUMIDITY_MIN =     ".1.3.6.1.4.1.37954.{0}.1.2.2.0";
        const string HUMIDITY_MAX =     ".1.3.6.1.4.1.37954.{0}.1.2.3.0";
        const string HUMIDITY_ALARM =   ".1.3.6.1.4.1.37954.{0}.1.2.4.0";
        const string HUMIDITY_ARMED =   ".1.3.6.1.4.1.37954.{0}.1.2.6.0";


        /// <summary>
        /// The dewpoint group has no max OID. In the per-value path, the DEW_MIN reading serves as
        /// the threshold for the gap between temperature and dewpoint.
        /// </summary>
        const string DEW_VALUE =    ".1.3.6.1.4.1.37954.{0}.1.3.1.0";
        const string DEW_MIN =      ".1.3.6.1.4.1.37954.{0}.1.3.2.0";
        const string DEW_ALARM =    ".1.3.6.1.4.1.37954.{0}.1.3.3.0";
        const string DEW_ARMED =    ".1.3.6.1.4.1.37954.{0}.1.3.6.0";

        const string CO_VALUE =     ".1.3.6.1.4.1.37954.{0}.1.4.1.0";
        const string CO_MAX =       ".1.3.6.1.4.1.37954.{0}.1.4.2.0";
        const string CO_ALARM =     ".1.3.6.1.4.1.37954.{0}.1.4.3.0";
        const string CO_ARMED =     ".1.3.6.1.4.1.37954.{0}.1.4.6.0";

        /// <summary>
        /// In the per-value path MOTION_MAX is read, but the motion argument replaces it whenever
        /// the sensor is judged.
        /// </summary>
        const string MOTION_VALUE =     ".1.3.6.1.4.1.37954.{0}.1.5.1.0";
        const string MOTION_MAX =       ".1.3.6.1.4.1.37954.{0}.1.5.2.0";
        const string MOTION_ALARM =     ".1.3.6.1.4.1.37954.{0}.1.5.3.0";
        const string MOTION_ARMED =     ".1.3.6.1.4.1.37954.{0}.1.5.6.0";

        /// <summary>
        /// In each digital-input group the value sits at arc 1 and the name at arc 2, although the
        /// name constant is listed first.
        /// </summary>
        const string DIGITAL_IN_NAME1 = ".1.3.6.1.4.1.37954.{0}.1.6.2.0";
        const string DIGITAL_IN_VALUE1 =".1.3.6.1.4.1.37954.{0}.1.6.1.0";
        const string DIGITAL_IN_NAME2 = ".1.3.6.1.4.1.37954.{0}.1.7.2.0";
        const string DIGITAL_IN_VALUE2 = ".1.3.6.1.4.1.37954.{0}.1.7.1.0";
        
        /// <summary>
        /// Table roots for the table read path. Unlike the templates they have no {0} slot, so they
        /// are fetched the same way whatever version was detected. The int constants after each
        /// root are one-based column numbers, and the code subtracts one to index the Variable[,]
        /// from getSNMPTable; TEMP_TABLE_VALUE 2 therefore reads array column 1.
        /// </summary>
        const string TEMP_TABLE = ".1.3.6.1.4.1.37954.5.2.2";
        const int TEMP_TABLE_VALUE = 2;
        const int TEMP_TABLE_ALARM = 3;
        const int TEMP_TABLE_MIN = 4;
        const int TEMP_TABLE_MAX = 5;
        
        /// <summary>
        /// The humidity table has no minimum column constant. Its lower bound is 0 unless minHum
        /// replaces it.
        /// </summary>
        const string HUM_TABLE = ".1.3.6.1.4.1.37954.5.2.3";
        const int HUM_TABLE_VALUE = 2;
        const int HUM_TABLE_ALARM = 3;
        const int HUM_TABLE_MAX = 5;

        const string DEW_TABLE = ".1.3.6.1.4.1.37954.5.2.4";
        const int DEW_TABLE_VALUE = 2;
        const int DEW_TABLE_ALARM = 3;
        const int DEW_TABLE_MAX = 4;

        const string CO_TABLE = ".1.3.6.1.4.1.37954.5.2.5";
        const int CO_TABLE_VALUE = 2;
        const int CO_TABLE_ALARM = 3;
        const int CO_TABLE_MAX = 4;

        const string MO_TABLE = ".1.3.6.1.4.1.37954.5.2.6";
        const int MO_TABLE_VALUE = 2;
        const int MO_TABLE_ALARM = 3;
        const int MO_TABLE_MAX = 4;

        /// <summary>
        /// The leakage root and both digital-input roots share a parent and differ only in their
        /// last arc. Each of their rows gives a name in column 2 and a state in column 4.
        /// </summary>
        const string LECKAGE_TABLE = ".1.3.6.1.4.1.37954.5.2.100.0";
        const int LECKAGE_NAME = 2;
        const int LECKAGE_VALUE = 4;

        const string DIGI1_TABLE = ".1.3.6.1.4.1.37954.5.2.100.1";
        const int DIGI1_NAME = 2;
        const int DIGI1_VALUE = 4;

        const string DIGI2_TABLE = ".1.3.6.1.4.1.37954.5.2.100.2";
        const int DIGI2_NAME = 2;
        const int DIGI2_VALUE = 4;

        /// <summary>
        /// detectVersion probes this OID last. When it answers, detection reports 5 even if an
        /// earlier template probe gave another number.
        /// </summary>
        const string KENTIX_CHECKOID = ".1.3.6.1.4.1.37954.5.2.1.1.1.1.0";

        /// <summary>
        /// Alarm-zone table read in the per-value path. Column 2 holds a zone name, and column 3
        /// holds a state that must parse as a Boolean.
        /// </summary>
        const string V5_ZoneTable = "1.3.6.1.4.1.37954.5.3.1.1";
        const int V5_ZONE_Name = 2;
        const int V5_ZONE_State = 3;

        /// <summary>
        /// Shorter overload that fixes both desired digital-input states at 0, so an input counts
        /// as OK only when it reads 0.
        /// </summary>
        public Result getKentixHealthInformation(string ip, string community, string onlyArmedSensorsRaw, int minTemp, int maxTemp, int minHum, int maxHum, int dewpoint, int co, int motion, Result result)
        {
            return getKentixHealthInformation(ip, community, onlyArmedSensorsRaw, minTemp, maxTemp, minHum, maxHum, dewpoint, co, motion, 0, 0, result);
        }

        /// <summary>
        /// Keeps a fixed order: reset the report, check reachability, detect firmware, read
        /// sensors. Detection and reading each run only while result.State is OK, and that includes
        /// the state the caller passed in; a result arriving in another state skips both but still
        /// gets its Message. For the temperature, humidity, dewpoint and CO limits, -1 keeps the
        /// limit read from the device. Passing motion -1 skips the motion check on both paths.
        /// </summary>
        public Result getKentixHealthInformation(string ip, string community, string onlyArmedSensorsRaw, int minTemp, int maxTemp, int minHum, int maxHum, int dewpoint, int co, int motion, int desiredStateOnInput1, int desiredStateOnInput2, Result result)
        {
            // The builder is replaced on every call, so text from an earlier call on this instance
            // never reaches this report. Both read paths append to this same field.
            this.oldMessage = new StringBuilder();
            this.oldMessage.AppendLine("Kentix MultiSensor Overview");
            this.oldMessage.AppendLine("-----------------------------------------------------");

            // The client created here is passed to detection and to the chosen read path, so every
            // request in this call uses the timeout set on the next line.
            SNMP snmp = new SNMP(2);
            snmp.Timeout = 15000;

            // Declared outside the try so the second stage can pass it on. The unsupported-device
            // message prints null in its place if it was never set.
            IPAddress ipAddress = null;

            // bool.TryParse writes false into the out variable when the text is null, empty or
            // not "true"/"false", so this default is restored after a failed parse. On the older
            // firmware path a false value judges every sensor, armed or not.
            bool onlyArmedSensors = true;

            try
            {
                // Example: "False" parses, ignoring case, to false and judges unarmed sensors too;
                // "yes" fails to parse and becomes true.
                if (!bool.TryParse(onlyArmedSensorsRaw, out onlyArmedSensors))
                {
                    onlyArmedSensors = true;
                }

                // Resolves the host text once. The SNMP availability probe below receives the
                // original host text instead of this address.
                ipAddress = SNMP.getIPFromHostName(ip);

                // Ping test
                if (!snmp.isDeviceOnline(ipAddress))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ipAddress))
                    {
                        this.oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }

                // Same one-retry pattern for an SNMP answer. This probe ignores the ping outcome,
                // so one result can carry both pingFail and snmpFail.
                if (!snmp.isPossible(ip, community))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        this.oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }

                // Created only when missing, with MeasurementUnit.None. Both read paths call
                // setValue on it without a null check of their own.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.None);
                }

                // Skipped when reachability failed. In that case the version keeps its previous
                // value and the factor stays as it was, and the same state test also skips the
                // read stage below.
                if (result.State == ResultState.OK)
                {
                    // determine device version, requires ipAddress and community to be set correctly
                    kentixDeviceVersion = this.detectVersion(snmp, ipAddress, community);

                    // -1 means none of the probes answered. The notSupp value and the ERROR state
                    // end the check, because the read stage needs an OK state.
                    if (kentixDeviceVersion == -1)
                    {
                        result.State = ResultState.ERROR;
                        this.oldMessage.AppendLine("--ERROR: Kentix Device with ip " + (ipAddress == null ? null : ipAddress.ToString()) + " is not supported. Please contact our support for further help!");
                        result.addValue("notSupp", new ResultValue(ResultState.ERROR));
                    }
                    else
                    {
                        // Every number detectVersion can return apart from -1 meets this test, so
                        // after detection the factor is always 10. Example: a raw 235 becomes 23.5
                        // once divided and rounded to one decimal.
                        if ((kentixDeviceVersion >= 1 && kentixDeviceVersion <= 3) || kentixDeviceVersion == 5)
                        {
                            // we need to divide values by 10
                            DIVISION_FACTOR = 10;
                        }

                        log4.Debug("Device snmp firmware: v" + kentixDeviceVersion);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception in the setup stage, such as a failed host lookup or probe, becomes
                // a generic message and unknownInitErr. The ERROR state then stops the read stage.
                log4.Error("Kentix MultiLan Health, init funcs. ", ex);
                this.oldMessage.AppendLine("An unknown error occured during the initalization of our Kentix MultiLan check.");
                result.State = ResultState.ERROR;
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            // The version is valid here only because a -1 detection already set ERROR.
            if (result.State == ResultState.OK)
            {
                try
                {
                    // Versions 1, 2 and 3 reach the per-value OID path here, because
                    // detectVersion never returns 4. Version 5 uses the table path.
                    if (kentixDeviceVersion >= 1 && kentixDeviceVersion < 5)
                    {
                        result = this.getKentixOldMultiLans(
                                        snmp,
                                        ipAddress,
                                        community,
                                        onlyArmedSensors,
                                        minTemp,
                                        maxTemp,
                                        minHum,
                                        maxHum,
                                        dewpoint,
                                        co,
                                        motion,
                                        desiredStateOnInput1,
                                        desiredStateOnInput2,
                                        result);
                    }
                    else
                    {
                        // Reached for version 5. The table path reads kentixDeviceVersion only
                        // indirectly, through DIVISION_FACTOR.
                        result = this.getKentixNewMultiLans(
                                        snmp,
                                        ipAddress,
                                        community,
                                        onlyArmedSensors,
                                        minTemp,
                                        maxTemp,
                                        minHum,
                                        maxHum,
                                        dewpoint,
                                        co,
                                        motion,
                                        desiredStateOnInput1,
                                        desiredStateOnInput2,
                                        result);
                    }
                }
                catch (Exception ex)
                {
                    // Both read paths wrap each sensor section in its own try. This catch
                    // therefore mainly sees failures outside those sections, such as adding the
                    // final sensorInfo value.
                    log4.Error("Kentix MultiLan Health, init funcs. ", ex);
                    this.oldMessage.AppendLine("An unknown error occured during the execution of our Kentix MultiLan check.");
                    result.State = ResultState.ERROR;
                    result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                }
            }
            // Runs on every path, so the report is attached whether the check succeeded, failed
            // during setup or failed while reading.
            result.Message = this.oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Table read path for firmware 5. Each sensor kind is fetched as a whole table, and each
        /// row is judged on its own, with the zero-based row index used in messages and measurement
        /// names. Sections run in a fixed order, each with its own catches, so a failure in one
        /// still lets the later ones run. All verdicts collect in one ResultValue added as
        /// sensorInfo. Its summaryState is ERROR when any section set atLeastOneError.
        /// </summary>
        private Result getKentixNewMultiLans(
                                                SNMP snmp,
                                                IPAddress ipAddress,
                                                string community,
                                                bool onlyArmedSensors,
                                                int minTemp,
                                                int maxTemp,
                                                int minHum,
                                                int maxHum,
                                                int dewpoint,
                                                int co,
                                                int motion,
                                                int desiredStateOnInput1,
                                                int desiredStateOnInput2,
                                                Result result
                                            )
        {
            // temp
            // hum
            // dew
            // co
            // motion

            double temp = 0;
            // Shared collector for every section. It starts as INFORMATION and receives keys such
            // as tempState once per table row, so a device with several rows adds the same key
            // more than once.
            ResultValue subVal = new ResultValue(ResultState.INFORMATION);

            // Set by sections that judge a reading as failed, and it alone decides summaryState.
            // result.State is set directly in each failing branch.
            bool atLeastOneError = false;

            try
            {
                //Temp
                Variable[,] tempTable = snmp.getSNMPTable(ipAddress, TEMP_TABLE, community);

                // temp is declared outside the loop and keeps the last row's value, which the
                // dewpoint section later subtracts from. Device limits are only rounded, not
                // divided. Example: raw 235 with factor 10 gives 23.5, compared against a device
                // max such as 30.
                for (int i = 0; i < tempTable.GetLength(0); i++)
                {
                    int sensorNumber = i + 1;
                    temp = Math.Round(double.Parse(tempTable[i, TEMP_TABLE_VALUE - 1].Data.ToString()) / DIVISION_FACTOR, 1);
                    double min = Math.Round(double.Parse(tempTable[i, TEMP_TABLE_MIN - 1].Data.ToString()), 1);
                    double max = Math.Round(double.Parse(tempTable[i, TEMP_TABLE_MAX - 1].Data.ToString()), 1);
                    int alarm = int.Parse(tempTable[i, TEMP_TABLE_ALARM - 1].Data.ToString());

                    // A caller limit of -1 keeps the device limit, and any other value replaces it
                    // for every row. Example: with maxTemp 28, a reading of 29.0 is an error even
                    // if the device max is 35.
                    if (maxTemp != -1)
                    {
                        max = maxTemp;
                    }
                    if (minTemp != -1)
                    {
                        min = minTemp;
                    }

                    // Rows whose scaled value matches a marker in isSensorAvailable are reported
                    // as information rather than compared. Their value is still stored as a
                    // measurement.
                    if (this.isSensorAvailable(temp))
                    {
                        if (temp < min || temp > max)
                        {
                            result.State = ResultState.ERROR;
                            subVal.addValue("tempState", ResultState.ERROR);
                            atLeastOneError = true;
                            this.oldMessage.AppendLine("--Error: Temperature " + i + " is " + temp + "C (min: " + min + ", max: " + max + ")");
                        }
                        else
                        {
                            subVal.addValue("tempState", ResultState.OK);
                            this.oldMessage.AppendLine("--OK: Temperature " + i + " is " + temp + "C (min: " + min + ", max: " + max + ")");
                        }
                    }
                    else
                    {
                        subVal.addValue("tempState", ResultState.INFORMATION);
                        this.oldMessage.AppendLine("--Information: Temperature " + i + " is not available" + " ("+ temp +")");
                    }
                    subVal.addValue("temp", temp);

                    // Measurement names carry the zero-based row index, so the first sensor is
                    // stored as Temperature 0 in C.
                    result.MeasurementValues.setValue("Temperature " + i + " in C", temp);
                }
            }
            catch(ArgumentException agrEx)
            {
                // An ArgumentException anywhere in this loop ends the section with only a log
                // line: no message, state or flag. Rows already handled keep their entries.
                log4.Error("Multiple temperture reported, ignoring");
            }
            catch (OverflowException overflowEx) 
            {
                // An OverflowException, such as int.Parse meeting a number outside the int range,
                // is treated as no sensor. It adds information entries only and leaves
                // result.State untouched.
                log4.Error("Kentix MultiLan, temp table fail", overflowEx);
                this.oldMessage.AppendLine("--Information: No temperature available");
                subVal.addValue("noSurTemp", ResultState.INFORMATION);
                subVal.addValue("dewState", ResultState.INFORMATION);
            }
            catch (Exception ex)
            {
                // Any other failure ends the whole section as ERROR. Examples are a
                // FormatException from a non-numeric cell, an index outside the returned table, or
                // a failed fetch.
                log4.Error("Kentix MultiLan, temp table fail", ex);
                this.oldMessage.AppendLine("--ERROR: No temperature available");
                subVal.addValue("noTemp", ResultState.ERROR);
                subVal.addValue("tempState", ResultState.ERROR);
                result.State = ResultState.ERROR;
                atLeastOneError = true;
            }

            try
            {
                //Humidity
                Variable[,] hmTable = snmp.getSNMPTable(ipAddress, HUM_TABLE, community);

                // Humidity rows are scaled like temperature. Example: minHum -1, maxHum 60 and a
                // raw 655 with factor 10 gives 65.5, above 60, so an error.
                for (int i = 0; i < hmTable.GetLength(0); i++)
                {                   
                    int sensorNumber = i + 1;
                    
                    double hum = Math.Round(double.Parse(hmTable[i, HUM_TABLE_VALUE - 1].Data.ToString()) / DIVISION_FACTOR, 1);
                    double min = 0;

                    double max = 0;
                    try
                    {
                        // The max comes from column 5 (array index 4). When that cell is 0 or
                        // cannot be read, the cell at index HUM_TABLE_ALARM, which is column 4, is
                        // used instead. Example: column 5 holds 0 and column 4 holds 70, so max
                        // becomes 70.
                        max = Math.Round(double.Parse(hmTable[i, HUM_TABLE_MAX - 1].Data.ToString()), 1);
                        if (max == 0)
                        {
                            double temp2 = Math.Round(double.Parse(hmTable[i, HUM_TABLE_ALARM].Data.ToString()), 1);
                            if (temp2 != max)
                            {
                                max = temp2;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        log4.Debug("new max value because of exception");
                        // If this fallback read also throws, the exception leaves the row loop and
                        // goes to the section catches.
                        max = Math.Round(double.Parse(hmTable[i, HUM_TABLE_ALARM].Data.ToString()), 1);
                    }
                    
                    int alarm = int.Parse(hmTable[i, HUM_TABLE_VALUE].Data.ToString());

                    if (maxHum != -1)
                    {
                        max = maxHum;
                    }
                    if (minHum != -1)
                    {
                        min = minHum;
                    }

                    if (this.isSensorAvailable(hum))
                    {
                        if (hum > max || hum < min)
                        {
                            result.State = ResultState.ERROR;
                            subVal.addValue("humState", ResultState.ERROR);
                            atLeastOneError = true;
                            this.oldMessage.AppendLine("--Error: Humidity " + i + " is " + hum + "% ( max: " + max + ")");
                        }
                        else
                        {
                            subVal.addValue("humState", ResultState.OK);
                            this.oldMessage.AppendLine("--OK: Humidity " + i + " is " + hum + "% ( min: " + min + " max: " + max + ")");
                        }
                    }
                    else
                    {
                        subVal.addValue("humState", ResultState.INFORMATION);
                        this.oldMessage.AppendLine("--Information: Humidity " + i + " is not available" + " ("+ hum +")");
                    }
                    subVal.addValue("hum", hum);
                    result.MeasurementValues.setValue("Humidity " + i + " in %", hum);
                }
            }
            catch (ArgumentException agrEx)
            {
                log4.Error("Multiple humidity reported, ignoring");
            }
            catch (OverflowException overflowEx)
            {
                log4.Error("Kentix MultiLan, hum table fail", overflowEx);
                this.oldMessage.AppendLine("--Information: No humidity available");
                subVal.addValue("noSurTemp", ResultState.INFORMATION);
                subVal.addValue("dewState", ResultState.INFORMATION);
            }
            catch (Exception ex)
            {
                log4.Error("Kentix MultiLan, hum table fail", ex);
                this.oldMessage.AppendLine("--ERROR: No humidity available");
                subVal.addValue("noHum", ResultState.ERROR);
                subVal.addValue("humState", ResultState.ERROR);
                result.State = ResultState.ERROR;
                atLeastOneError = true;
            }

            try
            {
                // The surface temperature is the last temperature row minus this row's scaled
                // dewpoint, and a gap at least as large as the threshold is OK. Example: temp
                // 22.5, dewpoint 12.0 and threshold 3 give 10.5, which is OK. If the temperature
                // section failed before its first row, temp is still 0.
                Variable[,] dewTable = snmp.getSNMPTable(ipAddress, DEW_TABLE, community);

                for (int i = 0; i < dewTable.GetLength(0); i++)
                {
                    int sensorNumber = i + 1;
                    
                    double dewpointTable = Math.Round(double.Parse(dewTable[i, DEW_TABLE_VALUE - 1].Data.ToString()) / DIVISION_FACTOR, 1);
                    double max = Math.Round(double.Parse(dewTable[i, DEW_TABLE_MAX - 1].Data.ToString()), 1);
                    int alarm = int.Parse(dewTable[i, DEW_TABLE_ALARM - 1].Data.ToString());

                    if (dewpoint != -1)
                    {
                        max = dewpoint;
                    }

                    double surTemp = temp - dewpointTable;
                    surTemp = Math.Round(surTemp, 1);

                    if (this.isSensorAvailable(dewpointTable))
                    {
                        if (max <= surTemp)
                        {
                            subVal.addValue("dewState", ResultState.OK);
                            this.oldMessage.AppendLine("--OK: Surface temperature is " + surTemp + "C ( Dewpoint at " + dewpointTable + "C )");
                        }
                        else
                        {
                            result.State = ResultState.ERROR;
                            subVal.addValue("dewState", ResultState.ERROR);
                            atLeastOneError = true;
                            this.oldMessage.AppendLine("--Error: Surface temperature is " + surTemp + "C ( Dewpoint at " + dewpointTable + "C )");
                        }
                    }
                    else
                    {
                        subVal.addValue("dewState", ResultState.INFORMATION);
                        this.oldMessage.AppendLine("--Information: Surface temperature " + i + " is not available" + " (" + dewpointTable + ")");
                    }
                    
                    subVal.addValue("surfTemp", surTemp);
                    subVal.addValue("dewPoint", dewpointTable);

                    // The measurement name has no row index, so with several dewpoint rows each
                    // row writes to the same name.
                    result.MeasurementValues.setValue("Surface temperature in C", surTemp);
                }

            }
            catch (ArgumentException agrEx)
            {
                log4.Error("Multiple Surface temp reported, ignoring");
            }
            catch (OverflowException overflowEx)
            {
                log4.Error("Kentix MultiLan, surface table overflow", overflowEx);
                this.oldMessage.AppendLine("--Information: No surface temp available");
                subVal.addValue("noSurTemp", ResultState.INFORMATION);
                subVal.addValue("dewState", ResultState.INFORMATION);
            }
            catch (Exception ex)
            {
                log4.Error("Kentix MultiLan, surface temp table fail", ex);
                this.oldMessage.AppendLine("--ERROR: No surface temp available");
                subVal.addValue("noSurTemp", ResultState.ERROR);
                subVal.addValue("dewState", ResultState.ERROR);
                result.State = ResultState.ERROR;
                atLeastOneError = true;
            }

            // CO checks
            try
            {
                // CO values are neither divided by the factor nor checked against a minimum. Only
                // a reading strictly above the max, from the device or from co, is an error; with
                // co 50, a reading of 50 is still OK.
                Variable[,] coTable = snmp.getSNMPTable(ipAddress, CO_TABLE, community);

                for (int i = 0; i < coTable.GetLength(0); i++)
                {
                    int sensorNumber = i + 1;                    

                    double carbon = Math.Round(double.Parse(coTable[i, CO_TABLE_VALUE - 1].Data.ToString()), 1);
                    double max = Math.Round(double.Parse(coTable[i, CO_TABLE_MAX - 1].Data.ToString()), 1);

                    int alarm = int.Parse(coTable[i, CO_TABLE_ALARM - 1].Data.ToString());

                    if (co != -1)
                    {
                        max = co;
                    }

                    if (this.isSensorAvailable(carbon))
                    {
                        if (carbon > max)
                        {
                            result.State = ResultState.ERROR;
                            subVal.addValue("coState", ResultState.ERROR);
                            atLeastOneError = true;
                            this.oldMessage.AppendLine("--Error: Carbon monoxide is at " + carbon + "% (max: " + max + ")");
                        }
                        else
                        {
                            subVal.addValue("coState", ResultState.OK);
                            this.oldMessage.AppendLine("--OK: Carbon monoxide " + i + " is " + carbon + "% (max: " + max + ")");
                        }
                    }
                    else
                    {
                        subVal.addValue("coState", ResultState.INFORMATION);
                        this.oldMessage.AppendLine("--Information: Carbon monoxide " + i + " is not available" + " (" + carbon + ")");
                    }
                    subVal.addValue("co", carbon);
                    result.MeasurementValues.setValue("Carbon monoxide " + i + " in %", carbon);
                }
            }
            catch (ArgumentException agrEx)
            {
                log4.Error("Multiple carbon monoxide ", agrEx);
            }
            catch (OverflowException overflowEx)
            {
                log4.Error("Kentix MultiLan, co table fail", overflowEx);
                this.oldMessage.AppendLine("--Information: No carbon monoxide available");
                subVal.addValue("noSurTemp", ResultState.INFORMATION);
                subVal.addValue("dewState", ResultState.INFORMATION);
            }
            catch (Exception ex)
            {
                log4.Error("Kentix MultiLan, co table fail", ex);
                this.oldMessage.AppendLine("--ERROR: No carbon monoxide available");
                subVal.addValue("noCo", ResultState.ERROR);
                subVal.addValue("coState", ResultState.ERROR);
                result.State = ResultState.ERROR;
                atLeastOneError = true;
            }

            // motion checks
            try
            {
                // motion -1 skips the table fetch entirely and reports deactivated. Any other
                // value only enables the check; this path does not use it as a limit.
                if (motion == -1)
                {
                    this.oldMessage.AppendLine("--INFO: Motion sensor not armed!");
                    subVal.addValue("motNoArm", ResultState.INFORMATION);
                    subVal.addValue("moState", ResultState.INFORMATION);
                    subVal.addValue("motion", "deactivated");
                }
                else
                {
                    Variable[,] moTable = snmp.getSNMPTable(ipAddress, MO_TABLE, community);

                    int tableRows = moTable.GetLength(0);

                    // An empty table with the check enabled counts as a missing sensor: noMo,
                    // moState ERROR and result.State ERROR.
                    if (tableRows <= 0) {
                        this.oldMessage.AppendLine("--ERROR: No motion sensor available");
                        subVal.addValue("noMo", ResultState.ERROR);
                        subVal.addValue("moState", ResultState.ERROR);
                        result.State = ResultState.ERROR;
                    } else {
                        for (int i = 0; i < tableRows; i++)
                        {
                            int sensorNumber = i + 1;
                            //column displayed values = 2, alarm = 3, max = 4

                            double tableMotion = Math.Round(double.Parse(moTable[i, MO_TABLE_VALUE - 1].Data.ToString()), 1);
                            double max = Math.Round(double.Parse(moTable[i, MO_TABLE_MAX - 1].Data.ToString()), 1);
                            double alarm = Math.Round(double.Parse(moTable[i, MO_TABLE_ALARM - 1].Data.ToString()), 1);

                            string motionString = String.Empty;

                            // Rows are judged by the alarm column against the max column, and the
                            // alarm number is what gets stored as the measurement. The value
                            // column must still parse as a number, but it does not decide.
                            // Example: alarm 1 and max 0 give yes and ERROR.
                            if (alarm > max)
                            {
                                motionString = "yes";
                                result.State = ResultState.ERROR;
                                subVal.addValue("moState", ResultState.ERROR);
                                atLeastOneError = true;

                                this.oldMessage.AppendLine("--Error: Motion sensor is active:" + motionString);
                            } else {
                                motionString = "no";
                                subVal.addValue("moState", ResultState.OK);
                                this.oldMessage.AppendLine("--OK: Motion sensor is active:" + motionString);
                            }
                            subVal.addValue("motion", motionString);
                            result.MeasurementValues.setValue("Motion sensor " + i, alarm);
                        }
                    }
                }            
            }
            catch (OverflowException overflowEx)
            {
                log4.Error("Kentix MultiLan, motion fail", overflowEx);
                this.oldMessage.AppendLine("--Information: No motion sensor available");
                subVal.addValue("noSurTemp", ResultState.INFORMATION);
                subVal.addValue("dewState", ResultState.INFORMATION);
            }
            catch (Exception ex)
            {
                log4.Error("Kentix MultiLan, motion fail", ex);
                this.oldMessage.AppendLine("--ERROR: No motion sensor available");
                subVal.addValue("noMo", ResultState.ERROR);
                subVal.addValue("moState", ResultState.ERROR);
                result.State = ResultState.ERROR;
                atLeastOneError = true;
            }

            try
            {
                // leckage
                Variable[,] leckageTable = snmp.getSNMPTable(ipAddress, LECKAGE_TABLE, community);

                // Only a state of 1 counts as OK; any other parsed number, such as 0 or 2, is an
                // error, and a parsed -1 skips the row. Any failure in this section, even after
                // some rows, is only logged and leaves state and flags as they are.
                for (int i = 0; i < leckageTable.GetLength(0); i++)
                {
                    string leckageName = "no Name";
                    int leckageValue = -1;

                        leckageName = leckageTable[i, LECKAGE_NAME - 1].Data.ToString();
                        leckageValue = int.Parse(leckageTable[i, LECKAGE_VALUE - 1].Data.ToString());

                        if (leckageValue != -1)
                        {
                            if (leckageValue == 1)
                            {
                                subVal.addValue("leckState", ResultState.OK);
                                this.oldMessage.AppendLine("--OK: " + leckageName + " is in state OK (" + leckageValue + ")");

                            }
                            else
                            {
                                subVal.addValue("leckState", ResultState.ERROR);
                                result.State = ResultState.ERROR;
                                atLeastOneError = true;
                                this.oldMessage.AppendLine("--ERROR: "+ leckageName +" is in state Error ("+leckageValue +") ");
                            }
                            subVal.addValue("leckValue", leckageValue);
                            subVal.addValue("leckName", leckageName);
                        }      
                }
            }
            catch (Exception ex)
            {
                log4.Error("Kentix MultiLan, no leckage sensor available");
            }

            try {
                // Both digital-input tables share one try. A failure fetching the second table
                // after the first was judged keeps the first table's entries and adds noDigitalIn.
                // Within a row, a cell that fails to read leaves the value at -1, so the row gets
                // INFO and is not compared.
                Variable[,] digiInTable = snmp.getSNMPTable(ipAddress, DIGI1_TABLE, community);

                int digiInTableRows = digiInTable.GetLength(0);

                for (int i = 0; i < digiInTableRows; i++)
                {
                    string digiInName = "no Name";
                    int digiInValue = -1;

                    try
                    {
                        digiInName = digiInTable[i, DIGI1_NAME - 1].Data.ToString();
                        digiInValue = int.Parse(digiInTable[i, DIGI1_VALUE - 1].Data.ToString());
                    }
                    catch (Exception ex)
                    {
                        subVal.addValue("noDigiIn1", ResultState.INFORMATION);
                        oldMessage.AppendLine("--INFO: " + digiInName + " not available");
                        subVal.addValue("digi1State", ResultState.INFORMATION);
                    }

                    if (digiInValue != -1)
                    {
                        // The expected state comes from the caller, and the short overload passes
                        // 0. Example: desired 1 and a reading of 0 is an ERROR.
                        if (digiInValue == desiredStateOnInput1)
                        {
                            subVal.addValue("digi1State", ResultState.OK);
                            oldMessage.AppendLine("--OK: " + digiInName + " is in state OK (" + digiInValue + ")");

                        }
                        else
                        {
                            subVal.addValue("digi1State", ResultState.ERROR);
                            result.State = ResultState.ERROR;
                            atLeastOneError = true;
                            oldMessage.AppendLine("--ERROR: " + digiInName + " is in state Error (" + digiInValue + ") ");
                        }
                        subVal.addValue("digiIn1Value", digiInValue);
                        subVal.addValue("digiIn1Name", digiInName);
                    }
                }

                digiInTable = snmp.getSNMPTable(ipAddress, DIGI2_TABLE, community);

                digiInTableRows = digiInTable.GetLength(0);

                for (int i = 0; i < digiInTableRows; i++)
                {
                    string digiInName = "no Name";
                    int digiInValue = -1;

                    try
                    {
                        digiInName = digiInTable[i, DIGI2_NAME - 1].Data.ToString();
                        digiInValue = int.Parse(digiInTable[i, DIGI2_VALUE - 1].Data.ToString());
                    }
                    catch (Exception ex)
                    {
                        subVal.addValue("noDigiIn2", ResultState.INFORMATION);
                        oldMessage.AppendLine("--INFO: " + digiInName + " not available");
                        subVal.addValue("digi2State", ResultState.INFORMATION);
                    }

                    if (digiInValue != -1)
                    {
                        if (digiInValue == desiredStateOnInput2)
                        {
                            subVal.addValue("digi2State", ResultState.OK);
                            oldMessage.AppendLine("--OK: " + digiInName + " is in state OK (" + digiInValue + ")");

                        }
                        else
                        {
                            subVal.addValue("digi2State", ResultState.ERROR);
                            result.State = ResultState.ERROR;
                            atLeastOneError = true;
                            oldMessage.AppendLine("--ERROR: " + digiInName + " is in state Error (" + digiInValue + ") ");
                        }
                        subVal.addValue("digiIn2Value", digiInValue);
                        subVal.addValue("digiIn2Name", digiInName);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Kentix MultiLan, digital input fail", ex);
                subVal.addValue("noDigitalIn", ResultState.INFORMATION);
            }

            // summaryState follows atLeastOneError alone, while result.State may already be ERROR
            // from branches that do not set the flag.
            if (atLeastOneError)
            {
                subVal.addValue("summaryState", ResultState.ERROR);
            }
            else
            {
                subVal.addValue("summaryState", ResultState.OK);
            }
            result.addValue("sensorInfo", subVal);
            return result;
        }

        /// <summary>
        /// Per-value read path for firmware 1, 2 and 3. The version number is placed into each OID
        /// template, and each value needs a separate SNMP request. A sensor is judged when
        /// onlyArmedSensors is false or the device reports it as armed (1); otherwise it is listed
        /// as not armed without an error.
        /// </summary>
        private Result getKentixOldMultiLans(
                                                SNMP snmp, 
                                                IPAddress ipAddress, 
                                                string community, 
                                                bool onlyArmedSensors, 
                                                int minTemp,
                                                int maxTemp,
                                                int minHum,
                                                int maxHum,
                                                int dewpoint,
                                                int co,
                                                int motion,
                                                int desiredStateOnInput1, 
                                                int desiredStateOnInput2, 
                                                Result result
                                            )
        {
            // temp
            // hum
            // dew
            // co
            // motion

            ResultValue subVal = new ResultValue(ResultState.INFORMATION);

            // temp sits outside the temperature section because the dewpoint section subtracts
            // from it. It is set before the armed test, so an unarmed temperature sensor still
            // feeds the surface calculation, and a failed read leaves it at 0.
            double temp = 0;

            bool atLeastOneError = false;

            try
            {
                // The RAW debug line sends its own request, so the temperature value is requested
                // twice in this section.
                log4.Debug("OID: " + string.Format(TEMP_VALUE, kentixDeviceVersion));
                log4.Debug("RAW: " + snmp.getSNMPValue(ipAddress, string.Format(TEMP_VALUE, kentixDeviceVersion), community));
                double temperature = Math.Round(double.Parse(snmp.getSNMPValue(ipAddress, string.Format(TEMP_VALUE, kentixDeviceVersion), community)) / DIVISION_FACTOR, 1);
                double min = Math.Round(double.Parse(snmp.getSNMPValue(ipAddress, string.Format(TEMP_MIN, kentixDeviceVersion), community)), 1);
                double max = Math.Round(double.Parse(snmp.getSNMPValue(ipAddress, string.Format(TEMP_MAX, kentixDeviceVersion), community)), 1);
                // All five reads must parse before any check runs. One failure sends the whole
                // temperature section to the ERROR catch, even when the sensor would have been
                // unarmed.
                int alarm = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(TEMP_ALARM, kentixDeviceVersion), community));
                int armed = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(TEMP_ARMED, kentixDeviceVersion), community));

                temp = temperature;

                // Overrides apply only to judged sensors. Example: temp 31.5, device max 30 and
                // maxTemp -1 give an error; with maxTemp 35 the reading passes.
                if (!onlyArmedSensors || armed == 1)
                {
                    if (maxTemp != -1)
                    {
                        max = maxTemp;
                    }
                    if (minTemp != -1)
                    {
                        min = minTemp;
                    }

                    if (temp < min || temp > max)
                    {
                        result.State = ResultState.ERROR;
                        subVal.addValue("tempState", ResultState.ERROR);
                        atLeastOneError = true;
                        this.oldMessage.AppendLine("--Error: Temperature is " + temp + "C (min: " + min + ", max: " + max + ")");
                    }
                    else
                    {
                        subVal.addValue("tempState", ResultState.OK);
                        this.oldMessage.AppendLine("--OK: Temperature is " + temp + "C (min: " + min + ", max: " + max + ")");
                    }
                    subVal.addValue("temp", temp);
                    
                    // Measurement names carry no sensor index here, because each group is read
                    // from a single OID set.
                    result.MeasurementValues.setValue("Temperature in C", temp);
                }
                else
                {
                    this.oldMessage.AppendLine("--INFO: Temperature not armed!");
                    subVal.addValue("tempNoArm", ResultState.INFORMATION);
                    subVal.addValue("tempState", ResultState.INFORMATION);
                }

            }
            catch (Exception ex)
            {
                log4.Error("Kentix MultiLan, temp fail", ex);
                this.oldMessage.AppendLine("--ERROR: No temperature available");
                subVal.addValue("noTemp", ResultState.ERROR);
                subVal.addValue("tempState", ResultState.ERROR);
                result.State = ResultState.ERROR;
                atLeastOneError = true;
            }

            // Unlike the table path, the lower bound here comes from the device min OID unless
            // minHum overrides it.
            try
            {
                //Humidity
                double humidity = Math.Round(double.Parse(snmp.getSNMPValue(ipAddress, string.Format(HUMIDITY_VALUE, kentixDeviceVersion), community)) / DIVISION_FACTOR, 1);
                double min = Math.Round(double.Parse(snmp.getSNMPValue(ipAddress, string.Format(HUMIDITY_MIN, kentixDeviceVersion), community)), 1);
                double max = Math.Round(double.Parse(snmp.getSNMPValue(ipAddress, string.Format(HUMIDITY_MAX, kentixDeviceVersion), community)), 1);
                int alarm = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(HUMIDITY_ALARM, kentixDeviceVersion), community));
                int armed = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(HUMIDITY_ARMED, kentixDeviceVersion), community));

                if (!onlyArmedSensors || armed == 1)
                {
                    if (maxHum != -1)
                    {
                        max = maxHum;
                    }
                    if (minHum != -1)
                    {
                        min = minHum;
                    }

                    if (humidity < min || humidity > max)
                    {
                        result.State = ResultState.ERROR;
                        subVal.addValue("humState", ResultState.ERROR);
                        atLeastOneError = true;
                        this.oldMessage.AppendLine("--Error: Humidity is " + humidity + "% (min: " + min + ", max: " + max + ")");                        
                    }
                    else
                    {
                        subVal.addValue("humState", ResultState.OK);
                        this.oldMessage.AppendLine("--OK: Humidity is " + humidity + "% (min: " + min + ", max: " + max + ")");                        
                    }

                    subVal.addValue("hum", humidity);

                    result.MeasurementValues.setValue("Humidity in %", humidity);
                }
                else
                {
                    this.oldMessage.AppendLine("--INFO: Humidity not armed!");
                    subVal.addValue("humNoArm", ResultState.INFORMATION);
                    subVal.addValue("humState", ResultState.INFORMATION);
                }

            }
            catch (Exception ex)
            {
                log4.Error("Kentix MultiLan, hum fail", ex);
                this.oldMessage.AppendLine("--ERROR: No humidity available");
                subVal.addValue("noHum", ResultState.ERROR);
                subVal.addValue("humState", ResultState.ERROR);
                result.State = ResultState.ERROR;
                atLeastOneError = true;
            }

            try
            {
                // The DEW_MIN reading is the threshold, and dewpoint replaces it before the armed
                // test when not -1. The gap is not rounded here. Example: temp 20.0 and dewpoint
                // 18.5 give 1.5, below a threshold of 2, so an error.
                double dewpointValue = Math.Round(double.Parse(snmp.getSNMPValue(ipAddress, string.Format(DEW_VALUE, kentixDeviceVersion), community)) / DIVISION_FACTOR, 1);
                double max = Math.Round(double.Parse(snmp.getSNMPValue(ipAddress, string.Format(DEW_MIN, kentixDeviceVersion), community)), 1);
                int alarm = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(DEW_ALARM, kentixDeviceVersion), community));
                int armed = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(DEW_ARMED, kentixDeviceVersion), community));

                if (dewpoint != -1)
                {
                    max = dewpoint;
                }

                if (!onlyArmedSensors || armed == 1)
                {
                    double surTemp = temp - dewpointValue;
                    

                    if(max <= surTemp)
                    {
                        subVal.addValue("dewState", ResultState.OK);
                        this.oldMessage.AppendLine("--OK: Surface temperature is " + surTemp + "C ( Dewpoint at " + dewpointValue + "C )");
                    }
                    else
                    {
                        result.State = ResultState.ERROR;
                        subVal.addValue("dewState", ResultState.ERROR);
                        atLeastOneError = true;
                        this.oldMessage.AppendLine("--Error: Surface temperature is " + surTemp + "C ( Dewpoint at " + dewpointValue + "C )");
                    }

                    subVal.addValue("surfTemp", surTemp);
                    subVal.addValue("dewPoint", dewpointValue);

                    result.MeasurementValues.setValue("Surface temperature in C", surTemp);
                }
                else
                {
                    this.oldMessage.AppendLine("--INFO: Surface temperature not armed!");
                    subVal.addValue("surfTempNoArm", ResultState.INFORMATION);
                    subVal.addValue("dewState", ResultState.INFORMATION);
                }

            }
            catch (Exception ex)
            {
                log4.Error("Kentix MultiLan, surface temp fail", ex);
                this.oldMessage.AppendLine("--ERROR: No surface temp available");
                subVal.addValue("noSurTemp", ResultState.ERROR);
                subVal.addValue("dewState", ResultState.ERROR);
                result.State = ResultState.ERROR;
                atLeastOneError = true;
            }

            // CO checks
            try
            {
                // CO readings are parsed as int and not divided. A reading with a decimal part
                // throws FormatException and lands in the ERROR catch.
                int carbonValue = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(CO_VALUE, kentixDeviceVersion), community));
                int max = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(CO_MAX, kentixDeviceVersion), community));
                int alarm = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(CO_ALARM, kentixDeviceVersion), community));
                int armed = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(CO_ARMED, kentixDeviceVersion), community));

                if (!onlyArmedSensors || armed == 1)
                {
                    if (co != -1)
                    {
                        max = co;
                    }

                    if (carbonValue > max)
                    {
                        subVal.addValue("coState", ResultState.ERROR);
                        result.State = ResultState.ERROR;
                        atLeastOneError = true;
                        this.oldMessage.AppendLine("--Error: Carbon monoxide is at " + carbonValue + "% (max: " + max + ")");
                    }
                    else
                    {
                        subVal.addValue("coState", ResultState.OK);
                        this.oldMessage.AppendLine("--OK: Carbon monoxide is at " + carbonValue + "% (max: " + max + ")");
                    }
                    subVal.addValue("co", carbonValue);
                    result.MeasurementValues.setValue("Carbon monoxide in %", carbonValue);
                }
                else
                {
                    this.oldMessage.AppendLine("--INFO: Carbon monoxide not armed!");
                    subVal.addValue("carbonNoArm", ResultState.INFORMATION);
                    subVal.addValue("coState", ResultState.INFORMATION);
                }

            }
            catch (Exception ex)
            {
                log4.Error("Kentix MultiLan, Carbon monoxide fail", ex);
                this.oldMessage.AppendLine("--ERROR: No carbon monoxide available");
                subVal.addValue("noCarbon", ResultState.ERROR);
                subVal.addValue("coState", ResultState.ERROR);
                result.State = ResultState.ERROR;
                atLeastOneError = true;
            }

            // motion check
            try
            {
                if (motion == -1)
                {
                    this.oldMessage.AppendLine("--INFO: Motion sensor not armed!");
                    subVal.addValue("motNoArm", ResultState.INFORMATION);
                    subVal.addValue("moState", ResultState.INFORMATION);
                    subVal.addValue("motion", "deactivated");
                }
                else
                {
                    // Whenever the sensor is judged, motion becomes the limit, and a device alarm
                    // flag of 1 is an error regardless of the value. Example: motion 20, value 10
                    // and alarm 1 give ERROR.
                    int motionValue = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(MOTION_VALUE, kentixDeviceVersion), community));
                    int max = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(MOTION_MAX, kentixDeviceVersion), community));
                    int alarm = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(MOTION_ALARM, kentixDeviceVersion), community));
                    int armed = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(MOTION_ARMED, kentixDeviceVersion), community));

                    // When only armed sensors are checked, an unarmed motion sensor adds nothing at
                    // all, not even a not-armed message.
                    if (!onlyArmedSensors || armed == 1)
                    {
                        max = motion;
                        if (motionValue > max || alarm == 1)
                        {
                            subVal.addValue("moState", ResultState.ERROR);
                            result.State = ResultState.ERROR;
                            atLeastOneError = true;
                            this.oldMessage.AppendLine("--Error: Detected Motion is  " + motionValue + "% (max: " + max + ")");
                        }
                        else
                        {
                            subVal.addValue("moState", ResultState.OK);
                            this.oldMessage.AppendLine("--OK: Detected Motion is  " + motionValue + "% (max: " + max + ")");
                        }
                        subVal.addValue("motion", motionValue);
                        result.MeasurementValues.setValue("Motion in %", motionValue);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Kentix MultiLan, motion fail", ex);
                this.oldMessage.AppendLine("--ERROR: No motion information available");
                subVal.addValue("noMotion", ResultState.ERROR);
                subVal.addValue("moState", ResultState.ERROR);
                result.State = ResultState.ERROR;
                atLeastOneError = true;
            }

            //Alarmzones
            try
            {
                // Each row becomes its own ResultValue: ERROR when the state text parses to true,
                // OK when it parses to false. summarizeTrue counts the OK rows. The overview goes
                // straight onto result as alarmzoneelement, not into sensorInfo, and zone rows
                // never set atLeastOneError.
                List<ResultValue> alarmList = new List<ResultValue>();

                int summarizeTrue = 0;

                Variable[,] alarmZoneTable = snmp.getSNMPTable(ipAddress, V5_ZoneTable, community);
                int rowCnt = alarmZoneTable.GetLength(0);

                for (int i = 0; i < rowCnt; i++)
                {
                    string sensorName = string.Empty;

                    try
                    {
                        sensorName = alarmZoneTable[i, V5_ZONE_Name - 1].Data.ToString();
                    }
                    catch (Exception ex)
                    {
                        // A row whose name cell cannot be read stops the scan, and rows before it
                        // are still reported.
                        break;
                    }
                    // Boolean.Parse accepts only true or false, ignoring case and surrounding
                    // white space. Any other text throws, and the whole zone section is dropped
                    // with a log entry, so nothing is added to result.
                    bool condition = Boolean.Parse(alarmZoneTable[i, V5_ZONE_State - 1].Data.ToString());

                    ResultValue tmpVal = null;
                    
                    if(condition)
                    {
                        tmpVal = new ResultValue(ResultState.ERROR);
                    }
                    else
                    {
                        summarizeTrue += 1;
                        tmpVal = new ResultValue(ResultState.OK);
                    }

                    tmpVal.addValue("name", sensorName);                    

                    alarmList.Add(tmpVal);                    
                }

                if (alarmList.Count > 0)
                {
                    ResultValue zoneOVVal = null;

                    if(summarizeTrue != alarmList.Count)
                    {
                        result.State = ResultState.ERROR;
                        zoneOVVal = new ResultValue(ResultState.ERROR);
                    }
                    else
                    {
                        zoneOVVal = new ResultValue(ResultState.OK);
                    }
                    
                    // Example: three zones, one with a true state, give succCnt 2 and an ERROR
                    // overview that also sets result.State.
                    zoneOVVal.addValue("succCnt", summarizeTrue);
                    alarmList.ForEach(item => 
                    {
                        zoneOVVal.addValue("items", item);
                    });

                    result.addValue("alarmzoneelement", zoneOVVal);
                }
            }
            catch (Exception ex)
            {
                log4.Error("Kentix Alarm, multisensor info not available", ex);
            }

            //DigitalIn
            try
            {
                // Each input is read in its own inner try. A failed read leaves the value at -1
                // and the name as no Name, or as the read name if only the value failed, and this
                // is reported as INFO rather than an error.
                bool atLeastOneErrorInDigitalIn = false;

                string digiIn1Name = "no Name";
                string digiIn2Name = "no Name";

                int digiIn1Value = -1;
                int digiIn2Value = -1;

                try
                {
                    digiIn1Name = snmp.getSNMPValue(ipAddress, string.Format(DIGITAL_IN_NAME1, kentixDeviceVersion), community);
                    digiIn1Value = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(DIGITAL_IN_VALUE1, kentixDeviceVersion), community));
                }
                catch (Exception exInner)
                {
                    log4.Debug("DigitalIn1 not available", exInner);
                }
                

                // tempVal takes its state from input 1 alone, and input 2 and the summary are
                // added to it as keys. The same instance is added to result under digiIn1 and,
                // after input 2, again under digitalInput.
                ResultValue tempVal = null;

                if (digiIn1Value == -1)
                {
                    tempVal = new ResultValue(ResultState.INFORMATION);
                    tempVal.addValue("digi1State", ResultState.INFORMATION);
                    oldMessage.AppendLine("--INFO: " + digiIn1Name + " not available");
                }
                else if (digiIn1Value == desiredStateOnInput1)
                {
                    tempVal = new ResultValue(ResultState.OK);
                    tempVal.addValue("digi1State", ResultState.OK);
                    oldMessage.AppendLine("--OK: " + digiIn1Name + " is in state OK (" + digiIn1Value + ")");

                }
                else
                {
                    tempVal = new ResultValue(ResultState.ERROR);
                    tempVal.addValue("digi1State", ResultState.ERROR);
                    result.State = ResultState.ERROR;
                    atLeastOneErrorInDigitalIn = true;
                    oldMessage.AppendLine("--ERROR: " + digiIn1Name + " is in state Error (" + digiIn1Value + ") ");
                }

                tempVal.addValue("digiIn1Value", digiIn1Value);
                // digiIn1OK records the expected state next to the reading.
                tempVal.addValue("digiIn1OK", desiredStateOnInput1);
                tempVal.addValue("digiIn1Name", digiIn1Name);
                
                result.addValue("digiIn1", tempVal);

                try
                {
                    digiIn2Name = snmp.getSNMPValue(ipAddress, string.Format(DIGITAL_IN_NAME2, kentixDeviceVersion), community);
                    digiIn2Value = int.Parse(snmp.getSNMPValue(ipAddress, string.Format(DIGITAL_IN_VALUE2, kentixDeviceVersion), community));
                }
                catch (Exception exInner)
                {
                    log4.Debug("DigitalIn2 not available", exInner);
                }
                
                // Input 2 follows the same three-way rule: -1 means not read, a match with
                // desiredStateOnInput2 is OK, anything else is ERROR.
                if (digiIn2Value == -1)
                {
                    tempVal.addValue("digi2State", ResultState.INFORMATION);
                    oldMessage.AppendLine("--INFO: " + digiIn2Name + " not available");
                }
                else if (digiIn2Value == desiredStateOnInput2)
                {
                    tempVal.addValue("digi2State", ResultState.OK);
                    oldMessage.AppendLine("--OK: " + digiIn2Name + " is in state OK (" + digiIn2Value + ")");
                }
                else
                {
                    tempVal.addValue("digi2State", ResultState.ERROR);
                    result.State = ResultState.ERROR;
                    atLeastOneErrorInDigitalIn = true;
                    oldMessage.AppendLine("--ERROR: " + digiIn2Name + " is in state Error (" + digiIn2Value + ")");
                }

                tempVal.addValue("digiIn2Value", digiIn2Value);
                tempVal.addValue("digiIn2OK", desiredStateOnInput2);
                tempVal.addValue("digiIn2Name", digiIn2Name);

                // Digital-input errors set result.State and this summary but not atLeastOneError,
                // so the sensorInfo summary below does not reflect them.
                if (atLeastOneErrorInDigitalIn)
                {
                    tempVal.addValue("summaryState", ResultState.ERROR);
                }
                else
                {
                    tempVal.addValue("summaryState", ResultState.OK);
                }
                result.addValue("digitalInput", tempVal);
            }
            catch (Exception ex)
            {
                log4.Error("Kentix MultiLan, digital input fail", ex);
                // Reached only when something outside the inner tries throws. The marker goes into
                // sensorInfo, not onto result.
                subVal.addValue("noDigitalIn", ResultState.INFORMATION);
            }
            
            
            if (atLeastOneError)
            {
                subVal.addValue("summaryState", ResultState.ERROR);
            }
            else
            {
                subVal.addValue("summaryState", ResultState.OK);
            }
            result.addValue("sensorInfo", subVal);
            return result;
        }

        /// <summary>
        /// detect kentix snmp version
        /// </summary>
        /// <returns></returns>
        private int detectVersion(SNMP snmp, IPAddress targetIp, string community)
        {
            // -1 => E.g. host offline or not supported
            int ret = -1;

            // ~ Begin Firmware Version 1
            try
            {
                // Probe order: the template with 1; if that fails, 2; then 3, 5 and
                // KENTIX_CHECKOID are all tried in turn, and each success overwrites ret. Example:
                // a device answering both the version 3 template and KENTIX_CHECKOID is reported
                // as 5. A probe fails when getSNMPValue throws or its reply contains nosuchobject
                // in any case; a null reply fails through ToLower.
                string result = snmp.getSNMPValue(targetIp, string.Format(TEMP_VALUE, 1), community);
                if (result.ToLower().Contains("nosuchobject"))
                {
                    // The thrown exception only passes control to the next probe, and its content
                    // is never read.
                    throw new Exception();
                }
                // A version 1 answer ends detection at once, because the later probes run only
                // inside the catch.
                ret = 1;
            }
            catch (Exception exOne)
            {
                // ~ Begin Firmware Version 2
                try
                {
                    string result = snmp.getSNMPValue(targetIp, string.Format(TEMP_VALUE, 2), community);
                    if (result.ToLower().Contains("nosuchobject"))
                    {
                        throw new Exception();
                    }
                    ret = 2;
                }
                catch (Exception exTwo)
                {
                    // ~ Begin Firmware Version 3
                    try
                    {
                        string result = snmp.getSNMPValue(targetIp, string.Format(TEMP_VALUE, 3), community);
                        if (result.ToLower().Contains("nosuchobject"))
                        {
                            throw new Exception();
                        }
                        ret = 3;
                    }
                    catch (Exception exThree)
                    {

                    }

                    // ~ Begin Firmware Version 5
                    try
                    {
                        string result = snmp.getSNMPValue(targetIp, string.Format(TEMP_VALUE, 5), community);
                        if (result.ToLower().Contains("nosuchobject"))
                        {
                            throw new Exception();
                        }
                        ret = 5;
                    }
                    catch (Exception exFive)
                    {

                    }

                    // ~ Begin Firmware Version x or 4
                    try
                    {
                        string result = snmp.getSNMPValue(targetIp, KENTIX_CHECKOID, community);
                        if (result.ToLower().Contains("nosuchobject"))
                        {
                            throw new Exception();
                        }
                        // An answer from the fixed check OID also maps to 5, so such a device uses
                        // the table path.
                        ret = 5;
                    }
                    catch (Exception exFive)
                    {

                    }

                }
            }

            return ret;
        }

        /// <summary>
        /// Returns false only for exact matches with -1 or with 4294967295, which is uint.MaxValue;
        /// every other reading counts as present. The table path passes values after scaling and
        /// rounding, so the comparison sees the scaled number.
        /// </summary>
        private bool isSensorAvailable(double currentVal)
        {
            if (currentVal == 4294967295 || currentVal == -1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Report buffer shared by both read paths. The entry method replaces it at the start of
        /// each call and copies its text into result.Message at the end, and the read paths rely on
        /// that reset having happened.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();
    }
}
