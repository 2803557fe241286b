/*
 * Measures the average CPU share of one process from successive readings of its kernel and user
 * time. The constructor records a baseline of the process times and the wall clock. Each Update
 * call reads the times again, turns their growth since the baseline into a percentage of the
 * elapsed wall time across all processors, adds accepted samples to a running sum and moves the
 * baseline forward. AvgUsage divides that sum by the number of accepted samples.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using log4net;

namespace QuaneVex.Agents.Helpers.Windows.ProcessInfo
{
    public class ProcessCPUData : SimpleProcess
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProcessCPUData));

        private System.Runtime.InteropServices.ComTypes.FILETIME OldKernelTime;
        private System.Runtime.InteropServices.ComTypes.FILETIME OldUserTime;
        private DateTime ftOldTime;
        private int ticks;
        public int Ticks
        {
            get { return ticks; }
            set { ticks = value; }
        }


        /// <summary>
        /// Sum of all accepted percentages; only Update adds to it, and ticks counts the additions.
        /// </summary>
        private double currentUsage;

        public double AvgUsage
        {
            get
            {
                
                // With no samples the sum is returned unchanged, which is zero unless Ticks was
                // reset through its setter.
                if (ticks != 0)
                {
                    return currentUsage / ticks;
                }
                else
                {
                    return currentUsage / 1;
                }
           
            }

        }

       

        public ProcessCPUData(int id, string name) : base(id, name)
        {
            System.Runtime.InteropServices.ComTypes.FILETIME fCreation, fExit;
            IntPtr handle = IntPtr.Zero;

                try
                {
                    if (!this.HasExited)
                    {
                        handle = NativeMethods.OpenProcess(NativeMethods.ProcessAccessFlags.QueryLimitedInformation, false, ID);
                        if (handle != IntPtr.Zero)
                        {
                            NativeMethods.GetProcessTimes(handle, out fCreation, out fExit, out OldUserTime, out OldKernelTime);
                        }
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
           
            // Returns when no clock tick has passed since the baseline, because there would be no
            // interval to divide by.
            if (DateTime.Now.Ticks == ftOldTime.Ticks) { return; }
            System.Runtime.InteropServices.ComTypes.FILETIME fCreation, fExit, fKernel, fUser;
            IntPtr handle = IntPtr.Zero;

            try
            {
                if (!this.HasExited)
                {
                    handle = NativeMethods.OpenProcess(NativeMethods.ProcessAccessFlags.QueryLimitedInformation, false, ID);

                    if (handle != IntPtr.Zero)
                    {
                        if (!NativeMethods.GetProcessTimes(handle, out fCreation, out fExit, out fKernel, out fUser))
                        {    
                            return;
                        }
                        Int64 systemKernelDiff = 0;
                        UInt32 timeDiff = 0;

                        Int64 systemKernel = FileTimeToMs(fKernel) - FileTimeToMs(OldKernelTime);
                        systemKernelDiff = systemKernel;

                        
                        Int64 systemUser = FileTimeToMs(fUser) - FileTimeToMs(OldUserTime);

                        systemKernelDiff += systemUser;

                        TimeSpan systemTime = DateTime.Now - ftOldTime;
                        // Truncated to whole milliseconds; an interval under 1 ms gives 0, and
                        // that sample is skipped.
                        timeDiff = (UInt32)systemTime.TotalMilliseconds;
                        if (timeDiff == 0)
                        {
                            return;
                        }

                        // The first division is an integer division: 500 ms of combined kernel and
                        // user time over a 1000 ms interval gives 500*100/1000 = 50, and on 4
                        // processors 50/4 = 12.5 percent.
                        double usage = (double)(systemKernelDiff * 100 / timeDiff) / SystemInfo.ProcessorCount;
                        // Samples outside 0 to 100 are not counted, but the baseline below still
                        // moves forward so the next interval starts fresh.
                        if (usage <= 100 && usage >= 0)
                        {
                            ticks++;
                            currentUsage += usage;
                        }
                        OldKernelTime = fKernel;
                        OldUserTime = fUser;
                        ftOldTime = DateTime.Now;
                    }
                }
            }
            finally
            {
                // Runs on every path, including the early returns inside the try block.
                NativeMethods.CloseHandle(handle);
            }
        }

        internal int File2SysTime(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        {
            NativeMethods.SYSTEMTIME systemTime;

            if (NativeMethods.FileTimeToSystemTime(ref fileTime, out systemTime))
            {
                // Keeps only the seconds and milliseconds of the converted time, so results range
                // from 0 to 59999; -1 signals a failed conversion.
                return ((systemTime.wSecond * 1000) + systemTime.wMilliseconds);
            }
            else
            {
                return -1;
            }
        }

        private static long FileTimeToMs(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        {
            // FILETIME counts 100-nanosecond units. Casting each half through uint keeps the low
            // half from sign-extending, and dividing by 10000 gives milliseconds; for example, a
            // low half of 50,000,000 with a zero high half is 5000 ms.
            long value = ((long)(uint)fileTime.dwHighDateTime << 32) | (uint)fileTime.dwLowDateTime;
            return value / 10000;
        }
    }
}
