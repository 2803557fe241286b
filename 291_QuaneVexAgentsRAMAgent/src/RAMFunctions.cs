/*
 * Measures available physical memory over time and judges it against a threshold. The first
 * getRAMResult call on an instance parses the threshold and starts a timer that calls getRAMValues
 * every five seconds to append an available-memory sample. Unless the process view is disabled,
 * that first call also starts the process monitor. Each later call stops the timer and averages
 * the samples through getAvgMeasurement. It then compares the average with the threshold in bytes
 * or percent, lists top processes, clears the samples and restarts the timer, so each report
 * covers the time since the previous call. The measurements list is shared between timer ticks and
 * the caller under _lock.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Timers;
using System.Text;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using log4net;

namespace QuaneVex.Agents.RAMAgent
{
    public class RAMFunctions
    {

        /// <summary>
        /// Available-memory samples in bytes, appended by getRAMValues and consumed by
        /// getAvgMeasurement.
        /// </summary>
        private List<GenericUnit> measurements = new List<GenericUnit>();
        /// <summary>
        /// Null until the first getRAMResult call; its being null is what marks a call as the first
        /// one for this instance.
        /// </summary>
        private System.Timers.Timer ramTimer;
        /// <summary>
        /// Absolute threshold, set only in the absolute modes; stays null in percent mode.
        /// </summary>
        private GenericUnit userRam;
        /// <summary>
        /// Percent threshold, or -1 when the threshold is absolute; it selects the comparison
        /// branch on later calls.
        /// </summary>
        private int percentFree;

        private List<string> errors = new List<string>();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(RAMAgent));

        private static readonly int RAM_CONTROL_INTERVAL = 5000;
        public delegate void ramCall(object sender, ElapsedEventArgs e);

        private object _lock = new object();


        public RAMFunctions() { }


        public Result getRAMResult(string rawValue, Result result, bool alreadyRan, bool disableProcessView)
        {
            StringBuilder output = new StringBuilder();

            try
            {
                // Three formats are told apart: "10|%" is percent mode with 10 percent, text with
                // a bar but no "%" is parsed by GenericUnit, and a bare number such as "512" means
                // 512 megabytes.
                if (rawValue.Contains("|"))
                {
                    if (rawValue.Contains("%"))
                    {
                        // The text before the bar must be an integer; otherwise Int32.Parse throws
                        // and the outer catch marks the result Failure.
                        percentFree = Int32.Parse(rawValue.Substring(0, rawValue.IndexOf("|")));
                        result.MeasurementValues = new MeasurementValues(percentFree, MeasurementUnit.Percent);
                    }
                    else
                    {
                        percentFree = -1;
                        userRam = new GenericUnit(rawValue.ToString());
                        result.MeasurementValues = new MeasurementValues(userRam.getAsByte(), userRam.Unit);
                    }
                }
                else
                {
                    percentFree = -1;
                    userRam = new GenericUnit(Int64.Parse(rawValue), MeasurementUnit.Megabyte);
                    result.MeasurementValues = new MeasurementValues(userRam.getAsByte(), MeasurementUnit.Megabyte);
                }

                // The threshold is reparsed on every call, but the timer is created once per
                // instance, so only the first call starts sampling.
                if (ramTimer == null)
                {
                    ramTimer = new System.Timers.Timer(RAM_CONTROL_INTERVAL);
                    
                    ramTimer.Elapsed += new System.Timers.ElapsedEventHandler(ramTimer_Elapsed);

                    try
                    {

                        ramTimer.Start();
                        if (!disableProcessView)
                            QuaneVex.Agents.Helpers.Windows.ProcessInfo.ProcessManager.Instance.startMonitor();


                        // With the flag already stored, a first call on a new instance reports
                        // ConfigurationError instead of adding monstarted, so RAMAgent saves
                        // nothing.
                        if (!alreadyRan)
                        {
                        output.AppendLine("Monitoring  started");
                        result.addValue("monstarted", new ResultValue(ResultState.Success));
                        }
                        else
                            result.State = ResultState.ConfigurationError;

                    }
                    catch (Exception e)
                    {
                        log4.Debug("RAMFunctions getResult", e);
                        result.State = ResultState.Success;
                        output.AppendLine("Could not start RAM measurement");
                        result.addValue("couldnotstartRam", new ResultValue(ResultState.Success));
                    }
                }
                else
                {
                    GenericUnit avg = new GenericUnit(0,MeasurementUnit.Byte);

                    // Stopping before averaging and restarting only after the samples are cleared
                    // means the next window starts empty and no new ticks are scheduled during the
                    // evaluation.
                    ramTimer.Stop();

                    try
                    {
                        avg = getAvgMeasurement();
                        
                        ResultValue ramVal = null;


                        QuaneVex.Agents.Helpers.Windows.RAMData ramUsage = QuaneVex.Agents.Helpers.Windows.SystemInfo.getCurrentRamUsageInfo();
                        // Share of total physical memory that is available, rounded to one
                        // decimal: an average of 2 GiB out of 8 GiB gives 25.0.
                        double usage = Math.Round((((Double)avg.getAsByte() / (Double)ramUsage.TotalPhysicalMemory) * 100.0), 1);

                        if (percentFree == -1)
                        {
                            // Absolute mode: an average below the threshold fails, while an equal
                            // or higher average passes.
                            if (avg < userRam)
                            {
                                ramVal = new ResultValue(ResultState.Failure);

                                output.AppendLine("Average free RAM lower than threshold value (" + userRam.ToString() + "): " + avg.ToString(userRam.Unit));
                                result.State = ResultState.Failure;
                            }
                            else
                            {
                                ramVal = new ResultValue(ResultState.Success);
                                output.AppendLine("Average free RAM ok: " + avg.ToString(userRam.Unit));
                            }


                            result.MeasurementValues.setValue("Free RAM", (Double)avg.getAsByte());
                        }
                        else
                        {
                            // Percent mode: with the default 10 percent, 25.0 passes and 8.3
                            // fails.
                            if (usage < percentFree)
                            {
                                ramVal = new ResultValue(ResultState.Failure);
                                output.AppendLine("Average free RAM is too low : " + usage.ToString() + "%");
                                result.State = ResultState.Failure;
                            }
                            else
                            {
                                ramVal = new ResultValue(ResultState.Success);
                                output.AppendLine("Average free RAM OK: " + usage.ToString() + "%");
                            }

                            result.MeasurementValues.setValue("Free RAM", usage);
                        }

 

                        //add value data
                        MeasurementUnit unit = MeasurementUnit.Megabyte;
                        // In percent mode userRam is null, so value and total are reported in
                        // megabytes.
                        string unitStr = "MB";
                        if (userRam != null)
                        {
                            unit = userRam.Unit;
                            unitStr = userRam.UnitAsString;
                        }

                        // ramVal is set in both branches above, so it is non-null here.
                        ramVal.addValue("value", avg.getAsCustom(unit).ToString());
                        ramVal.addValue("total", new GenericUnit((Int64)ramUsage.TotalPhysicalMemory, MeasurementUnit.Byte).getAsCustom(unit).ToString());
                        ramVal.addValue("unit", unitStr);
                        ramVal.addValue("valuePerc", usage);
                        result.addValue("ramInfo", ramVal);


                        if (!disableProcessView)
                        {
                            try
                            {
                                // Entries are taken in the order returned for the RAM sort; only
                                // the first three are printed and added.
                                List<KeyValuePair<string, QuaneVex.Agents.Helpers.Windows.ProcessInfo.ProcessPerfData>> list = QuaneVex.Agents.Helpers.Windows.ProcessInfo.ProcessManager.Instance.getProcessList(Agents.Helpers.Windows.ProcessInfo.ProcessSort.RAM);

                                if (list.Count > 0)
                                {
                                    output.AppendLine("");
                                    output.AppendLine("Top Processes");
                                    output.AppendLine("----------------------------");

                                    int top = 0;
                                    foreach (KeyValuePair<string, QuaneVex.Agents.Helpers.Windows.ProcessInfo.ProcessPerfData> p in list)
                                    {
                                        if (top != 3)
                                        {
                                            top++;

                                            // Bytes to megabytes, one decimal: 52428800 bytes
                                            // gives 50.
                                            double usageReal = Math.Round(((double)p.Value.AvgRamUsage / 1024.0 / 1024.0), 1);
                                            output.AppendLine("--" + p.Key + ", Usage: " + usageReal + " MB");
                                            ResultValue resP = new ResultValue(ResultState.Info);
                                            resP.addValue("pKey", p.Key);
                                            resP.addValue("pVal", usageReal);
                                            // Each of up to three processes is added under the
                                            // same key procList.
                                            result.addValue("procList", resP);
                                        }
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("RAM funcs, print top procs", ex);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Debug("RAM Agent, error occured calc", e);
                    }
                    finally
                    {
                        // Runs even when the calculation threw, so a failed evaluation discards
                        // its window.
                        this.measurements.Clear();
                        this.errors.Clear();
                    }


                    errors = new List<string>();
                    ramTimer.Start();
                }


                PerformanceCounter diffWriteCount = null;
                try
                {
                    diffWriteCount = new PerformanceCounter("Memory", "Page Writes/sec");


                    // A rate counter needs two readings: the first NextValue only sets the
                    // baseline, and the one-second pause gives the second reading an interval,
                    // which blocks this call for about a second.
                    Double ffff = diffWriteCount.NextValue();
                    System.Threading.Thread.Sleep(1000);
                    ffff = diffWriteCount.NextValue();

                    result.MeasurementValues.setValue("Page Writes (per sec)", ffff);

                    diffWriteCount.Close();
                    diffWriteCount = null;
                }
                catch (System.OutOfMemoryException)
                {
                    log4.Error("RAM Agent performance counter, OutOfMemoryException ");
                }
                catch (Exception e)
                {
                    log4.Error("RAM Agent performance counter", e);
                }
                finally
                {
                    // Non-null here only when an exception skipped the Close above, so the counter
                    // is released on every path.
                    if (diffWriteCount != null)
                    {
                        diffWriteCount.Close();
                        diffWriteCount.Dispose();
                        diffWriteCount = null;
                    }

                }



            }
            catch (Exception e)
            {
                // Parse errors and other failures outside the inner handlers end here; the message
                // still keeps whatever output was gathered before.
                log4.Debug("RamAgent, unknown error", e);
                output.AppendLine("--ERROR: An unknown error has occured during the execution of our ram usage check!");
                result.addValue("unknownErr", new ResultValue(ResultState.Failure));

                result.State = ResultState.Failure;
            }

            result.Message = output.ToString();
            return result;
        }



        private void ramTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            getRAMValues();
        }


        private GenericUnit getAvgMeasurement()
        {
            GenericUnit summary = GenericUnit.ZeroUnit;
            
            lock (_lock)
            {
                // With no samples yet, one is taken synchronously; getRAMValues takes _lock again
                // on the same thread, which Monitor locks allow because they are reentrant.
                if (measurements.Count < 1 || measurements == null)
                    getRAMValues();

                foreach (GenericUnit measurement in measurements)
                {
                    try
                    {
                        // A sample whose addition throws is logged and left out of the sum, but it
                        // still counts in the divisor below.
                        summary += measurement;
                    }
                    catch (Exception e)
                    {
                        log4.Debug("RAM Measurment failed ", e);

                        if (summary == (GenericUnit)null)
                            log4.Debug("summary is null");

                        if (measurement == (GenericUnit)null)
                            log4.Debug("measurement is null");
                    }
                }

                // Returns zero when the sum stays zero or even the synchronous sample failed, so a
                // zero count is never divided by.
                if (summary == GenericUnit.ZeroUnit || measurements.Count == 0)
                    return GenericUnit.ZeroUnit;

                // Mean of the samples: 1000, 2000 and 3000 MB give 2000 MB.
                return summary / measurements.Count;
            }
        }



        private void getRAMValues()
        {
            GenericUnit value = null;
            bool isValid = false;

            try
            {
                // The system query runs outside the lock, which is held only for the Add below.
                value = new GenericUnit((Int64)Helpers.Windows.SystemInfo.getCurrentRamUsageInfo().AvailablePhysicalMemory, MeasurementUnit.Byte);
                isValid = true;
            }
            catch (System.PlatformNotSupportedException pe)
            {
                log4.Debug("RAMFunctions getRAMValues: Platform Not Supported Exception", pe);
                return;
            }
            catch (System.InvalidOperationException ioe)
            {
                log4.Debug("RAMFunctions getRAMValues: Invalid Operation Exception", ioe);
                return;
            }
            catch (System.ComponentModel.Win32Exception we)
            {
                log4.Debug("RAMFunctions getRAMValues: Win32 Exception", we);
                return;
            }
            catch (Exception e)
            {
                // Any failure is logged and the tick adds no sample, so the average rests only on
                // successful readings.
                log4.Debug("RAMFunctions getRAMValues", e);
                return;
            }


            lock (_lock)
            {
                if (isValid)
                {
                    try
                    {
                        measurements.Add(value);
                    }
                    catch (Exception) { }
                }
            }
        }



    }
}
