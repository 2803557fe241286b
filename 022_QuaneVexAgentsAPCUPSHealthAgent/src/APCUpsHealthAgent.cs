using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers;

namespace QuaneVex.Agents.APCUPSHealthAgent
{
    /// <summary>
    /// Agent class for snmp apc ups health checks
    /// </summary>
    [Agent("APCUPSHealthAgent", "F2C1DC9F-0666-4e40-A300-D68652C76E3E", true, Author = "John Doe", Version = "1.0.511.0", CreateDate = "10.05.2010", Category = "Network")]
    public class APCUPSHealthAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        // Get a logger
        private static readonly ILog log4 = LogManager.GetLogger(typeof(APCUPSHealthAgent));

        // apc helper 
        private APCUpsFuncs funcs = new APCUpsFuncs();

        /// <summary>
        /// Executes the APC UPS Check function to the given ip
        /// </summary>
        public override Result execute()
        {
            // The result starts under the name "main" with code 101; when a required setting is
            // missing it is returned right away with only CONFIG_ERROR set and no summary value.
            Result res = new Result("main", 101, Guid);

            if (no_arguments())
            {
                res.State = DataTypes.Agents.ResultState.CONFIG_ERROR;
                return res;
            }

            try
            {
                // Variable initialization
                bool igOnSelftest = true;
                // Read before any defaults are applied; no_arguments has already confirmed that
                // "ip" is present.
                string strIP = Parameter["ip"];
                string strCom = "public";
                // A value of -1 marks a limit as unset, and a setting that fails to parse also
                // keeps this value, because each parse below swallows its own exception.
                int iTempThresh = -1;
                int iUdpPort = 161;
                int iMaxLoad = -1;
                int iMinLoad = -1;
                int iMinCapa = -1;
                bool alertEnv = false;
                int maxSelfTestTempD = -1;
                string BatteryReplacetDate = string.Empty;
                // This limit defaults to 0 instead of -1, unlike the other limits.
                int minRemBatteryRuntime = 0;

                // Ignore UPS while on selftest
                if (!isParameterEmpty("ignoreSelftest")) { Boolean.TryParse(Parameter["ignoreSelftest"], out igOnSelftest); }

                // SNMP V1 Community
                try { if (!isParameterEmpty("community")) { strCom = Parameter["community"]; } }
                catch (Exception) { }

                // Threshold for the Temperature Threshold
                try { if (!isParameterEmpty("tempThresh")) { iTempThresh = Int32.Parse(Parameter["tempThresh"]); } }
                catch (Exception) { }

                // UDP Port for the SNPM Get
                try { if (!isParameterEmpty("port")) { iUdpPort = Int32.Parse(Parameter["port"]); } }
                catch (Exception) { }

                // UPS Max Load usage
                try { if (!isParameterEmpty("maxLoad")) { iMaxLoad = Int32.Parse(Parameter["maxLoad"]); } }
                catch (Exception) { }

                // UPS Min Load percentage 
                try { if (!isParameterEmpty("minLoad")) { iMinLoad = Int32.Parse(Parameter["minLoad"]); } }
                catch (Exception) { }

                // Minimum load capacity % of the UPS
                try { if (!isParameterEmpty("minCapacity")) { iMinCapa = Int32.Parse(Parameter["minCapacity"]); } }
                catch (Exception) { }

                // Minimum remaining battery runtime
                try { if (!isParameterEmpty("minRemBatteryRuntime")) { minRemBatteryRuntime = Int32.Parse(Parameter["minRemBatteryRuntime"]); } }
                catch (Exception) { }

                // Maximum days since the last self test
                try { if (!isParameterEmpty("maxSelfTestDateDays")) { maxSelfTestTempD = Int32.Parse(Parameter["maxSelfTestDateDays"]); } }
                catch (Exception) { }

                // Alert environmental (Dry contact IO-devices)
                if (!isParameterEmpty("alertEnvironmental")) { Boolean.TryParse(Parameter["alertEnvironmental"], out alertEnv); }

                // Get the date, when the last replacement was done
                try { if (!isParameterEmpty("battReplDate")) { BatteryReplacetDate = Parameter["battReplDate"] ; } }
                catch (Exception) { }

                // The same Result object is passed in, and the one it returns replaces it, so any
                // state set before this call is carried through only if the helper keeps it.
                res = funcs.getAPCHealthInformation(strIP, strCom, igOnSelftest, iTempThresh, iMaxLoad, iMinCapa, minRemBatteryRuntime, iUdpPort, alertEnv, maxSelfTestTempD, BatteryReplacetDate, iMinLoad,res);
            }
            catch (Exception e)
            {
                // Only exceptions from outside the per-setting try blocks reach this point, mainly
                // the health query itself.
                log4.Error("APCHealth  init", e);
                res.State = DataTypes.Agents.ResultState.ERROR;
                res.Message = "Could not init APC UPS health check";
                res.addValue("unknownInitErr", new ResultValue(DataTypes.Agents.ResultState.ERROR));
            }

            // Added on both the success path and the error path, so the summary always matches the
            // final state.
            res.addValue("summary", new ResultValue(res.State));
            log4.Debug("APC UPS Health Raw: " + res.ToString());
            return res;
        }

        public override string getList(string information)
        {
            // List has no usage in this agent
            throw new NotImplementedException();
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            // Returns the configurations found
            List<QuaneVex.Agent.AgentConfiguration> configs = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                // For every discovery result with a APC product in it, create a config 
                foreach (KeyValuePair<string, QuaneVex.Agents.Helpers.SNMPDiscover.DiscoverInfo> diResul in QuaneVex.Agents.Helpers.SNMPDiscover.SNMPDiscover.getDiscoverResults())
                {
                    // Both substrings must appear in the discovery data; a device whose data
                    // contains only "APC" is skipped.
                    if (diResul.Value.Data.Contains("APC") && diResul.Value.Data.Contains("Management Card"))
                    {
                        string shortDeviceIp = diResul.Key;

                        if (shortDeviceIp.Length > 15)
                            shortDeviceIp = shortDeviceIp.Substring(0, 15);

                        // The third argument, 30, is passed as is to every suggested
                        // configuration.
                        QuaneVex.Agent.AgentConfiguration conf = new QuaneVex.Agent.AgentConfiguration(AgentType, "APC Health (" + shortDeviceIp + ")", 30);
                        conf.addSetting("ip", diResul.Key);
                        configs.Add(conf);

                    }
                }
            }
            catch (Exception e)
            {
                // A failure part-way through the loop keeps the configurations already collected
                // and returns them instead of throwing.
                log4.Error("APC UPS isInstallable", e);
            }

            return configs;
        }

        /// <summary>
        /// Checks whether an ip was given
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("ip")) { return true; }
            return false;
        }
    }
}
