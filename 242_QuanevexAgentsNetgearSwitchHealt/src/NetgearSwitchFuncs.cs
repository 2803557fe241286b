/*
 * Polls a switch over SNMP and turns its system description, uptime, fan, power supply and
 * temperature tables into a Result with a readable report. getNetgearSwitchInfo first checks that
 * the host answers a ping and SNMP, retrying each once after ten seconds, and marks the result as
 * an error if either still fails. Only while the result's State is still Ok does it read the
 * tables: each table is walked, rows whose state is notpresent are skipped, and the remaining rows
 * are judged, added as items and counted. The report text is collected in oldMessage and copied
 * into result.Message at the end, even after an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Net;
using Lextm.SharpSnmpLib;
using QuaneVex.DataTypes.Enums;
using System.Timers;
using QuaneVex.Agent.Generics;
using QuaneVex.Utilities;

namespace Quanevex.Agents.NetgearSwitchHealthAgent
{
    public class NetgearSwitchFuncs
    {
        //Encapsulate the method logic

        //Sytem OIDs
        public static readonly string SYS_DESC = ".1.3.6.1.2.1.1.1.0";   //sysDescr
        public static readonly string SYS_UPTIME = ".1.3.6.1.2.1.1.3.0";      //sysUpTime

        //TEMP OIDS
        public static readonly string TEMP_OID = ".1.3.6.1.4.1.4526.10.43.1.8.1";
        /// <summary>
        /// Column numbers counted from 1 into the temperature table walked below; each read
        /// subtracts 1 to index the zero-based array, so TEMP_VAL = 5 reads array column 4.
        /// </summary>
        public int TEMP_UNITID = 1; public int TEMP_STATE = 4; public int TEMP_VAL = 5;

        //Power OIDs
        public static readonly string POWER_OID = ".1.3.6.1.4.1.4526.10.43.1.7.1";
        /// <summary>
        /// Power table columns, also counted from 1: the unit ID sits in column 4 and the state in
        /// column 3.
        /// </summary>
        public int POWER_UNITID = 4; public int POWER_STATE = 3;

        //Fan OIDs
        public static readonly string FAN_OID = ".1.3.6.1.4.1.4526.10.43.1.6.1";
        /// <summary>
        /// Fan table columns counted from 1; FAN_UNITID = 6 is the highest one read, matching the
        /// last argument of the fan table walk.
        /// </summary>
        public int FAN_STATE = 3;  public int FAN_SPEED = 4; public int FAN_UNITID = 6; 

        /// <summary>
        /// Logs under the agent class's type rather than this class's, so both classes write to the
        /// same logger.
        /// </summary>
        private static readonly ILog log4 =
          LogManager.GetLogger(typeof(NetgearSwitchHealthAgent));

        /// <summary>
        /// Raw state numbers from the fan table are cast to this enum; a number with no member
        /// still casts and prints as the number, and any state other than operational counts as a
        /// fan failure.
        /// </summary>
        private enum FanState
        {
            notpresent =1,
            operational=2,
            failed=3,
            powering=4,
            nopower=5,
            notpowering=6,
            incompatible =7
        }
        /// <summary>
        /// Same numbering as FanState; only operational counts as a working power supply, and
        /// notpresent rows are skipped.
        /// </summary>
        private enum PowerState
        {
            notpresent = 1,
            operational = 2,
            failed = 3,
            powering = 4,
            nopower = 5,
            notpowering = 6,
            incompatible = 7
        }

        /// <summary>
        /// Only warning, critical and shutdown mark a sensor as failed, so low, normal,
        /// notoperational and numbers without a member pass the state check.
        /// </summary>
        private enum TempState
        {
            low = 0,
            normal =1,
            warning=2,
            critical=3,
            shutdown=4,
            notpresent=5,
            notoperational=6            
        }

        /// <summary>
        /// Report text for the current call; getNetgearSwitchInfo replaces it at the start so a
        /// previous run's text does not carry over.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Fills the caller's result in place and returns it. For maxTemp and minFanSpeed, -1 turns
        /// the threshold off and reports the reading as information; community is used for every
        /// SNMP request.
        /// </summary>
        public Result getNetgearSwitchInfo(String ip, int maxTemp, int minFanSpeed, String community, Result result)
        {
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Netgear Switch Health Overview");
            oldMessage.AppendLine("------------------------------------------------------");
            oldMessage.AppendLine();
            //check if snmp is possible
            SNMP snmp = null;
            IPAddress deviceIp=null;
            try
            {
                snmp = new SNMP(2);
                deviceIp = SNMP.getIPFromHostName(ip);
                snmp.Timeout = 15000;                
                // Created only if missing, so values the caller already placed there are kept; the
                // temperature loop writes readings into it.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.Impulses);
                }
                // A failed online check is retried once after ten seconds; only two failures in a
                // row mark the result as an error, and the SNMP check below still runs either way.
                if (!snmp.isDeviceOnline(deviceIp))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(deviceIp))
                    {
                        oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
                // Same retry for SNMP itself, which is given the host string rather than the
                // resolved address.
                if (!snmp.isPossible(ip, community))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception here leaves State at Error, so all table reads below are skipped.
                log4.Debug("Netgear Health , init snmp. ", e);
                oldMessage.AppendLine("An unknown error occured during the initialisation of our Netgear Switch Health check.");
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            try
            {
                // Measurements run only while State is Ok, so a failed ping or SNMP check, or a
                // result the caller passed in with another state, returns just the report header
                // and any failure lines.
                if(result.State == ResultState.Ok)
                {
                    //Get System Info
                    var systemOOVal = new ResultValue(ResultState.Info);
                    try
                    {
                        var sysDesc = snmp.getSNMPValue(deviceIp, SYS_DESC, community);

                        // With a comma, the text before the first comma becomes the model and the
                        // text between the first and second comma the version; without one, the
                        // first two space-separated words become the model. A description with
                        // fewer than two words throws on the index and the catch records "/" for
                        // both.
                        if (sysDesc.Contains(","))
                        {
                            var sysDescSpl = sysDesc.Split(',');
                            systemOOVal.addValue("model", sysDescSpl[0]);
                            systemOOVal.addValue("version", sysDescSpl[1]);
                        }
                        else
                        {
                            var sysDescSpl = sysDesc.Split(' ');
                            systemOOVal.addValue("model", sysDescSpl[0] + " " + sysDescSpl[1]);
                            systemOOVal.addValue("version", "N/A");
                        }
                    } catch (Exception)
                    {
                        systemOOVal.addValue("model", "/");
                        systemOOVal.addValue("version", "/");
                    }
                    
                    try
                    {
                        var sysuptime = snmp.getSNMPValue(deviceIp, SYS_UPTIME, community);
                        // Takes the text before the first colon, which NumberTools.convert reads
                        // with a dot or a comma as the decimal separator under any culture. Any
                        // parse failure is caught and the uptime becomes "/".
                        var sysuptimesplt = Math.Round(NumberTools.convert(sysuptime.Split(':')[0]));
                        systemOOVal.addValue("uptime", sysuptimesplt);
                    }
                    catch (Exception)
                    {
                        systemOOVal.addValue("uptime", "/");
                    }
                    // Added even when both reads failed, then carrying the "/" placeholders.
                    result.addValue("system", systemOOVal);

                    //Read fan state
                    oldMessage.AppendLine("Fan Overview");
                    // Indexed as [row, column] below with GetLength(0) as the row count; the last
                    // argument, 6, equals the highest fan column read.
                    var fanVbRes = snmp.getSnmpTableViaWalk(deviceIp, FAN_OID, community, 2, 6);
                    var fanRowCount = fanVbRes.GetLength(0);
                    var fanSuccCount = 0;
                    var fanOOVals = new List<ResultValue>();
                    for(int i=0; i < fanRowCount; ++i)
                    {                        
                        // Cells are parsed as integers; a non-numeric cell throws and ends the
                        // whole check in the outer catch, keeping whatever entries were already
                        // added.
                        var curUnitId = int.Parse(fanVbRes[i, FAN_UNITID-1].Data.ToString());
                        var fanOk = true;
                        var fanInfoOOVal = new ResultValue(ResultState.Info);
                        var curFanState = (FanState)int.Parse(fanVbRes[i, FAN_STATE-1].Data.ToString());
                        // Rows reporting notpresent add no item or report line and do not count,
                        // so a switch whose fan rows are all notpresent ends in the noFan error.
                        if (!curFanState.Equals(FanState.notpresent))
                        {
                            // Names use the row index, so numbering has gaps where rows were
                            // skipped: rows 0 notpresent and 1 operational give only "Fan1" in the
                            // report and "Fan 1" as item name.
                            oldMessage.AppendLine("Fan" + i.ToString() + " Unit: " + curUnitId.ToString());
                            if (!curFanState.Equals(FanState.operational))
                            {
                                fanOk = false;
                                fanInfoOOVal.addValue("fanState", ResultState.Error);
                                oldMessage.AppendLine("--Error: Fan state is " + curFanState.ToString());
                            } else
                            {
                                fanInfoOOVal.addValue("fanState", ResultState.Ok);
                                oldMessage.AppendLine("--OK: Fan state is " + curFanState.ToString());
                            }
                                
                            var speed = int.Parse(fanVbRes[i, FAN_SPEED-1].Data.ToString());
                            // Otherwise a speed strictly below the minimum fails: with minFanSpeed
                            // 2000, a speed of 1999 fails and 2000 passes.
                            if(minFanSpeed == -1)
                            {
                                oldMessage.AppendLine("--INFO: Fan speed is " + speed.ToString());
                                fanInfoOOVal.addValue("fanSpeedState", ResultState.Info);
                            } else if (minFanSpeed > speed)
                            {
                                result.State = ResultState.Error;
                                oldMessage.AppendLine("--Error: Fan speed is " + speed.ToString());
                                fanOk = false;
                                fanInfoOOVal.addValue("fanSpeedState", ResultState.Error);
                            } else
                            {
                                oldMessage.AppendLine("--OK: Fan speed is " + speed.ToString());
                                fanInfoOOVal.addValue("fanSpeedState", ResultState.Ok);
                            }
                            // A fan counts as successful only if both its state and its speed
                            // passed.
                            if (fanOk)
                            {
                                fanSuccCount += 1;
                            }
                            else
                            {
                                result.State = ResultState.Error;
                            }

                            fanInfoOOVal.addValue("value", speed);
                            fanInfoOOVal.addValue("stateStr", curFanState.ToString());
                            fanInfoOOVal.addValue("name", "Fan "+i.ToString());
                            fanInfoOOVal.addValue("unitID", curUnitId);
                            fanOOVals.Add(fanInfoOOVal);
                           
                        }
                    }
                    // The group is Ok only when every present fan succeeded; for example 3 fans
                    // with 2 successes give an Error group with succCnt 2.
                    if (fanOOVals.Count >0)
                    {
                        ResultValue fanOOVal = null;
                        if (fanOOVals.Count==fanSuccCount)
                        {
                            fanOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            fanOOVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                        }
                        fanOOVal.addValue("succCnt", fanSuccCount);
                        fanOOVals.ForEach(items => {
                            fanOOVal.addValue("items", items);
                        });
                        result.addValue("fan", fanOOVal);
                    } else
                    {
                        var noFanFoundResVal = new ResultValue(ResultState.Error);
                        result.addValue("noFan", noFanFoundResVal);
                        result.State = ResultState.Error;
                    }

                    //Read power state
                    oldMessage.AppendLine("Power Supply Overview");
                    // The power table reuses the fan variables: fanVbRes, fanRowCount and
                    // fanSuccCount now hold power-supply data, with fanSuccCount restarted at
                    // zero. The last walk argument, 4, equals the highest power column read.
                    fanVbRes = snmp.getSnmpTableViaWalk(deviceIp, POWER_OID, community, 2, 4);
                    fanRowCount = fanVbRes.GetLength(0);
                    fanSuccCount = 0;
                    var powerOOVals = new List<ResultValue>();
                    for (int i = 0; i < fanRowCount; ++i)
                    {
                        var curUnitId = int.Parse(fanVbRes[i, POWER_UNITID - 1].Data.ToString());
                        var fanOk = true;
                        var curInfoOOVal = new ResultValue(ResultState.Info);
                        var curPowerState = (PowerState)int.Parse(fanVbRes[i, POWER_STATE - 1].Data.ToString());
                        if (!curPowerState.Equals(PowerState.notpresent))
                        {
                            oldMessage.AppendLine("Power Supplie" + i.ToString() + " Unit: " + curUnitId.ToString());
                            // Only operational passes; power supplies have no threshold and get no
                            // state line in the report, just the heading line above.
                            if (!curPowerState.Equals(PowerState.operational))
                            {
                                fanOk = false;
                            }
                            if (fanOk)
                            {
                                curInfoOOVal.addValue("resultState", ResultState.Ok);
                                fanSuccCount += 1;
                            }
                            else
                            {
                                curInfoOOVal.addValue("resultState", ResultState.Error);
                                result.State = ResultState.Error;
                            }

                            curInfoOOVal.addValue("stateStr", curPowerState.ToString());
                            curInfoOOVal.addValue("unitID", curUnitId);
                            curInfoOOVal.addValue("name", "Power " + i.ToString());

                            powerOOVals.Add(curInfoOOVal);
                        }
                    }
                    if (powerOOVals.Count > 0)
                    {
                        ResultValue powerOOVal = null;
                        if (powerOOVals.Count == fanSuccCount)
                        {
                            powerOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            powerOOVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                        }
                        powerOOVal.addValue("succCnt", fanSuccCount);
                        powerOOVals.ForEach(items => {
                            powerOOVal.addValue("items", items);
                        });
                        result.addValue("power", powerOOVal);
                    }
                    else
                    {
                        var noPowerFoundResVal = new ResultValue(ResultState.Error);
                        result.addValue("noPower", noPowerFoundResVal);
                        result.State = ResultState.Error;
                    }

                    //Read temp value
                    var curTempValue = -1;
                    fanSuccCount = 0;
                    var allTempOOVals = new List<ResultValue>();
                    // The last argument, 5, equals TEMP_VAL, the highest temperature column read;
                    // fanSuccCount now counts passing sensors.
                    fanVbRes = snmp.getSnmpTableViaWalk(deviceIp, TEMP_OID, community, 2, 5);
                    fanRowCount = fanVbRes.GetLength(0);
                    oldMessage.AppendLine("Temperature Overivew");
                    for (int i = 0; i < fanRowCount; ++i)
                    {
                        var curUnitId = int.Parse(fanVbRes[i, TEMP_UNITID-1].Data.ToString());
                        var tempOk = true;
                        var curInfoOOVal = new ResultValue(ResultState.Info);
                        var curTempState = (TempState)int.Parse(fanVbRes[i, TEMP_STATE-1].Data.ToString());
                        if (!curTempState.Equals(TempState.notpresent))
                        {
                            oldMessage.AppendLine("Temp"+i.ToString()+" Unit: " + curUnitId.ToString());
                            if (curTempState.Equals(TempState.critical) | curTempState.Equals(TempState.shutdown)
                                | curTempState.Equals(TempState.warning))
                            {
                                tempOk = false;
                                oldMessage.AppendLine("--Error: Temperature is " + curTempState.ToString());
                                curInfoOOVal.addValue("tempState", ResultState.Error);
                            }
                            else
                            {
                                curInfoOOVal.addValue("tempState", ResultState.Ok);
                                oldMessage.AppendLine("--OK: Temperature is " + curTempState.ToString());
                            }

                            // The reading is also stored in MeasurementValues under "Temp" plus
                            // the row index, for example Temp2 for row 2, whatever the threshold
                            // outcome.
                            curTempValue = int.Parse(fanVbRes[i, TEMP_VAL - 1].Data.ToString());
                            // Otherwise only a value strictly above maxTemp fails, so with maxTemp
                            // 80 a reading of 80 passes and 81 fails. A sensor fails if either its
                            // state or its value fails.
                            if (maxTemp == -1)
                            {
                                oldMessage.AppendLine("--INFO: Temperature is " + curTempValue.ToString());
                                curInfoOOVal.addValue("tempValState", ResultState.Info);
                            }
                            else if (curTempValue > maxTemp)
                            {
                                oldMessage.AppendLine("--Error: Temperature is " + curTempValue.ToString());
                                tempOk = false;
                                curInfoOOVal.addValue("tempValState", ResultState.Error);
                            }
                            else
                            {
                                oldMessage.AppendLine("--OK: Temperature is " + curTempValue.ToString());
                                curInfoOOVal.addValue("tempValState", ResultState.Ok);
                            }

                            //save temp value in graph db
                            result.MeasurementValues.setValue("Temp" + i.ToString(), curTempValue);

                            if (tempOk)
                            {
                                fanSuccCount += 1;
                            }
                            else
                            {
                                result.State = ResultState.Error;
                            }
                            curInfoOOVal.addValue("value", curTempValue);
                            curInfoOOVal.addValue("stateStr", curTempState.ToString());
                            curInfoOOVal.addValue("unitID", curUnitId);
                            curInfoOOVal.addValue("name", "TempSensor " + i.ToString());

                            allTempOOVals.Add(curInfoOOVal);                            
                        }
                    }

                    // Same summary rule as fans and power: Ok only when every present sensor
                    // passed, and no present sensor gives noTemp.
                    if (allTempOOVals.Count > 0)
                    {
                        ResultValue allTempOOVal = null;
                        if (allTempOOVals.Count == fanSuccCount)
                        {
                            allTempOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            allTempOOVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                        }
                        allTempOOVal.addValue("succCnt", fanSuccCount);
                        allTempOOVals.ForEach(items => {
                            allTempOOVal.addValue("items", items);
                        });
                        result.addValue("temperature", allTempOOVal);
                    }
                    else
                    {
                        var noFanFoundResVal = new ResultValue(ResultState.Error);
                        result.addValue("noTemp", noFanFoundResVal);
                        result.State = ResultState.Error;
                    }

                }
            }catch(Exception e)
            {
                // Any exception while reading tables, such as a non-numeric cell, lands here;
                // entries and report lines added before it stay in the result.
                log4.Debug("Netgear Switch Healht , exec snmp. ", e);
                oldMessage.AppendLine("An unknown error occured during the execution of our Netgear Switch check.");
                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }

            // Reached on every path, so the report is attached after either catch as well.
            result.Message = oldMessage.ToString();
            return result;
        }
    }
}
