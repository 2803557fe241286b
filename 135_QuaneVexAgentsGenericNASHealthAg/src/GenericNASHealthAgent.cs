/*
 * Runs a health check of a NAS over SNMP. execute reads each optional setting from Parameter,
 * falls back to a default when a setting is empty, and passes them all to
 * funcs.getGenericNASHealthV3, which builds the returned Result. getRemoteData lists a device's
 * disks or volumes so they can be selected, and getConfigurations proposes one configuration for
 * each matching device found by SNMP discovery. execute and getRemoteData share the same funcs
 * instance, and both require the "ip" setting before they query anything.
 */
using log4net;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.Agents.Helpers.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using Version = System.Version;
using System.Resources;

namespace QuaneVex.Agents.GenericNASHealthAgent
{
    [QuaneVex.DataTypes.Agents.Agent("GenericNASHealthAgent", "537C91CC-F7C0-41a1-839D-F8232154AC1D", true, Category = "Network", Version = "1.0.511.0", Author = "John Doe", CreateDate = "18.06.2013")]
    public class GenericNASHealthAgent : GenericAgent
    {

        /// <summary>
        /// Returns CheckConfiguration when no ip is set. Otherwise the Result from the NAS check is
        /// returned. Any exception, from reading settings or from the check, turns the Result into
        /// Error and adds an "unknownInitErr" value.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", ResultState.OK, base.Guid);
            // This early return comes before the "summary" value is added, so an unconfigured
            // result carries no summary.
            if (no_arguments())
            {
                result.State = ResultState.CheckConfiguration;
                return result;
            }
            try
            {
                string IP = Parameter["ip"];

                // int.TryParse sets the out value to 0 when parsing fails, so a non-numeric
                // maxPercent becomes 0, not 90. The same holds for the other integer settings
                // below.
                int maxPercent = 90;
                if (!isParameterEmpty("maxPercent"))
                {
                    int.TryParse(Parameter["maxPercent"], out maxPercent);
                }

                string Community = "public";
                if (!isParameterEmpty("community"))
                {
                    Community = Parameter["community"];
                }

                int SnmpVers = 2;
                if (!isParameterEmpty("snmpVersion"))
                {
                    int.TryParse(Parameter["snmpVersion"], out SnmpVers);
                }

                // bool.TryParse accepts only "true" or "false" in any case. Any other text yields
                // false, whatever the default was.
                bool ignoreVolumeExistsTest = false;
                if (!isParameterEmpty("ignoreVolumeCheck"))
                {
                    bool.TryParse(Parameter["ignoreVolumeCheck"], out ignoreVolumeExistsTest);
                }

                bool smartNormalAsError = false;
                if (!isParameterEmpty("smartNormalAsError"))
                {
                    bool.TryParse(Parameter["smartNormalAsError"], out smartNormalAsError);
                }

                // "ALL" is the same key that getRemoteData offers for every volume, so an empty
                // setting behaves like picking that entry.
                string selectedVol = "ALL";
                try
                {
                    if (!isParameterEmpty("selectedVolumes"))
                    {
                        selectedVol = Parameter["selectedVolumes"];
                    }
                }
                catch (Exception)
                {
                }

                bool ignoreSMART = false;
                try
                {
                    if (!isParameterEmpty("ignoreSMART"))
                    {
                        bool.TryParse(Parameter["ignoreSMART"], out ignoreSMART);
                    }
                }
                catch (Exception)
                {
                }


                int maxCPU = 90;              
                try
                {
                    if (!isParameterEmpty("maxCPUUsage"))
                    {
                        int.TryParse(Parameter["maxCPUUsage"], out maxCPU);
                    }
                }
                catch (Exception)
                {
                }

                int maxRAM = 90;
                try
                {
                    if (!isParameterEmpty("maxRAMUsage"))
                    {
                        int.TryParse(Parameter["maxRAMUsage"], out maxRAM);
                    }
                }
                catch (Exception)
                {
                }

                // Stays -1 unless configured. A configured but unparseable value becomes 0, not
                // -1.
                int maxLunLoadPerc = -1;
                try
                {
                    if (!isParameterEmpty("maxLunLoadPerc"))
                    {
                        int.TryParse(Parameter["maxLunLoadPerc"], out maxLunLoadPerc);
                    }
                }
                catch (Exception)
                {
                }

                string mandatoryDrives = string.Empty;
                bool alertMissingDrives = false;
                bool ignoreUnknownState = false;
                try
                {
                    if (!isParameterEmpty("alertMissingDrives"))
                    {
                        bool.TryParse(Parameter["alertMissingDrives"], out alertMissingDrives);
                    }

                    if (!isParameterEmpty("mandatoryDrives"))
                    {
                        mandatoryDrives = Parameter["mandatoryDrives"];
                    }

                    if (!isParameterEmpty("ignoreUnknownState"))
                    {
                        bool.TryParse(Parameter["ignoreUnknownState"], out ignoreUnknownState);
                    }
                }
                catch(Exception)
                {
                }

                // The passed-in result is handed over and replaced by whatever the check returns,
                // so its state and values come from that call.
                result = funcs.getGenericNASHealthV3(IP, Community, SnmpVers, maxPercent, maxCPU, maxRAM, selectedVol, ignoreVolumeExistsTest, ignoreSMART, smartNormalAsError, alertMissingDrives, mandatoryDrives, ignoreUnknownState, maxLunLoadPerc, result);
            }
            catch (Exception e)
            {
                // Any failure in the try block lands here, including failures inside the NAS check
                // itself.
                log.Error("Generic NAS Health, init funcs", e);
                result.State = ResultState.Error;
                result.Message = "Could not initialize Generic NAS check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Added on both the success and the error path, so "summary" always mirrors the final
            // result state.
            result.addValue("summary", new ResultValue(result.State));
            log.Debug("RAW RESULT: " + result.ToString());
            
            return result;
        }

        /// <summary>
        /// True only when the "ip" setting is empty; every other setting has a default.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("ip"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// information "disk" returns disks. Any other value returns volumes, plus the "ALL" and
        /// "NONE" entries. An empty ip yields an error message instead of a list.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData rData = new RemoteData();
            try
            {
                if (no_arguments())
                {
                    rData.setError("Please fill out the ip address first");
                }
                else
                {
                    string Community = "public";
                    if (!isParameterEmpty("community"))
                    {
                        Community = Parameter["community"];
                    }

                    int SnmpVers = 2;
                    if (!isParameterEmpty("snmpVersion"))
                    {
                        int.TryParse(Parameter["snmpVersion"], out SnmpVers);
                    }

                    QnapSNMP qnapSNMP = new QnapSNMP(Parameter["ip"], SnmpVers, Community);

                    if (information == "disk")
                    {
                        try
                        {
                            foreach (KeyValuePair<string, string> pair in funcs.getDisksFromSNMP(Parameter["ip"], Community, SnmpVers))
                            {
                                rData.addValue(pair.Key, pair.Value);
                            }
                        }
                        catch (Exception e)
                        {
                            log.Debug("No selection of disks possible", e);
                        }
                    }
                    else
                    {
                        try
                        {
                            foreach (KeyValuePair<string, string> pair in funcs.getVolumesFromSNMP(Parameter["ip"], Community, SnmpVers))
                            {
                                rData.addValue(pair.Key, pair.Value);
                            }
                            // "ALL" is added only when the volume listing succeeds.
                            rData.addValue("ALL", "All volumes");
                        }
                        catch (Exception e)
                        {
                            log.Debug("No selection of volumes possible", e);
                        }

                        // Added even when listing volumes failed, so the volume check can always
                        // be switched off.
                        rData.addValue("NONE", "Deactivate volume check");
                    }                    
                }
            }
            catch (Exception e)
            {
                log.Error("GenericNAS remote data, slected vol", e);
                rData.setError("Error while reading volumes");
            }
            return rData;
        }

        /// <summary>
        /// Only devices whose discovery data contains "Linux TS-" or "QNAP" get a configuration,
        /// holding their ip and discovered SNMP version. Any exception returns whatever was
        /// collected up to that point.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();

            try
            {
                Dictionary<string, DiscoverInfo> devices = SNMPDiscover.getDiscoverResults();

                foreach (KeyValuePair<string, DiscoverInfo> device in devices)
                {
                    if (device.Value.Data.Contains("Linux TS-") || device.Value.Data.Contains("QNAP"))
                    {
                        // Guid here is the agent's own base Guid, so every proposed configuration
                        // points back to this agent.
                        AgentConfiguration conf = new AgentConfiguration(Guid, "QNAP Health (" + device.Key + ")", 30);

                        conf.addSetting("ip", device.Key);
                        conf.addSetting("snmpVersion", device.Value.SnmpVers.ToString());

                        configurations.Add(conf);
                    }
                }
            }
            catch (Exception)
            {
            }

            return configurations;
        }

        /// <summary>
        /// Created once per agent instance and shared by execute and getRemoteData.
        /// </summary>
        private GenericNasFuncs funcs = new GenericNasFuncs();

        private static readonly ILog log = LogManager.GetLogger(typeof(GenericNASHealthAgent));
    }
}
