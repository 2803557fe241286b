/*
 * Collects host facts: free and total physical memory, per-processor time counters, manufacturer,
 * model and BIOS serial, processor count, a guess whether the machine is virtual, and uptime.
 * Every method is static and independent, querying either native APIs or WMI. Several of them
 * swallow failures and return defaults instead of throwing, such as an unfilled RAMData, null
 * slots, false or TimeSpan.MinValue.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using QuaneVex.Agents.Helpers.Windows.Server;
using System.Linq;

namespace QuaneVex.Agents.Helpers.Windows
{
    public class SystemInfo
    {

        [DllImport("kernel32", EntryPoint = "GetTickCount64")]
        internal static extern UInt64 GetTickCount64();

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SystemInfo));

        /// <summary>
        /// Return RAM Data for the current windows system.
        /// </summary>
        /// <returns></returns>
        public static RAMData getCurrentRamUsageInfo()
        {
            // Keeps its default field values if GlobalMemoryStatusEx fails.
            RAMData ram = new RAMData();

            NativeMethods.MemoryStatusEx memStatus = new NativeMethods.MemoryStatusEx();
            // The length must be set before the call.
            memStatus.Length = (System.UInt32)Marshal.SizeOf(typeof(NativeMethods.MemoryStatusEx));
            if (NativeMethods.GlobalMemoryStatusEx(ref memStatus))
            {
                ram.AvailablePhysicalMemory = memStatus.AvailablePhysicalMemory;
                ram.TotalPhysicalMemory = memStatus.TotalPhysicalMemory;
            }
            return ram;
        }

        /// <summary>
        /// Return processor usage data
        /// </summary>
        /// <param name="idle"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public static bool GetTimes(out long[] idle, out long[] total)
        {
             // Start with room for 64 cpu's
             NativeMethods.SystemProcessorPerformanceInformation[] data = new NativeMethods.SystemProcessorPerformanceInformation[64];

             int size = Marshal.SizeOf(typeof(NativeMethods.SystemProcessorPerformanceInformation));
             idle = null;
             total = null;
             IntPtr retLen;

             // The buffer holds at most 64 entries. A non-zero status returns false and leaves
             // both out arrays null.
             if (NativeMethods.NtQuerySystemInformation(NativeMethods.SystemInformationClass.SystemProcessorPerformanceInformation,
                        data, data.Length * size, out retLen) != 0)
             {
                 return false;
             }
            
            // retLen is the number of bytes actually written, so dividing by the entry size gives
            // the processor count; if size were 48, a retLen of 192 would yield arrays of length
            // 4.
            idle = new long[(int)retLen / size];
            total = new long[(int)retLen / size];
            for (int i = 0; i < idle.Length; i++)
            {
                idle[i] = data[i].IdleTime;
                // Both figures are cumulative counters, so a usage value needs the difference
                // between two calls.
                total[i] = data[i].KernelTime + data[i].UserTime;
            }

            return true;
        }

        /// <summary>
        /// Returns an array with the manufacturer on the first spot, the model on the 
        /// second and the serial number on the last.
        /// </summary>
        /// <returns></returns>
        public static string[] detectSystemManufacturer()
        {
            // Slots stay null when a query fails or returns nothing, and with several instances
            // the last one wins.
            string[] result = new string[3];
            try
            {
                QuaneVex.Agent.Common.WMI.WMI wmi = new QuaneVex.Agent.Common.WMI.WMI("cimv2");
                using (ManagementObjectCollection moc = wmi.query("select * from Win32_ComputerSystem"))
                {
                    foreach (ManagementObject mo in moc)
                    {
                        result[0] = mo["Manufacturer"].ToString();
                        result[1] = mo["Model"].ToString();
                        mo.Dispose();
                    }
                }

                using (ManagementObjectCollection moc = wmi.query("select * from Win32_Bios"))
                {
                    foreach (ManagementObject mo in moc)
                    {
                        try
                        {
                            // A missing serial is skipped on its own, so the manufacturer and
                            // model slots are still returned.
                            result[2] = mo["SerialNumber"].ToString();
                        }
                        catch (Exception) { }
                        mo.Dispose();
                    }
                }
                wmi = null;
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// This gets the true processor count even when Hyperthreading is on.
        /// </summary>
        public static int ProcessorCount
        {
            get
            {
                NativeMethods.SYSTEM_INFO sysinfo = new NativeMethods.SYSTEM_INFO(); ;
                // GetNativeSystemInfo reports the machine's native view even when this process
                // runs as 32-bit under WOW64.
                NativeMethods.GetNativeSystemInfo(ref sysinfo);
                return (int)sysinfo.dwNumberOfProcessors;
            }
        }

        /// <summary>
        /// Try to detect if the current system is a virtual system or not.
        /// </summary>
        /// <returns>true if this is a vm</returns>
        public static bool isVM()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DisplayConfiguration");
                ManagementObjectCollection collection = searcher.Get();
                string displayDefaultDescription = string.Empty;
                // Only the Description of the last display configuration instance survives the
                // loop. The check is a substring match on three virtualisation names, so any other
                // description, or an empty one, gives false.
                foreach (ManagementObject mo in collection)
                {
                    foreach (PropertyData property in mo.Properties)
                    {
                        if (property.Name == "Description")
                        {
                            displayDefaultDescription = property.Value.ToString();
                        }
                    }
                }
                if (displayDefaultDescription.Contains("Hyper-V") || displayDefaultDescription.Contains("VMware") || displayDefaultDescription.Contains("Microsoft Virtual Machine"))
                {
                    log.Debug(displayDefaultDescription + ", seems to be a VM");
                    return true;
                }
                else
                {
                    log.Debug(displayDefaultDescription + ", seems NOT to be a VM");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // A WMI failure is reported as not a VM.
                log.Error("WMI access to display configuration not available, not sure if vm or not ", ex);
                return false;
            }
        }

        public static TimeSpan getUptime(bool includeHibernate)
        {
            // MinValue is returned when anything below throws, which lets callers tell a failure
            // from a real uptime.
            TimeSpan uptime = TimeSpan.MinValue;
            try
            {
                // Milliseconds since boot; this count also runs on through sleep and hibernation.
                ulong uptimeInMilliseconds = GetTickCount64();

                // With includeHibernate, the time since the latest wake-up event replaces the tick
                // count when it is shorter. For example, a machine booted 10 hours ago and woken 2
                // hours ago reports 2 hours.
                if (includeHibernate)
                {
                    // get last system wakeup
                    EventLog.EventData wakeUp = QuaneVex.Agents.Helpers.EventLog.EventLog.getSingleEvent(
                        "System", "Microsoft-Windows-Power-Troubleshooter", 1, true);
                    // With no wake-up event found, the tick count is used unchanged.
                    if (wakeUp != null)
                    {
                        ulong tmpUptime = (ulong)(DateTime.Now - wakeUp.EventWritten).TotalMilliseconds;
                        if (tmpUptime < uptimeInMilliseconds)
                            uptimeInMilliseconds = tmpUptime;
                    }
                }

                uptime = TimeSpan.FromMilliseconds(uptimeInMilliseconds);
                
            }
            catch (Exception ex)
            {
                log.Debug("Error getting uptime of the system", ex);
            }
            return uptime;
        }
    }
}
