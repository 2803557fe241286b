using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using log4net;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Controller.Monitoring {
    /// <summary>
    /// Samples the CPU and RAM use of a process (this one when none of that name runs) every
    /// measure interval. Each check cycle averages the samples taken since the last one; after
    /// errorCycles cycles in a row above maxCpu or maxRam percent a performance error is active.
    /// </summary>
    public class ServiceHealth {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ServiceHealth));

        private readonly int measureInterval;
        private readonly string processName;
        private readonly int errorCycles;
        private readonly int maxCpu;
        private readonly int maxRam;
        private readonly List<double[]> samples = new List<double[]>();
        private Timer timer;
        private TimeSpan lastCpuTime;
        private DateTime lastSample;
        private int cyclesAboveLimit;

        public ServiceHealth(int measureInterval, string processName, int errorCycles, int maxCpu, int maxRam) {
            this.measureInterval = measureInterval;
            this.processName = processName;
            this.errorCycles = errorCycles;
            this.maxCpu = maxCpu;
            this.maxRam = maxRam;
        }

        public bool IsPerfErrorActive => cyclesAboveLimit >= errorCycles;

        public void start() {
            using (Process process = findProcess()) {
                lastCpuTime = process.TotalProcessorTime;
            }
            lastSample = DateTime.UtcNow;
            timer = new Timer(sample, null, measureInterval, measureInterval);
        }

        public void calcUsageInCycle() {
            double[][] cycle;
            lock (samples) {
                cycle = samples.ToArray();
                samples.Clear();
            }
            if (cycle.Length == 0) {
                return;
            }
            double cpu = cycle.Average(s => s[0]);
            double ram = cycle.Average(s => s[1]);
            cyclesAboveLimit = cpu > maxCpu || ram > maxRam ? cyclesAboveLimit + 1 : 0;
            log4.DebugFormat("service health: cpu {0:0.0}%, ram {1:0.0}%, cycles above limit {2}", cpu, ram, cyclesAboveLimit);
        }

        private void sample(object state) {
            try {
                using (Process process = findProcess()) {
                    DateTime now = DateTime.UtcNow;
                    TimeSpan cpuTime = process.TotalProcessorTime;
                    double cpu = (cpuTime - lastCpuTime).TotalMilliseconds / ((now - lastSample).TotalMilliseconds * Environment.ProcessorCount) * 100;
                    long totalRam = OsInformation.Instance.TotalRam;
                    double ram = totalRam > 0 ? process.WorkingSet64 * 100.0 / totalRam : 0;
                    lastCpuTime = cpuTime;
                    lastSample = now;
                    lock (samples) {
                        samples.Add(new[] { cpu, ram });
                    }
                }
            } catch (Exception e) {
                log4.Warn("can not sample service health", e);
            }
        }

        private Process findProcess() {
            return Process.GetProcessesByName(processName).FirstOrDefault() ?? Process.GetCurrentProcess();
        }
    }
}
