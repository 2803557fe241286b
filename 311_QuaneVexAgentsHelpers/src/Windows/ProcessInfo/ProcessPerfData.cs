/*
 * Tracks the CPU share and working set of one process as rolling windows of at most 60 samples
 * each. The constructor stores the CPU-time baseline and the first working-set sample. Each Update
 * appends a CPU percentage, computed from the growth of kernel and user time since the last call,
 * and another working-set sample. AvgCpuUsage and AvgRamUsage average whatever the windows hold,
 * rounded to one decimal. With ProcessManager's default 5000 ms interval, a full window covers
 * about five minutes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using log4net;

namespace QuaneVex.Agents.Helpers.Windows.ProcessInfo
{
    public class ProcessPerfData : SimpleProcess
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProcessPerfData));

        private System.Runtime.InteropServices.ComTypes.FILETIME OldKernelTime;
        private System.Runtime.InteropServices.ComTypes.FILETIME OldUserTime;
        private DateTime ftOldTime;

        /// <summary>
        /// Sums the window and divides by cpuChecks, which equals the window size; for example,
        /// samples of 10, 20 and 30 give 20.0, and an empty window gives 0.
        /// </summary>
        public double AvgCpuUsage
        {
            get
            {
                double temp = 0;
                foreach (double val in cpuUsage)
                {
                    temp += val;
                }

                if (cpuChecks != 0)
                {
                    return Math.Round(temp / cpuChecks, 1);
                }
                else
                {
                    return Math.Round(temp / 1d, 1);
                }
            }

        }

        /// <summary>
        /// Uses the same averaging over working-set samples in bytes; for example, 100 and 300 give
        /// 200.0.
        /// </summary>
        public double AvgRamUsage
        {
            get
            {
                double temp = 0;
                foreach (double val in ramUsage)
                {
                    temp += val;
                }

                if (ramChecks != 0)
                {
                    return Math.Round(temp / ramChecks, 1);
                }
                else
                {
                    return Math.Round(temp / 1d, 1);
                }
            }

        }

        /// <summary>
        /// Oldest sample first; once 60 entries exist, each new sample evicts the first one.
        /// </summary>
        private LinkedList<double> ramUsage = new LinkedList<double>();
        private LinkedList<double> cpuUsage = new LinkedList<double>();

        /// <summary>
        /// Sample counts, capped at 60 so that they stay equal to the list lengths.
        /// </summary>
        private int ramChecks = 0;
        private int cpuChecks = 0;

        public ProcessPerfData(int id, string name) : base(id, name)
        {
            System.Runtime.InteropServices.ComTypes.FILETIME fCreation, fExit;
            IntPtr handle = IntPtr.Zero;
                NativeMethods.PROCESS_MEMORY_COUNTERS pmc = new NativeMethods.PROCESS_MEMORY_COUNTERS();
    
                try
                {
                    if (!this.HasExited)
                    {
                        handle = NativeMethods.OpenProcess(NativeMethods.ProcessAccessFlags.QueryLimitedInformation, false, ID);
                        if (handle != IntPtr.Zero)
                        {
                            NativeMethods.GetProcessTimes(handle, out fCreation, out fExit, out OldUserTime, out OldKernelTime);
                            // cb must hold the structure size before GetProcessMemoryInfo is
                            // called.
                            pmc.cb = Marshal.SizeOf(typeof(NativeMethods.PROCESS_MEMORY_COUNTERS)); 
                            if(NativeMethods.GetProcessMemoryInfo(handle, out pmc, pmc.cb)) 
                            {
                                // The list is new here, so this branch is never taken and
                                // ramChecks becomes 1; the check mirrors the one in Update.
                                if (ramUsage.Count == 60)
                                {
                                    ramUsage.RemoveFirst();
                                    ramChecks = 60;
                                }
                                else
                                {
                                    ramChecks++;
                                }
                                try
                                {
                                    ramUsage.AddLast((double)(pmc.WorkingSetSize).ToInt64());
                                }
                                catch (Exception)
                                {
                                    ramUsage.AddLast((double)(pmc.WorkingSetSize).ToInt32());
                                }
    
                            }
                        }
                        // Set even when the handle could not be opened, so the first Update
                        // measures from construction time.
                        ftOldTime = DateTime.Now;
                    }
                }
                finally
                {
                    NativeMethods.CloseHandle(handle);
                }
        }

        public void Update()
        {
           
            // Returns when no clock tick has passed, which avoids a zero interval.
            if (DateTime.Now.Ticks == ftOldTime.Ticks) { return; }
            System.Runtime.InteropServices.ComTypes.FILETIME fCreation, fExit, fKernel, fUser;
            IntPtr handle = IntPtr.Zero;
            NativeMethods.PROCESS_MEMORY_COUNTERS pmc = new NativeMethods.PROCESS_MEMORY_COUNTERS();

            try
            {
                if (!this.HasExited)
                {
                    handle = NativeMethods.OpenProcess(NativeMethods.ProcessAccessFlags.QueryLimitedInformation, false, ID);

                    if (handle != IntPtr.Zero)
                    {
                        if (NativeMethods.GetProcessTimes(handle, out fCreation, out fExit, out fKernel, out fUser))
                        {
                            Int64 systemKernelDiff = 0;
                            UInt32 timeDiff = 0;

                            // File2SysTime keeps only hours, minutes, seconds and milliseconds, so
                            // each difference covers under a day and can go negative when the hours
                            // field wraps.
                            Int64 systemKernel = File2SysTime(fKernel) - File2SysTime(OldKernelTime);
                            systemKernelDiff = systemKernel;

                            Int64 systemUser = File2SysTime(fUser) - File2SysTime(OldUserTime);

                            systemKernelDiff += systemUser;

                            TimeSpan systemTime = DateTime.Now - ftOldTime;
                            // Truncated to whole milliseconds; an interval under 1 ms gives 0, and
                            // the return skips both the CPU and the RAM sample while keeping the
                            // old baselines.
                            timeDiff = (UInt32)systemTime.TotalMilliseconds;
                            if (timeDiff == 0)
                            {
                                return;
                            }
                                
                            // The first division is an integer division: 300 ms of kernel plus 200
                            // ms of user time over a 1000 ms interval gives 500*100/1000 = 50, and
                            // on 2 processors 50/2 = 25 percent.
                            double usage = (double)(systemKernelDiff * 100 / timeDiff) / SystemInfo.ProcessorCount;
                            // Samples outside 0 to 100, such as negative ones after the hours
                            // field wraps, are dropped, but the baselines below still move
                            // forward.
                            if (usage <= 100 && usage >= 0)
                            {
                                if (cpuUsage.Count == 60)
                                {
                                    cpuUsage.RemoveFirst();
                                    cpuChecks = 60;
                                }
                                else
                                {
                                    cpuChecks++;
                                }
                                cpuUsage.AddLast(usage);
                            }
                            OldKernelTime = fKernel;
                            OldUserTime = fUser;
                        }

                        // Memory is sampled even when GetProcessTimes fails, as long as the handle
                        // opened.
                        pmc.cb = Marshal.SizeOf(typeof(NativeMethods.PROCESS_MEMORY_COUNTERS)); 
                        if (NativeMethods.GetProcessMemoryInfo(handle, out pmc, pmc.cb))
                        {
                            if (ramUsage.Count == 60)
                            {
                                ramUsage.RemoveFirst();
                                ramChecks = 60;
                            }
                            else
                            {
                                ramChecks++;
                            }
                            try
                            {
                                ramUsage.AddLast((double)(pmc.WorkingSetSize).ToInt64());
                            }
                            catch (Exception)
                            {
                                ramUsage.AddLast((double)(pmc.WorkingSetSize).ToInt32());
                            }
                        }
                    }
                    // The wall-clock baseline moves whenever the process has not exited, even if
                    // no handle was opened.
                    ftOldTime = DateTime.Now;
                }
            }
            finally
            {
                // Runs on every path, including the early return for a zero interval.
                NativeMethods.CloseHandle(handle);
            }
        }

        /// <summary>
        /// Returns the hours, minutes, seconds and milliseconds of the converted time in
        /// milliseconds, or -1 when conversion fails; e.g. 12 s 345 ms gives 12345.
        /// </summary>
        internal int File2SysTime(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        {
            NativeMethods.SYSTEMTIME systemTime;

            if (NativeMethods.FileTimeToSystemTime(ref fileTime, out systemTime))
            {
                return ((systemTime.wHour * 3600000) + (systemTime.wMinute * 60000) + (systemTime.wSecond * 1000) + systemTime.wMilliseconds);
            }
            else
            {
                return -1;
            }
        }
    }
}
