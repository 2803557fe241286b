/*
 * Collects per-process ProcessRAMData entries on a timer and hands out their AvgUsage values in
 * batches. Each tick creates an entry for each newly seen process ID and updates the known ones,
 * all under a lock on usageList. getProcessUsageList pauses the timer, reads every average
 * labelled by name and ID, clears the dictionary and restarts the timer, so each call covers only
 * the period since the previous call or start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;

namespace QuaneVex.Agents.Helpers.Windows.ProcessInfo
{
    public class ProcessRamInfo
    {

        private Dictionary<int,ProcessRAMData> usageList = new Dictionary<int,ProcessRAMData>();

        private System.Timers.Timer ramTimer;

        private int interval = 5000;

        public ProcessRamInfo(int interval)
        {
            this.interval = interval;
        }

        public void start()
        {
            Process.EnterDebugMode();
            lock (usageList)
            {
                usageList.Clear();
            }

            if (this.ramTimer == null)
            {
                this.ramTimer = new System.Timers.Timer(interval);
                this.ramTimer.Elapsed += new ElapsedEventHandler(this.ramTimer_Elapsed);
                this.ramTimer.Start();
            }
            else {
                this.ramTimer.Start();
            }
       }

        public void stop()
        {
            if (this.ramTimer != null) {
                this.ramTimer.Stop();
            }
            Process.LeaveDebugMode();
       }

        private void ramTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            try
            {
                // Get process-id´s
                lock (usageList)
                foreach (SimpleProcess process in ProcessHelper.getProcesses())
                {
                    if (!(usageList.ContainsKey(process.ID)))
                    {
                        ProcessRAMData temp = new ProcessRAMData(process.ID, process.Name);
                        usageList.Add(process.ID, temp);
                    }
                    else {
                        usageList[process.ID].Update();
                    }
                }
            }
            catch (Exception exc)
            {
                string Message = exc.Message;
            }
        }

        public List<KeyValuePair<string, double>> getProcessUsageList()
        {
            stop();

            List<KeyValuePair<string, double>> res = new List<KeyValuePair<string, double>>();
            
            lock (usageList) {
                foreach (KeyValuePair<int, ProcessRAMData> process in usageList)
                {
                    KeyValuePair<String, double> temp = new KeyValuePair<string, double>(process.Value.Name + "(" + process.Value.ID.ToString() + ")", process.Value.AvgUsage);
                    res.Add(temp);
                }
                // Clearing here restarts every average; entries for exited processes disappear
                // only here or in start.
                usageList.Clear();
            }

            // Sorted in descending order of average.
            res.Sort((x, y) => y.Value.CompareTo(x.Value));
            start();

            return res;
        }
    
    }
}
