/*
 * Measures Hyper-V hypervisor logical-processor load through WMI performance counters. Readings
 * are summed into a CPUData object, either by direct calls or by a five-second timer that keeps
 * sampling between checks. getHypervisorCPUInformation stops the timer and averages whatever was
 * collected since the previous check. It judges the total and, when asked, per-core averages
 * against the limit, and writes messages and result values. Finally it swaps in a fresh CPUData
 * and restarts the timer, so the timer callback and the check both work on the shared cpuData
 * field.
 */
using log4net;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Threading;
using System.Timers;

namespace QuaneVex.Agents.hypervhypervisorcpuagent
{
    public class HyperVHypervisorCPUFuncs
    {
        /// <summary>
        /// Logs under the agent class's logger, so messages from this helper appear alongside the
        /// agent's.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HyperVHypervisorCPUAgent));
        private string HYPERVISOR_CPU_QUERY = "select * from Win32_PerfFormattedData_HvStats_HyperVHypervisorLogicalProcessor";
        private CPUData cpuData = new CPUData();
        private WMI wmi = new WMI("cimv2");
        private System.Timers.Timer cpuTimer = null;

        public QuaneVex.DataTypes.Agents.Result getHypervisorCPUInformation(double maxCPUUsage, bool checkCores, Result result)
        {
            var message = new StringBuilder();

            message.AppendLine("Hyper-V Hypervisor CPU Overview");
            message.AppendLine("---------------------------------------------");

            try
            {
                result.MeasurementValues = new MeasurementValues(maxCPUUsage, MeasurementUnit.Percent);

                ManagementObjectCollection data = wmi.query(HYPERVISOR_CPU_QUERY);

                // With no counter rows the check fails without sampling and without starting the
                // timer.
                if (data.Count == 0)
                {
                    result.State = ResultState.Error;
                    result.addValue("noPerfFnd", new ResultValue(ResultState.Error));
                    message.AppendLine("--ERROR: No performance data available! This can be due to an unsupported OS! In this case just us our normal cpu agent!");
                }
                else
                {

                    // On the first call no timer exists yet, so one immediate sample is taken; on
                    // later calls the timer has been gathering samples since the last check and is
                    // stopped here.
                    if(cpuTimer == null)
                    {
                        getCPUInformation();
                    }
                    else
                    {
                        cpuTimer.Stop();
                    }

                    // Covers the case where nothing was collected, for example because every
                    // earlier sample failed: two readings five seconds apart are taken, blocking
                    // the caller for that time.
                    if (cpuData.Checks == 0)
                    {
                        getCPUInformation();
                        Thread.Sleep(5000);
                        getCPUInformation();
                    }

                    ResultValue cpuVal = null;

                    // Example: sums of 130 over 3 checks give 43.33, rounded to 43.3. If Checks is
                    // still 0 the division gives NaN, which the test below treats as an error
                    // because NaN fails every comparison.
                    double ownCPULoad = cpuData.TotalCPU / cpuData.Checks;

                    ownCPULoad = Math.Round(ownCPULoad, 1);

                    // The measurement is recorded before the clamp below, so it can exceed 100
                    // while the message and result value use the clamped figure.
                    result.MeasurementValues.setValue("CPU Usage", ownCPULoad);

                    if (ownCPULoad > 100)
                    {
                        ownCPULoad = 100;
                    }

                    // The total fails only when strictly above the limit; for example, 50.0
                    // against a limit of 50 is OK.
                    if (ownCPULoad > maxCPUUsage || double.IsNaN(ownCPULoad))
                    {
                        message.AppendLine("--ERROR: Avg. CPU usage: " + ownCPULoad + "%");
                        result.State = ResultState.Error;
                        cpuVal = new ResultValue(ResultState.Error);
                    }
                    else
                    {
                        message.AppendLine("--OK: Avg. CPU usage: " + ownCPULoad + "%");
                        cpuVal = new ResultValue(ResultState.Ok);
                    }
                    cpuVal.addValue("load", ownCPULoad.ToString());

                    result.addValue("cpuTable", cpuVal);

                    if (checkCores)
                    {
                        int cpuCores = 0;
                        message.AppendLine("");
                        message.AppendLine("Core Usage Overview");
                        message.AppendLine("-------------------------------------");

                        List<ResultValue> coreList = new List<ResultValue>();

                        int errorCoreCnt = 0;

                        // If no per-core array was ever created, CoreCPU is null and this loop
                        // throws, which the outer catch reports as an unknown error.
                        foreach (double core in cpuData.CoreCPU)
                        {
                            double coreLoad = core / cpuData.Checks;
                            coreLoad = Math.Round(coreLoad, 1);
                            ResultValue coreVal = null;

                            if (coreLoad > 100)
                            {
                                coreLoad = 100;
                            }
                            result.MeasurementValues.setValue("Core " + cpuCores, coreLoad);

                            // Unlike the total, a core fails once it reaches the limit: a core at
                            // 50.0 with a limit of 50 is an error.
                            if (coreLoad >= maxCPUUsage)
                            {
                                message.AppendLine("--ERROR:  Avg. Core " + cpuCores + " usage: " + coreLoad + "%");
                                result.State = ResultState.Error;
                                coreVal = new ResultValue(ResultState.Error);
                                errorCoreCnt++;
                            }
                            else
                            {
                                coreVal = new ResultValue(ResultState.Ok);
                                message.AppendLine("--OK:  Avg. Core " + cpuCores + " usage: " + coreLoad + "%");
                            }
                            coreVal.addValue("cpuinfo", cpuCores);
                            coreVal.addValue("load", coreLoad.ToString());
                            coreList.Add(coreVal);
                            cpuCores++;
                        }

                        // Groups the per-core values under one coreTable entry whose state is
                        // Error if any core failed, along with the counts of cores and failing
                        // cores.
                        if (coreList.Count > 0)
                        {
                            ResultValue coreVal = null;
                            if (errorCoreCnt > 0)
                            {
                                coreVal = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                coreVal = new ResultValue(ResultState.Ok);
                            }

                            coreVal.addValue("coreCnt", coreList.Count);
                            coreVal.addValue("coreErrorCnt", errorCoreCnt);

                            coreList.ForEach(item => coreVal.addValue("items", item));

                            result.addValue("coreTable", coreVal);
                        }
                    }
                    // The timer is created once with a 5000 ms interval and then reused; each tick
                    // adds one sample through getCPUInformation.
                    if (cpuTimer == null)
                    {
                        this.cpuTimer = new System.Timers.Timer(5000);
                        this.cpuTimer.Elapsed += new ElapsedEventHandler(this.TimerElapsed);
                    }
                    // Starts a fresh accumulation so the next check averages only samples taken
                    // after this one.
                    this.cpuData = new CPUData();

                    this.cpuTimer.Start();
                }
            }
            catch (Exception e)
            {
                log4.Debug("Hyper-V Hypervisor unknown error", e);
                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                message.AppendLine("--ERROR: An unknown error has occured during the execution of our Hyper-V Hypervisor cpu usage check!");
            }
            result.Message = message.ToString();

            return result;
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.getCPUInformation();
        }

        /// <summary>
        /// Takes one sample: the _Total instance supplies the total, and every other instance,
        /// named like Hv LP 3, supplies the reading at the index parsed from its name. The core
        /// array assumes exactly one _Total row, so it has Count - 1 slots. Any exception is logged
        /// and Update is skipped, so a failed sample adds nothing to Checks.
        /// </summary>
        private void getCPUInformation()
        {
            try
            {
                ManagementObjectCollection data = (this.wmi.query(HYPERVISOR_CPU_QUERY));

                double[] cores = null;
                double total = 0.0;
                foreach (ManagementBaseObject o in data)
                {
                    double newCPUcheck = double.Parse(o["PercentTotalRunTime"].ToString());
                    if (o["Name"].ToString() == "_Total")
                    {
                        total = newCPUcheck;
                    }
                    else
                    {
                        if (cores == null)
                        {
                            cores = new double[data.Count - 1];
                        }
                        int lp = int.Parse(o["Name"].ToString().Replace("Hv LP", "").Trim());

                        cores[lp] = newCPUcheck;
                    }
                    o.Dispose();
                }
                this.cpuData.Update(total, cores);
            }
            catch (Exception ex)
            {
                HyperVHypervisorCPUFuncs.log4.Debug("Exception occured, during timerElapsed", ex);
            }
        }

        /// <summary>
        /// Reports whether the hypervisor counter class returns any rows; a query failure counts as
        /// unavailable.
        /// </summary>
        public bool areHypervisorLogicalProcessorsAvailable()
        {
            bool hypervisorPerfData = false;

            try
            {
                if (this.wmi.query(HYPERVISOR_CPU_QUERY).Count > 0)
                {
                    hypervisorPerfData = true;
                }
            }
            catch (Exception) { }
            return hypervisorPerfData;
        }
    }
}
