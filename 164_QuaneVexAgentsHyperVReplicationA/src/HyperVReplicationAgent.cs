/*
 * Monitoring agent that reports Hyper-V replication health and hands the actual work to a
 * HyperVReplicationFuncs instance. execute reads the ignoredVMs and alertlevel parameters and
 * passes them, with the container link and the agent guid, to the checker. It then appends a
 * summary value that carries the final state. getRemoteData supplies replicated VM names for
 * setup, and getConfigurations offers one configuration, only on a Hyper-V host.
 */
using Newtonsoft.Json;
using QuaneVex.Agents.Helpers.Windows.Server;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
namespace QuaneVex.Agents.HyperVReplicationAgent {
    using Agent = QuaneVex.Agent.AgentConfiguration;
    using RemoteData = DataTypes.Agents.RemoteData;

    [DataTypes.Agents.Agent("HyperVReplicationAgent", "09D3ACD4-BECD-4EA1-A887-A8F4F2C18E13", true, Author = "Jan Example", Version = "1.0.0.367", CreateDate = "15.12.2013", Category = "Operating System")]
    public class HyperVReplicationAgent : QuaneVex.Agent.Generics.GenericAgent {

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(HyperVReplicationAgent));
        /// <summary>
        /// The funcs instance belongs to the agent object, so its counters for empty runs carry
        /// over between execute calls.
        /// </summary>
        private HyperVReplicationFuncs funcs = new HyperVReplicationFuncs();

        public override Result execute() {

            Result result = new Result("main", 100, base.Guid);

            try {

                string ignoredVMs = string.Empty;
                string alertLevel = "warning";
                if (!isParameterEmpty("ignoredVMs")) { ignoredVMs = Parameter["ignoredVMs"]; }
                // The alertlevel read has its own try block, so a failure there keeps the default
                // "warning" and the check still runs.
                try {
                    if (!isParameterEmpty("alertlevel")) { alertLevel = Parameter["alertlevel"]; }
                }
                catch { }
                result = funcs.getHyperVReplicationInfo(ignoredVMs,alertLevel,ContainerLink, Guid, result);
            }
            catch (Exception e) {
                log4.Error("HyperVReplication execute", e);
                result.State = DataTypes.Agents.ResultState.Error;
                result.Message = "Could not init hyper-v replication information";
                result.addValue("unknownInitErr", new ResultValue(DataTypes.Agents.ResultState.Error));
            }
            // The summary is added after both the success path and the failure path, so it always
            // mirrors the final result state.
            ResultValue summaryvalue = new ResultValue(result.State);
            result.addValue("summary", summaryvalue);

            return result;
        }

        public override RemoteData getRemoteData(string information) {

            RemoteData rdata = new RemoteData();

            try {
               
                foreach (KeyValuePair<string, string> item in funcs.getHyperVReplicas(ContainerLink,Guid)) {
                    rdata.addValue(item.Key, item.Value);
                }
            }
            catch (Exception e) {
                log4.Error("HyperVReplication getRemoteData", e);
                // Failures are reported inside the RemoteData rather than thrown, for example when
                // the script produced no output.
                rdata.setError(e.Message.ToString());
            }
            return rdata;
        }

        public override List<Agent> getConfigurations() {
            List<Agent> result = new List<Agent>();
            try {
                // Without the Hyper-V host feature the list stays empty. An error during the check
                // also leaves it empty.
                if (ServerFeatures.HasServerFeatureById((uint)ServerFeatures.EWindowsServerFeature.HYPER_V_HOST)) {
                    Agent agent = new Agent(this.AgentType, "Hyper-V Replication Status", 10);
                    result.Add(agent);
                }
            }
            catch (Exception e) {
                log4.Error("HyperVReplication isInstallable" +e?.ToString());
            }
            return result;
        }
    }
}
