using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;

namespace QuaneVex.Agents.HyperVSnapshotOverviewAgent
{
    /// <summary>
    /// Reads the host's VMs and their checkpoints through the container's PowerShell (Hyper-V module:
    /// Get-VM, Get-VMSnapshot).
    /// </summary>
    public partial class HyperVSnapshotFuncs
    {
        private const string SPLIT_STRING = "|,|";

        /// <summary>
        /// Without -snapshots the host's VMs, with it every VM's snapshots; a failure comes back as {"Error": text}.
        /// </summary>
        private const string SCRIPT = @"param([switch]$snapshots)
try {
    Import-Module Hyper-V -ErrorAction Stop
    if ($snapshots) {
        $out = @(Get-VM -ErrorAction Stop | Get-VMSnapshot -ErrorAction Stop | ForEach-Object {
            @{ VMName = $_.VMName; Name = $_.Name; SnapshotType = [string]$_.SnapshotType; CreationTime = $_.CreationTime.ToString('o') } })
    } else {
        $out = @(Get-VM -ErrorAction Stop | ForEach-Object { @{ Name = $_.Name } })
    }
    ConvertTo-Json -InputObject $out -Depth 3 -Compress
} catch { ConvertTo-Json -InputObject @{ Error = $_.Exception.Message } -Compress }
";

        /// <summary>
        /// Every snapshot of a VM not named in ignoreVMBuffer and of a type not named in ignoreTypesBuffer (both |,|
        /// separated) that is older than minutesMayExist minutes is an error. Up to RETRIES runs without output wait
        /// for the next run before that counts as an error.
        /// </summary>
        public Result getHyperVSnapshots(int minutesMayExist, string ignoreVMBuffer, string ignoreTypesBuffer, IContainerLink link, string guid, Result result)
        {
            StringBuilder message = new StringBuilder();
            JToken data;
            try
            {
                data = runScript(link, guid, true);
            }
            catch (Exception ex)
            {
                log4.Error("HyperV Snapshot script", ex);
                problemCount++;
                result.State = ResultState.Error;
                result.addValue("exPSError", new ResultValue(ResultState.Error));
                result.Message = ex.Message;
                return result;
            }
            if (data == null)
            {
                if (++emptyCount <= RETRIES)
                {
                    result.State = ResultState.Pending;
                    return result;
                }
                result.State = ResultState.Error;
                result.addValue("exPSError", new ResultValue(ResultState.Error));
                result.Message = "--No information via powershell available!!";
                return result;
            }
            emptyCount = 0;
            problemCount = 0;

            List<string> ignoredVMs = new List<string>((ignoreVMBuffer ?? string.Empty).Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries));
            List<string> ignoredTypes = new List<string>((ignoreTypesBuffer ?? string.Empty).Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries));
            DateTime oldest = DateTime.Now.AddMinutes(-minutesMayExist);
            int tooOld = 0;
            message.AppendLine("Hyper-V Snapshot Overview");
            message.AppendLine("------------------------------");

            foreach (JToken snapshot in (JArray)data)
            {
                string vm = (string)snapshot["VMName"];
                string type = (string)snapshot["SnapshotType"];
                if (ignoredVMs.Contains(vm) || ignoredTypes.Contains(type))
                    continue;

                string name = (string)snapshot["Name"];
                DateTime created = DateTime.Parse((string)snapshot["CreationTime"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
                ResultValue value;
                if (created < oldest)
                {
                    tooOld++;
                    value = new ResultValue(ResultState.Error);
                    message.AppendLine("--ERROR: Snapshot " + name + " of " + vm + " exists since " + created);
                }
                else
                {
                    value = new ResultValue(ResultState.OK);
                    message.AppendLine("--OK: Snapshot " + name + " of " + vm + " exists since " + created);
                }
                result.addValue("snapshot", value.addValue("vm", vm).addValue("name", name).addValue("type", type).addValue("created", created));
            }

            result.State = tooOld > 0 ? ResultState.Error : ResultState.OK;
            if (tooOld == 0)
                message.AppendLine("--OK: No snapshot older than " + minutesMayExist + " minutes");
            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// Names of the host's VMs, as name/name pairs for the setup screen.
        /// </summary>
        public Dictionary<string, string> getHyperVVms(IContainerLink link, string guid)
        {
            Dictionary<string, string> vms = new Dictionary<string, string>();
            JToken data = runScript(link, guid, false);
            if (data == null)
                throw new Exception("Could not read information from powershell");
            foreach (JToken machine in (JArray)data)
                vms[(string)machine["Name"]] = (string)machine["Name"];
            return vms;
        }

        /// <summary>
        /// Runs SCRIPT directly; null when the container got no output, the script's error as exception.
        /// </summary>
        private static JToken runScript(IContainerLink link, string guid, bool snapshots)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            if (snapshots)
                args.Add("snapshots", "");
            PSResult psResult = link.DirectPowerShell(guid, Encoding.UTF8.GetBytes(SCRIPT), args, new PSResult());
            return PScriptFuncs.readJson(psResult, log4, "HyperV Snapshot");
        }
    }
}
