/*
 * Reads volume and disk health through WMI queries and turns one volume's state into an agent
 * result. getDrives builds the volume map that getConfigs, the remote drive list and
 * getDiskHealthResult all key by the same string, so a configured volume only matches when it is
 * in that form. getDiskHealthResult queries that map again on every call, adds one result value
 * per check (volume or disk, latency, events), and ORs each failure into a single flag that
 * decides the final state. The class keeps no state between calls, and each WMI query opens and
 * disposes its own searcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.VdsDiskHealthAgent
{
    /// <summary>
    /// Disk and volume health from Windows' storage management API (WMI root\Microsoft\Windows\Storage:
    /// MSFT_Volume, MSFT_Partition, MSFT_Disk, whose HealthStatus/OperationalStatus numbers the enums
    /// beside this class carry), or in legacy mode from Win32_LogicalDisk; bad-disk events from the
    /// System event log. A healthy volume leaves the result in WARNING, a bad one in ERROR: the state
    /// the PC agent (267) reads as healthy and faulty.
    /// </summary>
    public class DriveHealthFunctions
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DriveHealthFunctions));
        private const string STORAGE = @"root\Microsoft\Windows\Storage";

        /// <summary>One bad-disk event of the System log.</summary>
        public class EventData
        {
            public DateTime Occured { get; set; }
            public string Text { get; set; } = string.Empty;
        }

        /// <summary>
        /// Event ids that tell of a failing disk, by source: disk 7 (bad block), 11 (controller error),
        /// 51 (paging error), 153 (IO retried); Ntfs 55 (corrupt file system structure).
        /// </summary>
        private static readonly Dictionary<string, long[]> BAD_EVENTS = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "disk", new long[] { 7, 11, 51, 153 } },
            { "Ntfs", new long[] { 55 } }
        };

        /// <summary>
        /// Runs one WQL query in the given WMI namespace and returns the matching objects.
        /// </summary>
        private static IEnumerable<ManagementObject> query(string scope, string wql)
        {
            // ToList reads all results while the searcher is still open, so callers can enumerate
            // them after it is disposed.
            using (var searcher = new ManagementObjectSearcher(scope, wql))
                return searcher.Get().Cast<ManagementObject>().ToList();
        }

        public Dictionary<string, DriveObject> getDrives()
        {
            // Defaults to the storage API, not the legacy logical-disk query.
            return getDrives(false);
        }

        /// <summary>
        /// The fixed volumes keyed by "C:" (or the volume path where there is no letter), with their
        /// health (legacy: the logical disk's status) and the letter without colon.
        /// </summary>
        public Dictionary<string, DriveObject> getDrives(bool useLegacyMode)
        {
            var drives = new Dictionary<string, DriveObject>();
            if (useLegacyMode)
            {
                // DriveType = 3 limits the list to local fixed disks, and DeviceID, such as "C:",
                // becomes the key.
                foreach (ManagementObject d in query(@"root\cimv2", "SELECT DeviceID, Status, VolumeDirty FROM Win32_LogicalDisk WHERE DriveType = 3"))
                {
                    string id = Convert.ToString(d["DeviceID"]);
                    string status = Convert.ToString(d["Status"]);
                    // An empty Status falls back to the dirty flag: VolumeDirty true gives
                    // "Dirty", and false or null gives "OK", the only status that passes the
                    // legacy check in getDiskHealthResult.
                    if (string.IsNullOrEmpty(status))
                        status = true.Equals(d["VolumeDirty"]) ? "Dirty" : "OK";
                    // The indexer lets a repeated key overwrite the earlier entry; the letter
                    // drops its colon, so "C:" is stored as "C".
                    drives[id] = new DriveObject { DriveLetter = id.TrimEnd(':'), Status = status };
                }
                return drives;
            }
            foreach (ManagementObject v in query(STORAGE, "SELECT DriveLetter, Path, HealthStatus, DriveType FROM MSFT_Volume WHERE DriveType = 3"))
            {
                // A null DriveLetter becomes '\0', meaning no letter, and the key then falls back
                // to the volume's Path.
                char letter = Convert.ToChar(v["DriveLetter"] ?? '\0');
                string letterStr = letter == '\0' ? string.Empty : letter.ToString();
                string key = letterStr.Length > 0 ? letterStr + ":" : Convert.ToString(v["Path"]);
                // The numeric HealthStatus is cast to the enum and named, e.g. 0 gives "Healthy";
                // a number with no member stays as its digits.
                drives[key] = new DriveObject { DriveLetter = letterStr, Status = ((HealthStatus)Convert.ToInt32(v["HealthStatus"])).ToString() };
            }
            return drives;
        }

        /// <summary>Every partition as "Disk n Partition m", with its drive letter and size.</summary>
        public Dictionary<string, string> getAllPartitions()
        {
            var parts = new Dictionary<string, string>();
            foreach (ManagementObject p in query(STORAGE, "SELECT DiskNumber, PartitionNumber, DriveLetter, Size FROM MSFT_Partition"))
            {
                char letter = Convert.ToChar(p["DriveLetter"] ?? '\0');
                // Size is divided by 2^30 and rounded to one decimal, e.g. 536870912000 bytes with
                // letter E gives "E: (500 GB)"; a partition without a letter shows "-".
                parts[partitionName(p)] = (letter == '\0' ? "-" : letter + ":") + " (" + Math.Round(Convert.ToDouble(p["Size"]) / 1073741824d, 1) + " GB)";
            }
            return parts;
        }

        /// <summary>
        /// getAllPartitions keys and the ignoreOfflinePartition entries both use this exact format,
        /// so they must match it character for character.
        /// </summary>
        private static string partitionName(ManagementObject p)
        {
            return "Disk " + p["DiskNumber"] + " Partition " + p["PartitionNumber"];
        }

        /// <summary>One configuration per fixed volume with a letter.</summary>
        public List<AgentConfiguration> getConfigs()
        {
            var configs = new List<AgentConfiguration>();
            // Volumes without a letter are skipped; the key, e.g. "C:", is stored as the volume
            // setting, the same form getDiskHealthResult looks up.
            foreach (KeyValuePair<string, DriveObject> d in getDrives(false).Where(d => d.Value.DriveLetter.Length > 0))
            {
                var config = new AgentConfiguration("VdsDiskHealthAgent", "Disk Health " + d.Key, 60);
                config.addSetting("volume", d.Key);
                configs.Add(config);
            }
            return configs;
        }

        public Result getDiskHealthResult(string volume, double maxLatency, bool useLegacyMode, bool disableEventCheck, int interval, Result result)
        {
            // Passes an empty ignore list, so no offline disk is excused.
            return getDiskHealthResult(volume, maxLatency, useLegacyMode, disableEventCheck, string.Empty, interval, result);
        }

        /// <summary>
        /// Checks one volume: its health and the disks under it (legacy: the logical disk's status),
        /// the average transfer latency in ms against maxLatency (-1: off), and unless disabled the bad
        /// disk events of the last interval minutes. A disk that is offline counts as healthy when one
        /// of its partitions is in ignoreOfflinePartition.
        /// </summary>
        public Result getDiskHealthResult(string volume, double maxLatency, bool useLegacyMode, bool disableEventCheck, string ignoreOfflinePartition, int interval, Result result)
        {
            var msg = new StringBuilder();
            DriveObject drive;
            // The volume must be given in key form, e.g. "C:"; if it is not found, the result is
            // set to ERROR and returned before any other check runs.
            if (!getDrives(useLegacyMode).TryGetValue(volume, out drive))
            {
                var nf = new ResultValue(ResultState.ERROR);
                nf.addValue("name", volume);
                result.addValue("drvnotfound", nf);
                result.State = ResultState.ERROR;
                result.Message = "Volume " + volume + " not found";
                return result;
            }
            bool bad = false;
            if (useLegacyMode)
            {
                // Only the exact text "OK" passes, so "Dirty" or any other status marks the volume
                // bad.
                bool ok = drive.Status == "OK";
                bad |= !ok;
                var v = new ResultValue(ok ? ResultState.WARNING : ResultState.ERROR);
                v.addValue("name", volume);
                v.addValue("diskState", drive.Status);
                result.addValue("oldVolInfo", v);
                msg.AppendLine((ok ? "--OK: " : "--ERROR: ") + "Volume " + volume + " is " + drive.Status);
            }
            else
            {
                // Entries of this list are compared with partitionName output, e.g. "Disk 1
                // Partition 2".
                List<string> ignored = OCCRemoteListParser.parseRemoteList(ignoreOfflinePartition);
                bool volOk = drive.Status == HealthStatus.Healthy.ToString();
                bad |= !volOk;
                msg.AppendLine((volOk ? "--OK: " : "--ERROR: ") + "Volume " + volume + " is " + drive.Status);
                // A volume without a letter cannot be matched to partitions, so it gets no disk
                // entries and only its own health counts.
                var parts = drive.DriveLetter.Length == 0 ? new List<ManagementObject>()
                    : query(STORAGE, "SELECT DiskNumber, PartitionNumber FROM MSFT_Partition WHERE DriveLetter = '" + drive.DriveLetter + "'").ToList();
                // Grouping by disk number means a disk that holds several of the volume's
                // partitions is queried and reported only once.
                foreach (var diskParts in parts.GroupBy(p => Convert.ToUInt32(p["DiskNumber"])))
                {
                    foreach (ManagementObject d in query(STORAGE, "SELECT Number, FriendlyName, HealthStatus, OperationalStatus FROM MSFT_Disk WHERE Number = " + diskParts.Key))
                    {
                        var health = (DiskHealth)Convert.ToInt32(d["HealthStatus"]);
                        // Only the first OperationalStatus code is used; a null array becomes 0
                        // (Unknown), and an empty array also yields 0, neither of which passes.
                        var opState = (DiskOperationalState)Convert.ToInt32(((ushort[])d["OperationalStatus"] ?? new ushort[] { 0 }).FirstOrDefault());
                        // An Offline disk is excused only if one of its partitions with this
                        // letter is listed; its health must still be Healthy for ok.
                        bool ignoreOffline = opState == DiskOperationalState.Offline && diskParts.Any(p => ignored.Contains(partitionName(p)));
                        // volOk is folded in, so an unhealthy volume also marks every disk entry
                        // under it as ERROR.
                        bool ok = health == DiskHealth.Healthy && (opState == DiskOperationalState.OK || opState == DiskOperationalState.Online || ignoreOffline) && volOk;
                        bad |= !ok;
                        var v = new ResultValue(ok ? ResultState.WARNING : ResultState.ERROR);
                        v.addValue("name", volume);
                        v.addValue("disk", Convert.ToString(d["FriendlyName"]));
                        v.addValue("diskHealth", health.ToString());
                        v.addValue("opState", opState.ToString());
                        v.addValue("volHealth", drive.Status);
                        result.addValue("diskAPI", v);
                        msg.AppendLine((ok ? "--OK: " : "--ERROR: ") + "Disk " + d["FriendlyName"] + " is " + health + " / " + opState);
                    }
                }
            }

            // -1 turns the latency check off, and a volume without a letter has no counter
            // instance to read.
            if (maxLatency != -1 && drive.DriveLetter.Length > 0)
            {
                using (var counter = new PerformanceCounter("LogicalDisk", "Avg. Disk sec/Transfer", drive.DriveLetter + ":"))
                {
                    // The first NextValue only sets a baseline for this averaged counter; the
                    // reading after the one-second pause covers that second.
                    counter.NextValue();
                    Thread.Sleep(1000);
                    // The counter reports seconds, so 0.0123 becomes 12.3 ms.
                    double latency = Math.Round(counter.NextValue() * 1000d, 1);
                    // A latency equal to maxLatency still passes.
                    bool ok = latency <= maxLatency;
                    bad |= !ok;
                    var v = new ResultValue(ok ? ResultState.WARNING : ResultState.ERROR);
                    v.addValue("latency", latency);
                    v.addValue("maxLatency", maxLatency);
                    result.addValue("latency", v);
                    msg.AppendLine((ok ? "--OK: " : "--ERROR: ") + "Latency " + latency + " ms");
                }
            }

            if (!disableEventCheck)
            {
                // Looks back interval minutes, at least one, so an interval of 0 scans the last
                // minute; every matching event counts as an error.
                foreach (EventData e in readEvents(DateTime.Now.AddMinutes(-Math.Max(interval, 1))))
                {
                    bad = true;
                    var v = new ResultValue(ResultState.ERROR);
                    v.addValue("date", e.Occured.ToString());
                    v.addValue("msg", e.Text);
                    result.addValue("diskEvents", v);
                    msg.AppendLine("--ERROR: " + e.Occured + " " + e.Text);
                }
            }

            result.State = bad ? ResultState.ERROR : ResultState.WARNING;
            result.Message = msg.ToString();
            return result;
        }

        /// <summary>The bad-disk events of the last days.</summary>
        public List<EventData> readEventHealthV2(int days)
        {
            // Uses the same filter as the check, e.g. days = 7 returns matching entries generated
            // within the last seven days.
            return readEvents(DateTime.Now.AddDays(-days));
        }

        private List<EventData> readEvents(DateTime since)
        {
            var events = new List<EventData>();
            using (var log = new EventLog("System"))
            {
                // Each entry of the System log is read; it qualifies only when it is recent
                // enough, its source is a BAD_EVENTS key (case ignored), and the low 16 bits of
                // InstanceId, the event id, are in that source's list.
                foreach (EventLogEntry e in log.Entries)
                {
                    long[] ids;
                    if (e.TimeGenerated >= since && BAD_EVENTS.TryGetValue(e.Source, out ids) && ids.Contains(e.InstanceId & 0xFFFF))
                        events.Add(new EventData { Occured = e.TimeGenerated, Text = e.Message });
                }
            }
            return events;
        }
    }
}
