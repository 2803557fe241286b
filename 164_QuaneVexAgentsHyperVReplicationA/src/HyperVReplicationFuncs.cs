/*
 * Runs a PowerShell script through the container link to list the host's VM replications as JSON.
 * That data becomes either a monitoring Result or a name list for setup, and both public methods
 * go through runScript. The monitoring path skips ignored VMs, maps each VM's health to a state
 * and keeps the worst one. emptyCount is kept in the instance, so the outcome depends on earlier
 * calls: a first run without output is Pending and a second consecutive one is Error.
 */
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes.PowerShell;

namespace QuaneVex.Agents.HyperVReplicationAgent {
    public class HyperVReplicationFuncs {

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(HyperVReplicationAgent));

        private int emptyCount = 0;
        private int problemCount = 0;

        /// <summary>
        /// Separator between names in the ignoredVMs parameter; for example, "vm1|,|vm2" gives vm1
        /// and vm2.
        /// </summary>
        private const string SPLIT_STRING = "|,|";

 
        private List<string> ignoredVMs = new List<string>();

        /// <summary>
        /// Without the separator, the whole string counts as one name. With it, empty pieces such
        /// as the middle one in "vm1|,||,|vm2" are dropped. Names keep any surrounding spaces, and
        /// the later lookup is exact and case-sensitive.
        /// </summary>
        private List<string> getIgnoredVMsList(string vmString) {
            string[] parts;      
            if (vmString.Contains(SPLIT_STRING)) {
                parts = vmString.Split(new string[1] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else {
                parts = new string[1] { vmString };
            }
            return new List<string>(parts);
        }

        /// <summary>The host's VM replications; a failure comes back as {"Error": text}.</summary>
        private const string SCRIPT = @"try {
    Import-Module Hyper-V -ErrorAction Stop
    $out = @(Get-VMReplication -ErrorAction Stop | ForEach-Object {
        @{ VMName = $_.VMName; State = [string]$_.State; Health = [string]$_.Health; Mode = [string]$_.Mode;
           PrimaryServer = [string]$_.PrimaryServer; ReplicaServer = [string]$_.ReplicaServer;
           LastReplicationTime = $(if ($_.LastReplicationTime) { $_.LastReplicationTime.ToString('o') } else { '' }) } })
    ConvertTo-Json -InputObject $out -Depth 3 -Compress
} catch { ConvertTo-Json -InputObject @{ Error = $_.Exception.Message } -Compress }
";

        /// <summary>
        /// Replication health of every VM not in ignoredVMBuffer (|,| separated): Critical is an error, Warning
        /// a warning when alertLevel is "warning" (otherwise only shown). A run without output waits for the
        /// next one once.
        /// </summary>
        public Result getHyperVReplicationInfo(string ignoredVMBuffer, string alertLevel, IContainerLink link, string guid, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("Hyper-V Replication Overview");
            message.AppendLine("------------------------------");
            JArray data;
            try
            {
                data = runScript(link, guid);
            }
            catch (Exception ex)
            {
                log4.Error("HyperV Replication script", ex);
                problemCount++;
                result.State = ResultState.Error;
                result.addValue("exPSError", new ResultValue(ResultState.Error));
                result.Message = message.AppendLine("--ERROR: " + ex.Message).ToString();
                return result;
            }
            if (data == null)
            {
                // The increment happens before the comparison: the first empty run gives 1 and
                // Pending with no message, and the second gives 2 and Error. Only a run that
                // returns data resets the counter.
                result.State = ++emptyCount <= 1 ? ResultState.Pending : ResultState.Error;
                if (result.State == ResultState.Error)
                {
                    result.addValue("exPSError", new ResultValue(ResultState.Error));
                    result.Message = message.AppendLine("--No information via powershell available!!").ToString();
                }
                return result;
            }
            emptyCount = 0;
            problemCount = 0;
            // The list is rebuilt on every run that returned data, so a changed parameter replaces
            // the old names.
            ignoredVMs = string.IsNullOrEmpty(ignoredVMBuffer) ? new List<string>() : getIgnoredVMsList(ignoredVMBuffer);
            // Any alert level containing "warn" in any case, such as "Warnings", enables warning
            // states. Otherwise Warning health counts as OK.
            bool warnings = (alertLevel ?? string.Empty).ToLower().Contains("warn");

            ResultState worst = ResultState.OK;
            foreach (JToken vm in data)
            {
                string name = (string)vm["VMName"], health = (string)vm["Health"];
                if (ignoredVMs.Contains(name))
                    continue;
                // Critical becomes Error, and Warning becomes Warning only when warnings is set.
                // Any other health value, including a missing one, is OK.
                ResultState state = health == "Critical" ? ResultState.Error : health == "Warning" && warnings ? ResultState.Warning : ResultState.OK;
                // Keeps whichever state compares greatest, and that becomes the overall state.
                if (state > worst)
                    worst = state;
                result.addValue("replica", new ResultValue(state).addValue("vm", name).addValue("health", health).addValue("state", (string)vm["State"])
                    .addValue("mode", (string)vm["Mode"]).addValue("primary", (string)vm["PrimaryServer"]).addValue("replica", (string)vm["ReplicaServer"])
                    .addValue("last", (string)vm["LastReplicationTime"]));
                message.AppendLine((state == ResultState.Error ? "--ERROR: " : state == ResultState.Warning ? "--WARNING: " : "--OK: ")
                    + "Replication of " + name + " (" + (string)vm["Mode"] + ") is " + (string)vm["State"] + ", health " + health);
            }
            // This tests the unfiltered count, so when every VM is ignored no line is written and
            // the state stays OK.
            if (data.Count == 0)
                message.AppendLine("--OK: No replicated VM found");
            result.State = worst;
            result.Message = message.ToString();
            return result;
        }

        /// <summary>Names of the replicated VMs, as name/name pairs for the setup screen.</summary>
        public Dictionary<string, string> getHyperVReplicas(IContainerLink link, string guid)
        {
            JArray data = runScript(link, guid);
            if (data == null)
                throw new Exception("Could not read information from powershell");
            Dictionary<string, string> vms = new Dictionary<string, string>();
            foreach (JToken vm in data)
                vms[(string)vm["VMName"]] = (string)vm["VMName"];
            return vms;
        }

        /// <summary>Runs SCRIPT directly; null when the container got no output, the script's error as exception.</summary>
        private static JArray runScript(IContainerLink link, string guid)
        {
            PSResult psResult = link.DirectPowerShell(guid, Encoding.UTF8.GetBytes(SCRIPT), new Dictionary<string, object>(), new PSResult());
            // The cast expects an array or null. The script wraps its list in @(), so zero or one
            // VM still comes back as a JSON array.
            return (JArray)PScriptFuncs.readJson(psResult, log4, "HyperV Replication");
        }
    }
}
