/*
 * Exposes the NAS check as an agent: execute reads the parameters, fills in defaults, hands them
 * to getBuffaloNasData and then appends a summary value carrying the final state.
 * getConfigurations proposes one configuration for each SNMP-discovered host whose discovery data
 * names the vendor.
 */
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace QuaneVex.Agents.BuffaloNASHealthAgent {
    [AgentAttribute("BuffaloNASHealthAgent", "6A1D8E65-5341-4A02-B2D8-1FE64886DAF5", true, Author = "Sample Developer", Version = "1.0.417.0", CreateDate = "01.05.2016", Category = "Network")]
    public class BuffaloNASHealthAgent : GenericAgent {
        private BuffaloNASFuncs funcs = new BuffaloNASFuncs();

        private static readonly ILog log4 =
            LogManager.GetLogger(typeof(BuffaloNASHealthAgent));

        #region executeAgent
        public override Result execute() {
            var result = new QuaneVex.DataTypes.Agents.Result("main", 100, base.Guid);

            // A missing ip returns MissingParameter at once, with no summary value and no message.
            if (this.no_arguments()) {
                result.State = ResultState.MissingParameter;
                return result;
            }

            try {
                string ip = string.Empty;

                // optional parameters init
                string community = "public";

                // default percetage for minimum remaining disk space is 10percent
                int minPercent = 10;
                bool checkSMARTState = true;


                ip = base.Parameter["ip"];

                if (!isParameterEmpty("community"))
                    community = base.Parameter["community"];
                if (!isParameterEmpty("minPercent")) {
                    // TryParse writes 0 on failure, so a non-numeric minPercent turns off the
                    // free-space failures instead of keeping the default 10.
                    int.TryParse(base.Parameter["minPercent"], out minPercent);
                }
                try {
                    if (!isParameterEmpty("checkSmart")) {
                        // A value bool.Parse rejects throws before the assignment and is
                        // swallowed, leaving SMART checking on.
                        checkSMARTState = bool.Parse(base.Parameter["checkSmart"]);
                    }
                }
                catch (Exception) { }
                result = funcs.getBuffaloNasData(ip, community, minPercent, checkSMARTState, result);
            }
            catch (Exception ex) {
                log4.Error("BuffaloNAS main", ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failure));
                result.Message = "Unknown error occured during the initialisation of our BuffaloNAS check!";
                result.State = ResultState.Failure;
            }
            // summary mirrors the final state on both the normal and the exception path, so
            // consumers can read the outcome from one key.
            ResultValue sumVal = new ResultValue(result.State);
            result.addValue("summary", sumVal);

            log4.Debug("RAW JSON: " + result.ToString());

            return result;
        }

        public bool no_arguments() {
            if (isParameterEmpty("ip"))
                return true;
            else
                return false;
        }
        #endregion

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations() {
            List<QuaneVex.Agent.AgentConfiguration> res = new List<QuaneVex.Agent.AgentConfiguration>();

            try {
                foreach (KeyValuePair<string, DiscoverInfo> item in SNMPDiscover.getDiscoverResults()) {
                    // Matching is a case-insensitive substring test on the discovery data; the
                    // host key becomes the ip setting and part of the display name. A discovery
                    // failure is logged and returns the configurations collected up to that point.
                    if (item.Value.Data.ToLower().Contains("buffalo")) {
                        QuaneVex.Agent.AgentConfiguration buffaloNASConfig = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "Buffalo NAS Health (" + item.Key + ")", 30);
                        buffaloNASConfig.addSetting("ip", item.Key.ToString());

                        res.Add(buffaloNASConfig);
                    }
                }
            }
            catch (Exception ex) {
                log4.Error("Buffalo NAS isInstallable", ex);
            }

            return res;
        }
    }
}
