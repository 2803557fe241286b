using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Xml.Linq;
using log4net;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace QuaneVex.Client.MAV.Defender
{
    /// <summary>
    /// Reads and sets Microsoft Defender Antivirus for agent 211 (Managed Windows Defender).
    /// Defender is reached through its WMI provider root\Microsoft\Windows\Defender
    /// (MSFT_MpComputerStatus, MSFT_MpPreference with its static Add/Set methods,
    /// MSFT_MpThreat/MSFT_MpThreatDetection), MpCmdRun.exe for signature updates and scans, and
    /// the Defender operational event log for apps blocked by controlled folder access. Writes
    /// throw when Defender refuses them (group policy); 211 catches that.
    /// </summary>
    public class ManagedWindowsDefender
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ManagedWindowsDefender));
        private const string DEFENDER_NS = @"root\Microsoft\Windows\Defender";

        /// <summary>
        /// Windows 8 / Server 2016 and later; Windows Server 2012 (R2) only as a core installation,
        /// the only one there with the Defender WMI provider.
        /// </summary>
        public bool isProductSupported()
        {
            Version v = Environment.OSVersion.Version;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || v < new Version(6, 2)) return false;
            if (v.Major >= 10) return true;
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                string type = key?.GetValue("InstallationType") as string ?? "Client";
                return type == "Client" || type == "Server Core";
            }
        }

        /// <summary>The Defender WMI provider answers.</summary>
        public bool isProductAPIInstalled()
        {
            try
            {
                return query("SELECT * FROM MSFT_MpComputerStatus").Count > 0;
            }
            catch (Exception e)
            {
                log4.Debug("Defender WMI not available", e);
                return false;
            }
        }

        private static List<ManagementBaseObject> query(string wql)
        {
            var scope = new ManagementScope(DEFENDER_NS);
            scope.Connect();
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql)))
            {
                return searcher.Get().Cast<ManagementBaseObject>().ToList();
            }
        }

        private static bool flag(ManagementBaseObject o, string name)
        {
            try { return o[name] is bool b && b; } catch (ManagementException) { return false; }
        }

        private static long number(ManagementBaseObject o, string name)
        {
            try { return o[name] == null ? 0 : Convert.ToInt64(o[name], CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
        }

        private static DateTime time(ManagementBaseObject o, string name)
        {
            try { return o[name] is string s && s.Length > 0 ? ManagementDateTimeConverter.ToDateTime(s) : DateTime.MinValue; } catch (Exception) { return DateTime.MinValue; }
        }

        public DefenderProductInfo getProductInfo()
        {
            var info = new DefenderProductInfo();
            var status = query("SELECT * FROM MSFT_MpComputerStatus").FirstOrDefault();
            if (status != null)
            {
                info.AvModuleActive = flag(status, "AntivirusEnabled");
                info.AsModuleActive = flag(status, "AntispywareEnabled");
                info.isEnabled = flag(status, "AMServiceEnabled") && info.AvModuleActive;
                info.RealTimeProtectionActive = flag(status, "RealTimeProtectionEnabled");
                info.OnAccessActive = flag(status, "OnAccessProtectionEnabled");
                info.TamperProtected = flag(status, "IsTamperProtected");
                info.ProductVersion = status["AMProductVersion"] as string ?? string.Empty;
                info.LastSuccessFullUpdate = time(status, "AntivirusSignatureLastUpdated");
            }

            var pref = query("SELECT * FROM MSFT_MpPreference").FirstOrDefault();
            if (pref != null)
            {
                info.MailGuardActive = !flag(pref, "DisableEmailScanning");
                info.isCloudEnabled = number(pref, "MAPSReporting") != 0;
                info.PuaActive = number(pref, "PUAProtection") == 1;
                info.RansomwareActive = number(pref, "EnableControlledFolderAccess") == 1;
            }

            info.VirusEntries = detections().Where(d => !d.IsHandled).ToList();
            return info;
        }

        /// <summary>Handled detections of the last 30 days, newest first.</summary>
        public List<DefenderVirusEntry> getLatestHandledVirusInfections()
        {
            return detections().Where(d => d.IsHandled && d.TimeOccured > DateTime.Now.AddDays(-30)).OrderByDescending(d => d.TimeOccured).ToList();
        }

        /// <summary>
        /// Every detection. ThreatStatusID 2/3/4/6/103–107 (quarantined, removed, cleaned, allowed,
        /// ...) count as handled; 1 (detected) and the failed states do not.
        /// </summary>
        private List<DefenderVirusEntry> detections()
        {
            var list = new List<DefenderVirusEntry>();
            var names = new Dictionary<long, string>();
            foreach (var t in query("SELECT * FROM MSFT_MpThreat"))
            {
                names[number(t, "ThreatID")] = t["ThreatName"] as string ?? string.Empty;
            }
            foreach (var d in query("SELECT * FROM MSFT_MpThreatDetection"))
            {
                long status = number(d, "ThreatStatusID");
                names.TryGetValue(number(d, "ThreatID"), out string name);
                list.Add(new DefenderVirusEntry
                {
                    Name = name ?? string.Empty,
                    Process = d["ProcessName"] as string ?? string.Empty,
                    TimeOccured = time(d, "InitialDetectionTime"),
                    ActionTaken = threatStatus(status),
                    AdditionalActionInfo = d["AdditionalActionsBitMask"]?.ToString() ?? string.Empty,
                    IsHandled = new long[] { 2, 3, 4, 6, 102, 103, 104, 105, 106, 107 }.Contains(status)
                });
            }
            return list;
        }

        private static string threatStatus(long id)
        {
            switch (id)
            {
                case 1: return "Detected";
                case 2: return "Cleaned";
                case 3: return "Quarantined";
                case 4: return "Removed";
                case 6: return "Allowed";
                case 102: return "QuarantineFailed";
                case 103: return "RemoveFailed";
                case 104: return "AllowFailed";
                case 105: return "Abandoned";
                case 107: return "BlockedFailed";
                default: return "Unknown (" + id + ")";
            }
        }

        /// <summary>Calls MSFT_MpPreference's static method ("Set" or "Add") with one parameter; throws when Defender refuses.</summary>
        private static void preference(string method, string parameter, object value)
        {
            var scope = new ManagementScope(DEFENDER_NS);
            scope.Connect();
            using (var cls = new ManagementClass(scope, new ManagementPath("MSFT_MpPreference"), null))
            {
                ManagementBaseObject args = cls.GetMethodParameters(method);
                args[parameter] = value;
                ManagementBaseObject result = cls.InvokeMethod(method, args, null);
                uint rc = Convert.ToUInt32(result?["ReturnValue"] ?? 0u, CultureInfo.InvariantCulture);
                if (rc != 0)
                {
                    throw new InvalidOperationException("MSFT_MpPreference." + method + " " + parameter + " returned " + rc);
                }
            }
        }

        public void updateComponent(DefenderComponent component, bool enable)
        {
            switch (component)
            {
                case DefenderComponent.RealTimeProtection:
                    preference("Set", "DisableRealtimeMonitoring", !enable);
                    break;
                case DefenderComponent.MailGuard:
                    preference("Set", "DisableEmailScanning", !enable);
                    break;
                case DefenderComponent.CloudProtection:
                    // 2 = advanced MAPS membership, 0 = off.
                    preference("Set", "MAPSReporting", (byte)(enable ? 2 : 0));
                    break;
                case DefenderComponent.PUAdetection:
                    preference("Set", "PUAProtection", (byte)(enable ? 1 : 0));
                    break;
                case DefenderComponent.RansomwareProtection:
                    preference("Set", "EnableControlledFolderAccess", (byte)(enable ? 1 : 0));
                    break;
            }
        }

        /// <summary>Adds the list to a MSFT_MpPreference list setting; an empty list changes nothing.</summary>
        private static void addAll(string parameter, List<string> values)
        {
            if (values == null || values.Count == 0) return;
            preference("Add", parameter, values.ToArray());
        }

        public void updatePathRules(List<string> paths) => addAll("ExclusionPath", paths);

        public void updateProcessRules(List<string> processes) => addAll("ExclusionProcess", processes);

        public void updateControlledFolderAccessAllowedApps(List<string> apps) => addAll("ControlledFolderAccessAllowedApplications", apps);

        public void updateControlledFolderAccessProtectedFolders(List<string> folders) => addAll("ControlledFolderAccessProtectedFolders", folders);

        private static string mpCmdRun()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
        }

        /// <summary>Starts a signature update (MpCmdRun -SignatureUpdate) and does not wait for it.</summary>
        public void triggerUpdate()
        {
            Process.Start(new ProcessStartInfo(mpCmdRun(), "-SignatureUpdate") { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
        }

        /// <summary>
        /// Weekly task "Defender Managed Scan" on the given days at "HH:mm" running MpCmdRun
        /// -Scan -ScanType 1 (quick) or 2 (full); startMissed runs a missed scan as soon as possible.
        /// </summary>
        public void createScanTask(ScanMode mode, DaysOfWeek days, string time, bool startMissed)
        {
            using (TaskService ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                td.Settings.StartWhenAvailable = startMissed;
                WeeklyTrigger wt = new WeeklyTrigger(DaysOfTheWeek.Sunday);
                wt.WeeksInterval = 1;
                wt.DaysOfWeek = days.convertToDaysOfTheWeek();
                wt.StartBoundary = DateTime.Today + DateTime.ParseExact(time, "HH:mm", CultureInfo.InvariantCulture).TimeOfDay;
                td.Triggers.Add(wt);
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Actions.Add(new ExecAction(mpCmdRun(), "-Scan -ScanType " + (mode == ScanMode.Full ? "2" : "1"), null));
                ts.RootFolder.RegisterTaskDefinition(@"Defender Managed Scan", td, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.S4U, null);
            }
        }

        /// <summary>
        /// Programs controlled folder access blocked within the given span: the "Process Name" of
        /// events 1123 in Microsoft-Windows-Windows Defender/Operational, newest first.
        /// </summary>
        public List<string> getBlockesAppsFromAR(TimeSpan span)
        {
            var apps = new List<string>();
            long ms = (long)span.TotalMilliseconds;
            string xpath = "*[System[(EventID=1123) and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]";
            var q = new EventLogQuery("Microsoft-Windows-Windows Defender/Operational", PathType.LogName, xpath) { ReverseDirection = true };
            using (var reader = new EventLogReader(q))
            {
                for (EventRecord r = reader.ReadEvent(); r != null; r = reader.ReadEvent())
                {
                    using (r)
                    {
                        XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
                        string process = XDocument.Parse(r.ToXml()).Descendants(ns + "Data")
                            .FirstOrDefault(d => (string)d.Attribute("Name") == "Process Name")?.Value;
                        if (!string.IsNullOrEmpty(process)) apps.Add(process);
                    }
                }
            }
            return apps;
        }
    }
}
