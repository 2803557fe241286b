// Stand-in for a host program: part of the central server stand-in (stubs/CentralServer), not of the product.
// Command-line options of the stand-in.
using System;
using System.Globalization;
using System.IO;

namespace QuaneVex.Stubs.CentralServer
{
    public sealed class ServerOptions
    {
        public int Port { get; set; } = 8088;
        public string AgentsFile { get; set; } = "agents.json";
        public string LogFile { get; set; } = "central-received.log";
        public string Customer { get; set; }
        public string SecretKey { get; set; }
        public string SettingsFile { get; set; }
        public double PushHoldSeconds { get; set; } = 25;
        public string UpdateFolder { get; set; }

        public const string Usage =
            "CentralServer [--port 8088] [--agents agents.json] [--log ./central-received.log]\n" +
            "              (--conf <client se3_cc.conf> | --customer <nr> --secret-key <key>)\n" +
            "              [--settings <container settings JSON object>] [--push-hold 25]\n" +
            "              [--update <folder with QuaneVexUpdater.exe(.config) and QuaneVexUpdate_<version>.zip>]";

        private static readonly string[] Names =
            { "--port", "--agents", "--log", "--customer", "--secret-key", "--conf", "--settings", "--push-hold", "--update" };

        public static ServerOptions Parse(string[] args)
        {
            var o = new ServerOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                if (Array.IndexOf(Names, name) < 0)
                {
                    throw new ArgumentException($"unknown option {name}");
                }
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException($"option {name} needs a value");
                }
                string value = args[++i];
                switch (name)
                {
                    case "--port": o.Port = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--agents": o.AgentsFile = value; break;
                    case "--log": o.LogFile = value; break;
                    case "--customer": o.Customer = value; break;
                    case "--secret-key": o.SecretKey = value; break;
                    case "--conf": o.ReadClientConf(value); break;
                    case "--settings": o.SettingsFile = value; break;
                    case "--push-hold": o.PushHoldSeconds = double.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--update": o.UpdateFolder = value; break;
                }
            }
            return o;
        }

        /// <summary>Takes customer and secretKey from the client's own se3_cc.conf (key=value lines).</summary>
        private void ReadClientConf(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 1)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (key == "customer") Customer = value;
                if (key == "secretKey") SecretKey = value;
            }
        }
    }
}
