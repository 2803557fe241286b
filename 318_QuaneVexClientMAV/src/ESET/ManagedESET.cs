using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using QuaneVex.Utilities;

namespace QuaneVex.Client.MAV.ESET
{
    /// <summary>
    /// Installs and drives the local ESET endpoint product for agent 209 (Managed ESET).
    ///
    /// Every query and change goes through ESET's RMM command line, eRmm.exe in the product folder,
    /// which answers each command with one JSON-RPC object: {"result": {...}} on success or
    /// {"error": {"id": n, "text": "..."}} (id 6: RMM disabled). ESETCommandStatus reads that
    /// reply; the parsed "result" object goes into its Result. Where ESET's documented verbs give
    /// no setting (module switches, exclusion lists, USB rules, notifications, proxy), a settings
    /// fragment is written to a JSON file and applied with "set configuration".
    /// </summary>
    public class ManagedESET
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ManagedESET));

        private const string ESET_SETUP_BASE = "https://downloads.vendor.example/download/tools/ESET/";
        private const string ESET_VERSION_FILE = ESET_SETUP_BASE + "version.txt";
        private const string ESET_INFO_KEY = @"SOFTWARE\ESET\ESET Security\CurrentVersion\Info";

        /// <summary>true: ESET Endpoint Security ("endpointSec"); false: ESET Endpoint Antivirus.</summary>
        public bool UseEsetSecurity { get; set; }

        #region installation

        /// <summary>
        /// Downloads the product MSI (through the file depot, cached 24 h) and runs msiexec on it.
        /// 0 on success, else msiexec's exit code; -1 download failed, -2 msiexec could not run,
        /// -5 another MSI setup is running. An upgrade is the same MSI run over the installed one.
        /// </summary>
        public int install(IContainerLink link, bool upgrade)
        {
            if (Process.GetProcessesByName("msiexec").Length > 1)
            {
                log4.Debug("ManagedESET: another setup is running");
                return -5;
            }

            string msi = downloadSetup(link);
            if (msi == null)
            {
                return -1;
            }

            try
            {
                string logFile = Path.Combine(PathTools.getDataFolder("ESET"), upgrade ? "upgrade.log" : "install.log");
                var info = new ProcessStartInfo("msiexec", "/qn /norestart /i \"" + msi + "\" /l*v \"" + logFile + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(info))
                {
                    p.WaitForExit();
                    // 3010: success, reboot required.
                    return p.ExitCode == 3010 ? 0 : p.ExitCode;
                }
            }
            catch (Exception e)
            {
                log4.Debug("ManagedESET install", e);
                return -2;
            }
        }

        private string setupName()
        {
            string product = UseEsetSecurity ? "ees" : "eea";
            return product + (OSTools.getArchitecture() == 64 ? "_nt64.msi" : "_nt32.msi");
        }

        private string downloadSetup(IContainerLink link)
        {
            string target = Path.Combine(PathTools.getDataFolder("ESET"), setupName());
            string result = null;
            using (var wait = new ManualResetEvent(false))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                FileDownload.Instance.download(ESET_SETUP_BASE + setupName(), TimeSpan.FromHours(24), file =>
                {
                    File.Copy(file, target, true);
                    result = target;
                }, ex => log4.Debug("ManagedESET download failed", ex), () => wait.Set(), filedepotHost: link?.findFiledepot());
                wait.WaitOne();
            }
            return result;
        }

        /// <summary>
        /// Compares the installed ProductVersion with the version the vendor publishes beside the
        /// MSIs. When either cannot be read the module counts as up to date, so no upgrade is
        /// started on a guess.
        /// </summary>
        public bool isModulUpToDate(IContainerLink link)
        {
            try
            {
                Version installed = installedVersion();
                string published = FileDownload.Instance.downloadString(ESET_VERSION_FILE, link?.findFiledepot(), TimeSpan.FromHours(6));
                if (installed == null || !Version.TryParse((published ?? "").Trim(), out Version available))
                {
                    return true;
                }
                return installed >= available;
            }
            catch (Exception e)
            {
                log4.Debug("ManagedESET version check", e);
                return true;
            }
        }

        private Version installedVersion()
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = baseKey.OpenSubKey(ESET_INFO_KEY))
                {
                    if (Version.TryParse(key?.GetValue("ProductVersion") as string ?? "", out Version v)) return v;
                }
            }
            return null;
        }

        private string installDir()
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = baseKey.OpenSubKey(ESET_INFO_KEY))
                {
                    string dir = key?.GetValue("InstallDir") as string;
                    if (!string.IsNullOrEmpty(dir)) return dir;
                }
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ESET", "ESET Security");
        }

        #endregion

        #region eRmm

        /// <summary>Runs eRmm.exe with the given arguments and reads its reply.</summary>
        private ESETCommandStatus run(string arguments)
        {
            string output = string.Empty;
            try
            {
                var info = new ProcessStartInfo(Path.Combine(installDir(), "eRmm.exe"), arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (var p = Process.Start(info))
                {
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }
            }
            catch (Exception e)
            {
                log4.Debug("ManagedESET eRmm " + arguments, e);
                var failed = new ESETCommandStatus(string.Empty);
                failed.ErrorMsg = e.Message;
                return failed;
            }

            var status = new ESETCommandStatus(output);
            if (status.State == ESETCmdState.Success)
            {
                try
                {
                    status.Result = JObject.Parse(output)["result"];
                }
                catch (Exception)
                {
                }
            }
            return status;
        }

        /// <summary>Writes settings into a file and applies it with "set configuration".</summary>
        private ESETCommandStatus applySettings(JObject settings)
        {
            string file = Path.Combine(PathTools.getDataFolder("ESET"), "settings_" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, settings.ToString());
                return run("set configuration --file \"" + file + "\" --format json");
            }
            finally
            {
                try { File.Delete(file); } catch (Exception) { }
            }
        }

        public void doActivation(string keyOrID, string username, string password)
        {
            // eRmm activates with the licence key; the business account the licence belongs to is
            // only logged (agent 209 stores it beside the key to notice a licence move).
            log4.Debug("ManagedESET activation, business account: " + username);
            var status = run("start activation --key \"" + keyOrID + "\"");
            if (status.State != ESETCmdState.Success)
            {
                log4.Debug("ManagedESET activation failed: " + status.ErrorMsg);
            }
        }

        /// <summary>
        /// Product, licence, update and protection state in one EsetProductInfo (in Result when
        /// State is Success). The first failing query's status is returned as it is, so 209 sees
        /// RMMDisabled or the error text.
        /// </summary>
        public ESETCommandStatus getESETProductInfo()
        {
            var app = run("get application-info");
            if (app.State != ESETCmdState.Success) return app;

            var info = new EsetProductInfo();
            JToken a = app.Result as JToken;
            info.ProductName = a?.Value<string>("description") ?? string.Empty;
            info.ProductVersion = a?.Value<string>("version") ?? string.Empty;

            var lic = run("get license-info");
            if (lic.State == ESETCmdState.Success)
            {
                info.ExpirationDate = parseTime((lic.Result as JToken)?.Value<string>("expiration_date"));
            }

            var upd = run("get update-status");
            if (upd.State == ESETCmdState.Success)
            {
                JToken u = upd.Result as JToken;
                info.LastSuccessFullUpdate = parseTime(u?.Value<string>("last_successful_update_time"));
            }

            var prot = run("get protection-status");
            if (prot.State == ESETCmdState.Success)
            {
                readProtection(prot.Result as JToken, info);
            }

            var log = run("get logs --name virlog");
            if (log.State == ESETCmdState.Success)
            {
                info.VirusEntries = readVirusLog(log.Result as JToken);
            }

            app.Result = info;
            return app;
        }

        /// <summary>
        /// status_id (0 ok, 1 attention, 2 risk), its messages, the reboot flag and the module
        /// states ("features": [{"name": ..., "state": "enabled"}]).
        /// </summary>
        internal static void readProtection(JToken p, EsetProductInfo info)
        {
            if (p == null) return;
            info.AlertStatus = p.Value<int?>("status_id") ?? 0;
            info.AlertIds = new List<string>();
            if (p["messages"] is JArray messages)
            {
                foreach (var m in messages)
                {
                    string text = m.Type == JTokenType.Object ? (m.Value<string>("text") ?? m.Value<string>("id")) : m.ToString();
                    if (!string.IsNullOrEmpty(text)) info.AlertIds.Add(text);
                }
            }
            else if (!string.IsNullOrEmpty(p.Value<string>("status_text")) && info.AlertStatus != 0)
            {
                info.AlertIds.Add(p.Value<string>("status_text"));
            }
            info.RebootRequired = p.Value<bool?>("reboot_required") ?? false;

            if (p["features"] is JArray features)
            {
                foreach (var f in features)
                {
                    bool on = string.Equals(f.Value<string>("state"), "enabled", StringComparison.OrdinalIgnoreCase);
                    switch (f.Value<string>("name"))
                    {
                        case "real_time_file_system_protection": info.OnAccessActive = on; break;
                        case "device_control": info.DeviceProtectActive = on; break;
                        case "email_client_protection": info.MailProtectActive = on; break;
                        case "web_access_protection": info.WebProtectActive = on; break;
                        case "network_attack_protection": info.GuardNetworkScanActive = on; break;
                        case "host_intrusion_prevention_system": info.IDSActive = on; break;
                    }
                }
            }
        }

        /// <summary>Rows of the detection log; a row whose action holds no error counts as handled.</summary>
        internal static List<ESETVirusEntry> readVirusLog(JToken log)
        {
            var list = new List<ESETVirusEntry>();
            JArray rows = (log as JObject)?["virlog"] as JArray ?? log as JArray;
            if (rows == null) return list;
            foreach (var r in rows)
            {
                var e = new ESETVirusEntry
                {
                    Name = r.Value<string>("Detection") ?? r.Value<string>("Threat") ?? string.Empty,
                    File = r.Value<string>("Object") ?? string.Empty,
                    Process = r.Value<string>("Process") ?? r.Value<string>("Application") ?? string.Empty,
                    TimeOccured = parseTime(r.Value<string>("Time")),
                    ActionTaken = r.Value<string>("Action") ?? string.Empty,
                    ActionError = r.Value<string>("ActionError") ?? string.Empty
                };
                string action = e.ActionTaken.ToLowerInvariant();
                e.IsHandled = string.IsNullOrEmpty(e.ActionError)
                    && (action.Contains("clean") || action.Contains("delete") || action.Contains("quarantin") || action.Contains("blocked"));
                list.Add(e);
            }
            return list;
        }

        internal static DateTime parseTime(string text)
        {
            if (string.IsNullOrEmpty(text)) return DateTime.MinValue;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t) ? t : DateTime.MinValue;
        }

        internal static string featureName(ESETComponent component)
        {
            switch (component)
            {
                case ESETComponent.OAS_RealTime: return "real_time_file_system_protection";
                case ESETComponent.OAS_DeviceControl: return "device_control";
                case ESETComponent.OAS_MailChecker: return "email_client_protection";
                case ESETComponent.OAS_WebChecker: return "web_access_protection";
                case ESETComponent.OAS_GuardNetwork: return "network_attack_protection";
                default: return "host_intrusion_prevention_system";
            }
        }

        public ESETCommandStatus updateComponentState(ESETComponent component, bool enable)
        {
            return run("set feature-state --feature " + featureName(component) + " --state " + (enable ? "enabled" : "disabled"));
        }

        public ESETCommandStatus updatePathRules(List<string> paths)
        {
            return applySettings(new JObject { ["performance_exclusions"] = new JArray(paths.Cast<object>().ToArray()) });
        }

        public ESETCommandStatus updateUrlRules(List<string> urls)
        {
            return applySettings(new JObject { ["web_access_allowed_addresses"] = new JArray(urls.Cast<object>().ToArray()) });
        }

        public ESETCommandStatus updateProcesses(List<string> processes)
        {
            return applySettings(new JObject { ["processes_exclusions"] = new JArray(processes.Cast<object>().ToArray()) });
        }

        /// <summary>
        /// Device control rules: the listed devices (vendor/product/serial ids) are allowed; with
        /// blockAll every other USB storage device is blocked, else only read access is logged.
        /// </summary>
        public ESETCommandStatus updateUSBRules(List<string> allowedDevices, bool blockAll)
        {
            var rules = new JArray();
            foreach (var d in allowedDevices)
            {
                rules.Add(new JObject { ["device"] = d, ["action"] = "allow" });
            }
            rules.Add(new JObject { ["device"] = "*", ["type"] = "usb_storage", ["action"] = blockAll ? "block" : "allow" });
            return applySettings(new JObject { ["device_control_rules"] = rules });
        }

        public ESETCommandStatus updateNotifications(ESETNotification notification, bool enable)
        {
            return applySettings(new JObject { ["notifications"] = new JObject { ["browser_alerts"] = enable } });
        }

        /// <summary>Silent (terminal) mode: the product shows no GUI notifications.</summary>
        public ESETCommandStatus setTerminalMode(bool silent)
        {
            return applySettings(new JObject { ["gui_silent_mode"] = silent });
        }

        /// <summary>A custom proxy as host/port (with credentials when given); ProxyType NO turns it off.</summary>
        public ESETCommandStatus setProxy(ProxyConfig proxy)
        {
            bool use = proxy != null && proxy.Type != QuaneVex.DataTypes.Enums.ProxyType.NO && !string.IsNullOrEmpty(proxy.Host);
            var p = new JObject { ["use_proxy"] = use };
            if (use)
            {
                p["host"] = proxy.Host;
                p["port"] = proxy.Port;
                if (!string.IsNullOrEmpty(proxy.Username))
                {
                    p["username"] = proxy.Username;
                    p["password"] = proxy.Password ?? string.Empty;
                }
            }
            return applySettings(new JObject { ["proxy"] = p });
        }

        /// <summary>Blocked devices from the device control log; Result: device name → device id.</summary>
        public ESETCommandStatus getBlockedDevices()
        {
            var status = run("get logs --name devctrllog");
            if (status.State != ESETCmdState.Success) return status;

            var devices = new Dictionary<string, string>();
            JArray rows = (status.Result as JObject)?["devctrllog"] as JArray ?? status.Result as JArray;
            if (rows != null)
            {
                foreach (var r in rows)
                {
                    if (!(r.Value<string>("Action") ?? "").ToLowerInvariant().Contains("block")) continue;
                    string name = r.Value<string>("Device") ?? r.Value<string>("Name") ?? string.Empty;
                    string id = r.Value<string>("Serial") ?? r.Value<string>("Device id") ?? name;
                    if (!string.IsNullOrEmpty(name) && !devices.ContainsKey(name)) devices.Add(name, id);
                }
            }
            status.Result = devices;
            return status;
        }

        /// <summary>
        /// Weekly scheduled task "ESET Managed Scan" on the given days and "HH:mm" time, running an
        /// in-depth scan of the local drives through eRmm.
        /// </summary>
        public void createScanTask(DaysOfWeek days, string time)
        {
            using (TaskService ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                WeeklyTrigger wt = new WeeklyTrigger(DaysOfTheWeek.Sunday);
                wt.WeeksInterval = 1;
                wt.DaysOfWeek = days.convertToDaysOfTheWeek();
                wt.StartBoundary = DateTime.Today + DateTime.ParseExact(time, "HH:mm", CultureInfo.InvariantCulture).TimeOfDay;
                td.Triggers.Add(wt);
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Actions.Add(new ExecAction(Path.Combine(installDir(), "eRmm.exe"), "start scan --profile \"@In-depth scan\" --target \"${LocalDrives}\"", null));
                ts.RootFolder.RegisterTaskDefinition(@"ESET Managed Scan", td, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.S4U, null);
            }
        }

        #endregion
    }
}
