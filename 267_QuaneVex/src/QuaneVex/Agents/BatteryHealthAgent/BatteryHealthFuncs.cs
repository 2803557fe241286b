using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.BatteryHealthAgent
{
    /// <summary>
    /// Battery wear as the PC agent reads it: one "batInfo" row per battery with "battID" and
    /// "battLife" (full charge capacity in % of the design capacity). No battery, a battery
    /// without capacity data, or no Windows gives no "batInfo" row, which the caller skips.
    /// </summary>
    public class BatteryHealthFuncs
    {
        /// <summary>
        /// A battery whose life is below minLife % gives an Error row and an Error result.
        /// WMI failures are left to the caller.
        /// </summary>
        public Result getBatteryHealth(int minLife, Result result)
        {
            StringBuilder buf = new StringBuilder("Battery Health Overview").AppendLine();
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                result.Message = buf.AppendLine("--No battery information on this platform").ToString();
                return result;
            }
            List<double> wmiDesign = readAll("root\\WMI", "SELECT DesignedCapacity FROM BatteryStaticData", "DesignedCapacity");
            List<double> wmiFull = readAll("root\\WMI", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", "FullChargedCapacity");
            int index = 0;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT DeviceID, Name, DesignCapacity, FullChargeCapacity FROM Win32_Battery"))
            {
                foreach (ManagementObject bat in searcher.Get())
                {
                    double design = toDouble(bat["DesignCapacity"]), full = toDouble(bat["FullChargeCapacity"]);
                    if ((design <= 0 || full <= 0) && index < wmiDesign.Count && index < wmiFull.Count)
                    {
                        design = wmiDesign[index];
                        full = wmiFull[index];
                    }
                    index++;
                    string id = Convert.ToString(bat["DeviceID"] ?? bat["Name"] ?? index);
                    if (design <= 0 || full <= 0)
                    {
                        buf.AppendLine("--INFO: Battery ( " + id + " ) reports no capacity");
                        continue;
                    }
                    double life = Math.Round(Math.Min(100, full * 100 / design), 1);
                    ResultValue row = new ResultValue(life < minLife ? ResultState.ERROR : ResultState.OK);
                    if (life < minLife)
                    {
                        result.State = ResultState.ERROR;
                    }
                    buf.AppendLine("--" + (life < minLife ? "ERROR" : "OK") + ": Battery ( " + id + " ) Life is " + life + " %");
                    result.addValue("batInfo", row.addValue("battID", id).addValue("battLife", life));
                }
            }
            result.Message = buf.ToString();
            return result;
        }

        private static List<double> readAll(string scope, string query, string property)
        {
            List<double> values = new List<double>();
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        values.Add(toDouble(obj[property]));
                    }
                }
            }
            catch (ManagementException)
            {
                // root\WMI has no battery classes on machines without an ACPI battery.
            }
            return values;
        }

        private static double toDouble(object value)
        {
            return value == null ? 0 : Convert.ToDouble(value);
        }
    }
}
