// Stand-in for an outside program: the inventory scanner pcscan_json.exe that the client's inventory task runs as
//   pcscan_json.exe "<destination folder>" LICENCE_KEY=<key> [-nevi nevipath="<folder>"]
// Not the scanner: it writes <destination folder>/<machine name>.json from this machine's own data (host, operating
// system, processors, memory, disks, network adapters), one array of entries per section, each entry with the HASH
// the inventory task compares. Without a key after LICENCE_KEY= it refuses to scan (exit code 3) and writes nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Stubs.PcScan
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dest = args.FirstOrDefault(a => !a.StartsWith("LICENCE_KEY=") && !a.StartsWith("-") && !a.StartsWith("nevipath="));
            string key = args.Where(a => a.StartsWith("LICENCE_KEY=")).Select(a => a.Substring("LICENCE_KEY=".Length)).FirstOrDefault();
            if (string.IsNullOrEmpty(dest))
            {
                Console.Error.WriteLine("usage: pcscan_json.exe \"<destination folder>\" LICENCE_KEY=<key>");
                return 2;
            }
            if (string.IsNullOrEmpty(key))
            {
                Console.Error.WriteLine("no licence key given (LICENCE_KEY=<key>): not scanning");
                return 3;
            }

            var inventory = new JObject
            {
                ["COMPUTER"] = Section(new JObject { ["NAME"] = Environment.MachineName, ["DOMAIN"] = Environment.UserDomainName }),
                ["OPERATINGSYSTEM"] = Section(OperatingSystem()),
                ["PROCESSOR"] = Section(Processors().ToArray()),
                ["MEMORY"] = Section(new JObject { ["TOTAL_KB"] = MemInfo("MemTotal"), ["AVAILABLE_KB"] = MemInfo("MemAvailable") }),
                ["DISK"] = Section(Disks().ToArray()),
                ["NETWORKADAPTER"] = Section(Adapters().ToArray()),
            };
            Directory.CreateDirectory(dest);
            string file = Path.Combine(dest, Environment.MachineName + ".json");
            File.WriteAllText(file, inventory.ToString(Formatting.Indented));
            Console.WriteLine("inventory written to " + file);
            return 0;
        }

        /// <summary>A section: its entries, each with HASH = MD5 of the entry's own values.</summary>
        private static JArray Section(params JObject[] entries)
        {
            var section = new JArray();
            foreach (JObject entry in entries)
            {
                using (var md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(entry.ToString(Formatting.None)));
                    entry["HASH"] = BitConverter.ToString(hash).Replace("-", "");
                }
                section.Add(entry);
            }
            return section;
        }

        private static JObject OperatingSystem()
        {
            var os = new JObject { ["PLATFORM"] = Environment.OSVersion.Platform.ToString(), ["VERSION"] = Environment.OSVersion.Version.ToString(),
                                   ["64BIT"] = Environment.Is64BitOperatingSystem };
            // /etc/os-release: NAME="...", VERSION_ID="..." lines
            if (File.Exists("/etc/os-release"))
            {
                foreach (string line in File.ReadAllLines("/etc/os-release"))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && (line.StartsWith("PRETTY_NAME=") || line.StartsWith("VERSION_ID=")))
                    {
                        os[line.Substring(0, eq)] = line.Substring(eq + 1).Trim('"');
                    }
                }
            }
            return os;
        }

        /// <summary>One entry per processor in /proc/cpuinfo (model name, MHz, cores).</summary>
        private static IEnumerable<JObject> Processors()
        {
            if (!File.Exists("/proc/cpuinfo"))
            {
                yield return new JObject { ["COUNT"] = Environment.ProcessorCount };
                yield break;
            }
            JObject cpu = null;
            foreach (string line in File.ReadAllLines("/proc/cpuinfo").Concat(new[] { "" }))
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                {
                    if (cpu != null) yield return cpu;
                    cpu = null;
                    continue;
                }
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (name == "processor") cpu = new JObject { ["ID"] = value };
                else if (cpu != null && (name == "model name" || name == "vendor_id" || name == "cpu cores"))
                    cpu[name.Replace(' ', '_').ToUpperInvariant()] = value;
            }
        }

        private static long MemInfo(string name)
        {
            string line = File.Exists("/proc/meminfo") ? File.ReadAllLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith(name + ":")) : null;
            return line == null ? 0 : long.Parse(line.Substring(name.Length + 1).Trim().Split(' ')[0]);
        }

        /// <summary>Fixed disks with their size and free space (mounts of kernel file systems left out).</summary>
        private static IEnumerable<JObject> Disks()
        {
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                long size;
                try
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady || (size = d.TotalSize) == 0) continue;
                }
                catch (Exception)
                {
                    continue;
                }
                yield return new JObject { ["NAME"] = d.Name, ["FORMAT"] = d.DriveFormat, ["SIZE_BYTES"] = size, ["FREE_BYTES"] = d.TotalFreeSpace };
            }
        }

        private static IEnumerable<JObject> Adapters()
        {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties ip = n.GetIPProperties();
                yield return new JObject
                {
                    ["NAME"] = n.Name, ["TYPE"] = n.NetworkInterfaceType.ToString(), ["MAC"] = n.GetPhysicalAddress().ToString(),
                    ["STATUS"] = n.OperationalStatus.ToString(),
                    ["ADDRESSES"] = string.Join(",", ip.UnicastAddresses.Select(a => a.Address.ToString())),
                };
            }
        }
    }
}
