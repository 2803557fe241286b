/*
 * Runs an SNMP health check against an Agfeo phone system and offers discovery and lookup helpers
 * for setting it up. execute reads the ip and optional tuning parameters from Parameter and fills
 * in defaults for any that are missing. It then passes them, together with its Result, to the
 * shared AgfeoHealthAgentFuncs instance, which produces the final result. getConfigurations turns
 * cached SNMP discovery entries whose data names a known Agfeo model into ready configurations
 * keyed by ip. getRemoteData uses the same ip and community parameters to list licenses or SIP
 * providers, so a user can pick values to ignore.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;

using log4net;

using QuaneVex.Agents.Helpers.SNMPDiscover;

namespace QuaneVex.Agents.AgfeoHealthAgent {
    [QuaneVex.DataTypes.Agents.Agent("AgfeoHealthAgent", "DCD74878-13E3-462B-9B49-6BDD0052A041", true,
            Author = "John Smith", Version = "1.0", CreateDate = "14.07.2020", Category = "Network")]
    public class AgfeoHealthAgent : QuaneVex.Agent.Generics.GenericAgent {

        /// <summary>
        /// This one helper instance is shared by execute and getRemoteData, and it performs their
        /// SNMP queries.
        /// </summary>
        private AgfeoHealthAgentFuncs funcs = new AgfeoHealthAgentFuncs();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(AgfeoHealthAgent));

        public override Result execute() {
            Result result = new Result("main", 101, base.Guid);
            // Without an ip no check can run, so the result is returned as Error before any
            // defaults are read and without the summary value.
            if (noArgs()) {
                result.State = ResultState.Error;
                return result;
            }

            try {
                string ip = Parameter["ip"];

                string community = "public";
                // Any exception while reading community is swallowed, so the default "public"
                // stays in place.
                try {
                    if (!this.isParameterEmpty("community")) {
                        community = Parameter["community"];
                    }
                } catch (Exception) { }

                int port = 161;
                if (!this.isParameterEmpty("port")) {
                    // A non-numeric port, maxRamUsage or cpuLoad throws here, and the outer catch
                    // turns that into a Critical result carrying the unknownInitErr value.
                    port = int.Parse(this.Parameter["port"]);
                }

                int maxRamUsage = 90;
                if (!this.isParameterEmpty("maxRamUsage")) {
                    maxRamUsage = int.Parse(this.Parameter["maxRamUsage"]);
                }

                double cpuLoad = 1;
                if (!this.isParameterEmpty("cpuLoad")) {
                    cpuLoad = QuaneVex.Agents.Helpers.Windows.DoubleParser.parseDouble(this.Parameter["cpuLoad"]);
                }

                string ignoredLicense = string.Empty;
                if (!this.isParameterEmpty("ignoredLicense")) {
                    ignoredLicense = this.Parameter["ignoredLicense"];
                }

                string ignoreSIPProvider = string.Empty;
                if (!this.isParameterEmpty("ignoreSIPProvider")) {
                    ignoreSIPProvider = this.Parameter["ignoreSIPProvider"];
                }

                int alertLicDate = 30;
                // Unlike the numeric settings above, a bad alertLicDate is ignored: the assignment
                // never runs, so the default of 30 remains.
                try {
                    if (!this.isParameterEmpty("alertLicDate")) {
                        alertLicDate = int.Parse(this.Parameter["alertLicDate"]);
                    }
                } catch {
                    // ignored
                }

                // The funcs call receives the result built here and its return value replaces it,
                // so state and values come from the health check.
                result = this.funcs.getAgfeoHealth(ip, community, maxRamUsage, cpuLoad, ignoreSIPProvider,
                        port, ignoredLicense, alertLicDate, result);
            } catch (Exception exp) {
                AgfeoHealthAgent.log4.Error("Agfeo Health, funcs, unknown init error", exp);
                result.Message = "An unknown error occured during the initialisation of our Agfeo Health check";
                result.addValue("unknownInitErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Critical));
                result.State = ResultState.Critical;
            }

            // This runs after both the success path and the Critical path, so summary mirrors
            // whatever state result ends with.
            result.addValue("summary", new DataTypes.Agents.ResultValue(result.State));
            return result;
        }

        private bool noArgs() {
            return this.isParameterEmpty("ip");
        }

        public override List<Agent.AgentConfiguration> getConfigurations() {
            List<Agent.AgentConfiguration> result = new List<Agent.AgentConfiguration>();
            try {
                List<string> agfeoTypes = new List<string>();
                agfeoTypes.Add("hypervoice");
                agfeoTypes.Add("agfeo");
                agfeoTypes.Add("es542");
                agfeoTypes.Add("es546");
                agfeoTypes.Add("es548");
                agfeoTypes.Add("es900");
                agfeoTypes.Add("es628");
                agfeoTypes.Add("es730");
                agfeoTypes.Add("es770");
                agfeoTypes.Add("es pure-ip");

                // Each discovered device is matched against the model list by case-insensitive
                // substring.
                var devices = SNMPDiscover.getDiscoverResults();
                foreach (var item in devices) {
                    foreach (var agfeoType in agfeoTypes) {
                        if (item.Value.Data.ToLower().Contains(agfeoType)) {
                            Agent.AgentConfiguration conf = new Agent.AgentConfiguration(this.AgentType,
                                "Agfeo (" + item.Key + ")", 30);
                            conf.addSetting("ip", item.Key);
                            result.Add(conf);
                            // Stops at the first matching model, so a device whose data contains
                            // both "agfeo" and "es542" yields one configuration, not two.
                            break;
                        }
                    }
                }
            } catch (Exception exp) {
                log4.Error("Agfeo Health configuration", exp);
            }

            return result;
        }

        public override RemoteData getRemoteData(string information) {
            RemoteData result = new RemoteData();
            try {
                Dictionary<string, string> retVal = new Dictionary<string, string>();

                string ip = this.Parameter["ip"];

                string community = "public";
                try {
                    if (!this.isParameterEmpty("community")) {
                        community = Parameter["community"];
                    }
                } catch (Exception) { }

                // Any information value other than "ignoredLicense" falls through to the SIP
                // provider list.
                if (information == "ignoredLicense") {
                    retVal = this.funcs.getAllLicenses(ip, community);
                } else {
                    retVal = this.funcs.getRemoteProviders(ip, community);
                    // The ALL entry means the provider branch never reaches the empty check below.
                    // If the provider list already holds an ALL key, Add throws and the catch
                    // reports that message as the error.
                    retVal.Add("ALL", "ALL");
                }

                if (retVal.Count == 0) {
                    result.setError("No entries found!");
                } else {
                    foreach (var item in retVal) {
                        result.addValue(item.Key, item.Value);
                    }
                }
            } catch (Exception exp) {
                // Failures here are logged at debug level and returned to the caller through
                // setError rather than rethrown.
                log4.Debug("Agfeo Remote Data error", exp);
                result.setError(exp.Message);
            }
            return result;
        }

    }
}
