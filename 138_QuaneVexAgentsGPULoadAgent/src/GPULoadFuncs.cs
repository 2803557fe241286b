/*
 * Compares each GPU load sensor read from the shared HardwareMonitor against a maximum percentage
 * and fills the given Result. It records a per-sensor measurement, a per-sensor Ok/Error value
 * grouped under "gpuLoad", and a text report in Message. Sensors are initialised lazily on the
 * first call. The counter in retrycount tolerates one empty sensor list before reporting Error.
 * Extra GPU readings from getGPUSmallData are attached as informational "smallData" entries and
 * never affect the state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using OpenHardwareMonitor.Hardware;
using QuaneVex.Agent.Common.Temperature;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.GPULoadAgent
{
    public class GPULoadFuncs
    {
        private HardwareMonitor monitor = HardwareMonitor.Instance;
        private static readonly ILog log4 = LogManager.GetLogger(typeof(GPULoadAgent));
        /// <summary>
        /// Counts consecutive calls that returned an empty load list. It is only cleared by a later
        /// non-empty read.
        /// </summary>
        private int retrycount;

        public Result getGPULoadInformation(double maxUsage, Result result)
        {
            var txt = new StringBuilder();
            txt.AppendLine("GPU Load Overview");
            txt.AppendLine("---------------------------------------------");
            // All measurements are set in percent, so each per-sensor value below lands in this
            // collection.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);
            try
            {
                if (!this.monitor.IsInitalized)
                {
                    this.monitor.initHardwareSensors();
                    // The first init call's result is ignored. After a 20 second pause, the second
                    // call's return value alone decides whether data is available.
                    System.Threading.Thread.Sleep(20000);
                    if (!this.monitor.initHardwareSensors())
                    {
                        log4.Debug("No hardware data at all");
                        result.State = ResultState.Error;
                        txt.AppendLine("--ERROR: No GPU data available!");
                        result.addValue("noloadavail", new ResultValue(ResultState.Error));
                    }
                }
            }
            catch (System.Exception e)
            {
                log4.Error("GPU Temperature execute", e);
                result.State = ResultState.Error;
                txt.AppendLine("--ERROR: An unknown error has occured during the initialisation of our GPU load check!");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Measurement only runs if no initialisation step above changed the state.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    var list = this.monitor.getGPULoad();
                    if (list.Count == 0)
                    {
                        // The first empty read returns Unknown without setting Message. The second
                        // consecutive empty read reports Error. Because the counter then stays at
                        // 1, every further empty read keeps reporting Error.
                        if (this.retrycount == 1)
                        {
                            log4.Debug("No load just for GPU");
                            result.State = ResultState.Error;
                            txt.AppendLine("No GPU data available");
                            result.addValue("noloadavail", new ResultValue(ResultState.Error));
                        }
                        else
                        {
                            this.retrycount++;
                            result.State = ResultState.Unknown;
                            return result;
                        }
                    }
                    else
                    {
                        // A non-empty read resets the counter, so one later empty read is again
                        // tolerated.
                        this.retrycount = 0;
                        var subResults = new List<ResultValue>();
                        var succCnt = 0;
                        foreach (var gpuLoadInfo in list)
                        {
                            var loadVal = gpuLoadInfo.Value.Value;
                            log4.Debug("Name: " + gpuLoadInfo.Name);
                            log4.Debug("HW Name: " + gpuLoadInfo.Hardware.Name);
                            log4.Debug("Type: " + gpuLoadInfo.SensorType.ToString());
                            var measurement = "Actual ( " + gpuLoadInfo.Name + ")";
                            try
                            {
                                // Only one "--(D)" suffix is added. A third sensor with the same
                                // name produces the same suffixed key as the second, and the
                                // result is not checked again.
                                if (this.doesMeasurementNameExist(measurement, result.MeasurementValues))
                                {
                                    measurement = measurement + "--(D)";
                                }
                            }
                            catch (System.Exception e1)
                            {
                                log4.Error("GPU Temp meas exists", e1);
                            }

                            result.MeasurementValues.setValue(measurement, loadVal);
                            ResultValue gpuLoadVal = null;
                            // The comparison is strict: with maxUsage 80, a load of exactly 80 is
                            // Ok and 80.1 is Error.
                            if (loadVal > maxUsage)
                            {
                                gpuLoadVal = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                txt.AppendLine("--ERROR: " + gpuLoadInfo.Name + " load is " + loadVal.ToString() + "%");
                            }
                            else
                            {
                                succCnt++;
                                gpuLoadVal = new ResultValue(ResultState.Ok);
                                txt.AppendLine("--OK: " + gpuLoadInfo.Name + " load is " + loadVal.ToString() + "%");
                            }
                            gpuLoadVal.addValue("name", gpuLoadInfo.Name);
                            // Rounds to one decimal with banker's rounding, so 42.25 becomes
                            // "42.2" and 42.75 becomes "42.8".
                            gpuLoadVal.addValue("value", System.Math.Round(new decimal(loadVal), 1, System.MidpointRounding.ToEven).ToString());
                            subResults.Add(gpuLoadVal);
                        }
                        // This is always true here, because the list is non-empty and every sensor
                        // adds one entry.
                        if (subResults.Count > 0)
                        {
                            ResultValue gpuLoadVal = null;
                            // If any sensor is over the limit, the group is Error: with three GPUs
                            // and two under the limit, succCnt 2 differs from 3.
                            if (succCnt != subResults.Count)
                            {
                                gpuLoadVal = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                            }
                            else
                            {
                                gpuLoadVal = new ResultValue(ResultState.Ok);
                            }

                            gpuLoadVal.addValue("succCnt", succCnt);
                            subResults.ForEach(item =>
                            {
                                // Each per-sensor value is added under the same "items" key of the
                                // group.
                                gpuLoadVal.addValue("items", item);
                            });

                            result.addValue("gpuLoad", gpuLoadVal);
                        }

                        // This is read only after a successful load pass. Any exception here still
                        // falls into the catch below and marks the whole check as Error.
                        var list2 = this.monitor.getGPUSmallData();
                        if (list2.Count > 0)
                        {
                            txt.AppendLine();
                            txt.AppendLine("Other Information");
                            txt.AppendLine("-------------------------------------");
                            foreach (var gpuLoadInfo in list2)
                            {
                                var loadVal = gpuLoadInfo.Value.Value;
                                var loadName = gpuLoadInfo.Name;
                                txt.AppendLine("---INFO: " + loadName + " ( " + loadVal.ToString() + " )");
                                txt.AppendLine();

                                var val = new ResultValue();
                                val.addValue("value", System.Math.Round(new decimal(loadVal), 1, System.MidpointRounding.ToEven).ToString());
                                val.addValue("name", loadName);
                                // One entry is added per extra sensor, all under the key
                                // "smallData", each with a rounded value and a name but no state.
                                result.addValue("smallData", val);
                            }
                        }
                    }
                }
                catch (System.Exception e)
                {
                    log4.Error("GPU Load execute", e);
                    result.State = ResultState.Error;
                    txt.AppendLine("--ERROR: An unknown error has occured during the execution of our GPU load check!");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }
            // The report is written on every path except the empty-list retry return above.
            result.Message = txt.ToString();
            return result;
        }

        /// <summary>
        /// Does a linear scan of the existing measurement keys for an exact match. Any exception
        /// during the scan is swallowed and counts as no match.
        /// </summary>
        private bool doesMeasurementNameExist(string name, MeasurementValues mValues)
        {
            var isMatch = false;
            try
            {
                foreach (var elem in mValues.Values)
                {
                    if (name == elem.Key)
                    {
                        isMatch = true;
                        break;
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return isMatch;
        }
    }
}
