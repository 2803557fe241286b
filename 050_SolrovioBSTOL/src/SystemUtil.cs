/*
 * Reads total and free physical memory, in kilobytes, from the first CIM_OperatingSystem instance
 * WMI returns. Each method returns as soon as it has read that first row.
 */
using System;
using System.Management;

namespace Solrovio.BSTOL
{
    public static class SystemUtil
    {
        public static long GetTotalSystemMemoryKB()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM CIM_OperatingSystem")) {
                foreach (var queryObj in searcher.Get()) {
                    var totalMemorySizeKB = queryObj.GetPropertyValue("TotalVisibleMemorySize");
                    return Convert.ToInt64(totalMemorySizeKB);
                }
            }

            // Reached only when the query yields no rows; callers then get -1 instead of a size.
            return -1;
        }

        public static long GetFreeSystemMemoryKB()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM CIM_OperatingSystem")) {
                foreach (var queryObj in searcher.Get()) {
                    var freeMemKb = queryObj.GetPropertyValue("FreePhysicalMemory");
                    return Convert.ToInt64(freeMemKb);
                }
            }

            return -1;
        }
    }
}
