using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;
using OpenHardwareMonitor.Hardware;
using QuaneVex.Agent.Common.Temperature;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.CPUTempAgent
{
    /// <summary>
    /// CPU temperatures from the shared HardwareMonitor: one "cpuTemps" row whose "items" is the
    /// list of sensors with "name" and "value" in °C. Without readable CPU sensors (or off Windows)
    /// no "cpuTemps" row is added; the first two empty reads on Windows (the PC check reads twice,
    /// 20 s apart) report INIT, as the sensors may still be warming up.
    /// </summary>
    public class CPUTempFunctions
    {
        private readonly HardwareMonitor monitor = HardwareMonitor.Instance;
        private int emptyReads;

        /// <summary>
        /// A sensor above maxTemp °C makes its item, the row and the result Error.
        /// </summary>
        public Result getCPUTemperatureStatus(int maxTemp, Result result)
        {
            StringBuilder buf = new StringBuilder("CPU Temperature Overview").AppendLine();
            List<ISensor> sensors = new List<ISensor>();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && (monitor.IsInitalized || monitor.initHardwareSensors()))
            {
                // The mainboard chip (SuperIO) reports the CPU readings, e.g. "CPU Core".
                sensors = monitor.getMainboardTemperatures().Where(s => s.Name.IndexOf("CPU", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            if (sensors.Count == 0)
            {
                result.State = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && emptyReads++ < 2 ? ResultState.INIT : ResultState.ERROR;
                result.Message = buf.AppendLine("--No CPU temperatures available").ToString();
                return result;
            }
            emptyReads = 0;
            ResultValue row = new ResultValue(ResultState.OK);
            JArray items = new JArray();
            foreach (ISensor s in sensors)
            {
                double value = Math.Round((double)s.Value.Value, 1);
                ResultValue item = new ResultValue(value > maxTemp ? ResultState.ERROR : ResultState.OK);
                if (value > maxTemp)
                {
                    row.State = result.State = ResultState.ERROR;
                }
                buf.AppendLine("--" + (value > maxTemp ? "ERROR" : "OK") + ": " + s.Name + " is " + value + " C");
                items.Add(item.addValue("name", s.Name).addValue("value", value).toJson());
            }
            result.addValue("cpuTemps", row.addValue("items", items));
            result.Message = buf.ToString();
            return result;
        }
    }
}
