using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Agents.HyperVClusterStatusAgent;
using Newtonsoft.Json;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;

namespace QuaneVex.Agents.HyperVClusterStatusAgent
{
    /// <summary>
    /// Reads the clusters and the usage of their shared volumes through the container's PowerShell
    /// (FailoverClusters module: Get-Cluster, Get-ClusterSharedVolume), on this host or, with server and
    /// account set, on that server through Invoke-Command.
    /// </summary>
    internal partial class HyperVClusterFuncs
    {
        /// <summary>
        /// Answers as SimpleJsonObject: with -list the clusters (id to name) in data, otherwise each cluster's
        /// (of -clusters, comma separated ids, or all) used shared volume space in percent in mValues.
        /// </summary>
        private const string SCRIPT = @"param([string]$clusters = '', [switch]$list, [string]$server = '', [string]$user = '', [string]$domain = '', [string]$pass = '')
$work = {
    param($clusters, $list)
    Import-Module FailoverClusters -ErrorAction Stop
    $out = @{ error = $false; message = ''; mValues = @{}; data = @{} }
    foreach ($c in @(Get-Cluster -ErrorAction Stop)) {
        $id = [string]$c.Id
        if ($list) { $out.data[$id] = $c.Name; continue }
        if ($clusters -ne '' -and ($clusters -split ',') -notcontains $id) { continue }
        $size = 0; $free = 0
        foreach ($v in @(Get-ClusterSharedVolume -Cluster $c.Name -ErrorAction Stop)) {
            foreach ($i in $v.SharedVolumeInfo) { $size += $i.Partition.Size; $free += $i.Partition.FreeSpace } }
        if ($size -gt 0) { $out.mValues[$c.Name] = [math]::Round(100 * ($size - $free) / $size, 2) }
    }
    $out
}
try {
    if ($server -ne '') {
        $secure = ConvertTo-SecureString ([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($pass))) -AsPlainText -Force
        $cred = New-Object System.Management.Automation.PSCredential(($domain + '\' + $user), $secure)
        $out = Invoke-Command -ComputerName $server -Credential $cred -ScriptBlock $work -ArgumentList $clusters, $list.IsPresent -ErrorAction Stop
    } else { $out = & $work $clusters $list.IsPresent }
    ConvertTo-Json -InputObject $out -Depth 3 -Compress
} catch { ConvertTo-Json -InputObject @{ error = $true; message = $_.Exception.Message } -Compress }
";

        /// <summary>
        /// A cluster whose shared volumes are used above maxUsage percent is an error; each usage goes into
        /// the measurement values. A run without output waits for the next one once.
        /// </summary>
        private Result getHyperVInfoFromPowerShell(double maxUsage, List<string> selectedClusters, int interval, string guid, IContainerLink link, ShellType type, Result result)
        {
            SimpleJsonObject data;
            try
            {
                data = runScript(link, guid, selectedClusters, false);
                if (data != null && data.error)
                    throw new Exception(data.message);
            }
            catch (Exception ex)
            {
                log4.Error("Hyper V Cluster script (" + type + ")", ex);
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

            result.State = ResultState.OK;
            if (data.mValues.Count == 0)
            {
                result.State = ResultState.Error;
                result.addValue("noClusterFound", new ResultValue(ResultState.Error));
                oldMessage.AppendLine("--ERROR: No cluster with shared volumes found!");
            }
            foreach (KeyValuePair<string, double> usage in data.mValues)
            {
                bool tooHigh = usage.Value > maxUsage;
                if (tooHigh)
                    result.State = ResultState.Error;
                result.MeasurementValues.setValue(usage.Key, usage.Value);
                result.addValue("cluster", new ResultValue(tooHigh ? ResultState.Error : ResultState.OK).addValue("name", usage.Key).addValue("usage", usage.Value));
                oldMessage.AppendLine((tooHigh ? "--ERROR: " : "--OK: ") + "Cluster " + usage.Key + " uses " + usage.Value + "% of its shared volumes (max " + maxUsage + "%)");
            }
            return result;
        }

        /// <summary>The clusters as id and name.</summary>
        private Dictionary<string, string> getHyperVClusters(IContainerLink link, string guid)
        {
            SimpleJsonObject data = runScript(link, guid, new List<string>(), true);
            if (data == null)
                throw new Exception("Could not read information from powershell");
            if (data.error)
                throw new Exception(data.message);
            Dictionary<string, string> clusters = new Dictionary<string, string>();
            foreach (DictionaryEntry entry in data.data)
                clusters[entry.Key.ToString()] = entry.Value.ToString();
            return clusters;
        }

        /// <summary>Runs SCRIPT directly, remote when configured; null when the container got no output.</summary>
        private SimpleJsonObject runScript(IContainerLink link, string guid, List<string> clusters, bool list)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            if (clusters.Count > 0)
                args.Add("clusters", string.Join(",", clusters));
            if (list)
                args.Add("list", "");
            if (useRemotePowerShell)
            {
                args.Add("server", server);
                args.Add("user", username);
                args.Add("domain", domain);
                args.Add("pass", Convert.ToBase64String(Encoding.UTF8.GetBytes(password)));
            }
            PSResult psResult = link.DirectPowerShell(guid, Encoding.UTF8.GetBytes(SCRIPT), args, new PSResult());
            if (psResult.CurrentState != QueueStatus.FULLFILLED || string.IsNullOrEmpty(psResult.Result))
            {
                log4.Debug("Hyper V Cluster script: " + psResult.CurrentState + ", " + psResult.Result);
                return null;
            }
            string output = psResult.Result;
            int start = output.IndexOf('{');
            if (start < 0)
                throw new Exception("Script execution has failed. Error Message from the power shell: " + output);
            return JsonConvert.DeserializeObject<SimpleJsonObject>(output.Substring(start));
        }
    }
}
