/*
 * Samples per-process resource figures on Windows. ProcessCpuInfo runs a timer. On each tick it
 * walks the process list from ProcessHelper.getProcesses and skips processes that
 * SimpleProcess.HasExited reports as gone. For each remaining PID it either updates the existing
 * ProcessCPUData entry or adds a new one, under a lock on the shared dictionary.
 * getProcessUsageList pauses the timer, drains the dictionary into a list sorted by descending
 * average, then restarts sampling, so each call covers the period since the previous call.
 * SimpleProcess tests liveness through native process handles and caches the exited state, and
 * ProcessRAMData builds on it to sum working-set samples and report their mean.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace QuaneVex.Agents.Helpers.Windows.ProcessInfo
{
    /// <summary>
    /// Class for updating and storing process CPU cycle usage.
    /// </summary>
    public class ProcessCpuInfo
    {
        /// <summary>
        /// Created on the first start and reused afterwards, so repeated start/stop cycles keep a
        /// single Elapsed subscription.
        /// </summary>
        private System.Timers.Timer cpuTimer;
        /// <summary>
        /// Keyed by PID. System.Timers.Timer raises Elapsed on a thread-pool thread, so this
        /// dictionary is shared between that thread and callers of getProcessUsageList, and every
        /// access locks on it.
        /// </summary>
        private Dictionary<int,ProcessCPUData> usageList = new Dictionary<int, ProcessCPUData>();
        private int interval = 5000;

        public ProcessCpuInfo(int interval)
        {
            // Read only when start first creates the timer, so the value in force at that moment
            // stays with the timer.
            this.interval = interval;
        }

        /// <summary>
        /// Starts the timer for collecting process data.
        /// </summary>
        public void start()
        {
            // Enables the debug privilege so the native queries can open processes of other
            // accounts; stop leaves debug mode again.
            Process.EnterDebugMode();
            lock (this.usageList)
            {
                // Clearing on every start means no averages carry over a stop/start cycle.
                usageList.Clear();
            }
            if(cpuTimer == null)
            {
                cpuTimer = new System.Timers.Timer(this.interval);
                cpuTimer.Elapsed += new ElapsedEventHandler(cpuTimer_Elapsed);
                cpuTimer.Start();
            }
            else
            {
                cpuTimer.Start();
            }
        }

        /// <summary>
        /// Stops the timer.
        /// </summary>
        public void stop()
        {
            // Guards against a stop before any start; debug mode is left in both cases.
            if(cpuTimer != null)
            {
                cpuTimer.Stop();
            }
            Process.LeaveDebugMode();
        }

        /// <summary>
        /// Returns a sorted list with processes and average usage in percent. The list gets cleared
        /// when calling. One never ending process is a PID of 0 with a the name '_Total'.
        /// </summary>
        /// <returns></returns>
        public List<KeyValuePair<string, double>> getProcessUsageList()
        {
            // Pausing the timer keeps new ticks from starting while the snapshot is built; the
            // lock below still serializes with a tick that is already running.
            this.stop();
            List<KeyValuePair<string, double>> retList = new List<KeyValuePair<string, double>>();
            lock (this.usageList)
            {
                foreach (KeyValuePair<int, ProcessCPUData> entry in usageList)
                {
                    // The key is the name with the PID in parentheses, e.g. "app(42)", so
                    // processes with the same name stay separate; the average is rounded to one
                    // decimal.
                    KeyValuePair<string, double> resEntry = new KeyValuePair<string, double>(entry.Value.Name +"(" + entry.Value.ID +")", Math.Round(entry.Value.AvgUsage, 1));
                    retList.Add(resEntry);
                }
                // Emptying the dictionary starts a fresh averaging window for the next call.
                usageList.Clear();
            }

            // Comparing y to x sorts in descending order, so values 3.5, 12.0 and 0.4 come out as
            // 12.0, 3.5, 0.4.
            retList.Sort((x, y) => y.Value.CompareTo(x.Value));
            // start clears the dictionary again and resumes the existing timer.
            this.start();
            return retList;
        }

        /// <summary>
        /// Runs on a timer thread once per interval. Errors for a single process are swallowed so
        /// that one inaccessible or vanishing process does not abort the pass. The outer catch
        /// keeps any exception from escaping the timer callback.
        /// </summary>
        private void cpuTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                DateTime start = DateTime.Now;
                foreach(SimpleProcess proc in ProcessHelper.getProcesses())
                {
                    try
                    {
                        if (!proc.HasExited)
                        {
                            updateProcessUsage(proc);
                        }
                    }
                    catch (Exception)
                    {
                    }

                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The first sighting of a PID only creates its ProcessCPUData entry, and later ticks call
        /// Update on it. The check and the insert happen under one lock, so a concurrent snapshot
        /// sees either the whole entry or nothing.
        /// </summary>
        private void updateProcessUsage(SimpleProcess process)
        {
            try
            {
                lock (this.usageList)
                {
                    if(usageList.ContainsKey(process.ID))
                    {
                        try
                        {
                            usageList[process.ID].Update();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            ProcessCPUData data = new ProcessCPUData(process.ID, process.Name);
                            this.usageList.Add(process.ID, data);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Simpler alternative to System.Diagnostics.Process. Has mostly the same
    /// attributes and members, but no overhead (unlike .Net process which caches
    /// all system processes when it is creatd.
    /// </summary>
    public class SimpleProcess
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SimpleProcess));

        private string name = String.Empty;
        private int id = -1;
        /// <summary>
        /// Once set, this stays true and the getter skips all native checks from then on.
        /// </summary>
        private bool hasExited = false;
        /// <summary>
        /// Remembers that a zero-timeout wait found the process handle signaled, so that wait is
        /// not repeated.
        /// </summary>
        private bool signaled = false;
        /// <summary>
        /// The name of the process.
        /// </summary>
        public string Name { get { return this.name; } set { this.name = value; } }
        /// <summary>
        /// The process ID/PID of the process.
        /// </summary>
        public int ID { get { return this.id; } set { this.id = value; } }

        public SimpleProcess(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        /// <summary>
        /// Returns if this processis still running or has exited.
        /// </summary>
        public bool HasExited
        {
            // Opens the process with limited query rights and treats a failed open (process gone
            // or access denied) as exited. If the open succeeds, any exit code other than
            // STILL_ACTIVE means exited. If the code still reads active, a zero-timeout wait on
            // the handle decides, because a process can also exit with that same code value.
            get
            {

                if (!hasExited)
                {
                    IntPtr handle = IntPtr.Zero;
                    try
                    {
                        handle = NativeMethods.OpenProcess(NativeMethods.ProcessAccessFlags.QueryLimitedInformation, false, id);

                        if (handle == IntPtr.Zero)
                        {
                            try
                            {
                                hasExited = true;
                            }
                            catch (Exception) { } // access denied or not running
                        }
                        else
                        {
                            if (handle == IntPtr.Zero)
                                hasExited = true;
                            else
                            {
                                uint exitCode;
                                // 259 = STILL_ACTIVE
                                if (NativeMethods.GetExitCodeProcess(handle, out exitCode) && exitCode != 259u)
                                    hasExited = true;
                                else
                                {
                                    if (!signaled)
                                    {
                                        using (var wh = new ProcessWaitHandle(handle))
                                        {
                                            signaled = wh.WaitOne(0, false);
                                        }
                                    }

                                    if (signaled)
                                    {
                                        // The Win32Exception propagates to the caller;
                                        // cpuTimer_Elapsed catches it per process, and the finally
                                        // below still closes the handle.
                                        if (!NativeMethods.GetExitCodeProcess(handle, out exitCode))
                                            throw new Win32Exception();
                                        hasExited = true;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Runs on every path out of the block, including the one where OpenProcess
                        // returned a zero handle.
                        NativeMethods.CloseHandle(handle);
                    }
                }

                return hasExited;

            }
        }
    }

    /// <summary>
    /// Helper class for process RAM Data storage and usage calculation.
    /// </summary>
    public class ProcessRAMData : SimpleProcess
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ProcessRAMData));

        /// <summary>
        /// Running sum of working-set sizes in bytes across all successful samples, not the latest
        /// reading.
        /// </summary>
        private double usage = 0;
        /// <summary>
        /// Count of successful samples, used as the divisor in AvgUsage.
        /// </summary>
        private int checks = 0;

        public double Usage { get { return this.usage; } set { this.usage = value; } } 
        public int Checks { get { return this.checks; } set { this.checks = value; } } 

        /// <summary>
        /// Mean bytes per sample, rounded to one decimal: a usage of 300 over 3 checks gives 100.0.
        /// With zero checks the sum itself is returned, which is 0 unless Usage was set directly.
        /// </summary>
        public double AvgUsage
        {
            get 
            { 
                if(this.checks != 0) 
                    return Math.Round((usage/checks),1); 
                else 
                    return Math.Round((usage/1.0),1); 
            }
        }

        public ProcessRAMData(int id, string name) : base(id,name)
        {
            // The constructor takes the first sample, so a new instance already holds one check if
            // the query succeeded.
            this.Update();
        }

        /// <summary>
        /// Each call adds one working-set reading and increments the check count. If the process
        /// has exited, the handle cannot be opened or the memory query fails, usage and checks stay
        /// unchanged.
        /// </summary>
        public void Update()
        {

            IntPtr handle = IntPtr.Zero;

            try
            {
                if (!this.HasExited)
                {

                    handle = NativeMethods.OpenProcess(NativeMethods.ProcessAccessFlags.QueryLimitedInformation, false, this.ID);

                    if (handle != IntPtr.Zero)
                    {
                        NativeMethods.PROCESS_MEMORY_COUNTERS counters = new NativeMethods.PROCESS_MEMORY_COUNTERS();
                        // cb must hold the structure size before the call.
                        counters.cb = Marshal.SizeOf(typeof(NativeMethods.PROCESS_MEMORY_COUNTERS));

                        if (NativeMethods.GetProcessMemoryInfo(handle, out counters, counters.cb))
                        {
                            try { this.usage = this.usage + ((IntPtr)counters.WorkingSetSize).ToInt64(); }
                            catch (Exception) { this.usage = this.usage + ((IntPtr)counters.WorkingSetSize).ToInt32(); }
                            this.checks = this.checks + 1;
                        }
                        else
                        {
                            int error = Marshal.GetLastWin32Error();
                        }
                    }
                    else
                    {
                        int error = Marshal.GetLastWin32Error();
                    }
                }
            }
            finally
            {
                // The handle may be zero here when it was never opened; any exception from closing
                // it is swallowed.
                try { NativeMethods.CloseHandle(handle); }
                catch (Exception) { }
            }
        }
    }

}
