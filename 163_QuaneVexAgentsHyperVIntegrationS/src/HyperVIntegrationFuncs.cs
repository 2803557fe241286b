using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;

namespace QuaneVex.Agents.HyperVIntegrationServiceAgent
{
    /// <summary>
    /// Reads the host's VMs and a VM's integration services through the container's PowerShell
    /// (Hyper-V module: Get-VM, Get-VMIntegrationService).
    /// </summary>
    public partial class HyperVIntegrationFuncs
    {
        private const string SPLIT_STRING = "|,|";

        /// <summary>
        /// Without -vm the host's VMs, with it that VM's integration services; a failure comes back as {"Error": text}.
        /// </summary>
        private const string SCRIPT = @"param([string]$vm = '')
try {
    Import-Module Hyper-V -ErrorAction Stop
    if ($vm -eq '') {
        $out = @(Get-VM -ErrorAction Stop | ForEach-Object { @{ Name = $_.Name } })
    } else {
        $v = Get-VM -Name $vm -ErrorAction Stop
        $out = @{ Name = $v.Name; IntegrationServicesState = [string]$v.IntegrationServicesState;
            Services = @(Get-VMIntegrationService -VM $v -ErrorAction Stop | ForEach-Object {
                @{ Name = $_.Name; Enabled = [bool]$_.Enabled; Primary = [string]$_.PrimaryStatusDescription; Secondary = [string]$_.SecondaryStatusDescription } }) }
    }
    ConvertTo-Json -InputObject $out -Depth 4 -Compress
} catch { ConvertTo-Json -InputObject @{ Error = $_.Exception.Message } -Compress }
";

        /// <summary>
        /// Checks the integration services of one VM: an enabled service whose primary status is not OK is an
        /// error; a secondary status other than OK and an integration services version that needs an update
        /// are warnings unless ignored. Services named in ignoreService (|,| separated) are left out.
        /// </summary>
        public Result getHyperVIntegrationHealth(string vm, bool onlyEnabled, bool ignoreVersionState, string ignoreService, bool ignoreSecondaryState, IContainerLink link, string guid, Result result)
        {
            StringBuilder message = new StringBuilder();
            JToken data;
            try
            {
                data = runScript(link, guid, vm);
            }
            catch (Exception ex)
            {
                // The script's own error, e.g. no Hyper-V module or no VM of that name.
                result.State = ResultState.Error;
                result.addValue("exPSError", new ResultValue(ResultState.Error));
                result.Message = ex.Message;
                return result;
            }
            if (data == null)
            {
                // The first two runs without an answer wait for the next one.
                if (++problemCount <= 2)
                {
                    result.State = ResultState.Pending;
                    return result;
                }
                result.State = ResultState.Error;
                result.addValue("exPSError", new ResultValue(ResultState.Error));
                result.Message = "--No information via powershell available!!";
                return result;
            }
            problemCount = 0;

            List<string> ignored = new List<string>(ignoreService.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries));
            ResultState worst = ResultState.OK;
            message.AppendLine("Integration services of " + vm + ":");

            string versionState = (string)data["IntegrationServicesState"];
            if (!ignoreVersionState && !string.IsNullOrEmpty(versionState) && versionState.IndexOf("required", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                worst = ResultState.Warning;
                result.addValue("versionState", new ResultValue(ResultState.Warning).addValue("state", versionState));
                message.AppendLine("Integration services version: " + versionState);
            }

            foreach (JToken service in (JArray)data["Services"] ?? new JArray())
            {
                string name = (string)service["Name"];
                bool enabled = (bool)service["Enabled"];
                string primary = (string)service["Primary"];
                string secondary = (string)service["Secondary"];
                if (ignored.Contains(name) || (onlyEnabled && !enabled))
                    continue;

                ResultState state = ResultState.OK;
                if (!enabled)
                    state = ResultState.Information;
                else if (!string.Equals(primary, "OK", StringComparison.OrdinalIgnoreCase))
                    state = ResultState.Error;
                else if (!ignoreSecondaryState && !string.IsNullOrEmpty(secondary) && !string.Equals(secondary, "OK", StringComparison.OrdinalIgnoreCase)
                    && !(ignoreVersionState && secondary.IndexOf("version", StringComparison.OrdinalIgnoreCase) >= 0))
                    state = ResultState.Warning;

                if ((state == ResultState.Error) || (state == ResultState.Warning && worst != ResultState.Error))
                    worst = state;
                result.addValue("service", new ResultValue(state).addValue("name", name).addValue("enabled", enabled).addValue("primary", primary).addValue("secondary", secondary));
                message.AppendLine(name + ": " + (enabled ? primary + (string.IsNullOrEmpty(secondary) ? "" : " (" + secondary + ")") : "disabled"));
            }

            result.State = worst;
            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// Integration service names of the VM, as name/name pairs for the setup screen.
        /// </summary>
        public Dictionary<string, string> getServices(string vm, IContainerLink link, string guid)
        {
            Dictionary<string, string> services = new Dictionary<string, string>();
            JToken data = runScript(link, guid, vm);
            if (data == null)
                throw new Exception("Could not read information from powershell");
            foreach (JToken service in (JArray)data["Services"] ?? new JArray())
                services[(string)service["Name"]] = (string)service["Name"];
            return services;
        }

        /// <summary>
        /// Names of the host's VMs, as name/name pairs for the setup screen.
        /// </summary>
        public Dictionary<string, string> getHyperVVms(IContainerLink link, string guid)
        {
            Dictionary<string, string> vms = new Dictionary<string, string>();
            JToken data = runScript(link, guid, null);
            if (data == null)
                throw new Exception("Could not read information from powershell");
            foreach (JToken machine in (JArray)data)
                vms[(string)machine["Name"]] = (string)machine["Name"];
            return vms;
        }

        /// <summary>
        /// Runs SCRIPT directly; null when the container got no output, the script's error as exception.
        /// </summary>
        private static JToken runScript(IContainerLink link, string guid, string vm)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(vm))
                args.Add("vm", "\"" + vm + "\"");
            PSResult psResult = link.DirectPowerShell(guid, Encoding.UTF8.GetBytes(SCRIPT), args, new PSResult());
            return PScriptFuncs.readJson(psResult, log4, "HyperV Integration");
        }
    }
}
