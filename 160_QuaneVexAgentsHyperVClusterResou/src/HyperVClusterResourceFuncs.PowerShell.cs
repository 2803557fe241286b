using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;

namespace QuaneVex.Agents.HyperVClusterResourceStatusAgent
{
    /// <summary>
    /// Reads the cluster's VM groups, nodes and shared volumes through the container's PowerShell
    /// (FailoverClusters module: Get-ClusterGroup, Get-ClusterNode, Get-ClusterSharedVolume).
    /// </summary>
    public partial class HyperVClusterResourceFuncs
    {
        /// <summary>All three lists as one JSON object; a failure comes back as {"Error": text}.</summary>
        private const string SCRIPT = @"try {
    Import-Module FailoverClusters -ErrorAction Stop
    $out = @{
        Groups = @(Get-ClusterGroup -ErrorAction Stop | Where-Object { [string]$_.GroupType -eq 'VirtualMachine' } | ForEach-Object {
            @{ Name = $_.Name; OwnerNode = [string]$_.OwnerNode; State = [string]$_.State } })
        Nodes = @(Get-ClusterNode -ErrorAction Stop | ForEach-Object { @{ Name = $_.Name; State = [string]$_.State } })
        Csvs = @(Get-ClusterSharedVolume -ErrorAction SilentlyContinue | ForEach-Object {
            @{ Name = $_.Name; OwnerNode = [string]$_.OwnerNode; State = [string]$_.State } }) }
    ConvertTo-Json -InputObject $out -Depth 3 -Compress
} catch { ConvertTo-Json -InputObject @{ Error = $_.Exception.Message } -Compress }
";

        /// <summary>
        /// Each selected VM's cluster group must be Online, each selected node (selectedCN, |,| separated) Up and
        /// each selected shared volume Online; a selected one that the cluster doesn't list is an error too. A run
        /// without output waits for the next one once.
        /// </summary>
        private Result getHyperVClusterResourceFromPowerShell(List<string> selectedVMs, string selectedCN, List<string> selectedCsv,
            string agentGuid, IContainerLink link, ShellType shellType, Result result)
        {
            JObject data;
            try
            {
                data = runScript(link, agentGuid, shellType);
            }
            catch (Exception ex)
            {
                log4.Error("Hyper V Cluster Resource script", ex);
                problemCount++;
                result.State = ResultState.Error;
                result.addValue("exPSError", new ResultValue(ResultState.Error));
                oldMessage.AppendLine("--ERROR: " + ex.Message);
                return result;
            }
            if (data == null)
            {
                result.State = ++emptyCount <= 1 ? ResultState.Pending : ResultState.Error;
                if (result.State == ResultState.Error)
                {
                    result.addValue("exPSError", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine("--No information via powershell available!!");
                }
                return result;
            }
            emptyCount = 0;
            problemCount = 0;

            Dictionary<string, ClusterGroup> groups = new Dictionary<string, ClusterGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken g in (JArray)data["Groups"])
                groups[(string)g["Name"]] = new ClusterGroup { VmName = (string)g["Name"], ClusterNode = (string)g["OwnerNode"], State = (string)g["State"] };
            Dictionary<string, ClusterNode> nodes = new Dictionary<string, ClusterNode>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken n in (JArray)data["Nodes"])
                nodes[(string)n["Name"]] = new ClusterNode { Name = (string)n["Name"], Status = (string)n["State"] };
            Dictionary<string, ClusterSharedVolume> csvs = new Dictionary<string, ClusterSharedVolume>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken c in (JArray)data["Csvs"])
                csvs[(string)c["Name"]] = new ClusterSharedVolume { Name = (string)c["Name"], OwnerNode = (string)c["OwnerNode"], State = (string)c["State"] };

            bool failed = false;
            foreach (string name in OCCRemoteListParser.parseRemoteList(selectedCN))
            {
                ClusterNode node;
                string state = nodes.TryGetValue(name, out node) ? node.Status : "not found";
                failed |= addState(result, "node", name, state, state == "Up", "Cluster node");
            }
            foreach (string name in selectedVMs)
            {
                ClusterGroup group;
                string state = groups.TryGetValue(name, out group) ? group.State : "not found";
                failed |= addState(result, "vm", name, state, state == "Online", "VM " + (group != null ? "on " + group.ClusterNode : ""));
            }
            foreach (string name in selectedCsv)
            {
                ClusterSharedVolume csv;
                string state = csvs.TryGetValue(name, out csv) ? csv.State : "not found";
                failed |= addState(result, "csv", name, state, state == "Online", "Shared volume " + (csv != null ? "on " + csv.OwnerNode : ""));
            }
            result.State = failed ? ResultState.Error : ResultState.OK;
            return result;
        }

        /// <summary>Adds one resource row and its message line; true when it is in a bad state.</summary>
        private bool addState(Result result, string key, string name, string state, bool good, string label)
        {
            result.addValue(key, new ResultValue(good ? ResultState.OK : ResultState.Error).addValue("name", name).addValue("state", state));
            oldMessage.AppendLine((good ? "--OK: " : "--ERROR: ") + label.Trim() + " " + name + " is " + state);
            return !good;
        }

        /// <summary>
        /// The names to choose from: the cluster's shared volumes when information names "csv", its nodes when
        /// it names "cn" or "node", otherwise its VMs.
        /// </summary>
        public Dictionary<string, string> getRemoteData(string agentGuid, string information, IContainerLink link)
        {
            JObject data = runScript(link, agentGuid, ShellType.PowerShell4);
            if (data == null)
                throw new Exception("Could not read information from powershell");
            string info = (information ?? string.Empty).ToLower();
            string list = info.Contains("csv") ? "Csvs" : info.Contains("cn") || info.Contains("node") ? "Nodes" : "Groups";
            Dictionary<string, string> names = new Dictionary<string, string>();
            foreach (JToken item in (JArray)data[list])
                names[(string)item["Name"]] = (string)item["Name"];
            return names;
        }

        /// <summary>Runs SCRIPT directly; null when the container got no output, the script's error as exception.</summary>
        private static JObject runScript(IContainerLink link, string agentGuid, ShellType shellType)
        {
            PSResult psResult = link.DirectPowerShell(agentGuid, Encoding.UTF8.GetBytes(SCRIPT), new Dictionary<string, object>(), new PSResult());
            if (psResult.CurrentState != QueueStatus.FULLFILLED || string.IsNullOrEmpty(psResult.Result))
            {
                log4.Debug("Hyper V Cluster Resource script (" + shellType + "): " + psResult.CurrentState + ", " + psResult.Result);
                return null;
            }
            string output = psResult.Result;
            int start = output.IndexOf('{');
            if (start < 0)
                throw new Exception("Script execution has failed. Error Message from the power shell: " + output);
            JObject data = (JObject)JToken.ReadFrom(new JsonTextReader(new StringReader(output.Substring(start))));
            if (data["Error"] != null)
                throw new Exception((string)data["Error"]);
            return data;
        }
    }
}
