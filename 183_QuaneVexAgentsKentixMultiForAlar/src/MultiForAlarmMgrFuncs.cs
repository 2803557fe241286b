/*
 * Talks to a multisensor alarm manager over SNMP using one of two address layouts. In the older
 * layout each sensor's readings sit under a per-slot prefix. In the newer one, sensors are rows of
 * a general table and their readings are addressed by each row's index value.
 * getMultiStateFromAlarmManager checks reachability, probes which layout applies and walks slots 1
 * to 100 until the selected name matches. It then reads that sensor's values, compares them
 * against the caller's limits and writes states, measurements and a text report into the supplied
 * Result. getMultiSensors walks the same slots to collect distinct names; each call builds its own
 * SNMP client.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using SNMP = QuaneVex.Agent.Common.SnmpWrapper.SNMP;

namespace QuaneVex.Agents.KentixMultiForAlarmMgrAgent
{
    public class MultiForAlarmMgrFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type, so messages from this helper appear under the
        /// agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof (KentixMultiForAlarmMgrAgent));

        /// <summary>
        /// MULTISENSOR
        /// .1.3.6.1.4.1.37954.1.2.{0}.1.0 Name
        /// .1.3.6.1.4.1.37954.1.2.{0}.2.0 Temperatur
        /// .1.3.6.1.4.1.37954.1.2.{0}.3.0 Humidity
        /// .1.3.6.1.4.1.37954.1.2.{0}.4.0   Dewpoint
        /// .1.3.6.1.4.1.37954.1.2.{0}.5.0 CO
        /// .1.3.6.1.4.1.37954.1.2.{0}.6.0 Motion
        /// .1.3.6.1.4.1.37954.1.2.{0}.7.0 Ext Alarm
        /// .1.3.6.1.4.1.37954.1.2.{0}.8.0 Sabotage
        /// .1.3.6.1.4.1.37954.1.2.{0}.9.0 Comm Error
        ///
        /// </summary>
        //Old
        private const string MULTISENSOR_NAME = ".1.3.6.1.4.1.37954.1.2.{0}.1.0";

        /// <summary>
        /// Each old-layout OID takes the sensor slot number, 1 to 100 from the walk loop, in place
        /// of {0}.
        /// </summary>
        private const string MULTISENSOR_TEMP = ".1.3.6.1.4.1.37954.1.2.{0}.2.0";
        private const string MULTISENSOR_HUM = ".1.3.6.1.4.1.37954.1.2.{0}.3.0";
        private const string MULTISENSOR_DEWPOINT = ".1.3.6.1.4.1.37954.1.2.{0}.4.0";
        private const string MULTISENSOR_CO = ".1.3.6.1.4.1.37954.1.2.{0}.5.0";
        private const string MULTISENSOR_MOTION = ".1.3.6.1.4.1.37954.1.2.{0}.6.0";
        private const string MULTISENSOR_EXTALARM = ".1.3.6.1.4.1.37954.1.2.{0}.7.0";
        private const string MULTISENSOR_SABOTAGE = ".1.3.6.1.4.1.37954.1.2.{0}.8.0";
        private const string MULTISENSOR_COMMERR = ".1.3.6.1.4.1.37954.1.2.{0}.9.0";
        /// <summary>
        /// Read once per state check to decide between the old and new layouts before any sensor is
        /// looked up.
        /// </summary>
        private const string STARTING_MULTISENS_OIDS = ".1.3.6.1.2.1.1.2.0";

        //New
        private const string V5_MULTISENSOR_GENERAL_TABLE = ".1.3.6.1.4.1.37954.5.2.1";
        /// <summary>
        /// Column positions are 1-based; the code subtracts one for the array column, so the index
        /// value comes from column 0 and the name from column 1.
        /// </summary>
        private const int V5_GENERAL_Index = 1;
        private const int V5_GENERAL_NAME = 2;
        private const int V5_GENERAL_TYPE = 3;

        /// <summary>
        /// New-layout reading OIDs take the index value read from the matching table row, not the
        /// loop slot number.
        /// </summary>
        private const string V5_MULTISENSOR_TEMP = ".1.3.6.1.4.1.37954.5.2.2.1.2.{0}";
        private const string V5_MULTISENSOR_HUM = ".1.3.6.1.4.1.37954.5.2.3.1.2.{0}";
        private const string V5_MULTISENSOR_DEWPOINT = ".1.3.6.1.4.1.37954.5.2.4.1.2.{0}";
        private const string V5_MULTISENSOR_CO = ".1.3.6.1.4.1.37954.5.2.5.1.2.{0}";
        private const string V5_MULTISENSOR_MOTION = ".1.3.6.1.4.1.37954.5.2.6.1.2.{0}";
        private const string V5_MULTISENSOR_EXTALARM = ".1.3.6.1.4.1.37954.5.2.7.1.2.{0}";
        private const string V5_MULTISENSOR_SABOTAGE = ".1.3.6.1.4.1.37954.5.2.8.1.2.{0}";
        private const string V5_MULTISENSOR_COMMERR = ".1.3.6.1.4.1.37954.5.2.14.1.3.{0}";



        /// <summary>
        /// Same check with the community fixed to "public".
        /// </summary>
        public Result getMultiStateFromAlarmManager(string ip, string selectedSensor, int minTemp, int maxTemp,
            int minHum, int maxHum, int minDewpoint, int maxCo, int maxMotion, bool checkForAlarmState, Result result)
        {
            return getMultiStateFromAlarmManager(ip, selectedSensor, minTemp, maxTemp, minHum, maxHum, minDewpoint,
                maxCo, maxMotion, checkForAlarmState, "public", result);
        }

        /// <summary>
        /// Adds values to the caller's result and returns that same object, replacing
        /// result.Message with the text report at the end. The sensor section runs only if
        /// result.State is Ok on entry and stays Ok through the reachability test. A result in any
        /// other state therefore ends with only the header and any SNMP failure lines.
        /// </summary>
        public Result getMultiStateFromAlarmManager(string ip, string selectedSensor, int minTemp, int maxTemp,
            int minHum, int maxHum, int minDewpoint, int maxCo, int maxMotion, bool checkForAlarmState,
            string community, Result result)
        {
            var sb = new StringBuilder();
            sb.AppendLine("MultiSensor Overview (via Alarm Manager)");
            sb.AppendLine("-----------------------------------------------------");

            var snmp = new SNMP(2);
            //Snmpwalk is a slow op, so do not decrease the timeout
            snmp.Timeout = 15000;
            // The resolved address is used for the layout probe and the table reads, while the
            // single-value reads below pass the ip string as given.
            var ipaddress = SNMP.getIPFromHostName(ip);
            bool isNewOid = false;
            try
            {
                // The device gets one retry after a 10 second pause. If it is still unreachable,
                // the result becomes Error, but the method continues; the Error state later makes
                // it skip the sensor section.
                if (!snmp.isPossible(ip, community))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        result.State = ResultState.Error;
                        ResultValue sFail = new ResultValue(ResultState.Error);
                        result.addValue("snmpFail", sFail);
                        sb.AppendLine(
                            "-No snmp information was available. Please make sure that the snmp service is started and configured correctly");

                    }
                }
            }
            catch (Exception e)
            {
                // An exception during the reachability test is handled the same way as an
                // unreachable device.
                log4.Error("Kentix Multi Alarm Manager, snmp init failed", e);
                result.State = ResultState.Error;
                ResultValue sFail = new ResultValue(ResultState.Error);
                result.addValue("snmpFail", sFail);
                sb.AppendLine(
                    "-No snmp information was available. Please make sure that the snmp service is started and configured correctly");

            }
            // Reads the standard sysObjectID. Only its last character is inspected. A final digit
            // of 5 selects the table-based OIDs. A failed read or parse keeps the old layout.
            try
            {
                string newOID = snmp.getSNMPValue(ipaddress, STARTING_MULTISENS_OIDS, community);
                // Example: a value ending in "3.5" yields 5 and selects the table layout, while
                // one ending in "3.12" yields 2 and keeps the old one.
                if (int.Parse(newOID[newOID.Length-1].ToString()) == 5)
                {
                    isNewOid = true;
                }
            }
            catch (Exception e)
            {
                log4.Debug("Kentix Multi Alarm Manager, version probe failed", e);
            }
            // Skipped when the reachability test has already set Error, so no sensor values are
            // read from a device that did not answer.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    bool isSelectedSensorPresent = false;

                    // Replaces any existing measurement set, so only the matched sensor's readings
                    // are reported.
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.None);
                    log4.Debug("is new OID " + isNewOid);
                    int index = 0;
                    // Slots are tried in ascending order and the loop stops at the first name
                    // equal to selectedSensor; a sensor beyond slot 100 is reported as missing.
                    for (int i = 1; i <= 100; i++)
                    {
                        // Reset on each pass, so a failed read leaves an empty name instead of the
                        // previous slot's name.
                        string testname = string.Empty;
                        if (isNewOid)
                        {//hole indexnummer
                            try
                            {
                                // The table is fetched again on each pass and row i is read from
                                // it; a row past the end throws, is ignored, and leaves testname
                                // empty for that slot.
                                var tmpResultTable = snmp.getSNMPTable(ipaddress, V5_MULTISENSOR_GENERAL_TABLE, community);
                                int tmpcount = tmpResultTable.GetLength(0);
                                testname = tmpResultTable[i, V5_GENERAL_NAME - 1].Data.ToString();
                                index = int.Parse(tmpResultTable[i, V5_GENERAL_Index - 1].Data.ToString());
                            }
                            catch (Exception) {}
                        }
                        else
                        {//alter OID
                            try
                            {
                                testname = snmp.getSNMPValue(ip,
                                    string.Format(MULTISENSOR_NAME, i), community);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // An exact, case-sensitive match against the configured selection.
                        if (testname == selectedSensor)
                        {
                            isSelectedSensorPresent = true;

                            sb.AppendLine("--Name: " + testname);

                            // These defaults are always overwritten on the old layout; on the new
                            // layout a failed read sets -1 instead.
                            var temperature = 0.0;
                            var humidity = 0.0;
                            var dewpoint = 0.0;
                            var coResult = 0;
                            var motionResult = 0;
                            var externalCheck = 0;
                            var sabotage = 0;
                            var commError = 0; 

                            if (isNewOid)
                            {//new OIDs
                                log4.Debug("try with indx: " + string.Format(V5_MULTISENSOR_TEMP, index));
                                try
                                   {
                                // The device reports tenths of a degree: a raw 235 becomes 23.5
                                // after dividing by 10.0 and rounding to one decimal. Humidity and
                                // dewpoint use the same scaling.
                                temperature =
                                    Math.Round(
                                        int.Parse(
                                            snmp.getSNMPValue(ip, string.Format(V5_MULTISENSOR_TEMP, index), community)) /
                                        10.0, 1);
                                   }
                                catch (Exception) 
                                    {    temperature = -1;   }
                                try
                                   {
                                humidity =
                                    Math.Round(
                                        int.Parse(
                                            snmp.getSNMPValue(ip, string.Format(V5_MULTISENSOR_HUM, index), community)) /
                                        10.0, 1);
                                   }
                                catch (Exception) 
                                    {    humidity = -1; }
                                try
                                   {
                                dewpoint =
                                    Math.Round(
                                        int.Parse(
                                            snmp.getSNMPValue(ip, string.Format(V5_MULTISENSOR_DEWPOINT, index),
                                                community)) / 10.0, 1);
                                   }
                                catch (Exception) 
                                    {    dewpoint = -1;  }
                                // CO and the alarm flags are used as whole numbers without
                                // scaling; any read or parse failure sets -1.
                                try
                                   {
                                coResult =
                                    int.Parse(
                                        snmp.getSNMPValue(ip, string.Format(V5_MULTISENSOR_CO, index), community));
                                   }
                                catch (Exception) 
                                    {    coResult = -1;  }
                                try
                                   {
                                motionResult =
                                    int.Parse(snmp.getSNMPValue(ip, string.Format(V5_MULTISENSOR_MOTION, index),
                                        community));
                                   }
                                catch (Exception) 
                                    {    motionResult = -1;  }
                                try
                                   {
                                externalCheck =
                                    int.Parse(snmp.getSNMPValue(ip, string.Format(V5_MULTISENSOR_EXTALARM, index),
                                        community));
                                   }
                                catch (Exception) 
                                    {    externalCheck = -1;  }
                                try
                                   {
                                sabotage = int.Parse(snmp.getSNMPValue(ip, string.Format(V5_MULTISENSOR_SABOTAGE, index),
                                    community));
                                   }
                                catch (Exception) 
                                    {    sabotage = -1;  }
                                try
                                   {
                                commError = int.Parse(snmp.getSNMPValue(ip, string.Format(V5_MULTISENSOR_COMMERR, index),
                                    community));
                                }
                                catch (Exception) 
                                    {    commError = -1;  }
                            }
                            else
                            {//old OIDs
                                // These reads have no per-read guards: any failed read or
                                // non-integer value throws to the outer catch, which records an
                                // unknown error and skips every limit check.
                                temperature =
                                    Math.Round(
                                        int.Parse(
                                            snmp.getSNMPValue(ip, string.Format(MULTISENSOR_TEMP, i), community))/
                                        10.0, 1);
                                humidity =
                                    Math.Round(
                                        int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_HUM, i), community))/
                                        10.0, 1);
                                dewpoint =
                                    Math.Round(
                                        int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_DEWPOINT, i),
                                            community))/10.0, 1);
                                coResult =
                                    int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_CO, i), community));
                                motionResult =
                                    int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_MOTION, i),
                                        community));
                                externalCheck =
                                    int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_EXTALARM, i),
                                        community));
                                sabotage = int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_SABOTAGE, i),
                                    community));
                                commError = int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_COMMERR, i),
                                    community));
                            }
                            // Created with state None because it carries the per-item states as
                            // separate values, while the sensor's overall state goes on the
                            // wrapper built below.
                            var multisensorResult = new ResultValue(ResultState.None);
                            multisensorResult.addValue("name", testname);

                            //Temperature
                            if (temperature < minTemp || temperature > maxTemp)
                            {
                                // Limits are inclusive: with minTemp 18 and maxTemp 27, a reading
                                // of 27.0 is OK and 27.1 is Error. A failed new-layout read gives
                                // -1, which fails any minimum above -1.
                                result.State = ResultState.Error;
                                multisensorResult.addValue("tempState", ResultState.Error);
                                sb.AppendLine("--Error: Temperature is " + temperature + "C (min: " + minTemp +
                                              ", max: " + maxTemp + ")");
                            }
                            else
                            {
                                multisensorResult.addValue("tempState", ResultState.Ok);
                                sb.AppendLine("--OK: Temperature is " + temperature + "C (min: " + minTemp +
                                              ", max: " + maxTemp + ")");
                            }
                            multisensorResult.addValue("temp", temperature);
                            result.MeasurementValues.setValue("Temperature in C", temperature);

                            //Humidity
                            if (humidity < minHum || humidity > maxHum)
                            {
                                // The same inclusive bounds apply to humidity, and a failure here
                                // sets the shared state to Error just as temperature does.
                                result.State = ResultState.Error;
                                multisensorResult.addValue("humState", ResultState.Error);
                                sb.AppendLine("--Error: Humidity is " + humidity + "C (min: " + minHum + ", max: " +
                                              maxHum + ")");
                            }
                            else
                            {
                                multisensorResult.addValue("humState", ResultState.Ok);
                                sb.AppendLine("--OK: Humidity is " + humidity + "C (min: " + minHum + ", max: " +
                                              maxHum + ")");
                            }
                            multisensorResult.addValue("hum", humidity);
                            result.MeasurementValues.setValue("Humidity in %", humidity);


                            //Dewpoint
                            var surfaceTemperature = temperature - 2;
                            // The surface is taken to be 2 degrees below the air reading, and
                            // being at or below the dewpoint counts as Error. Example: air at 22.5
                            // gives a surface of 20.5, so a dewpoint of 20.6 flags Error and 20.4
                            // passes.
                            if (surfaceTemperature <= dewpoint)
                            {
                                result.State = ResultState.Error;
                                multisensorResult.addValue("dewState", ResultState.Error);
                                sb.AppendLine("--Error: Surface temperature is " + surfaceTemperature +
                                              "C ( Dewpoint at " + dewpoint + "C )");
                            }
                            else
                            {
                                multisensorResult.addValue("dewState", ResultState.Ok);
                                sb.AppendLine("--OK: Surface temperature is " + surfaceTemperature +
                                              "C ( Dewpoint at " + dewpoint + "C )");
                            }
                            multisensorResult.addValue("surfTemp", surfaceTemperature);
                            multisensorResult.addValue("dewPoint", dewpoint);
                            result.MeasurementValues.setValue("Surface temperature in C", surfaceTemperature);

                            //CO
                            if (maxCo != -1)
                            {
                                // Only a reading strictly above the limit fails, so with maxCo 50
                                // a reading of 50 is OK; the measurement is recorded only while
                                // the check is enabled.
                                if (coResult > maxCo)
                                {
                                    multisensorResult.addValue("coState", ResultState.Error);
                                    result.State = ResultState.Error;
                                    sb.AppendLine("--Error: Carbon monoxide is at " + coResult + "% (max: " +
                                                  maxCo + ")");
                                }
                                else
                                {
                                    multisensorResult.addValue("coState", ResultState.Ok);
                                    sb.AppendLine("--OK: Carbon monoxide is at " + coResult + "% (max: " + maxCo +
                                                  ")");
                                }
                                multisensorResult.addValue("co", coResult);
                                result.MeasurementValues.setValue("Carbon monoxide in %", coResult);

                            }

                            //Motion
                            if (maxMotion != -1)
                            {
                                // Same strict rule as CO: with maxMotion 10, a reading of 10
                                // passes and 11 sets Error.
                                if (motionResult > maxMotion)
                                {
                                    multisensorResult.addValue("moState", ResultState.Error);
                                    result.State = ResultState.Error;
                                    sb.AppendLine("--Error: Detected Motion is  " + motionResult + "% (max: " +
                                                  maxMotion + ")");
                                }
                                else
                                {
                                    multisensorResult.addValue("moState", ResultState.Ok);
                                    sb.AppendLine("--OK: Detected Motion is  " + motionResult + "% (max: " +
                                                  maxMotion + ")");
                                }

                                multisensorResult.addValue("motion", motionResult);
                                result.MeasurementValues.setValue("Motion in %", motionResult);
                            }


                            ResultValue mresult = null;
                            // The sensor entry takes the overall state at this point, so any limit
                            // that failed above marks the whole sensor entry Error.
                            if (result.State == ResultState.Error)
                            {
                                mresult = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                mresult = new ResultValue(ResultState.Ok);
                            }
                            mresult.addValue("items", multisensorResult);
                            result.addValue("sensorInfo", mresult);

                            // The alarm flags were read in every case, but they affect the result
                            // only when the caller asks for it.
                            if (checkForAlarmState)
                            {
                                // isArmed treats any non-zero value as active, so a failed
                                // new-layout read, stored as -1, reports an external or connection
                                // alarm. Only sabotage treats -1 separately as not available.
                                ResultValue alarmResult = new ResultValue(ResultState.None);
                                //Collect alarms
                                //EXT
                                if (isArmed(externalCheck))
                                {
                                    alarmResult.addValue("extState", ResultState.Error);
                                    result.State = ResultState.Error;
                                    sb.AppendLine("--Error: Detected external alarm!");
                                }
                                else
                                {
                                    alarmResult.addValue("extState", ResultState.Ok);
                                }

                                //SAB
                                if (sabotage == -1)
                                {
                                    // A missing sabotage reading lowers an otherwise passing check
                                    // to None instead of Ok, but keeps an Error that is already
                                    // set.
                                    alarmResult.addValue("sabState", "N/A");
                                    if (result.State != ResultState.Error)
                                        result.State = ResultState.None;
                                    sb.AppendLine("--Information: sabotage alarm not found!");
                                }
                                else if (isArmed(sabotage))
                                {
                                    alarmResult.addValue("sabState", ResultState.Error);
                                    result.State = ResultState.Error;
                                    sb.AppendLine("--Error: Detected sabotage alarm!");
                                }
                                else
                                {
                                    alarmResult.addValue("sabState", ResultState.Ok);
                                }


                                //COM
                                if (isArmed(commError))
                                {
                                    alarmResult.addValue("comState", ResultState.Error);
                                    result.State = ResultState.Error;
                                    sb.AppendLine("--Error: Detected connection problem!");
                                }
                                else
                                {
                                    alarmResult.addValue("comState", ResultState.Ok);
                                }
                                result.addValue("alarmInfo", alarmResult);
                            }
                            // Stops the slot walk at the first match; later slots with the same
                            // name are never examined.
                            break;
                        }
                    }
                    // Also reached when every slot read failed, since no name then matches the
                    // selection.
                    if (!isSelectedSensorPresent)
                    {
                        sb.AppendLine("--ERROR: The selected sensor could not be found!");
                        result.State = ResultState.Error;
                        result.addValue("sensMiss", new ResultValue(ResultState.Error));
                    }
                }
                catch (Exception e)
                {
                    // Any exception in the sensor section ends here, including failed old-layout
                    // reads. Report lines already written stay in the message.
                    log4.Error("Kentix MultiLan over AlarmManager Status, funcs, logic", e);
                    sb.AppendLine(
                        "An unknown error occured during the execution of our MultiSensor via Alarm Manager check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
            }
            // Replaces any message the caller had set, and runs even when the sensor section was
            // skipped.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Same listing with the community fixed to "public".
        /// </summary>
        public List<string> getMultiSensors(string ip)
        {
            return getMultiSensors(ip, "public");
        }

        /// <summary>
        /// Collects distinct sensor names from slots 1 to 100 in slot order. The layout is chosen
        /// by whether row 1 of the general table has a non-empty name, not by the version probe
        /// used in the state check.
        /// </summary>
        public List<string> getMultiSensors(string ip, string community)
        {
            var snmp = new SNMP(2);
            //Snmpwalk is a slow op, so do not decrease the timeout
            snmp.Timeout = 15000;
            var available = new List<string>();
            var ipaddress = SNMP.getIPFromHostName(ip);
            bool isNewOid = false;
            string name = string.Empty;
            try
            {
                try
                {
                    // Reads row 1, name column; any failure here, including an empty table, keeps
                    // the old layout.
                    var threeRetry = snmp.getSNMPTable(ipaddress, V5_MULTISENSOR_GENERAL_TABLE, community);
                    int countThree = threeRetry.GetLength(0);
                    name = threeRetry[1, 1].Data.ToString();
                    if (!String.IsNullOrEmpty(name))
                    {//New OID
                        isNewOid = true;
                    }
                }
                catch (Exception)
                {
                    
                }
                for (int i = 1; i <= 100; i++)
                {
                    if (isNewOid)
                    {//new OIDs
                        try
                        {
                            // Rows past the end of the table throw and are ignored, leaving name
                            // as it was.
                            var tmpResultTable = snmp.getSNMPTable(ipaddress, V5_MULTISENSOR_GENERAL_TABLE, community);
                            int tmpcount = tmpResultTable.GetLength(0);
                            name = tmpResultTable[i, 1].Data.ToString();
                        }
                        catch (Exception) { }
                    }
                    else
                    {//Old OIDs
                        try
                        {
                            // The old layout reads with the ip string as given rather than the
                            // resolved address.
                            name = snmp.getSNMPValue(ip, string.Format(MULTISENSOR_NAME, i), community);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // name is not reset between passes, so after a failed read it still holds the
                    // previous name and Contains keeps it from being listed twice. The list keeps
                    // names in first-seen slot order.
                    if (!available.Contains(name))
                        available.Add(name);
                }
            }
            catch (Exception e)
            {
                log4.Error("Kentix Multi over AlarmManager in remote", e);
            }
            return available;
        }

        /// <summary>
        /// Used for the three alarm flags: 0 means not triggered, and any other value, including 1
        /// or the -1 set on a failed read, returns true.
        /// </summary>
        private bool isArmed(int value)
        {
            if (value == 0)
            {
                return false;
            }
            return true;
        }
    }
}
