/*
 * Reads a hardware sensor table over SNMP and judges each row against its thresholds.
 * getSuperMicroHealth resolves the host, pings it (retrying once after ten seconds) and probes
 * SNMP with the community. Only while the state is still OK does it walk the table at
 * HEALTH_TABLE. Each row that matches the optional name filter is classified by its type column,
 * compared with its low and high thresholds, and written to the Result as a message line, a
 * measurement value and a per-item ResultValue. getMonitorObjects walks the same table to list
 * sensor names with readings, throwing on any failure instead of setting a state, and
 * getMonitorList turns the configured filter string into names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System.Net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.SnmpWrapper;

namespace QuaneVex.Agents.SuperMicroHealthAgent
{
    public class SuperMicroHealthFuncs
    {
        /// <summary>
        /// Root of the sensor table walked by both public methods; rows come back as a
        /// two-dimensional array of Variables, one row per sensor.
        /// </summary>
        private string HEALTH_TABLE = ".1.3.6.1.4.1.10876.2.1.1.1";
        /// <summary>
        /// Column numbers within a table row. The code subtracts one to index the array, so
        /// HEALTH_NAME 2 reads index 1 and HEALTH_MONITOR_ACTIVE 10 reads index 9. The high
        /// threshold sits at column 5 and the low threshold at column 6.
        /// </summary>
        private int HEALTH_NAME = 2;
        private int HEALTH_TYPE = 3;
        private int HEALTH_READING = 4;
        private int HEALTH_LOW_THRESH = 6;
        private int HEALTH_HIGH_THRESH = 5;
        private int HEALTH_MONITOR_ACTIVE = 10;

        /// <summary>
        /// Logs under the agent class's logger name, so entries from this helper appear alongside
        /// the agent's own.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SuperMicroHealthAgent));

        /// <summary>
        /// Convenience overload that fixes the SNMP version to 1.
        /// </summary>
        public Result getSuperMicroHealth(string ip, string community, string monitoredObjectsRaw, Result result) {
            return getSuperMicroHealth(ip, community, monitoredObjectsRaw, 1, result);
        }

        /// <summary>
        /// Mutates and returns the passed Result. MeasurementValues is replaced, values are added,
        /// and State is only ever set to ERROR here, so an incoming non-OK state suppresses both
        /// the SNMP probe and the table walk. Message is set at the end from the accumulated text.
        /// </summary>
        public Result getSuperMicroHealth(string ip, string community, string monitoredObjectsRaw, int snmpVers, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("SuperMicro Health Overview");
            message.AppendLine("--------------------------------------------------------");

            SNMP snmpWrapper = new SNMP(snmpVers);
            IPAddress ipAddress = null;
            List<string> moNames = new List<string>();
            try {

                // An empty filter leaves moNames empty, which the row loop treats as a request to
                // monitor every sensor.
                if (monitoredObjectsRaw != string.Empty) {
                    moNames = getMonitorList(monitoredObjectsRaw);
                }
            
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Number);
                // Unlike getMonitorObjects, this path accepts a host name and resolves it through
                // the wrapper.
                ipAddress = SNMP.getIPFromHostName(ip);

                if (!snmpWrapper.isDeviceOnline(ipAddress)) {
                    // Waits ten seconds on the calling thread before a second ping, so a device
                    // that is briefly unreachable is not reported at once; checking an offline
                    // device therefore takes at least that long.
                    Thread.Sleep(10000);
                    if (!snmpWrapper.isDeviceOnline(ipAddress)) {
                        message.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }
                // Skipped when the ping failed, so only one failure reason is reported.
                if (result.State == ResultState.OK) {
                    if (!snmpWrapper.isPossible(ip, community)) {
                        result.State = ResultState.ERROR;
                        message.AppendLine("SNMP seems to be deactivated. (Please make sure the snmp service is running and SuperDoctor2 or 3 is installed");
                        result.addValue("snmpFail", new ResultValue(ResultState.ERROR));                        
                    }
                }
            } catch (Exception e) {
                log4.Error("SuperMicro checkSNMP", e);
                result.State = ResultState.ERROR;
                message.AppendLine("An unknown error has occured during the initalisation of the SuperMicro check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            if (result.State == ResultState.OK) {
                try {
                    // Exceptions from the walk or from reading any row are caught below, such as
                    // int.Parse on non-numeric data or a null cell in a parsed column. The whole
                    // check is then marked ERROR, and the per-item values not yet attached are
                    // dropped, while measurement values and message lines already written remain.
                    Variable[,] vars = snmpWrapper.getSnmpTableViaWalk(ipAddress, HEALTH_TABLE, community, 1, 10);
                    int arraySize = vars.GetLength(0);
                    if (arraySize == 0) {
                        message.AppendLine("--ERROR: no sensors found!");
                        result.State = ResultState.ERROR;
                        result.addValue("noSens", new ResultValue(ResultState.ERROR));
                    } else {

                        List<ResultValue> rVs = new List<ResultValue>();
                        int moCnt = 0;
                        // we need to iterate over the whole table because we don't know the order they will arrive (unsorted)
                        for (int i = 0; i < arraySize; i++) {
                            bool thisCheckFailed = false;
                            // Rows without a name cell are skipped entirely and counted nowhere.
                            if (vars[i, (HEALTH_NAME - 1)] != null) {
                                string name = vars[i, (HEALTH_NAME - 1)].Data.ToString().Trim();
                                int isEnabled = int.Parse(vars[i, (HEALTH_MONITOR_ACTIVE - 1)].Data.ToString());
                                // Filter names must match the trimmed sensor name exactly, case
                                // included; e.g. the filter "CPU Temp" does not match "cpu temp".
                                if (moNames.Count == 0 || moNames.Contains(name)) {
                                    // Type 0 = Fans
                                    // Type 1 = Voltages
                                    // Type 2 = Temperatures
                                    // Type 3 = Other Components
                                    int type = int.Parse(vars[i, (HEALTH_TYPE - 1)].Data.ToString());
                                    int curRead = int.Parse(vars[i, (HEALTH_READING - 1)].Data.ToString());
                                    // These defaults apply when a threshold cell is null. A
                                    // missing low threshold lets any positive reading pass the low
                                    // side, and a missing high threshold is capped at 990000.
                                    int lowThres = 0;
                                    int highThres = 990000; //hard value else to high
                                    ResultValue rV = new ResultValue(ResultState.UNKNOWN);
                                    rV.addValue("name", name);
                                    rV.addValue("curRead", curRead);
                                    
                                    switch (type) {
                                        case 0:
                                            rV.addValue("type", "Fan");
                                            // A fan reporting 0 counts as OK and gets no
                                            // measurement value or thresholds, so it never fails
                                            // the check.
                                            if (type == 0 && curRead == 0) {
                                                message.AppendLine("--OKL Fan " + name + " is not available for status monitoring");
                                                rV.addValue("mStateStr", "Not available");
                                                rV.addValue("mState", ResultState.OK);
                                            } else {
                                                if (vars[i, (HEALTH_LOW_THRESH - 1)] != null) {
                                                    lowThres = int.Parse(vars[i, (HEALTH_LOW_THRESH - 1)].Data.ToString());
                                                }
                                                if (vars[i, (HEALTH_HIGH_THRESH - 1)] != null) {
                                                    highThres = int.Parse(vars[i, (HEALTH_HIGH_THRESH - 1)].Data.ToString());
                                                }
                                                rV.addValue("lThresh", lowThres);
                                                rV.addValue("hThresh", highThres);
                                                rV.addValue("unit", "RPM");
                                                result.MeasurementValues.setValue("Fan " + name, curRead);
                                                // Both bounds are strict, so a reading equal to
                                                // either threshold is an error; e.g. with low 600
                                                // and high 990000, a reading of 4500 passes and 600
                                                // fails.
                                                if (curRead > lowThres && curRead < highThres) {
                                                    message.AppendLine("--OK: Fan " + name + " has a good status. Current reading is " + curRead + " RPM");
                                                    rV.addValue("mState", ResultState.OK);
                                                } else {
                                                    // A single out-of-range row sets the whole result to
                                                    // ERROR; the remaining rows are still evaluated and
                                                    // reported.
                                                    result.State = ResultState.ERROR;
                                                    rV.addValue("mState", ResultState.ERROR);
                                                    thisCheckFailed = true;
                                                    if (curRead < lowThres) {
                                                        message.AppendLine("--ERROR: Fan " + name + " has a bad status. Current reading is too low, " + curRead + " RPM. Lower threshold is " + lowThres + " RPM");
                                                    } else {
                                                        message.AppendLine("--ERROR: Fan " + name + " has a bad status. Current reading is too high, " + curRead + " RPM. High threshold is " + highThres + " RPM");
                                                    }
                                                }
                                            }
                                            break;

                                        case 1: // Voltage
                                            if (vars[i, (HEALTH_LOW_THRESH - 1)] != null) {
                                                lowThres = int.Parse(vars[i, (HEALTH_LOW_THRESH - 1)].Data.ToString());
                                            }
                                            if (vars[i, (HEALTH_HIGH_THRESH - 1)] != null) {
                                                highThres = int.Parse(vars[i, (HEALTH_HIGH_THRESH - 1)].Data.ToString());
                                            }
                                            rV.addValue("type", "Voltage");
                                            rV.addValue("lThresh", lowThres);
                                            rV.addValue("hThresh", highThres);
                                            rV.addValue("unit", "mV");
                                            // Readings arrive in millivolts and are stored as
                                            // volts, e.g. 12096 becomes 12.096, while thresholds,
                                            // item values and messages stay in millivolts.
                                            result.MeasurementValues.setValue("Voltage " + name + " in V", curRead / 1000.0);
                                            if (curRead > lowThres && curRead < highThres) {
                                                rV.addValue("mState", ResultState.OK);
                                                message.AppendLine("--OK: Voltage " + name + " has a good status. Current reading is " + curRead + " mV");
                                            } else {
                                                result.State = ResultState.ERROR;
                                                rV.addValue("mState", ResultState.ERROR);
                                                thisCheckFailed = true;
                                                if (curRead < lowThres) {
                                                    message.AppendLine("--ERROR: Voltage " + name + " has a bad status. Current reading is too low, " + curRead + " mV. Lower threshold is " + lowThres + " mV");
                                                } else {
                                                    message.AppendLine("--ERROR: Voltage " + name + " has a bad status. Current reading is too high, " + curRead + " mV. High threshold is " + highThres + " mV");
                                                }
                                            }
                                            break;

                                        case 2: //Temperature
                                            if (vars[i, (HEALTH_LOW_THRESH - 1)] != null) {
                                                lowThres = int.Parse(vars[i, (HEALTH_LOW_THRESH - 1)].Data.ToString());
                                            }
                                            if (vars[i, (HEALTH_HIGH_THRESH - 1)] != null) {
                                                highThres = int.Parse(vars[i, (HEALTH_HIGH_THRESH - 1)].Data.ToString());
                                            }
                                            // Temperature readings and thresholds are compared as
                                            // whole numbers, with the same strict bounds as fans
                                            // and voltages.
                                            result.MeasurementValues.setValue(("Temperature " + name), curRead);
                                            rV.addValue("type", "Temp");
                                            rV.addValue("lThresh", lowThres);
                                            rV.addValue("hThresh", highThres);
                                            rV.addValue("unit", "C");
                                            if (curRead > lowThres && curRead < highThres) {
                                                message.AppendLine("--OK: Temperature " + name + " has a good status. Current reading is " + curRead + " C");
                                                rV.addValue("mState", ResultState.OK);
                                            } else {
                                                result.State = ResultState.ERROR;
                                                rV.addValue("mState", ResultState.ERROR);
                                                thisCheckFailed = true;
                                                if (curRead < lowThres) {
                                                    message.AppendLine("--ERROR: Temperature " + name + " has a bad status. Current reading is too low, " + curRead + " C. Lower threshold is " + lowThres + " C");
                                                } else {
                                                    message.AppendLine("--ERROR: Temperature " + name + " has a bad status. Current reading is too high, " + curRead + " C. High threshold is " + highThres + " C");
                                                }
                                            }
                                            break;

                                        case 3:
                                            rV.addValue("type", "Component");
                                            // For component rows the reading is a status code
                                            // rather than a measurement: 0 is OK and any other
                                            // value is an error. No thresholds are read and no
                                            // measurement value is set.
                                            if (curRead == 0) {
                                                message.AppendLine("--OK: Component " + name + " has a good status");
                                                rV.addValue("mState", ResultState.OK);
                                            } else {
                                                result.State = ResultState.ERROR;
                                                rV.addValue("mState", ResultState.ERROR);
                                                thisCheckFailed = true;
                                                message.AppendLine("--ERROR: Component " + name + " has a bad status");
                                            }
                                            break;

                                        // Current readings are checked like the other threshold
                                        // types and stored unscaled.
                                        case 7: //Intensity
                                            if (vars[i, (HEALTH_LOW_THRESH - 1)] != null) {
                                                lowThres = int.Parse(vars[i, (HEALTH_LOW_THRESH - 1)].Data.ToString());
                                            }
                                            if (vars[i, (HEALTH_HIGH_THRESH - 1)] != null) {
                                                highThres = int.Parse(vars[i, (HEALTH_HIGH_THRESH - 1)].Data.ToString());
                                            }
                                            result.MeasurementValues.setValue("Electric Current Intensity " + name, curRead);
                                            rV.addValue("type", "Intensity");
                                            rV.addValue("lThresh", lowThres);
                                            rV.addValue("hThresh", highThres);
                                            rV.addValue("unit", "mA");
                                            if (curRead > lowThres && curRead < highThres) {
                                                message.AppendLine("--OK: Electric Current Intensity " + name + " has a good status. Current reading is " + curRead + " mA");
                                                rV.addValue("mState", ResultState.OK);
                                            } else {
                                                result.State = ResultState.ERROR;
                                                rV.addValue("mState", ResultState.ERROR);
                                                thisCheckFailed = true;
                                                if (curRead < lowThres) {
                                                    message.AppendLine("--ERROR: Electric Current Intensity " + name + " has a bad status. Current reading is too low, " + curRead + " mA. Lower threshold is " + lowThres + " mA");
                                                } else {
                                                    message.AppendLine("--ERROR: Electric Current Intensity " + name + " has a bad status. Current reading is too high, " + curRead + " mA. High threshold is " + highThres + " mA");
                                                }
                                            }
                                            break;

                                        case 8: //Power
                                            if (vars[i, (HEALTH_LOW_THRESH - 1)] != null) {
                                                lowThres = int.Parse(vars[i, (HEALTH_LOW_THRESH - 1)].Data.ToString());
                                            }
                                            if (vars[i, (HEALTH_HIGH_THRESH - 1)] != null) {
                                                highThres = int.Parse(vars[i, (HEALTH_HIGH_THRESH - 1)].Data.ToString());
                                            }
                                            // Power readings are stored unscaled, in the unit the
                                            // device reports.
                                            result.MeasurementValues.setValue("Power " + name, curRead);
                                            rV.addValue("type", "Power");
                                            rV.addValue("lThresh", lowThres);
                                            rV.addValue("hThresh", highThres);
                                            rV.addValue("unit", "mW");
                                            if (curRead > lowThres && curRead < highThres) {
                                                message.AppendLine("--OK: Power " + name + " has a good status. Current reading is " + curRead + " mW");
                                                rV.addValue("mState", ResultState.OK);
                                            } else {
                                                result.State = ResultState.ERROR;
                                                rV.addValue("mState", ResultState.ERROR);
                                                thisCheckFailed = true;
                                                if (curRead < lowThres) {
                                                    message.AppendLine("--ERROR: Power " + name + " has a bad status. Current reading is too low, " + curRead + " mW. Lower threshold is " + lowThres + " mW");
                                                } else {
                                                    message.AppendLine("--ERROR: Power " + name + " has a bad status. Current reading is too high, " + curRead + " mW. High threshold is " + highThres + " mW");
                                                }
                                            }
                                            break;
                                        // Any type not handled above, such as 4, is judged like a
                                        // component: a reading of 0 passes and anything else
                                        // fails.
                                        default:
                                            rV.addValue("type", "Component");
                                            if (curRead == 0) {
                                                message.AppendLine("--OK: Component " + name + " has a good status");
                                                rV.addValue("mState", ResultState.OK);
                                            } else {
                                                result.State = ResultState.ERROR;
                                                rV.addValue("mState", ResultState.ERROR);
                                                thisCheckFailed = true;
                                                message.AppendLine("--ERROR: Component " + name + " has a bad status");
                                            }
                                            break;
                                    }
                                    // moCnt counts only matched rows that passed, while rVs holds
                                    // every matched row, so the difference between them is the
                                    // number of failures.
                                    if (!thisCheckFailed) {
                                        moCnt++;
                                    } 
                                    rVs.Add(rV);
                                }
                            }
                        }
                        // Nothing is added when the filter matched no rows, so a filter naming
                        // only absent sensors leaves State untouched and produces no item details.
                        if (rVs.Count > 0) {
                            ResultValue monOVValue = null;
                            // The overview value is OK only if every matched row passed; e.g. 5
                            // matched rows with one failure give moCnt 4, an ERROR overview and
                            // succCnt 4.
                            if (moCnt == rVs.Count) {
                                monOVValue = new ResultValue(ResultState.OK);
                            } else {
                                monOVValue = new ResultValue(ResultState.ERROR);
                            }
                            monOVValue.addValue("succCnt", moCnt);

                            // Every per-item value is attached under the key "items", in table
                            // order.
                            rVs.ForEach(items => { monOVValue.addValue("items", items); });
                            result.addValue("monObjInfo", monOVValue);
                        }
                    }

                } catch (Exception exc) {
                    log4.Error("SuperMicro checkSNMP detailed", exc);
                    result.State = ResultState.ERROR;
                    message.AppendLine("An unknown error has occured during the exeuction of the SuperMicro check");
                    result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                }
            }
            // Runs on every path that returns, so the header lines and any error text reach the
            // caller even when the check stopped early.
            result.Message = message.ToString();
            return result;
        }

        private const string SPLIT_STRING = "|,|";
        /// <summary>
        /// Splits the configured filter on "|,|" and drops empty parts; e.g. "CPU Temp|,|Fan1|,|"
        /// gives ["CPU Temp", "Fan1"]. A string without the separator becomes a single name,
        /// untrimmed.
        /// </summary>
        private List<string> getMonitorList(string moduleString) {
            string[] monitorList;
            if (moduleString.Contains(SPLIT_STRING)) {
                monitorList = moduleString.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            } else {
                monitorList = new string[] { moduleString };
            }
            return new List<string>(monitorList);
        }

        /// <summary>
        /// Lists sensors using community "public" and SNMP version 1.
        /// </summary>
        public Dictionary<string, string> getMonitorObjects(string ip)
        {
            return getMonitorObjects(ip, "public", 1);
            
        }

        /// <summary>
        /// Returns a map from sensor name to reading text. Every failure throws, and the caller's
        /// exception handling decides what the user sees.
        /// </summary>
        public Dictionary<string, string> getMonitorObjects(string ip, string community, int snmpVers)
        {
            SNMP snmpWrapper = new SNMP(snmpVers);
            IPAddress ipAddress = null;
            Dictionary<string, string> itemTypesToObjNames = new Dictionary<string, string>();

                // Needs a literal address, because IPAddress.Parse throws FormatException for a
                // host name. That exception, and the offline and SNMP exceptions below, leave the
                // method directly without being wrapped.
                ipAddress = IPAddress.Parse(ip);

                if (!snmpWrapper.isDeviceOnline(ipAddress))
                {
                    throw new Exception("SuperMicro seems to be offline. (Ping failed)");
                }

                // This probe uses the community, like the walk below.
                if (!snmpWrapper.isPossible(ip, community))
                {
                    throw new Exception("SNMP seems to be deactivated. (Please make sure the snmp service is running and SuperDoctor2 or 3 is installed");
                }
            
                try {
                    // Any failure inside this block, including parse errors, is logged and
                    // replaced by a generic exception, so the caller does not see the original
                    // message.
                    Variable[,] vars = snmpWrapper.getSnmpTableViaWalk(ipAddress, HEALTH_TABLE, community, 1, 10);
                    log4.Debug("now finished, after table");
                    int arraySize = vars.GetLength(0);
                    string name;

                    // we need to iterate over the whole table because we don't know the order they will arrive (unsorted)
                    for (int i = 0; i < arraySize; i++) {
                        // Applies the same row rules as the health check, but with no name filter
                        // and no threshold evaluation.
                        if (vars[i, (HEALTH_NAME - 1)] != null) {
                            name = vars[i, (HEALTH_NAME - 1)].Data.ToString().Trim();
                            int curRead = int.Parse(vars[i, (HEALTH_READING - 1)].Data.ToString());
                            // A fan (type 0) reading 0 is listed as "N/A"; every other row shows
                            // its raw reading, e.g. a fan at 4500 shows "4500".
                            if (int.Parse(vars[i, (HEALTH_TYPE - 1)].Data.ToString()) == 0 && curRead == 0) {
                                // Dictionary.Add throws on a repeated key, so two rows with the
                                // same trimmed name make the whole listing fail through the catch
                                // below.
                                itemTypesToObjNames.Add(name, "N/A");
                            } else {
                                itemTypesToObjNames.Add(name, curRead.ToString());
                            }

                        }
                    }
                
                } catch (Exception e) {
                    log4.Error("SuperMicroHealthFuncs getMonObjs", e);
                    throw new Exception("Could not obtain Super Micro items");
                }

                return itemTypesToObjNames;
        }
    }
}
