/*
 * Polls an alarm manager over SNMP and turns its alarm flags, sensor readings, alarm zones and
 * logbook entries into one Result. That Result carries a state, structured values and a readable
 * text report. getAlarmManagerHealth is the entry point: it probes one older-layout OID and, if
 * that fails, one newer-layout OID. It then hands the same SNMP client and Result to the matching
 * reader method. Both readers append lines to the shared oldAgentMessage builder, which the entry
 * point clears at the start and copies into result.Message at the end, so the readers only make
 * sense when called through it. Any reading found active lowers result.State to Bad, and nothing
 * in this class sets it back to OK.
 */
using System;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using Lextm.SharpSnmpLib;
using System.Text;
using System.Collections.Generic;
using log4net;
using System.Threading;
using QuaneVex.Utilities;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.KentixAlarmManagerAgent
{
    /// <summary>
    /// Instances carry report text between the entry point and the two readers through
    /// oldAgentMessage. One call's report is built in place and copied out before the next call
    /// clears it.
    /// </summary>
    public class KentixAlarmManagerFuncs
    {
        #region SNMP OID Definition

        //old OIDs
       const string ALARM_1 = ".1.3.6.1.4.1.37954.1.1.4.0";
        /// <summary>
        /// Older-layout scalar flags, together with ALARM_1 above, which also serves as the first
        /// layout probe. Each is read with getSNMPValue and parsed as an integer; isArmed then
        /// treats 0 and 2 as quiet and any other number as active.
        /// </summary>
        const string ALARM_2 = ".1.3.6.1.4.1.37954.1.1.5.0";
        const string SERVER_OV_STATE = ".1.3.6.1.4.1.37954.1.1.6.0";
        const string SENSOR_COMM = ".1.3.6.1.4.1.37954.1.1.7.0";
        const string SABOTAGE_STATE = ".1.3.6.1.4.1.37954.1.1.11.0";
        const string GSM_OK = ".1.3.6.1.4.1.37954.1.1.13.0";
        const string GSM_SIGNAL = ".1.3.6.1.4.1.37954.1.1.12.0";
        const string SYSTEM_AMRED = ".1.3.6.1.4.1.37954.1.1.14.0";

        /// <summary>
        /// Per-sensor templates for the older layout. string.Format fills {0} with the sensor
        /// number, so sensor 3's temperature comes from .1.3.6.1.4.1.37954.1.2.3.2.0. The old
        /// reader tries numbers 1 to 100 and stops at the first sensor whose name is empty or
        /// cannot be read.
        /// </summary>
        const string MULTISENSOR_NAME = ".1.3.6.1.4.1.37954.1.2.{0}.1.0";
        const string MULTISENSOR_TEMP = ".1.3.6.1.4.1.37954.1.2.{0}.2.0";
        const string MULTISENSOR_HUM = ".1.3.6.1.4.1.37954.1.2.{0}.3.0";
        const string MULTISENSOR_DEWPOINT = ".1.3.6.1.4.1.37954.1.2.{0}.4.0";
        const string MULTISENSOR_CO = ".1.3.6.1.4.1.37954.1.2.{0}.5.0";
        const string MULTISENSOR_MOTION = ".1.3.6.1.4.1.37954.1.2.{0}.6.0";
        const string MULTISENSOR_EXTALARM = ".1.3.6.1.4.1.37954.1.2.{0}.7.0";
        const string MULTISENSOR_SABOTAGE = ".1.3.6.1.4.1.37954.1.2.{0}.8.0";
        const string MULTISENSOR_COMMERR = ".1.3.6.1.4.1.37954.1.2.{0}.9.0";

        const string SERVER_NAME = ".1.3.6.1.4.1.37954.1.4.{0}.1.0";
        const string SERVER_STATE = ".1.3.6.1.4.1.37954.1.4.{0}.5.0";
        const string SERVER_LATENCY = ".1.3.6.1.4.1.37954.1.4.{0}.4.0";

        /// <summary>
        /// Alarm zone templates, numbered the same way through {0}. The old reader walks zones 1 to
        /// 30 and stops at the first zone name whose request throws.
        /// </summary>
        const string ALARM_NAME = ".1.3.6.1.4.1.37954.1.5.{0}.1.0";
        const string ALARM_ARMED = ".1.3.6.1.4.1.37954.1.5.{0}.2.0";
        const string ALARM_STATE = ".1.3.6.1.4.1.37954.1.5.{0}.3.0";

        //new OIDs
        const string V5_ALARM_1 = ".1.3.6.1.4.1.37954.5.1.2.1.0";
        /// <summary>
        /// Newer-layout summary flags for the whole device, led by V5_ALARM_1 above, which is also
        /// the second layout probe. Each flag is classified by isArmed in the same way as the older
        /// flags.
        /// </summary>
        const string V5_ALARM_2 = ".1.3.6.1.4.1.37954.5.1.2.2.0";
        const string V5_SERVER_OV_STATE = ".1.3.6.1.4.1.37954.5.1.2.3.0";
        const string V5_SENSOR_COMM = ".1.3.6.1.4.1.37954.5.1.2.4.0";
        /// <summary>
        /// Alternative location of the sensor communication flag. It is read only when the read or
        /// parse of V5_SENSOR_COMM throws.
        /// </summary>
        const string V5_SENSOR_COMM_V2 = ".1.3.6.1.4.1.37954.5.2.1.1.8.0";
        const string V5_SABOTAGE_STATE = ".1.3.6.1.4.1.37954.5.1.2.5.0";
        const string V5_GSM_OK = ".1.3.6.1.4.1.37954.5.1.2.6.0";
        const string V5_GSM_SIGNAL = ".1.3.6.1.4.1.37954.5.1.2.7.0";
        const string V5_SYSTEM_AMRED = ".1.3.6.1.4.1.37954.5.1.2.8.0";
        /// <summary>
        /// Per-measurement summary flags. Temperature, humidity, dew point, CO and voltage are
        /// evaluated into the Overall Status section of the report.
        /// </summary>
        const string V5_ALARM_TEMP = ".1.3.6.1.4.1.37954.5.1.2.9.0";
        const string V5_ALARM_HUM = ".1.3.6.1.4.1.37954.5.1.2.10.0";
        const string V5_ALARM_DW = ".1.3.6.1.4.1.37954.5.1.2.11.0";
        const string V5_ALARM_CO = ".1.3.6.1.4.1.37954.5.1.2.12.0";
        const string V5_ALARM_VOLT = ".1.3.6.1.4.1.37954.5.1.2.13.0";
        const string V5_ALARM_Current = ".1.3.6.1.4.1.37954.5.1.2.14.0";
        const string V5_ALARM_Frequency = ".1.3.6.1.4.1.37954.5.1.2.15.0";
        const string V5_ALARM_Power = ".1.3.6.1.4.1.37954.5.1.2.16.0";
        const string V5_ALARM_ReactivePower = ".1.3.6.1.4.1.37954.5.1.2.17.0";
        const string V5_ALARM_ParentPower = ".1.3.6.1.4.1.37954.5.1.2.18.0";
        const string V5_ALARM_Flicker = ".1.3.6.1.4.1.37954.5.1.2.19.0";
        const string V5_ALARM_Surge = ".1.3.6.1.4.1.37954.5.1.2.20.0";
        const string V5_ALARM_Peak = ".1.3.6.1.4.1.37954.5.1.2.21.0";

        /// <summary>
        /// Base OIDs of the per-sensor tables. Rows from different tables are joined on the integer
        /// in their first column, and only indexes named in the general table are kept.
        /// </summary>
        const string V5_GENERAL_TABLE = ".1.3.6.1.4.1.37954.5.2.1";
        const int V5_GENERAL_TABLE_INDEX = 1;
        const int V5_GENERAL_TABLE_NAME = 2;

        /// <summary>
        /// For each measurement table, the reader takes array column 0 as the row index, column 1
        /// as the raw value and column 2 as the alarm flag.
        /// </summary>
        const string V5_TEMP_TABLE = ".1.3.6.1.4.1.37954.5.2.2";
        const int V5_TEMP_TABLE_INDEX = 1;
        const int V5_TEMP_TABLE_VALUE = 2;
        const int V5_TEMP_TABLE_ALARM = 3;

        const string V5_HUM_TABLE = ".1.3.6.1.4.1.37954.5.2.3";
        const int V5_HUM_TABLE_INDEX = 1;
        const int V5_HUM_TABLE_VALUE = 2;
        const int V5_HUM_TABLE_ALARM = 3;

        const string V5_DEW_TABLE = ".1.3.6.1.4.1.37954.5.2.4";
        const int V5_DEW_TABLE_INDEX = 1;
        const int V5_DEW_TABLE_VALUE = 2;
        const int V5_DEW_TABLE_ALARM = 3;

        const string V5_CO_TABLE = ".1.3.6.1.4.1.37954.5.2.5";
        const int V5_CO_TABLE_INDEX = 1;
        const int V5_CO_TABLE_VALUE = 2;
        const int V5_CO_TABLE_ALARM = 3;
               
        const string V5_LATENCY_TABLE = ".1.3.6.1.4.1.37954.5.2.8";
        const int V5_LATENCY_TABLE_INDEX = 1;
        const int V5_LATENCY_TABLE_VALUE = 2;
        const int V5_LATENCY_TABLE_ALARM = 3;

        /// <summary>
        /// Event logbook table. The reader takes the timestamp, function text and detail from array
        /// columns 1, 2 and 4 of the walked table.
        /// </summary>
        const string V5_LogbookTable = ".1.3.6.1.4.1.37954.5.4.3";
        const int V5_LogbookTable_Date = 2;
        const int V5_LogbookTable_Function = 3;
        const int V5_LogbookTable_Detail = 5;

        /// <summary>
        /// Raw temperature, humidity and dew point readings are divided by this and rounded to one
        /// decimal, so a raw 235 becomes 23.5. The old reader also uses it as a loop bound, giving
        /// 10 * 3 = 30 alarm zones.
        /// </summary>
        const int V5_DIVISION_FACTOR = 10;

        #endregion

        /// <summary>
        /// Runs one health check against the device at ip and returns the same Result object,
        /// filled in. The readers run only if result.State is still OK after probing, so a caller
        /// passing in a non-OK state gets back only the header and no readings. interval is passed
        /// on to the newer-layout reader to limit which logbook entries count.
        /// </summary>
        public Result getAlarmManagerHealth(string ip, string community, int interval, Result result)
        {
            // Each call starts a fresh report and discards any text left from an earlier call on
            // this instance; both readers append to this builder.
            oldAgentMessage = new StringBuilder();
            oldAgentMessage.AppendLine("Alarm Manager Overview");
            oldAgentMessage.AppendLine("--------------------------------------");

            // One client serves the probe and whichever reader runs, so a setting made on it, here
            // or inside a reader, applies to every later request in this call.
            var snmp = new SNMP(2);
            snmp.Timeout = 15000;
            
            bool newVersion = false;
            // Layout detection: if the value at ALARM_1 parses as an integer, the older layout is
            // assumed. Any exception, from the request or from int.Parse, moves on to probing
            // V5_ALARM_1. Only when that also fails is the result marked Bad, with an snmpFail
            // value and an explanatory line.
            try
            {
                int.Parse(snmp.getSNMPValue(ip, ALARM_1, community));
            }
            catch ( Exception e1 )
            {
                try
                {
                    int.Parse(snmp.getSNMPValue(ip, V5_ALARM_1, community));
                    // Set only after the newer probe parses. A device answering neither OID leaves
                    // newVersion false, but the Bad state set below keeps both readers from
                    // running.
                    newVersion = true;
                }
                catch (Exception e)
                {
                    // Only the second probe's exception is logged; the first probe's exception is
                    // discarded.
                    log4.Error("Kentix Alarm Manager, snmp init failed", e );
                    result.State = ResultState.Bad;
                    ResultValue snmpErrorVal = new ResultValue(ResultState.Bad);
                    result.addValue("snmpFail", snmpErrorVal);
                    oldAgentMessage.AppendLine("-No snmp information was available. Please make sure that the snmp service is started and configured correctly");
                }
            }

            // A non-OK state handed in by the caller and a failed double probe are the two ways to
            // reach this point without OK, and either one skips both readers.
            if (result.State == ResultState.OK)
            {
                if (newVersion)
                {
                    // Both readers return the Result they were given, so this reassignment keeps
                    // the same object the caller passed in.
                    result = getKentixAlarmManagerStateNewVersion(snmp, ip, community, interval, result);
                }
                else
                {
                    result = getKentixAlarmManagerStateOldVersion(snmp, ip, community, result);
                }
            }

            // Copied after the reader returns, so every line either reader appended, including its
            // error texts, ends up in Message. A probe failure yields only the header and the snmp
            // hint.
            result.Message = oldAgentMessage.ToString();
            return result;
        }

        /// <summary>
        /// Reads the newer layout in two independently guarded blocks: first the summary flags,
        /// overall alarm flags and per-sensor tables, then the logbook. A failure anywhere in the
        /// first block is reported as unknownOVErr but does not stop the logbook pass. interval, in
        /// minutes, sets how far back logbook entries count as new.
        /// </summary>
        private Result getKentixAlarmManagerStateNewVersion(SNMP snmp, string ip, string community, int interval, Result result)
        {
            try
            {
                // The temperature, humidity, surface temperature and CO readings of each table
                // sensor are added to this collection later, under the sensor name plus a suffix
                // such as " Temp".
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Temperature);

                //summary ov
                int alarm1 = int.Parse(snmp.getSNMPValue(ip, V5_ALARM_1, community));
                // Like the read above, these parse straight to int. A missing or non-numeric value
                // throws to the outer catch and skips everything after it in this block, including
                // the sensor tables.
                int alarm2 = int.Parse(snmp.getSNMPValue(ip, V5_ALARM_2, community));
                int serverState = int.Parse(snmp.getSNMPValue(ip, V5_SERVER_OV_STATE, community));
                int sensorCom = 0;
                // If the primary flag throws, the V2 location is tried. A failure there is not
                // caught locally and ends the block like any other read.
                try
                {
                    sensorCom = int.Parse(snmp.getSNMPValue(ip, V5_SENSOR_COMM, community));
                }
                catch(Exception )
                {
                    sensorCom = int.Parse(snmp.getSNMPValue(ip, V5_SENSOR_COMM_V2, community));
                }
                int sabotageState = 0;
                // A sabotage flag that cannot be read or parsed is ignored and stays 0. isArmed
                // treats 0 as not active, so devices without this OID still report Sabotage as
                // GOOD.
                try
                {
                    sabotageState = int.Parse(snmp.getSNMPValue(ip, V5_SABOTAGE_STATE, community));
                }
                catch(Exception )
                {

                }
                int gsmOk = int.Parse(snmp.getSNMPValue(ip, V5_GSM_OK, community));
                int gsmSignalRaw = int.Parse(snmp.getSNMPValue(ip, V5_GSM_SIGNAL, community));
                // Signal percentage is the raw value / 4 * 100, rounded to one decimal, so a raw 3
                // gives 75.0.
                double gsmSignal = Math.Round(((double)gsmSignalRaw / 4) * 100, 1);
                int sysArmed = int.Parse(snmp.getSNMPValue(ip, V5_SYSTEM_AMRED, community));

                // One ResultValue per summary flag is collected here, and alarmelcnt counts the
                // entries that did not raise an error.
                List<ResultValue> alarmelements = new List<ResultValue>();
                int alarmelcnt = 0;

                //execute alarm element checks
                if (isArmed(alarm1))
                {
                    // An active flag produces an entry with state Bad and lowers the whole result
                    // to Bad. Only the else branch increments alarmelcnt for this flag.
                    ResultValue newAlarm = new ResultValue(ResultState.Bad);
                    newAlarm.addValue("Name", "Alarm 1");
                    alarmelements.Add(newAlarm);
                    result.State = ResultState.Bad;
                    oldAgentMessage.AppendLine("   --ERROR: Alarm 1 detected!");
                }
                else
                {
                    alarmelcnt++;
                    ResultValue newAlarm = new ResultValue(ResultState.OK);
                    newAlarm.addValue("Name", "Alarm 1");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --OK: Alarm 1 is off.");
                }
                if (isArmed(alarm2))
                {
                    ResultValue newAlarm = new ResultValue(ResultState.Bad);
                    newAlarm.addValue("Name", "Alarm 2");
                    alarmelements.Add(newAlarm);
                    result.State = ResultState.Bad;
                    oldAgentMessage.AppendLine("   --ERROR: Alarm 2 detected!");
                }
                else
                {
                    alarmelcnt++;
                    ResultValue newAlarm = new ResultValue(ResultState.OK);
                    newAlarm.addValue("Name", "Alarm 2");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --OK: Alarm 2 is off.");
                }
                // The armed flag is informational. Both branches increment alarmelcnt, so an armed
                // system adds an Info entry but never lowers the success count or the result
                // state.
                if (isArmed(sysArmed))
                {
                    alarmelcnt++;
                    ResultValue newAlarm = new ResultValue(ResultState.Info);
                    newAlarm.addValue("Name", "System Armed");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --INFO: At least one zone in the system is armed!");
                }
                else
                {
                    alarmelcnt++;
                    ResultValue newAlarm = new ResultValue(ResultState.OK);
                    newAlarm.addValue("Name", "System Armed");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --OK: No zones in the system are armed.");
                }
                if (isArmed(serverState))
                {
                    ResultValue newAlarm = new ResultValue(ResultState.Bad);
                    newAlarm.addValue("Name", "Server Overall");
                    alarmelements.Add(newAlarm);
                    result.State = ResultState.Bad;
                    oldAgentMessage.AppendLine("   --ERROR: Server Overall status is BAD !");
                }
                else
                {
                    alarmelcnt++;
                    ResultValue newAlarm = new ResultValue(ResultState.OK);
                    newAlarm.addValue("Name", "Server Overall");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --OK: Server Overall status is GOOD.");
                }
                // sensorCom holds the value from whichever of the two OIDs answered; both are
                // judged by the same isArmed rule.
                if (isArmed(sensorCom))
                {
                    ResultValue newAlarm = new ResultValue(ResultState.Bad);
                    newAlarm.addValue("Name", "Sensor Communication");
                    alarmelements.Add(newAlarm);
                    result.State = ResultState.Bad;
                    oldAgentMessage.AppendLine("   --ERROR: Sensor Communication status is BAD !");
                }
                else
                {
                    alarmelcnt++;
                    ResultValue newAlarm = new ResultValue(ResultState.OK);
                    newAlarm.addValue("Name", "Sensor Communication");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --OK: Sensor Communication status is GOOD.");
                }
                if (isArmed(sabotageState))
                {
                    ResultValue newAlarm = new ResultValue(ResultState.Bad);
                    newAlarm.addValue("Name", "Sabotage");
                    alarmelements.Add(newAlarm);
                    result.State = ResultState.Bad;
                    oldAgentMessage.AppendLine("   --ERROR: Sabotage status is BAD !");
                }
                else
                {
                    alarmelcnt++;
                    ResultValue newAlarm = new ResultValue(ResultState.OK);
                    newAlarm.addValue("Name", "Sabotage");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --OK: Sabotage status is GOOD.");
                }

                // Six entries are always added above, so this summary is always written. If any
                // flag raised an error, alarmelcnt falls short: with Alarm 1 active it is 5 of 6,
                // the summary value is Bad and succCnt carries 5.
                if ( alarmelements.Count > 0 )
                {
                    ResultValue alarmElOVVal = null;
                    if (alarmelcnt != alarmelements.Count)
                    {
                        result.State = ResultState.Bad;
                        alarmElOVVal = new ResultValue(ResultState.Bad);
                    }
                    else
                    {
                        alarmElOVVal = new ResultValue(ResultState.OK);
                    }
                    alarmElOVVal.addValue("succCnt", alarmelcnt);
                    // Each entry is added under the same "items" key of the summary value, one
                    // call per element in list order.
                    alarmelements.ForEach(delegate (ResultValue item)
                    {
                        alarmElOVVal.addValue("items", item);
                    });
                    result.addValue("alarmelement", alarmElOVVal);
                }

                //execute gsm signal checks 
                ResultValue gsmstatus = new ResultValue(ResultState.Info);
                // GSM data is reported as Info only; neither the raw signal nor the percentage
                // affects result.State.
                gsmstatus.addValue("Name", "GSM");
                gsmstatus.addValue("signal", gsmSignalRaw);
                gsmstatus.addValue("perc", gsmSignal);
                result.addValue("gsmstatus", gsmstatus);
                oldAgentMessage.AppendLine("   --INFO: GSM ");
                oldAgentMessage.AppendLine("            Signal: " + gsmSignal.ToString() + "% ( "+ gsmSignalRaw.ToString() + " of 5)");

                //advanced sensor handling

                oldAgentMessage.AppendLine();
                oldAgentMessage.AppendLine("Overall Status");
                oldAgentMessage.AppendLine("---------------------------------");

                // Collects one state per measurement type plus summaryState. ovErrorOccured
                // records whether any of the five flags was active.
                ResultValue overallAlarmVal = new ResultValue(ResultState.Info);
                bool ovErrorOccured = false;

                // Another run of unguarded reads. A failure here ends the block before the
                // per-sensor tables are fetched, while the alarm element and GSM values added
                // above stay in result.
                int alarmTemp = int.Parse(snmp.getSNMPValue(ip, V5_ALARM_TEMP, community));
                int alarmHum = int.Parse(snmp.getSNMPValue(ip, V5_ALARM_HUM, community));
                int alarmDW = int.Parse(snmp.getSNMPValue(ip, V5_ALARM_DW, community));
                int alarmCO = int.Parse(snmp.getSNMPValue(ip, V5_ALARM_CO, community));
                int alarmVOLT = int.Parse(snmp.getSNMPValue(ip, V5_ALARM_VOLT, community));
                
                if (isArmed(alarmTemp))
                {
                    ovErrorOccured = true;
                    overallAlarmVal.addValue("tempState", ResultState.Bad);
                    result.State = ResultState.Bad;
                    oldAgentMessage.AppendLine("   --ERROR: At least one temperature sensor is in alert state !");
                }
                else
                {
                    overallAlarmVal.addValue("tempState", ResultState.OK);
                    oldAgentMessage.AppendLine("   --OK: All temperature sensor are OK.");
                }
                if (isArmed(alarmHum))
                {
                    ovErrorOccured = true;
                    overallAlarmVal.addValue("humState", ResultState.Bad);
                    result.State = ResultState.Bad;
                    oldAgentMessage.AppendLine("   --ERROR: At least one humidity sensor is in alert state !");
                }
                else
                {
                    overallAlarmVal.addValue("humState", ResultState.OK);
                    oldAgentMessage.AppendLine("   --OK: All humidity sensors are OK.");
                }
                if (isArmed(alarmDW))
                {
                    ovErrorOccured = true;
                    overallAlarmVal.addValue("dewstate", ResultState.Bad);
                    result.State = ResultState.Bad;
                    oldAgentMessage.AppendLine("   --ERROR: At least one dewpoint sensor is in alert state !");
                }
                else
                {
                    overallAlarmVal.addValue("dewstate", ResultState.OK);
                    oldAgentMessage.AppendLine("   --OK: All dewpoint sensors are OK.");
                }
                if (isArmed(alarmCO))
                {
                    ovErrorOccured = true;
                    overallAlarmVal.addValue("costate", ResultState.Bad);
                    result.State = ResultState.Bad;
                    oldAgentMessage.AppendLine("   --ERROR: At least one carbonate monoxide sensor is in alert state !");
                }
                else
                {
                    overallAlarmVal.addValue("costate", ResultState.OK);
                    oldAgentMessage.AppendLine("   --OK: All carbonate monoxide sensors are OK.");
                }
                if (isArmed(alarmVOLT))
                {
                    ovErrorOccured = true;
                    overallAlarmVal.addValue("voltstate", ResultState.Bad);
                    result.State = ResultState.Bad;
                    oldAgentMessage.AppendLine("   --ERROR: At least one voltage sensor is in alert state !");
                }
                else
                {
                    overallAlarmVal.addValue("voltstate", ResultState.OK);
                    oldAgentMessage.AppendLine("   --OK: All voltage sensors are OK.");
                }

                // summaryState mirrors ovErrorOccured. Each active flag has already set
                // result.State to Bad, so this only labels the group.
                if (ovErrorOccured)
                {
                    overallAlarmVal.addValue("summaryState", ResultState.Bad);
                }
                else
                {
                    overallAlarmVal.addValue("summaryState", ResultState.OK);
                }
                result.addValue("overallAlarms", overallAlarmVal);
                

                // The per-sensor tables have their own guard. A failure in them is logged at Debug
                // level only, and result.State and the report keep whatever was set or appended
                // before the failure.
                try
                {                    
                    //first build help map with general data
                    var overallTable = snmp.getSnmpTableViaWalk(IPAddress.Parse(ip), V5_GENERAL_TABLE, community, 1 , 9);
                    // Array column 0 of the general table holds the sensor index and column 1 its
                    // name.
                    int rowCnt = overallTable.GetLength(0);
                    int colCnt = overallTable.GetLength(1);

                    var tableMap = new Dictionary<int, AlarmSensorElement>();

                    for (int i = 0; i < rowCnt; i++)
                    {
                        // A row whose index does not parse is skipped silently. When an index
                        // repeats, the first name seen is kept.
                        try
                        {
                            int index = int.Parse(overallTable[i, 0].Data.ToString());
                            string name = overallTable[i, 1].Data.ToString();

                            if (!tableMap.ContainsKey(index))
                            {
                                // Only Index and Name are set here; the measurement passes below
                                // fill in the readings for matching indexes.
                                tableMap.Add(index, new AlarmSensorElement()
                                {
                                    Index = index,
                                    Name = name
                                });
                            }
                        }
                        catch (Exception) { }
                    }

                    //add temp column
                    overallTable = snmp.getSNMPTable(IPAddress.Parse(ip), V5_TEMP_TABLE, community);
                    rowCnt = overallTable.GetLength(0);   
                    // Unlike the general table, these rows are parsed without a per-row guard, so
                    // one malformed row ends the whole table pass at the Debug catch. Rows whose
                    // index is not in tableMap are ignored.
                    for (int i = 0; i < rowCnt; i++)
                    {
                        int index = int.Parse(overallTable[i, 0].Data.ToString());
                        // A raw 235 becomes 23.5 after dividing by V5_DIVISION_FACTOR and rounding
                        // to one decimal.
                        double val = Math.Round((double.Parse(overallTable[i, 1].Data.ToString()) / V5_DIVISION_FACTOR), 1);
                        int alarm = int.Parse(overallTable[i, 2].Data.ToString());
                        if (tableMap.ContainsKey(index))
                        {
                            tableMap[index].Temp = val;
                            tableMap[index].TempAlarm = alarm;
                        }
                    }

                    //add humidity value
                    overallTable = snmp.getSNMPTable(IPAddress.Parse(ip), V5_HUM_TABLE, community);
                    // Humidity uses the same scaling by V5_DIVISION_FACTOR, so a raw 455 becomes
                    // 45.5.
                    rowCnt = overallTable.GetLength(0);
                    for (int i = 0; i < rowCnt; i++)
                    {
                        int index = int.Parse(overallTable[i, 0].Data.ToString());
                        double val = Math.Round((double.Parse(overallTable[i, 1].Data.ToString()) / V5_DIVISION_FACTOR), 1);
                        int alarm = int.Parse(overallTable[i, 2].Data.ToString());
                        if (tableMap.ContainsKey(index))
                        {
                            tableMap[index].Hum = val;
                            tableMap[index].HumAlarm = alarm;
                        }
                    }

                    //add dew point value
                    overallTable = snmp.getSNMPTable(IPAddress.Parse(ip), V5_DEW_TABLE, community);
                    // This pass must run after the temperature pass, because it derives
                    // SurfaceTemp from the temperature already stored for the same index.
                    rowCnt = overallTable.GetLength(0);
                    for (int i = 0; i < rowCnt; i++)
                    {
                        int index = int.Parse(overallTable[i, 0].Data.ToString());
                        double val = Math.Round((double.Parse(overallTable[i, 1].Data.ToString()) / V5_DIVISION_FACTOR), 1);
                        int alarm = int.Parse(overallTable[i, 2].Data.ToString());
                        if (tableMap.ContainsKey(index))
                        {
                            // The surface value is the stored temperature minus the dew point
                            // reading. With Temp 23.5 and a raw dew point of 120, which becomes
                            // 12.0, SurfaceTemp is 11.5.
                            tableMap[index].SurfaceTemp = tableMap[index].Temp - val;
                            tableMap[index].SurfaceTempAlarm = alarm;
                        }
                    }

                    //add CO value
                    overallTable = snmp.getSNMPTable(IPAddress.Parse(ip), V5_CO_TABLE, community);
                    rowCnt = overallTable.GetLength(0);
                    for (int i = 0; i < rowCnt; i++)
                    {
                        int index = int.Parse(overallTable[i, 0].Data.ToString());
                        // CO values are used as delivered, without the division applied to the
                        // temperature, humidity and dew point tables.
                        double val = double.Parse(overallTable[i, 1].Data.ToString());
                        int alarm = int.Parse(overallTable[i, 2].Data.ToString());
                        if (tableMap.ContainsKey(index))
                        {
                            tableMap[index].Co = val;
                            tableMap[index].CoAlarm = alarm;
                        }
                    }

                    //add latency value
                    overallTable = snmp.getSNMPTable(IPAddress.Parse(ip), V5_LATENCY_TABLE, community);
                    rowCnt = overallTable.GetLength(0);
                    for (int i = 0; i < rowCnt; i++)
                    {
                        int index = int.Parse(overallTable[i, 0].Data.ToString());
                        // Latency is also taken as delivered. It appears in the report and the
                        // result values but, unlike the other four readings, is never added to
                        // MeasurementValues.
                        double val = double.Parse(overallTable[i, 1].Data.ToString());
                        int alarm = int.Parse(overallTable[i, 2].Data.ToString());
                        if (tableMap.ContainsKey(index))
                        {
                            tableMap[index].Latency = val;
                            tableMap[index].LatencyAlarm = alarm;
                        }
                    }

                    // The section header is written only when at least one sensor was named in the
                    // general table.
                    if (tableMap.Count > 0)
                    {
                        oldAgentMessage.AppendLine();
                        oldAgentMessage.AppendLine("Sensor Alert Overview");
                        oldAgentMessage.AppendLine("-------------------------------------------");
                    }

                    List<ResultValue> multisensorelements = new List<ResultValue>();
                    int multisensorelementsOk = 0;

                    //evaluate
                    foreach (KeyValuePair<int, AlarmSensorElement> entry in tableMap)
                    {
                        // Each sensor gets an Info value whose sub-states are Bad, OK or Info per
                        // reading. badOccured records whether any reading raised an alarm.
                        ResultValue newMultiSensorEl = new ResultValue(ResultState.Info);
                        bool badOccured = false;
                        newMultiSensorEl.addValue("name", entry.Value.Name);

                        // Each sensor gets a heading line in the report, followed by one line per
                        // reported reading.
                        oldAgentMessage.AppendLine("-Check on device: " + entry.Value.Name);

                        //check latency
                        if (entry.Value.Latency != -1)
                        {
                            // An active latency flag marks both this sensor and the whole result
                            // Bad.
                            if (isArmed(entry.Value.LatencyAlarm))
                            {
                                badOccured = true;
                                result.State = ResultState.Bad;
                                newMultiSensorEl.addValue("latState", ResultState.Bad);
                                oldAgentMessage.AppendLine("---ERROR: Latency alert detected! ( latency is " + entry.Value.Latency.ToString());
                            }
                            else
                            {
                                newMultiSensorEl.addValue("latState", ResultState.OK);
                                oldAgentMessage.AppendLine("---OK: Latency is OK! ( latency is " + entry.Value.Latency.ToString());
                            }
                            newMultiSensorEl.addValue("latVal", entry.Value.Latency);
                        }
                        else
                        {
                            // A latency of -1 counts as not reported: only an Info state is
                            // recorded, with no value and no alarm check. The same rule applies to
                            // the temperature, humidity, surface and CO readings below.
                            newMultiSensorEl.addValue("latState", ResultState.Info);
                        }

                        if (entry.Value.Temp != -1)
                        {
                            if (isArmed(entry.Value.TempAlarm))
                            {
                                badOccured = true;
                                result.State = ResultState.Bad;
                                newMultiSensorEl.addValue("tempState", ResultState.Bad);
                                oldAgentMessage.AppendLine("---ERROR: Temp alert detected! ( temperature is " + entry.Value.Temp.ToString() + "C");
                            }
                            else
                            {
                                newMultiSensorEl.addValue("tempState", ResultState.OK);
                                oldAgentMessage.AppendLine("---OK: Temp is OK! ( temperature is " + entry.Value.Temp.ToString() + "C");
                            }
                            newMultiSensorEl.addValue("tempVal", entry.Value.Temp);

                            // The measurement key is the sensor name plus " Temp", so two sensors
                            // with the same name use the same key.
                            result.MeasurementValues.setValue(entry.Value.Name + " Temp", entry.Value.Temp);
                        }
                        else
                        {
                            newMultiSensorEl.addValue("tempState", ResultState.Info);
                        }

                        //check humidity
                        if (entry.Value.Hum != -1)
                        {
                            if (isArmed(entry.Value.HumAlarm))
                            {
                                badOccured = true;
                                result.State = ResultState.Bad;
                                newMultiSensorEl.addValue("humState", ResultState.Bad);
                                oldAgentMessage.AppendLine("---ERROR: Humidity alert detected! ( humidity is " + entry.Value.Hum.ToString() + "%");
                            }
                            else
                            {
                                newMultiSensorEl.addValue("humState", ResultState.OK);
                                oldAgentMessage.AppendLine("---OK: Humidity is OK! ( humidity is " + entry.Value.Hum.ToString() + "%");
                            }
                            newMultiSensorEl.addValue("humVal", entry.Value.Hum);

                            result.MeasurementValues.setValue(entry.Value.Name + " Hum", entry.Value.Hum);
                        }
                        else
                        {
                            newMultiSensorEl.addValue("humState", ResultState.Info);
                        }

                        //check dewpoint
                        if (entry.Value.SurfaceTemp != -1)
                        {
                            // The surface state uses the alarm flag from the dew point table,
                            // paired with the derived SurfaceTemp value.
                            if (isArmed(entry.Value.SurfaceTempAlarm))
                            {
                                badOccured = true;
                                result.State = ResultState.Bad;
                                newMultiSensorEl.addValue("surfState", ResultState.Bad);
                                oldAgentMessage.AppendLine("---ERROR: Surface temp alert detected! ( Surface temp is " + entry.Value.SurfaceTemp.ToString() + "C");
                            }
                            else
                            {
                                newMultiSensorEl.addValue("surfState", ResultState.OK);
                                oldAgentMessage.AppendLine("---OK: Surface temp is OK! ( Surface temp is " + entry.Value.SurfaceTemp.ToString() + "%");
                            }
                            newMultiSensorEl.addValue("surfVal", entry.Value.SurfaceTemp);

                            result.MeasurementValues.setValue(entry.Value.Name + " Surface temp", entry.Value.SurfaceTemp);
                        }
                        else
                        {
                            newMultiSensorEl.addValue("surfState", ResultState.Info);
                        }

                        //check CarbonMono
                        if (entry.Value.Co != -1)
                        {
                            if (isArmed(entry.Value.CoAlarm))
                            {
                                badOccured = true;
                                result.State = ResultState.Bad;
                                newMultiSensorEl.addValue("coState", ResultState.Bad);
                                oldAgentMessage.AppendLine("---ERROR: Carbon monoxide alert detected! ( Carbon monoxide is " + entry.Value.Co.ToString() + "%");
                            }
                            else
                            {
                                newMultiSensorEl.addValue("coState", ResultState.OK);
                                oldAgentMessage.AppendLine("---OK: Carbon monoxide is OK! ( Carbon monoxide is " + entry.Value.Co.ToString() + "%");
                            }
                            newMultiSensorEl.addValue("coVal", entry.Value.Co);

                            result.MeasurementValues.setValue(entry.Value.Name + " CO", entry.Value.Co);
                        }
                        else
                        {
                            newMultiSensorEl.addValue("coState", ResultState.Info);
                        }
                        
                        // A sensor counts as OK only when none of its checked readings raised an
                        // alarm; readings recorded as Info do not count against it.
                        if (!badOccured)
                        {
                            multisensorelementsOk++;
                        }
                        multisensorelements.Add(newMultiSensorEl);
                        oldAgentMessage.AppendLine("");
                    }

                    // Same summary pattern as the alarm elements. With three sensors of which one
                    // alarmed, succCnt is 2 of 3 and the summary value is Bad; the value is stored
                    // under sensAlertInfo.
                    if (multisensorelements.Count > 0)
                    {
                        ResultValue sensOVVal = null;
                        if (multisensorelementsOk != multisensorelements.Count)
                        {
                            result.State = ResultState.Bad;
                            sensOVVal = new ResultValue(ResultState.Bad);
                        }
                        else
                        {
                            sensOVVal = new ResultValue(ResultState.OK);
                        }
                        sensOVVal.addValue("succCnt", multisensorelementsOk);
                        multisensorelements.ForEach(delegate (ResultValue item)
                        {
                            sensOVVal.addValue("items", item);
                        });
                        result.addValue("sensAlertInfo", sensOVVal);
                    }

                }
                catch (Exception e)
                {
                    log4.Debug("MultiLan Error", e);
                }
                
            }
            catch (Exception e)
            {
                // Reached when any unguarded read in this block throws. The result becomes Bad
                // with an unknownOVErr value, and values added before the failure stay in result.
                log4.Error("Kentix ALarm Manager, alarm states, new version", e);
                result.State = ResultState.Bad;
                ResultValue unknownVal = new ResultValue(ResultState.Bad);
                result.addValue("unknownOVErr", unknownVal);
                oldAgentMessage.AppendLine("-No alarm info available. Please make sure that the snmp service is started and configured correctly");
            }

            //events
            try
            {
                // The logbook pass runs whether or not the block above failed. Matching entries
                // are collected in logMessage and copied into the report only after all rows are
                // checked.
                int relevantEvents = 0;
                oldAgentMessage.AppendLine("");
                oldAgentMessage.AppendLine("Logbook Overview (new events since last check)");
                oldAgentMessage.AppendLine("----------------------------------");               
                StringBuilder logMessage = new StringBuilder();

                snmp.RetryOnEmptyTableResult = false;

                Variable[,] multiLanLogBook = null;
                // The walked table is a two-dimensional Variable array indexed by row and column.
                multiLanLogBook = multiLanLogBook = snmp.getSnmpTableViaWalk(IPAddress.Parse(ip), V5_LogbookTable, community, 1, 5);

                // An empty table gives zero rows, so no event counts and the OK line is written.
                int rowCntLogBook = multiLanLogBook.GetLength(0);
                for (int i = 0; i < rowCntLogBook; i++)
                {
                    string dateRaw = string.Empty;
                    DateTime date = DateTime.MinValue;
                    // The timestamp is converted with DateTools.UnixTimeStampToDateTime. If
                    // reading or parsing fails, date stays DateTime.MinValue, which lies before
                    // any cutoff, so the row is skipped after a Debug log line.
                    try
                    {
                        dateRaw = multiLanLogBook[i, 1].Data.ToString();
                        date = DateTools.UnixTimeStampToDateTime(long.Parse(dateRaw));
                    }
                    catch (Exception ex1)
                    {
                        log4.Debug("Could not read date! (Raw: "+ dateRaw + " )" + ex1.Message);
                    }
                    // The cutoff is now minus interval minutes: with interval 5 at 12:00, the
                    // cutoff is 11:55, and entries stamped 11:55 or later count.
                    DateTime logWithinInterval = DateTime.Now.AddMinutes(-interval);

                    // Only entries whose function text is exactly "Alarm" count; the string
                    // comparison is case-sensitive.
                    if ( date.CompareTo(logWithinInterval) >= 0 && multiLanLogBook[i, 2].Data.ToString() == "Alarm" )
                    {
                        relevantEvents++;
                        // The detail cell is taken as hex text of its bytes and decoded by
                        // FromHexString as UTF-8. If the cell is not an OctetString, the cast
                        // throws and the whole logbook pass ends at the catch below.
                        string logDetailRaw = ((OctetString)multiLanLogBook[i, 4].Data).ToHexString();
                        string logDetail = FromHexString(logDetailRaw);
                        // Each counted event makes the result Bad and adds its own alertInfo value
                        // with the date and message.
                        result.State = ResultState.Bad;
                        logMessage.AppendLine("--ERROR: "+logDetail + " occured at "+date.ToString());
                        ResultValue alert = new ResultValue(ResultState.Bad);
                        alert.addValue("date", date.ToString());
                        alert.addValue("msg", logDetail);
                        result.addValue("alertInfo", alert);
                    }
                }
                                
                // With no counted events, a noRelEvntsFnd OK value is added; otherwise the
                // collected error lines are appended to the report.
                if (relevantEvents == 0)
                {
                    oldAgentMessage.AppendLine("--OK: No relevant events occured!");
                    result.addValue("noRelEvntsFnd", new ResultValue(ResultState.OK));
                }
                else
                {
                    oldAgentMessage.AppendLine(logMessage.ToString());
                }
            }
            catch (Exception e)
            {
                // Any failure in the logbook pass marks the result Bad with unknownAlertErr and
                // adds a generic error line.
                log4.Error("Kentix Alarm Manager, events, new version", e);
                result.State = ResultState.Bad;
                result.addValue("unknownAlertErr", new ResultValue(ResultState.Bad));
                oldAgentMessage.AppendLine("--ERROR: An unknown error occured during event processing of the Alarm Manager events!");
            }
                        
            return result;

        }
               
        /// <summary>
        /// Reads the older layout in three independently guarded parts: scalar flags and GSM, then
        /// numbered multisensors, then numbered alarm zones. Only the first part writes lines into
        /// the report; the sensor and zone parts add structured values and change the state.
        /// </summary>
        private Result getKentixAlarmManagerStateOldVersion(SNMP snmp, string ip, string community, Result result)
        {
            try
            {
                // Every read here is unguarded. One failing request or parse jumps to the catch,
                // which records unknownAlertErr, and the sensor and zone parts still run
                // afterwards.
                int alarm1 = int.Parse(snmp.getSNMPValue(ip, ALARM_1, community));
                int alarm2 = int.Parse(snmp.getSNMPValue(ip, ALARM_2, community));
                int serverState = int.Parse(snmp.getSNMPValue(ip, SERVER_OV_STATE, community));
                int sensorCom = int.Parse(snmp.getSNMPValue(ip, SENSOR_COMM, community));
                int sabotageState = int.Parse(snmp.getSNMPValue(ip, SABOTAGE_STATE, community));
                int gsmOk = int.Parse(snmp.getSNMPValue(ip, GSM_OK, community));
                int gsmSignalRaw = int.Parse(snmp.getSNMPValue(ip, GSM_SIGNAL, community));
                // The percentage on this layout divides by 5: a raw 3 gives 3 / 5 * 100 = 60.0.
                double gsmSignal = Math.Round(((double)gsmSignalRaw/5)*100,1);
                int sysArmed = int.Parse(snmp.getSNMPValue(ip, SYSTEM_AMRED, community));

                List<ResultValue> alarmelements = new List<ResultValue>();
                int alarmelcnt = 0;

                //execute alarm element checks
                if (isArmed(alarm1))
                {
                    // Same scoring as the newer reader: an active flag gives a Bad entry and
                    // lowers the result, and alarmelcnt rises only for entries that raised no
                    // error.
                    ResultValue newAlarm = new ResultValue(ResultState.Bad);
                    newAlarm.addValue("Name", "Alarm 1");
                    alarmelements.Add(newAlarm);
                    result.State = ResultState.Bad;                                                            
                    oldAgentMessage.AppendLine("   --ERROR: Alarm 1 detected!");
                }
                else
                {
                    ResultValue newAlarm = new ResultValue(ResultState.OK);
                    newAlarm.addValue("Name", "Alarm 1");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --OK: Alarm 1 is off.");
                    alarmelcnt++;
                }
                if (isArmed(alarm2))
                {
                    ResultValue newAlarm = new ResultValue(ResultState.Bad);
                    newAlarm.addValue("Name", "Alarm 2");
                    alarmelements.Add(newAlarm);
                    result.State = ResultState.Bad;                                        
                    oldAgentMessage.AppendLine("   --ERROR: Alarm 2 detected!");
                }
                else
                {
                    ResultValue newAlarm = new ResultValue(ResultState.OK);
                    newAlarm.addValue("Name", "Alarm 2");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --OK: Alarm 2 is off.");
                    alarmelcnt++;
                }
                // System Armed increments alarmelcnt in both branches, so it never counts as a
                // failure.
                if (isArmed(sysArmed))
                {
                    alarmelcnt++;
                    ResultValue newAlarm = new ResultValue(ResultState.Info);
                    newAlarm.addValue("Name", "System Armed");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --INFO: At least one zone in the system is armed!");
                }
                else
                {
                    ResultValue newAlarm = new ResultValue(ResultState.OK);
                    newAlarm.addValue("Name", "System Armed");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --OK: No zones in the system are armed.");
                    alarmelcnt++;
                }
                if (isArmed(serverState))
                {
                    ResultValue newAlarm = new ResultValue(ResultState.Bad);
                    newAlarm.addValue("Name", "Server Overall");
                    alarmelements.Add(newAlarm);
                    result.State = ResultState.Bad;
                    oldAgentMessage.AppendLine("   --ERROR: Server Overall status is BAD !");
                }
                else
                {
                    ResultValue newAlarm = new ResultValue(ResultState.OK);
                    newAlarm.addValue("Name", "Server Overall");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --OK: Server Overall status is GOOD.");
                    alarmelcnt++;
                }
                if (isArmed(sensorCom))
                {
                    ResultValue newAlarm = new ResultValue(ResultState.Bad);
                    newAlarm.addValue("Name", "Sensor Communication");
                    alarmelements.Add(newAlarm);
                    result.State = ResultState.Bad;                 
                    oldAgentMessage.AppendLine("   --ERROR: Sensor Communication status is BAD !");
                }
                else
                {
                    ResultValue newAlarm = new ResultValue(ResultState.OK);
                    newAlarm.addValue("Name", "Sensor Communication");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --OK: Sensor Communication status is GOOD.");
                    alarmelcnt++;
                }
                if (isArmed(sabotageState))
                {
                    ResultValue newAlarm = new ResultValue(ResultState.Bad);
                    newAlarm.addValue("Name", "Sabotage");
                    alarmelements.Add(newAlarm);
                    result.State = ResultState.Bad;                 
                    oldAgentMessage.AppendLine("   --ERROR: Sabotage status is BAD !");
                }
                else
                {
                    ResultValue newAlarm = new ResultValue(ResultState.OK);
                    newAlarm.addValue("Name", "Sabotage");
                    alarmelements.Add(newAlarm);
                    oldAgentMessage.AppendLine("   --OK: Sabotage status is GOOD.");
                    alarmelcnt++;
                }

                // Six entries are always present, so this summary is always written. A succCnt
                // below six means at least one flag was active.
                if (alarmelements.Count > 0)
                {
                    ResultValue alarmElOVVal = null;
                    if (alarmelcnt != alarmelements.Count)
                    {
                        result.State = ResultState.Bad;
                        alarmElOVVal = new ResultValue(ResultState.Bad);
                    }
                    else
                    {
                        alarmElOVVal = new ResultValue(ResultState.OK);
                    }
                    alarmElOVVal.addValue("succCnt", alarmelcnt);
                    alarmelements.ForEach(delegate (ResultValue item)
                    {
                        alarmElOVVal.addValue("items", item);
                    });
                    result.addValue("alarmelement", alarmElOVVal);
                }

                //execute gsm signal checks 
                ResultValue gsmstatus = new ResultValue(ResultState.Info);
                // GSM values are Info only and do not change result.State.
                gsmstatus.addValue("Name", "GSM");
                gsmstatus.addValue("signal", gsmSignalRaw);
                gsmstatus.addValue("perc", gsmSignal);
                result.addValue("gsmstatus", gsmstatus);

                oldAgentMessage.AppendLine("   --INFO: GSM ");
                oldAgentMessage.AppendLine("            Signal: " + gsmSignal.ToString()+ "% ( "+ gsmSignalRaw.ToString() + " of 5)");
                
            }
            catch (Exception e)
            {
                // The key here is unknownAlertErr, the same key the newer reader uses for logbook
                // failures.
                log4.Error("Kentix ALarm Manager, alarm states", e);
                result.State = ResultState.Bad;
                ResultValue unknownVal = new ResultValue(ResultState.Bad);
                result.addValue("unknownAlertErr", unknownVal);
                oldAgentMessage.AppendLine("-No alarm info available. Please make sure that the snmp service is started and configured correctly");

            }

            //advanced sensor handling
            //fetch all multisensors
            try
            {
                // Sensors are fetched one number at a time from 1 to 100. The loop ends at the
                // first name that is empty or cannot be read, so sensors after a gap in the
                // numbering are never reached.
                StringBuilder multiSensLogMessage = new StringBuilder();
                List<ResultValue> multisensorelements = new List<ResultValue>();
                int multisensorelementsOk = 0;
                for (int i = 1; i <= 100; i++)
                {
                    string name = string.Empty;
                    //Get Name
                    try
                    {
                        name = snmp.getSNMPValue(ip, string.Format(MULTISENSOR_NAME, i), community);
                        if (string.IsNullOrEmpty(name))
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        break;
                    }

                    //Get Temp
                    double temp = Math.Round(((double)int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_TEMP, i), community)) / V5_DIVISION_FACTOR), 1);
                    //Get Hum
                    double hum = Math.Round(((double)int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_HUM, i), community)) / V5_DIVISION_FACTOR), 1);
                    //Get Dewpoint
                    double dew = Math.Round(((double)int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_DEWPOINT, i), community)) / V5_DIVISION_FACTOR), 1);
                    //Get CO
                    int co = int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_CO, i), community));
                    //Get Motion
                    int motion = int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_MOTION, i), community));
                    //Get extAlarm
                    int extAlarm = int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_EXTALARM, i), community));
                    //Get sabotage
                    int sabotage = int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_SABOTAGE, i), community));
                    //Get com error 
                    int commerr = int.Parse(snmp.getSNMPValue(ip, string.Format(MULTISENSOR_COMMERR, i), community));
                    
                    // Temperature, humidity and dew point are divided by V5_DIVISION_FACTOR, so a
                    // raw 215 gives 21.5, while CO and motion are kept as read. If any of these
                    // parses throws, the whole sensor loop ends at the catch, which only logs, so
                    // no multisensor summary is added for that run.
                    ResultValue newMultiSensorEl = new ResultValue(ResultState.Info);
                    // state becomes true when any of the three checked flags is active. Only the
                    // external alarm, sabotage and communication flags affect the result; temp,
                    // hum, dew, CO and motion are reported as values only.
                    bool state = false;
                    if (isArmed(extAlarm))
                    {
                        newMultiSensorEl.addValue("extState", ResultState.Bad);                        
                        result.State = ResultState.Bad;
                        multiSensLogMessage.AppendLine("--ERROR: MultiSensor " + name + " external alarm is BAD");
                        state = true;
                    } else
                    {
                        newMultiSensorEl.addValue("extState", ResultState.OK);                        
                    }

                    if (isArmed(sabotage))
                    {
                        newMultiSensorEl.addValue("sabState", ResultState.Bad);
                        result.State = ResultState.Bad;
                        multiSensLogMessage.AppendLine("--ERROR: MultiSensor " + name + " sabotage alarm is BAD");
                        state = true;
                    } else
                    {
                        newMultiSensorEl.addValue("sabState", ResultState.OK);
                    }
                    if (isArmed(commerr))
                    {
                        newMultiSensorEl.addValue("comState", ResultState.Bad);
                        result.State = ResultState.Bad;
                        multiSensLogMessage.AppendLine("--ERROR: MultiSensor " + name + " connection is BAD");
                        state = true;
                    } else
                    {
                        newMultiSensorEl.addValue("comState", ResultState.OK);
                    }
                    
                    // Readings are stored as plain values beside the three states and carry no
                    // state of their own.
                    newMultiSensorEl.addValue("name", name);
                    newMultiSensorEl.addValue("temp", temp);                                        
                    newMultiSensorEl.addValue("hum", hum);
                    newMultiSensorEl.addValue("dew", dew);
                    newMultiSensorEl.addValue("co", co);                    
                    newMultiSensorEl.addValue("motion", motion);

                    if (!state)
                    {
                        multisensorelementsOk++;                        
                    }
                    multisensorelements.Add(newMultiSensorEl);
                }

                // succCnt counts sensors with no active flag. With 4 sensors of which 1 had a
                // sabotage alarm, it is 3 and the summary is Bad.
                if (multisensorelements.Count > 0)
                {
                    ResultValue sensOVVal = null;
                    if (multisensorelementsOk != multisensorelements.Count)
                    {
                        result.State = ResultState.Bad;
                        sensOVVal = new ResultValue(ResultState.Bad);
                    }
                    else
                    {
                        sensOVVal = new ResultValue(ResultState.OK);
                    }
                    sensOVVal.addValue("succCnt", multisensorelementsOk);
                    multisensorelements.ForEach(delegate(ResultValue item)
                    {
                        sensOVVal.addValue("items", item);
                    });
                    result.addValue("multisensorelement", sensOVVal);
                }                
                
            }
            catch (Exception e)
            {
                log4.Error("Kentix Alarm, multisensor info not available", e);
            }

            //monitor advanced alarmzones
            try
            {
                // Zones are probed from 1 to 30, and the loop ends at the first zone whose name
                // request throws. Unlike the sensor loop, an empty name does not stop it.
                List<ResultValue> alarmzones = new List<ResultValue>();
                int alarmzonesok = 0;
                for (int i = 1; i <= V5_DIVISION_FACTOR * 3; i++)
                {
                    string name = string.Empty;
                    //Get Name
                    try
                    {
                        name = snmp.getSNMPValue(ip, string.Format(ALARM_NAME, i), community);
                    }
                    catch (Exception ex)
                    {
                        break;
                    }

                    //get armed/fix
                    int armed = int.Parse(snmp.getSNMPValue(ip, string.Format(ALARM_ARMED, i), community));
                    //get state
                    int state = int.Parse(snmp.getSNMPValue(ip, string.Format(ALARM_STATE, i), community));

                    // Only zones whose armed value is exactly 1 are evaluated. Any other value,
                    // including 2, leaves the zone out of the list entirely, so it affects neither
                    // succCnt nor the state.
                    if (armed == 1)
                    {
                        ResultValue alarmzone = null;
                        // An armed zone whose state isArmed reports as active is Bad; a state of 0
                        // or 2 counts as OK.
                        if (isArmed(state))
                        {
                            alarmzone = new ResultValue(ResultState.Bad);
                        } else
                        {
                            alarmzonesok++;
                            alarmzone = new ResultValue(ResultState.OK);
                        }
                        alarmzone.addValue("name", name);
                        alarmzones.Add(alarmzone);
                    }
                }

                // With three armed zones of which one is in alarm, succCnt is 2, and both the
                // summary value and the result become Bad.
                if (alarmzones.Count > 0)
                {
                    ResultValue zoneOVVal = null;
                    if (alarmzonesok != alarmzones.Count)
                    {
                        result.State = ResultState.Bad;
                        zoneOVVal = new ResultValue(ResultState.Bad);
                    }
                    else
                    {
                        zoneOVVal = new ResultValue(ResultState.OK);
                    }
                    zoneOVVal.addValue("succCnt", alarmzonesok);
                    alarmzones.ForEach(delegate (ResultValue item)
                    {
                        zoneOVVal.addValue("items", item);
                    });
                    result.addValue("alarmzoneelement", zoneOVVal);
                }
            }
            catch (Exception e)
            {
                // Zone failures, like sensor failures, are only logged. Values gathered for
                // earlier zones are lost, because the summary is built after the loop.
                log4.Error("Kentix Alarm, multisensor info not available", e);
            }
            return result;
        }

        /// <summary>
        /// Shared classifier for every flag in this class: 0 and 2 mean inactive, and every other
        /// integer, including 1 and negatives, means active. For example, isArmed(1) and isArmed(3)
        /// are true and isArmed(2) is false.
        /// </summary>
        private bool isArmed(int value)
        {
            if (value == 0 || value == 2)
            {
                return false;
            }
            return true;
        }               
        /// <summary>
        /// Turns each pair of hex digits into a byte and decodes the bytes as UTF-8, so "414243"
        /// gives three bytes and "ABC". An odd trailing digit is dropped because Length / 2 rounds
        /// down, a non-hex pair makes Convert.ToByte throw, and an empty string gives an empty
        /// result.
        /// </summary>
        private string FromHexString(string hexString)
        {
            var bytes = new byte[hexString.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Report text shared by the entry point and both readers. It is replaced at the start of
        /// each getAlarmManagerHealth call and read back at its end.
        /// </summary>
        private StringBuilder oldAgentMessage = new StringBuilder();
        /// <summary>
        /// Static logger shared by all instances. Failures go to Error, while sensor-table problems
        /// and unreadable log dates go to Debug.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(KentixAlarmManagerAgent));        
    }
}
