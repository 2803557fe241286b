/*
 * Keeps running CPU and RAM averages for all processes through one shared instance. startMonitor
 * turns on debug mode and starts a timer. On each tick the Update callback lists the current
 * processes, creates a ProcessPerfData for each new ID, samples the known ones and drops those
 * that have exited. getProcessList copies the dictionary under the same lock and returns entries
 * labelled by name and ID, optionally sorted by average CPU or RAM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Timers;

namespace QuaneVex.Agents.Helpers.Windows.ProcessInfo
{
    public class ProcessManager
    {
        /// <summary>
        /// Read only when the timer is first created, so setting Interval after the first
        /// startMonitor call has no effect.
        /// </summary>
        private int interval = 5000;
        public int Interval
        {
            get { return interval; }
            set { interval = value; }
        }

        object _lock = false;

        private Dictionary<int, ProcessPerfData> usageList = new Dictionary<int, ProcessPerfData>();
        private System.Timers.Timer perfTimer;

        class Nested
        {
            internal static readonly ProcessManager instance = new ProcessManager();
        }

        public static ProcessManager Instance
        {
            get { return Nested.instance; }
        }

        public void startMonitor()
        {
            // Enables SeDebugPrivilege for this process, which widens the set of processes the
            // samplers can open.
            Process.EnterDebugMode();

            if (this.perfTimer == null)
            {
                this.perfTimer = new System.Timers.Timer(interval);
                this.perfTimer.Elapsed += new ElapsedEventHandler(this.Update);
                this.perfTimer.Start();
            }
            else
            {
                this.perfTimer.Start();
            }

        }

        public void stopMonitor()
        {
            Process.LeaveDebugMode();
            // perfTimer exists only after startMonitor has run, so calling this first throws.
            this.perfTimer.Stop();
        }

        private void Update(Object sender, ElapsedEventArgs e)
        {
            // Timer callbacks run on pool threads and can overlap when a pass takes longer than
            // the interval; the lock serializes them with each other and with getProcessList.
            lock (_lock)
            {
                foreach (SimpleProcess process in ProcessHelper.getProcesses())
                {
                    if (!(usageList.ContainsKey(process.ID)))
                    {
                        // The constructor takes the first sample, and Update adds the rest on
                        // later passes.
                        ProcessPerfData temp = new ProcessPerfData(process.ID, process.Name);
                        usageList.Add(process.ID, temp);
                    }
                    else {
                        usageList[process.ID].Update();
                    }
                }

                // ToList collects the exited entries first, so removing them does not change the
                // dictionary while it is being enumerated.
                foreach (var item in usageList.Where(kvp => kvp.Value.HasExited).ToList())
                {
                    usageList.Remove(item.Key);
                }
            }
        }

        public List<KeyValuePair<string, ProcessPerfData>> getProcessList(ProcessSort sortAfter)
        {
            List<KeyValuePair<string, ProcessPerfData>> processList = new List<KeyValuePair<string, ProcessPerfData>>();
            Dictionary<int, ProcessPerfData> usageListtemp = new Dictionary<int, ProcessPerfData>();

            lock (_lock)
            {
                // Copies under the lock so the list building below runs without blocking the timer.
                usageListtemp = new Dictionary<int, ProcessPerfData>(usageList);
            }

            foreach (KeyValuePair<int, ProcessPerfData> process in usageListtemp)
            {
                // Labels look like notepad.exe(4242), so processes with equal names stay distinct.
                KeyValuePair<String, ProcessPerfData> temp = new KeyValuePair<string, ProcessPerfData>(process.Value.Name + "(" + process.Value.ID.ToString() + ")", process.Value);
                processList.Add(temp);
            }

            // The entries are shared with the timer, so sorting under the lock keeps Update from
            // changing averages in the middle of the sort; comparing y to x sorts in descending
            // order.
            lock (_lock)
            {
            switch (sortAfter) {
                case ProcessSort.CPU:
                        processList.Sort((x, y) => y.Value.AvgCpuUsage.CompareTo(x.Value.AvgCpuUsage));
                        break;
                case ProcessSort.RAM:
                        processList.Sort((x, y) => y.Value.AvgRamUsage.CompareTo(x.Value.AvgRamUsage));
                        break;
                case ProcessSort.None:
                        break;
            }
            }

            return processList;
        }

    }
}
