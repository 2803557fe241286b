/*
 * Agent entry point. execute reads the ignore flags, an optional serial and a warranty threshold
 * from the parameters, passes them with a per-agent SensorDB to TerraServerFuncs, and adds a
 * summary value that mirrors the final state. getConfigurations offers one health configuration,
 * and only on server operating systems whose manufacturer or model matches the vendor strings.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.TerraServerStatusAgent
{
    [AgentAttribute("TerraServerStatusAgent", "29855AC3-C076-4293-B9BE-8313281E28F4", true
         , Version = "1.0.0.367"
         , Author = "Alex Example"
         , CreateDate = "11.09.2014"
         , Category = "Operating System"
    )]
    public class TerraServerStatusAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraServerStatusAgent));
        /// <summary>
        /// One helper per agent instance, so its held lookup and last serial persist between
        /// execute calls.
        /// </summary>
        TerraServerFuncs funcs = new TerraServerFuncs();

        /// <summary>
        /// executes the server health agent
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            try
            {
                // The database is keyed by type name and Guid, so the 72-hour verification cache
                // is separate for each agent instance.
                SensorDB DB = new SensorDB(this.GetType().Name, this.Guid);
                // Boolean.Parse throws on a missing or non-boolean flag, which jumps to the outer
                // catch and reports Critical.
                bool ignoreChassis = Boolean.Parse(this.Parameter["ignoreChassisStatus"]);
                bool ignorePower = Boolean.Parse(this.Parameter["ignorePowerStatus"]);
                bool ignoreTemp = Boolean.Parse(this.Parameter["ignoreTemperatureStatus"]);
                bool ignoreProc = Boolean.Parse(this.Parameter["ignoreProcessorStatus"]);
                bool ignoreMem = Boolean.Parse(this.Parameter["ignoreMemoryStatus"]);
                string serial =  string.Empty;
                try
                {
                    if (!this.isParameterEmpty("serial"))
                    {
                        serial = this.Parameter["serial"];
                    }
                }
                catch (Exception ex)
                {

                }
                // The default threshold is 30 days. If TryParse fails it sets warrDate to 0, so an
                // unparsable value means a threshold of 0; -1 disables the comparison.
                int warrDate = 30;
                try
                {
                    if (!this.isParameterEmpty("warrantyDate"))
                    {
                        int.TryParse(this.Parameter["warrantyDate"],out warrDate);
                    }
                }
                catch (Exception ex)
                {

                }

                result = funcs.getTerraServerInformation(ignoreTemp, ignoreChassis, ignoreMem, ignorePower, ignoreProc,serial,warrDate, this.ContainerLink, DB, result);
            }
            catch (Exception e)
            {
                log4.Error("TerraServerStatus,execute", e);
                result.Message = "No Terra Status information available";
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }
            //Summary
            ResultValue summary = new ResultValue(result.State);
            // The summary is added after every path, including failures, so it always carries the
            // final state.
            result.addValue("summary", summary);
            return result;
        }
        /// <summary>
        /// returns the configurations offered for this system
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try
            {
                // Detection, matching and the server check run before any configuration is
                // offered; any exception returns an empty list.
                String[] manDet = SystemInfo.detectSystemManufacturer();
                if (manDet.Length > 1)
                {
                    String manufactur = manDet[0];
                    // Manufacturer comes from index 0, model from index 1.
                    String model = manDet[1];
                    if (manufactur.ToLower().Contains("wortmann") || model.ToLower().Contains("terra"))
                    {
                        if (OsInformation.Instance.IsServer)
                        {
                            AgentConfiguration server = new AgentConfiguration(this.AgentType, "Terra Server Health via SNMP", 15);
                            configs.Add(server);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return configs;
        }
    }
}
