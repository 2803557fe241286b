using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.ServiceProcess;
using System.Text;

using log4net;
using Microsoft.Win32;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.TrendMicroUpdateAgent
{
    /// <summary>
    /// The Trend Micro update check: reads the patterns of the installed Trend Micro security agent
    /// (OfficeScan / Worry-Free, registry PC-cillinNTCorp\CurrentVersion, "...PatternVer" and
    /// "...PatternDate" values of Misc.), whether the agent is managed by a server, the Remote
    /// Manager agent, the real-time scan service, installed hotfixes and the virus events of the
    /// Application event log.
    /// </summary>
    class TrendMicroUpdateFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TrendMicroUpdateAgent));

        private const string clientKey = @"SOFTWARE\TrendMicro\PC-cillinNTCorp\CurrentVersion";
        private const string realtimeScanService = "ntrtscan";

        /// <summary>
        /// Opens the Trend Micro client key in the 64-bit view first, then in the 32-bit one.
        /// </summary>
        private static RegistryKey openClientKey(string subKey)
        {
            string path = string.IsNullOrEmpty(subKey) ? clientKey : clientKey + @"\" + subKey;
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(path);
                    if (key != null)
                    {
                        return key;
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("TrendMicro registry " + view, ex);
                }
            }
            return null;
        }

        public bool isTrendMicroInstalled()
        {
            using (RegistryKey key = openClientKey(null))
            {
                return key != null;
            }
        }

        /// <summary>
        /// The patterns found (each "XPatternVer" value of Misc. with its "XPatternDate", yyyyMMdd).
        /// </summary>
        private List<ServerPattern> readPatterns()
        {
            var patterns = new List<ServerPattern>();
            using (RegistryKey misc = openClientKey("Misc."))
            {
                if (misc == null)
                {
                    return patterns;
                }
                foreach (string valueName in misc.GetValueNames())
                {
                    if (!valueName.EndsWith("PatternVer", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string baseName = valueName.Substring(0, valueName.Length - "Ver".Length);
                    var pattern = new ServerPattern();
                    pattern.Name = baseName;
                    pattern.Version = Convert.ToString(misc.GetValue(valueName));
                    DateTime date;
                    if (DateTime.TryParseExact(Convert.ToString(misc.GetValue(baseName + "Date")), "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        pattern.LastUpdate = date;
                    }
                    patterns.Add(pattern);
                }
            }
            return patterns;
        }

        /// <summary>
        /// The pattern names for the ignoredPattern choice, name to name.
        /// </summary>
        public Dictionary<string, string> getPattern()
        {
            var lst = new Dictionary<string, string>();
            foreach (ServerPattern pattern in readPatterns())
            {
                lst[pattern.Name] = pattern.Name;
            }
            return lst;
        }

        private static void raise(Result result, ResultState state)
        {
            if (state > result.State)
            {
                result.State = state;
            }
        }

        /// <summary>
        /// Runs the update check. A pattern older than daysServer days is critical unless its name
        /// is in ignoredPattern (a list separated by ',' or ';').
        /// </summary>
        public Result getTrendMicroUpdateInformationV2(IContainerLink containerLink, int daysServer, bool checkVirusInfection, bool checkManaged,
            bool checkRemoteManager, bool ignoreRealtimeScan, bool notifyHotfixes, string ignoredPattern, bool alertHandledVirus,
            int infectionLookbackDays, Result result)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Trend Micro Update Information");
            sb.AppendLine("-------------------------------------------");

            if (!isTrendMicroInstalled())
            {
                result.State = ResultState.Critical;
                result.Message = "--Trend Micro is not installed!";
                result.addValue("notInst", new ResultValue(ResultState.Critical));
                return result;
            }

            var ignored = new List<string>();
            foreach (string name in (ignoredPattern ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ignored.Add(name.Trim());
            }

            checkPatterns(daysServer, ignored, result, sb);
            if (checkManaged)
            {
                checkManagedState(result, sb);
            }
            if (checkRemoteManager)
            {
                checkRemoteManagerAgent(result, sb);
            }
            if (!ignoreRealtimeScan)
            {
                checkRealtimeScan(result, sb);
            }
            if (notifyHotfixes)
            {
                listHotfixes(result, sb);
            }
            if (checkVirusInfection)
            {
                checkVirusEvents(alertHandledVirus, infectionLookbackDays, result, sb);
            }

            result.Message = sb.ToString();
            return result;
        }

        private void checkPatterns(int daysServer, List<string> ignored, Result result, StringBuilder sb)
        {
            sb.AppendLine("Patterns");
            try
            {
                List<ServerPattern> patterns = readPatterns();
                if (patterns.Count == 0)
                {
                    raise(result, ResultState.Critical);
                    sb.AppendLine("--ERROR: no pattern information found");
                    result.addValue("noPattern", new ResultValue(ResultState.Critical));
                }
                DateTime limit = DateTime.Today.AddDays(-daysServer);
                foreach (ServerPattern pattern in patterns)
                {
                    ResultValue patVal;
                    if (ignored.Contains(pattern.Name))
                    {
                        patVal = new ResultValue(ResultState.Ok);
                        sb.AppendLine("--IGNORED: " + pattern.Name + " " + pattern.Version);
                    }
                    else if (pattern.LastUpdate < limit)
                    {
                        raise(result, ResultState.Critical);
                        patVal = new ResultValue(ResultState.Critical);
                        sb.AppendLine("--ERROR: " + pattern.Name + " " + pattern.Version + " is out of date (" + pattern.LastUpdate.ToShortDateString() + ")");
                    }
                    else
                    {
                        patVal = new ResultValue(ResultState.Ok);
                        sb.AppendLine("--OK: " + pattern.Name + " " + pattern.Version + " (" + pattern.LastUpdate.ToShortDateString() + ")");
                    }
                    patVal.addValue("name", pattern.Name);
                    patVal.addValue("version", pattern.Version);
                    patVal.addValue("lastUpdate", pattern.LastUpdate);
                    result.addValue("pattern", patVal);
                }
            }
            catch (Exception ex)
            {
                log4.Error("TrendMicro pattern", ex);
                raise(result, ResultState.Error);
                sb.AppendLine("--Unknown error occured while reading the patterns");
                result.addValue("patternErr", new ResultValue(ResultState.Error));
            }
            sb.AppendLine();
        }

        /// <summary>
        /// A managed agent names its server in the "Server" value of the client key.
        /// </summary>
        private void checkManagedState(Result result, StringBuilder sb)
        {
            using (RegistryKey key = openClientKey(null))
            {
                string server = key == null ? string.Empty : Convert.ToString(key.GetValue("Server"));
                if (string.IsNullOrEmpty(server))
                {
                    raise(result, ResultState.Warning);
                    sb.AppendLine("--WARNING: the agent is not managed by a server");
                    result.addValue("notManaged", new ResultValue(ResultState.Warning));
                }
                else
                {
                    sb.AppendLine("--OK: managed by " + server);
                    var val = new ResultValue(ResultState.Ok);
                    val.addValue("server", server);
                    result.addValue("managed", val);
                }
            }
        }

        private void checkRemoteManagerAgent(Result result, StringBuilder sb)
        {
            checkServices(Helpers.ServiceInfo.Services.getAutomaticServices(new List<string> { "Remote Manager" }, true),
                "Remote Manager agent", "remoteManager", result, sb);
        }

        private void checkRealtimeScan(Result result, StringBuilder sb)
        {
            checkServices(Helpers.ServiceInfo.Services.getAutomaticServices(new List<string> { realtimeScanService }, false),
                "real-time scan", "realtimeScan", result, sb);
        }

        /// <summary>
        /// Not found or not running is critical.
        /// </summary>
        private void checkServices(List<ServiceController> services, string what, string key, Result result, StringBuilder sb)
        {
            try
            {
                if (services.Count == 0)
                {
                    raise(result, ResultState.Critical);
                    sb.AppendLine("--ERROR: " + what + " service not found");
                    result.addValue(key, new ResultValue(ResultState.Critical));
                    return;
                }
                foreach (ServiceController sc in services)
                {
                    ResultValue val;
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        raise(result, ResultState.Critical);
                        val = new ResultValue(ResultState.Critical);
                        sb.AppendLine("--ERROR: " + sc.DisplayName + " state is " + sc.Status);
                    }
                    else
                    {
                        val = new ResultValue(ResultState.Ok);
                        sb.AppendLine("--OK: " + sc.DisplayName + " is running");
                    }
                    val.addValue("svcName", sc.ServiceName);
                    val.addValue("svcState", sc.Status.ToString());
                    result.addValue(key, val);
                }
            }
            catch (Exception ex)
            {
                log4.Error("TrendMicro " + what, ex);
                raise(result, ResultState.Error);
                sb.AppendLine("--Unknown error occured while checking the " + what);
                result.addValue(key + "Err", new ResultValue(ResultState.Error));
            }
        }

        /// <summary>
        /// Hotfixes are reported for information (subkey HotFix of the client key).
        /// </summary>
        private void listHotfixes(Result result, StringBuilder sb)
        {
            using (RegistryKey hotfix = openClientKey("HotFix"))
            {
                if (hotfix == null)
                {
                    return;
                }
                foreach (string name in hotfix.GetValueNames())
                {
                    sb.AppendLine("--INFO: hotfix " + name + " " + Convert.ToString(hotfix.GetValue(name)));
                    var val = new ResultValue(ResultState.Information);
                    val.addValue("name", name);
                    result.addValue("hotfix", val);
                }
            }
        }

        /// <summary>
        /// Virus events of Trend Micro in the Application log of the last days. A virus that was
        /// cleaned, deleted or quarantined alerts only with alertHandledVirus.
        /// </summary>
        private void checkVirusEvents(bool alertHandledVirus, int lookbackDays, Result result, StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("Virus infections (last " + lookbackDays + " days)");
            try
            {
                DateTime since = DateTime.Now.AddDays(-lookbackDays);
                int open = 0;
                int handled = 0;
                using (var appLog = new EventLog("Application"))
                {
                    foreach (EventLogEntry entry in appLog.Entries)
                    {
                        if (entry.TimeGenerated < since
                            || (entry.Source.IndexOf("Trend", StringComparison.OrdinalIgnoreCase) < 0
                                && entry.Source.IndexOf("OfficeScan", StringComparison.OrdinalIgnoreCase) < 0)
                            || entry.Message.IndexOf("virus", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        string msg = entry.Message.ToLowerInvariant();
                        bool isHandled = msg.Contains("cleaned") || msg.Contains("deleted") || msg.Contains("quarantined");
                        if (isHandled)
                        {
                            handled++;
                        }
                        else
                        {
                            open++;
                        }
                        if (!isHandled || alertHandledVirus)
                        {
                            sb.AppendLine("--ERROR: " + entry.TimeGenerated + " " + entry.Message);
                        }
                    }
                }
                int alerting = alertHandledVirus ? open + handled : open;
                ResultValue val = new ResultValue(alerting > 0 ? ResultState.Critical : ResultState.Ok);
                if (alerting > 0)
                {
                    raise(result, ResultState.Critical);
                }
                else
                {
                    sb.AppendLine("--OK: no virus infection");
                }
                val.addValue("openCnt", open);
                val.addValue("handledCnt", handled);
                result.addValue("virusInfo", val);
            }
            catch (Exception ex)
            {
                log4.Error("TrendMicro virus", ex);
                raise(result, ResultState.Error);
                sb.AppendLine("--Unknown error occured while reading the virus events");
                result.addValue("virusErr", new ResultValue(ResultState.Error));
            }
        }
    }
}
