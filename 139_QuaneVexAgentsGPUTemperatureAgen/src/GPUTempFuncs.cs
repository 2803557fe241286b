/*
 * Reads GPU temperature sensors through the shared hardware monitor and turns them into a Result:
 * one measurement per sensor, an OK or Error entry per sensor checked against a caller-given
 * limit, a grouped entry and a readable text report. getGPUTemperatureData initialises the sensors
 * on first use and checks each temperature sensor. It keeps a retry counter across calls, so one
 * empty reading yields Uninitialized before an error is reported. hasTempsAvailable runs the same
 * initialise, wait and initialise sequence and only answers whether any GPU sensors come back.
 */
using OpenHardwareMonitor.Hardware;
using QuaneVex.Agent.Common.Temperature;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.GPUTemperatureAgent
{
    public class GPUTempFuncs
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(GPUTemperatureAgent));

        /// <summary>
        /// Counts consecutive calls that found no sensors; it is reset to 0 only when a call finds
        /// sensors, so after one retry every further empty reading reports an error at once.
        /// </summary>
        private int retrycount = 0;

        private HardwareMonitor monitor = HardwareMonitor.Instance;
        /// <summary>
        /// Arguments are passed as name, actual, max, min, so {2} is the maximum and {3} the
        /// minimum even though the text shows minimum first.
        /// </summary>
        private const string TEMP_FORMAT_ERROR = "{0} is too high {1} C, minOccured:{3} C, maxOccured:{2} C";
        private const string TEMP_FORMAT_OK = "{0} is OK {1} C, minOccured:{3} C, maxOccured:{2} C";

        // ######################################################################################################################
        public Result getGPUTemperatureData(double maxTemp, Result result)
        {
            StringBuilder buf = new StringBuilder();
            buf.AppendLine("GPU Temperature Overview");
            buf.AppendLine("---------------------------------------");
            // Replaces any earlier measurements so each run starts from an empty map in degrees,
            // which the duplicate-name check below relies on.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Degree);

            try
            {
                if (!monitor.IsInitalized)
                {
                    // The first initialisation result is ignored; after a 20 second wait only the
                    // second call decides whether sensors are usable, and the caller is blocked
                    // for that whole time.
                    monitor.initHardwareSensors();
                    Thread.Sleep(20000);// Let the sensors warm up
                    if (!monitor.initHardwareSensors())
                    {
                        log4.Debug("No Temperatures at all");
                        result.State = ResultState.Error;
                        buf.AppendLine("--ERROR: No temperatures available!");
                        result.addValue("notempavail", new ResultValue(ResultState.Error));
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("GPU Temperature execute", ex);
                result.State = ResultState.Error;
                buf.AppendLine("--ERROR: An unknown error has occured during the initialisation of our GPU temperature check!");

                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Sensors are read only while the state is still OK, so an initialisation failure or
            // exception above skips the reading and goes straight to setting the message.
            if (result.State == ResultState.OK)
            {
                try
                {
                    List<ISensor> temps = monitor.getGPUTemperatures();

                    // I ve seen that we did not get any temperature, if the 
                    // agent is started right after windows boots -> i retry.
                    if (temps.Count == 0)
                    {
                        // On the first empty list the count goes to 1 and the result returns as
                        // Uninitialized with no message, so the next call tries again; a second
                        // empty list in a row is reported as Error.
                        if (retrycount == 1)
                        {
                            log4.Debug("No Temperatures just for cpu");

                            result.State = ResultState.Error;
                            buf.AppendLine("No Temperatures available");

                            result.addValue("notempavail", new ResultValue(ResultState.Error));
                        }
                        else
                        {
                            retrycount++;
                            result.State = ResultState.Uninitialized;
                            return result;
                        }
                    }
                    else
                    {
                        retrycount = 0;

                        // there are temperatures available
                        List<ResultValue> items = new List<ResultValue>();
                        int succCnt = 0;
                        foreach (ISensor s in temps)
                        {
                            if (s.SensorType.Equals(SensorType.Temperature))
                            {
                                // Value, Max and Min are nullable; a sensor without a reading
                                // throws here, and the outer catch turns the whole check into an
                                // error.
                                double actual = s.Value.Value;
                                double max = s.Max.Value;
                                double min = s.Min.Value;
                                string name = "Actual ( " + s.Name + ")";
                                try
                                {
                                    // Two sensors with the same name would share a measurement
                                    // key, so the later one gets the suffix --(D); if the lookup
                                    // fails, this is only logged and the plain name is used.
                                    if (doesMeasurementNameExist(name, result.MeasurementValues))
                                    {
                                        name += "--(D)";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log4.Error("GPU Temp meas exists", ex);
                                }
                                result.MeasurementValues.setValue(name, actual);

                                // Check the highest state
                                ResultValue val = null;
                                // The limit is exclusive: with maxTemp 80, a reading of 80 is OK
                                // and 80.1 is Error.
                                if (actual > maxTemp)
                                {
                                    val = new ResultValue(ResultState.Error);
                                    result.State = ResultState.Error;
                                    // Rounding is done in decimal with ToEven, so 72.45 becomes
                                    // 72.4 and 72.55 becomes 72.6; max is shown with no decimals
                                    // while min keeps one.
                                    buf.AppendLine(String.Format(TEMP_FORMAT_ERROR, s.Name, Math.Round((decimal)actual, 1, MidpointRounding.ToEven), Math.Round((decimal)max, 0, MidpointRounding.ToEven), Math.Round((decimal)min, 1, MidpointRounding.ToEven)));
                                }
                                else
                                {
                                    // ok
                                    succCnt++;
                                    val = new ResultValue(ResultState.OK);
                                    buf.AppendLine(String.Format(TEMP_FORMAT_OK, s.Name, Math.Round((decimal)actual, 1, MidpointRounding.ToEven), Math.Round((decimal)max, 0, MidpointRounding.ToEven), Math.Round((decimal)min, 1, MidpointRounding.ToEven)));
                                }

                                val.addValue("name", s.Name);
                                val.addValue("value", Math.Round((decimal)actual, 1, MidpointRounding.ToEven).ToString());
                                val.addValue("max", Math.Round((decimal)max, 0, MidpointRounding.ToEven).ToString());
                                // Here min is rounded to whole degrees, unlike the one-decimal min
                                // in the text line.
                                val.addValue("min", Math.Round((decimal)min, 0, MidpointRounding.ToEven).ToString());

                                items.Add(val);
                            }
                        }

                        if (items.Count > 0)
                        {
                            ResultValue cpuTempVal = null;
                            // succCnt differs from items.Count whenever a sensor exceeded the
                            // limit; with 3 sensors and 1 too hot, succCnt is 2 and the group
                            // entry is Error.
                            if (succCnt != items.Count)
                            {
                                cpuTempVal = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                            }
                            else
                            {
                                cpuTempVal = new ResultValue(ResultState.OK);
                            }
                            cpuTempVal.addValue("succCnt", succCnt);
                            // Every per-sensor entry is added under the same key, items.
                            items.ForEach(delegate (ResultValue item)
                            {
                                cpuTempVal.addValue("items", item);
                            });
                            result.addValue("gpuTemps", cpuTempVal);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("GPU Temperature execute", ex);
                    result.State = ResultState.Error;
                    buf.AppendLine("--ERROR: An unknown error has occured during the execution of our GPU temperature check!");

                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }
            // The message is set on every path except the Uninitialized retry return, which leaves
            // it unchanged.
            result.Message = buf.ToString();
            return result;
        }

        // ######################################################################################################################
        private bool doesMeasurementNameExist(string name, MeasurementValues mValues)
        {
            // Scans the measurement keys one by one using ordinal, case-sensitive equality; any
            // exception while enumerating is swallowed and reported as not found.
            bool retval = false;
            try
            {
                foreach (KeyValuePair<string, MeasurementParameter> item in mValues.Values)
                {
                    if (name.Equals(item.Key))
                    {
                        retval = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return retval;
        }

        // ######################################################################################################################
        public bool hasTempsAvailable()
        {
            try
            {
                // When the monitor is not yet initialized, this call performs initialization first.
                if (!monitor.IsInitalized)
                {
                    // Same initialise, wait, initialise sequence as getGPUTemperatureData, but
                    // with a 10 second wait; true requires the second call to succeed and at least
                    // one sensor to be returned.
                    monitor.initHardwareSensors();
                    Thread.Sleep(10000);// Let the sensors warm up
                    if (monitor.initHardwareSensors())
                    {
                        List<ISensor> item = monitor.getGPUTemperatures();
                        if (item.Count > 0)
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    // Once the monitor is initialised there is no wait, and the answer is just
                    // whether the sensor list is non-empty; exceptions are logged and give false.
                    return monitor.getGPUTemperatures().Count > 0;
                }
            }
            catch (Exception ex)
            {
                log4.Error("GPU Temps hasTempsAvail", ex);
            }
            return false;
        }
    }
}
