/*
 * Reads motherboard fan sensors through the shared HardwareMonitor singleton and turns them into
 * health results, a JSON key/label list or a plain sensor list. Both getFanHealth overloads take
 * the same path: initialize the monitor on first use with a 10-second pause, fetch the fan
 * sensors, tolerate one empty read through the instance retry counter, then check each sensor
 * whose name equals the requested fan against the minimum and the optional maximum speed. One
 * overload fills a new AgentResult; the other fills and returns a caller-supplied Result with
 * per-fan ResultValues and one combined message. getFans and getsFansAsJson skip the pause and the
 * retry handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using QuaneVex.Agent.Common.Temperature;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using log4net;
using OpenHardwareMonitor.Hardware;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.FanSpeedAgent
{
    public class FanFuncs
    {
        /// <summary>
        /// Every FanFuncs instance uses the same monitor instance, so its IsInitalized flag is
        /// shared with all other users of HardwareMonitor.
        /// </summary>
        private HardwareMonitor monitor = HardwareMonitor.Instance;
        /// <summary>
        /// The logger is keyed to FanSpeedAgent, so entries from here appear under the agent's
        /// logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FanSpeedAgent));
         

        public FanFuncs()
        {
        }

        /// <summary>
        /// Counts consecutive empty sensor lists and is shared by both getFanHealth overloads. For
        /// example, the first empty read gives a skip marker and sets it to 1, a second empty read
        /// reports an error and sets it to 2, and any non-empty read resets it to 0.
        /// </summary>
        private int retrycount = 0;

        /// <summary>
        /// Fills a new AgentResult instead of a caller-supplied Result. Errors are shown through
        /// IsError and Message, and the only Data entry it adds is the "skip" marker.
        /// </summary>
        public AgentResult getFanHealth(string fan, double minFanSpeed, double maxFanSpeed)
        {
            AgentResult result = new AgentResult();

            try
            {
                //If hardwaremonitor not initalized already, init
                if (!monitor.IsInitalized)
                {
                    // The return value of this first call is discarded. Only the second call, made
                    // after the 10-second pause, decides whether sensors are treated as
                    // unavailable.
                    monitor.initHardwareSensors();

                    //PS: If directly calling again after init, it will fail, so wait some time
                    Thread.Sleep(10000);
                    //Then call the filter function, if no results, could be a virtual machine, what we do not monitor atm
                    if (!monitor.initHardwareSensors())
                    {
                        result.IsError = true;
                        result.Message.AppendLine("No fan speed available");
                    }   
                }

                //If no error until now, we can give out the current values
                if (!result.IsError)
                {
                    // This is reached both after a fresh initialization and on later calls when
                    // the monitor was already initialized.
                    List<ISensor> informations = monitor.getFanInformation();

                    if (informations.Count == 0)
                    {
                        //If first time not receiving any output just wait 10 seconds
                        if (retrycount == 0)
                        {
                            // A first empty read is not reported as an error. The "skip" entry
                            // tells the caller that this round has no usable value.
                            result.Data.Add("skip", "yes");
                        }
                        //But if we fail second time, notify
                        else
                        {
                            result.IsError = true;
                            result.Message.AppendLine("No fan speed available");
                        }
                        retrycount++;
                    }
                    else
                    {
                        //Reset retry count
                        retrycount = 0;


                        // The measurement container is created only when sensors were returned, so
                        // empty or failed reads leave MValues unset.
                        result.MValues = new MeasurementValues(minFanSpeed, MeasurementUnit.RPM);

                        foreach (ISensor info in informations)
                        {
                            // The match is an exact, case-sensitive comparison with the sensor
                            // name. If several sensors share that name, each one is checked and
                            // reported.
                            if (info.Name.Equals(fan))
                            {
                                string name = info.Hardware.Name;
                                // Value, Max and Min are read through .Value. A sensor without a
                                // reading throws here, and the outer catch then turns the whole
                                // call into the "Could not receive mainboard sensors" error.
                                double value = info.Value.Value;
                                double max = info.Max.Value;
                                double min = info.Min.Value;

                                // The actual reading is recorded before the limit checks, so a
                                // zero or out-of-range value is still stored.
                                result.MValues.setValue("Actual ( " + info.Name + ")", value);

                                //If we have a false reading, just log and continue
                                if (value < minFanSpeed)
                                {
                                    // A zero reading is only logged and skipped, with no error
                                    // raised. With a minimum of 800, a reading of 0 is skipped,
                                    // but a reading of 650 reports "Speed is too low: 650 RPM". If
                                    // the minimum is 0 or lower, this branch is never reached.
                                    if (value.Equals(0))
                                    {
                                        log4.Debug("FAN Sensor has false reading ZERO");
                                        continue;
                                    }

                                    result.IsError = true;
                                    // Banker's rounding to whole RPM is used, so 1234.5 prints as
                                    // 1234 and 1235.5 prints as 1236.
                                    result.Message.AppendLine("Fan ( " + info.Name
                                        + ") Speed is too low: "
                                        + Math.Round(new decimal(value), 0, MidpointRounding.ToEven)
                                        + " RPM");
                                    continue;
                                }
                                else if (value > maxFanSpeed && maxFanSpeed != -1)
                                {
                                    result.IsError = true;
                                    result.Message.AppendLine("Fan ( " + info.Name
                                        + ") Speed is too high: "
                                        + Math.Round(new decimal(value), 0, MidpointRounding.ToEven) + " RPM");
                                    continue;
                                }
                                else
                                {
                                    //Speed is ok, just give out result message
                                    result.Message.AppendLine("Fan ( " + info.Name + ") Speed : "
                                        + Math.Round(new decimal(value), 0, MidpointRounding.ToEven)
                                        + " RPM, max occured: " + Math.Round(new decimal(max), 0, MidpointRounding.ToEven)
                                        + " RPM, min occured: " + Math.Round(new decimal(min), 0, MidpointRounding.ToEven)
                                        + " RPM");
                                }
                            }
                        }
                    }      
                }

            }
            catch (Exception e)
            {
                // Any exception thrown during initialization, sensor access or formatting ends up
                // here and marks the whole result as an error.
                log4.Error("FanFuncs receiving speed list", e);
                result.IsError = true;
                result.Message.AppendLine("No fan speed available (Could not receive mainboard sensors)");
            }

            return result;
        }

        /// <summary>
        /// Gets called from FanSpeedAgent
        /// </summary>
        /// <param name="fan"></param>
        /// <param name="minFanSpeed"></param>
        /// <param name="maxFanSpeed"></param>
        /// <returns></returns>
        public Result getFanHealth(string fan, double minFanSpeed, double maxFanSpeed, Result result)
        {
            // Messages are collected locally and written to result.Message only at the end, which
            // replaces whatever message the incoming Result had.
            StringBuilder message = new StringBuilder();
            try
            {
                //If hardwaremonitor not initalized already, init
                if (!monitor.IsInitalized)
                {
                    // As in the other overload, only the second initialization call, made after
                    // the pause, decides availability.
                    monitor.initHardwareSensors();

                    //PS: If directly calling again after init, it will fail, so wait some time
                    Thread.Sleep(10000);
                    //Then call the filter function, if no results, could be a virtual machine, what we do not monitor atm
                    if (!monitor.initHardwareSensors())
                    {
                        ResultValue noFanSpeed = new ResultValue(ResultState.Error);
                        result.addValue("noFanSpeed", noFanSpeed);
                        result.State = ResultState.Error;
                        message.AppendLine("No fan speed available");
                    }   
                }

                //If no error until now, we can give out the current values
                if (result.State == ResultState.Successful)
                {
                    List<ISensor> informations = monitor.getFanInformation();

                    if (informations.Count == 0)
                    {
                        //If first time not receiving any output just wait 10 seconds
                        if (retrycount == 0)
                        {
                            // The NotReceived "skip" value marks a first empty read without
                            // setting the overall state to Error.
                            result.addValue("skip", new ResultValue(ResultState.NotReceived));
                        }
                        //But if we fail second time, notify
                        else
                        {
                            ResultValue noFanSpeed = new ResultValue(ResultState.Error);
                            result.addValue("noFanSpeed", noFanSpeed);
                            result.State = ResultState.Error;
                            message.AppendLine("No fan speed available");
                        }
                        retrycount++;
                    }
                    else
                    {
                        //Reset retry count
                        retrycount = 0;

                        // Created only when sensors are present, so the error and skip paths leave
                        // MeasurementValues unchanged.
                        result.MeasurementValues = new MeasurementValues(minFanSpeed, MeasurementUnit.RPM);

                        foreach (ISensor info in informations)
                        {
                            if (info.Name.Equals(fan))
                            {
                                string name = info.Hardware.Name;
                                double value = info.Value.Value;
                                double max = info.Max.Value;
                                double min = info.Min.Value;

                                result.MeasurementValues.setValue("Actual ( " + info.Name + ")", value);

                                ResultValue resultValue = null;

                                //If we have a false reading, just log and continue
                                if (value < minFanSpeed)
                                {
                                    // A zero reading below the minimum is logged and skipped, so
                                    // no "fanSpeed" value is added for that sensor and the state
                                    // is not changed.
                                    if (value.Equals(0))
                                    {
                                        log4.Debug("FAN Sensor has false reading ZERO");
                                        continue;
                                    }

                                    resultValue = new ResultValue(ResultState.Error);
                                    result.State = ResultState.Error;
                                    message.AppendLine("Fan ( " + info.Name
                                        + ") Speed is too low: "
                                        + Math.Round(new decimal(value), 0, MidpointRounding.ToEven)
                                        + " RPM");
   
                                }
                                else if (value > maxFanSpeed && maxFanSpeed != -1)
                                {
                                    resultValue = new ResultValue(ResultState.Error);
                                    result.State = ResultState.Error;
                                    message.AppendLine("Fan ( " + info.Name
                                        + ") Speed is too high: "
                                        + Math.Round(new decimal(value), 0, MidpointRounding.ToEven) + " RPM");

                                }
                                else
                                {
                                    //Speed is ok, just give out result message
                                    resultValue = new ResultValue(ResultState.Successful);
                                    // Speeds are rounded to whole RPM with banker's rounding, so a
                                    // current 1500.5 prints as 1500 next to the sensor's recorded
                                    // max and min.
                                    message.AppendLine("Fan ( " + info.Name + ") Speed : "
                                        + Math.Round(new decimal(value), 0, MidpointRounding.ToEven)
                                        + " RPM, max occured: " + Math.Round(new decimal(max), 0, MidpointRounding.ToEven)
                                        + " RPM, min occured: " + Math.Round(new decimal(min), 0, MidpointRounding.ToEven)
                                        + " RPM");

                                }

                                // Each per-fan value carries the raw, unrounded speed together
                                // with the sensor's recorded max and min.
                                resultValue.addValue("speed", value);
                                resultValue.addValue("rpmMax", max);
                                resultValue.addValue("rpmMin", min);
                                // The same "fanSpeed" key is used for every matching sensor.
                                result.addValue("fanSpeed", resultValue);
                            }
                        }
                    }      
                }

            }
            catch (Exception e)
            {
                // Any failure sets the state to Error. Values already added before the exception
                // remain in the Result.
                log4.Error("FanFuncs receiving speed list", e);
                result.State = ResultState.Error;
                message.AppendLine("No fan speed available (Could not receive mainboard sensors)");
            }

            // This runs on every path, including the error path, so the Result always leaves with
            // the collected message.
            result.Message = message.ToString();
            return result;

         
        }


        /// <summary>
        /// Gets a liste of mouterboard fans as json
        /// </summary>
        /// <returns>Json list of fans</returns>
        public string getsFansAsJson()
        {
            // Holds the partially built JSON text. On the normal path it is replaced with "["
            // before the sensors are appended.
            string list = "No fan speeds available";

            try
            {
                // getFans swallows its own exceptions, so an initialization failure shows up here
                // as an empty list rather than an exception.
                List<ISensor> informations = getFans();

                if (informations.Count == 0)
                {
                    // An empty sensor list gives a one-element array whose key is empty and whose
                    // label explains why.
                    return "[" + keyLabelToJson("", "No fan speeds available") + "]";
                }


                list = "[";

                foreach (ISensor info in informations)
                {
                    // Each entry uses the sensor name as the key and the current speed, rounded to
                    // one decimal with banker's rounding, as the label. For example, 1203.46
                    // becomes "1203.5".
                    list += keyLabelToJson(info.Name, Math.Round(new decimal((double)info.Value.Value), 1, MidpointRounding.ToEven).ToString());
                    list += ",";
                }

                // Removes the comma added after the last entry. At least one entry exists here, so
                // the character removed is always that comma.
                list = list.Substring(0, list.Length - 1);
                list += "]";
            }
            catch (Exception ex)
            {
                log4.Error("FanFuncs, getList", ex);
                // Covers failures while reading or formatting a sensor's value and returns the
                // same single-entry array shape as the empty case.
                return "[" + keyLabelToJson("", "No fan speeds available(Could not receive mainboard sensors)") + "]";
            }

            return list;
        }

        /// <summary>
        /// Unlike getFanHealth, this does not pause after initialization and has no retry counter,
        /// so a read taken right after initialization may come back empty.
        /// </summary>
        public List<ISensor> getFans()
        {
            List<ISensor> informations = new List<ISensor>();
            try
            {  
                //If hardwaremonitor not initalized already, init
                if (!monitor.IsInitalized)
                {
                    monitor.initHardwareSensors();
                }
                //Then call the filter function, if no results, could be a virtual machine, what we do not monitor atm
                informations = monitor.getFanInformation();       
            }
            catch (Exception) 
            {
            }

            return informations;
        }

        /// <summary>
        /// Builds one JSON object with "key" and "label" properties. JObject escapes the strings,
        /// so quotes in sensor names do not break the array text.
        /// </summary>
        protected string keyLabelToJson(string key, string label)
        {
            JObject obj = new JObject();
            obj.Add("key", key);
            obj.Add("label", label);
            return obj.ToString();
        }
    }
}
