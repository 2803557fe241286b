using System;
using System.Collections.Generic;
using System.Diagnostics;

using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.CPUProcessAgent
{
    /// <summary>
    /// CPU usage of the processes with one name. The usage is measured between two calls: the
    /// first call (or one after the process set changed) only takes the starting point and
    /// reports "monStarted", a later call reports the share of the machine's CPU time the
    /// processes used since then, so one instance has to be kept per watched process name.
    /// </summary>
    public class CPUProcFuncs
    {
        private DateTime lastMeasure = DateTime.MinValue;
        private Dictionary<int, TimeSpan> lastCpuTimes = new Dictionary<int, TimeSpan>();

        /// <summary>
        /// Adds "totCpu" (cpu: percent of all cores, processCount) to the result; above
        /// warningPercent the state is Warning, above errorPercent Error. With summarize the
        /// processes count together, otherwise each process also gets a "procCpu" row.
        /// </summary>
        public Result getCPUProcessInfo(string processName, int warningPercent, int errorPercent, bool summarize, Result result)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            DateTime now = DateTime.UtcNow;
            var cpuTimes = new Dictionary<int, TimeSpan>();
            foreach (Process p in processes)
            {
                try
                {
                    cpuTimes[p.Id] = p.TotalProcessorTime;
                }
                catch (Exception)
                {
                    // the process ended or cannot be read
                }
            }

            bool started = lastMeasure == DateTime.MinValue;
            foreach (int id in cpuTimes.Keys)
            {
                started |= !lastCpuTimes.ContainsKey(id);
            }

            if (processes.Length == 0)
            {
                result.State = ResultState.Error;
                result.Message = "--ERROR: process " + processName + " is not running";
                result.addValue("notRunning", new ResultValue(ResultState.Error));
            }
            else if (started)
            {
                result.State = ResultState.Ok;
                result.Message = "--Monitoring of " + processName + " started";
                result.addValue("monStarted", new ResultValue(ResultState.Ok));
            }
            else
            {
                double elapsed = (now - lastMeasure).TotalMilliseconds * Environment.ProcessorCount;
                double total = 0;
                foreach (KeyValuePair<int, TimeSpan> entry in cpuTimes)
                {
                    double used = elapsed > 0 ? Math.Round((entry.Value - lastCpuTimes[entry.Key]).TotalMilliseconds / elapsed * 100, 1) : 0;
                    total += used;
                    if (!summarize)
                    {
                        result.addValue("procCpu", new ResultValue(rate(used, warningPercent, errorPercent)).addValue("pid", entry.Key).addValue("cpu", used));
                    }
                }
                total = Math.Round(total, 1);
                result.State = rate(total, warningPercent, errorPercent);
                result.Message = "CPU usage of " + processName + " is " + total + " %";
                result.addValue("totCpu", new ResultValue(result.State).addValue("cpu", total).addValue("processCount", cpuTimes.Count));
            }

            lastMeasure = now;
            lastCpuTimes = cpuTimes;
            return result;
        }

        private static ResultState rate(double percent, int warningPercent, int errorPercent)
        {
            if (percent > errorPercent)
            {
                return ResultState.Error;
            }
            return percent > warningPercent ? ResultState.Warning : ResultState.Ok;
        }
    }
}
