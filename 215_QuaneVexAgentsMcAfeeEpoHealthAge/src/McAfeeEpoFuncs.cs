using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using log4net;
using Microsoft.Win32;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.McAfeeEpoHealthAgent
{
    /// <summary>
    /// Reads the ePolicy Orchestrator's SQL Server database (connection string plus database name): the
    /// content the ePO repository holds (EPOMasterCatalog: the patterns, e.g. DAT files, with their current
    /// versions) and each managed system (EPOLeafNode with EPOComputerProperties and the content versions in
    /// EPOProductProperties). A client fails when its last update is older than daysServer/daysClient days
    /// or a used pattern is behind the repository's version.
    /// </summary>
    public class McAfeeEpoFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(McAfeeEpoHealthAgent));

        private const string PATTERN_QUERY = "SELECT ProductCode, ProductName, ProductVersion, ProductVersion64, Hotfix FROM EPOMasterCatalog";
        private const string CLIENT_QUERY =
            "SELECT n.AutoID, n.NodeName, n.LastUpdate, n.Tags, c.OSPlatform, p.ProductCode, p.DATVer " +
            "FROM EPOLeafNode n LEFT JOIN EPOComputerProperties c ON c.ParentID = n.AutoID " +
            "LEFT JOIN EPOProductProperties p ON p.ParentID = n.AutoID ORDER BY n.NodeName";

        /// <summary>True when the ePO server is installed on this machine.</summary>
        public bool isInstalled()
        {
            foreach (string key in new[] { @"SOFTWARE\Wow6432Node\Network Associates\ePolicy Orchestrator", @"SOFTWARE\Network Associates\ePolicy Orchestrator" })
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (regKey != null) return true;
                }
            }
            return false;
        }

        /// <summary>Pattern code → "name (version)".</summary>
        public Dictionary<string, string> getAvailablePatterns(string dbName, string dbConnString)
        {
            return readPatterns(dbName, dbConnString).GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First().Desc + " (" + g.First().ProductVersion + ")");
        }

        /// <summary>Client name → "name (platform)".</summary>
        public Dictionary<string, string> getEpoClients(string dbName, string dbConnString)
        {
            Dictionary<string, string> clients = new Dictionary<string, string>();
            foreach (KeyValuePair<McClient, Dictionary<string, string>> client in readClients(dbName, dbConnString))
            {
                clients[client.Key.Name] = client.Key.Name + (client.Key.IsServer ? " (Server)" : " (Workstation)");
            }
            return clients;
        }

        /// <summary>
        /// Rates every client not ignored; the state is Critical when more than failedClientsPercent percent
        /// of them failed, Warning when some did. The container link is not needed for the database check.
        /// </summary>
        public Result getMcAfeeEpoFuncs(string dbName, string dbConnString, List<string> usedPatterns, IContainerLink link, List<string> ignoredClients,
            int failedClientsPercent, int daysServer, int daysClient, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("McAfee ePO Overview");
            message.AppendLine("------------------------------------");
            Dictionary<string, McAfeePattern> patterns = readPatterns(dbName, dbConnString).Where(p => usedPatterns.Contains(p.Name)).GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First());
            foreach (McAfeePattern pattern in patterns.Values)
            {
                ResultValue patternVal = new ResultValue(ResultState.Info);
                patternVal.addValue("name", pattern.Name);
                patternVal.addValue("version", pattern.ProductVersion);
                patternVal.addValue("version64", pattern.ProductVersion64);
                result.addValue("patterns", patternVal);
                message.AppendLine("Repository " + pattern.Desc + ": " + pattern.ProductVersion);
            }

            int total = 0, failed = 0;
            foreach (KeyValuePair<McClient, Dictionary<string, string>> entry in readClients(dbName, dbConnString))
            {
                McClient client = entry.Key;
                if (ignoredClients.Contains(client.Name)) continue;
                total++;
                List<string> problems = new List<string>();
                int maxDays = client.IsServer ? daysServer : daysClient;
                int days = (int)(DateTime.Now - client.LastUpdate).TotalDays;
                if (days > maxDays) problems.Add("last update " + days + " days ago");
                foreach (McAfeePattern pattern in patterns.Values)
                {
                    string clientVersion;
                    if (entry.Value.TryGetValue(pattern.Name, out clientVersion) && compareVersions(clientVersion, pattern.ProductVersion) < 0
                        && compareVersions(clientVersion, pattern.ProductVersion64) < 0)
                    {
                        problems.Add(pattern.Name + " " + clientVersion + " instead of " + pattern.ProductVersion);
                    }
                }
                if (problems.Count == 0) continue;
                failed++;
                ResultValue clientVal = new ResultValue(ResultState.Warning);
                clientVal.addValue("name", client.Name);
                clientVal.addValue("lastUpdate", client.LastUpdate.ToString("yyyy-MM-dd HH:mm"));
                clientVal.addValue("server", client.IsServer);
                clientVal.addValue("problem", string.Join(", ", problems));
                result.addValue("failedClients", clientVal);
                message.AppendLine("--WARNING: " + client.Name + ": " + string.Join(", ", problems));
            }

            double percent = total == 0 ? 0 : failed * 100.0 / total;
            result.State = percent > failedClientsPercent ? ResultState.Critical : failed > 0 ? ResultState.Warning : ResultState.OK;
            ResultValue summaryVal = new ResultValue(result.State);
            summaryVal.addValue("clients", total);
            summaryVal.addValue("failed", failed);
            summaryVal.addValue("failedPercent", Math.Round(percent, 1));
            result.addValue("clientSummary", summaryVal);
            message.AppendLine(failed + " of " + total + " clients are not up to date (" + Math.Round(percent, 1) + "%, allowed " + failedClientsPercent + "%)");
            result.Message = message.ToString();
            return result;
        }

        /// <summary>-1, 0 or 1 by the dotted numbers ("9876.0000"); text that is no version counts as current.</summary>
        private static int compareVersions(string a, string b)
        {
            Version va, vb;
            if (string.IsNullOrEmpty(b) || !Version.TryParse(a.Contains(".") ? a : a + ".0", out va) || !Version.TryParse(b.Contains(".") ? b : b + ".0", out vb)) return 0;
            return va.CompareTo(vb);
        }

        private static SqlConnection open(string dbName, string dbConnString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(dbConnString) { InitialCatalog = dbName };
            SqlConnection conn = new SqlConnection(builder.ConnectionString);
            conn.Open();
            return conn;
        }

        private List<McAfeePattern> readPatterns(string dbName, string dbConnString)
        {
            List<McAfeePattern> patterns = new List<McAfeePattern>();
            using (SqlConnection conn = open(dbName, dbConnString))
            using (SqlCommand cmd = new SqlCommand(PATTERN_QUERY, conn))
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    patterns.Add(new McAfeePattern(reader["ProductCode"].ToString(), reader["ProductName"].ToString(), reader["ProductVersion"].ToString(),
                        reader["ProductVersion64"].ToString(), reader["Hotfix"].ToString()));
                }
            }
            return patterns;
        }

        /// <summary>Each client with its content versions by product code.</summary>
        private List<KeyValuePair<McClient, Dictionary<string, string>>> readClients(string dbName, string dbConnString)
        {
            Dictionary<string, KeyValuePair<McClient, Dictionary<string, string>>> clients = new Dictionary<string, KeyValuePair<McClient, Dictionary<string, string>>>();
            using (SqlConnection conn = open(dbName, dbConnString))
            using (SqlCommand cmd = new SqlCommand(CLIENT_QUERY, conn))
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    string id = reader["AutoID"].ToString();
                    KeyValuePair<McClient, Dictionary<string, string>> entry;
                    if (!clients.TryGetValue(id, out entry))
                    {
                        McClient client = new McClient();
                        client.Name = reader["NodeName"].ToString();
                        client.LastUpdate = reader["LastUpdate"] is DateTime lastUpdate ? lastUpdate : DateTime.MinValue;
                        client.Tags = reader["Tags"].ToString();
                        client.IsServer = reader["OSPlatform"].ToString().IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0
                            || client.Tags.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0;
                        entry = new KeyValuePair<McClient, Dictionary<string, string>>(client, new Dictionary<string, string>());
                        clients[id] = entry;
                    }
                    if (!(reader["ProductCode"] is DBNull)) entry.Value[reader["ProductCode"].ToString()] = reader["DATVer"].ToString();
                }
            }
            return clients.Values.ToList();
        }
    }
}
