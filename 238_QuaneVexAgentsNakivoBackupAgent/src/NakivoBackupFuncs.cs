using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using log4net;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.NakivoBackupAgent
{
    /// <summary>
    /// Runs the NAKIVO Backup &amp; Replication command line interface (cli.bat/cli.sh of the Director) and
    /// rates the selected jobs' last runs and the licence. The login comes as " -u user -pwd password"; a
    /// remote Director is reached with --host and --port, a tenant of a multi-tenant Director with --tenant.
    /// The CLI prints tables of "|"-separated columns under a header row; columns are found by their names.
    /// A CLI that ends with an exit code other than 0 (e.g. a refused login) gives null lists.
    /// </summary>
    public class NakivoBackupFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NakivoBackupAgent));
        private const int CLI_TIMEOUT = 120000;

        /// <summary>The CLI in the Director's default installation folder, else the first place it is found.</summary>
        public string getCLIPath()
        {
            string[] candidates =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NAKIVO Backup & Replication", "director", "bin", "cli.bat"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "NAKIVO Backup & Replication", "director", "bin", "cli.bat"),
                "/opt/nakivo/director/bin/cli.sh"
            };
            return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
        }

        public List<Tenants> getTenants(string cliPath, string parameter, string port, string ipaddress)
        {
            List<Dictionary<string, string>> rows = runTable(cliPath, parameter + connection(port, ipaddress) + " --tenant_list");
            return rows?.Select(row => new Tenants { ID = column(row, "id"), Name = column(row, "name") }).ToList();
        }

        public List<NakivoJob> getJobs(string cliPath, string parameter, string tenantid, string port, string ipaddress)
        {
            List<Dictionary<string, string>> rows = runTable(cliPath, parameter + connection(port, ipaddress) + tenant(tenantid) + " --job_list");
            return rows?.Select(row => new NakivoJob
            {
                ID = column(row, "id"),
                Name = column(row, "name"),
                State = column(row, "status", "state", "result"),
                LastRun = column(row, "last run", "last", "date")
            }).ToList();
        }

        /// <summary>
        /// Each selected job (all when none is selected) is OK when its last run succeeded, a warning when it
        /// ended with warnings, was stopped or never ran, and an error when it failed or is missing. The
        /// licence is an error once expired and a warning with maxLicenseDays or fewer days left.
        /// </summary>
        public Result getNakivoStatus(string commandLinePath, string selectedJobs, string username, string password, int maxLicenseDays, string ipaddress, string port, string tenantId, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("Nakivo Backup & Replication Overview");
            message.AppendLine("------------------------------------");
            if (string.IsNullOrEmpty(commandLinePath)) commandLinePath = getCLIPath();
            if (!File.Exists(commandLinePath))
            {
                message.AppendLine("--ERROR: The Nakivo command line interface was not found at " + commandLinePath);
                result.State = ResultState.Error;
                result.addValue("cliNotFound", new ResultValue(ResultState.Error));
                result.Message = message.ToString();
                return result;
            }

            string parameter = string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) ? string.Empty : " -u " + username + " -pwd " + password;
            List<NakivoJob> jobs = getJobs(commandLinePath, parameter, tenantId, port, ipaddress);
            if (jobs == null)
            {
                message.AppendLine("--ERROR: Access denied, check username and password");
                result.State = ResultState.Error;
                result.addValue("accessDenied", new ResultValue(ResultState.Error));
                result.Message = message.ToString();
                return result;
            }

            List<string> selected = OCCRemoteListParser.parseRemoteList(selectedJobs);
            if (selected.Count == 0) selected = jobs.Select(j => j.Name).ToList();
            message.AppendLine("Jobs");
            foreach (string name in selected)
            {
                NakivoJob job = jobs.FirstOrDefault(j => j.Name == name);
                ResultState state;
                string status = job?.State ?? string.Empty;
                if (job == null) state = ResultState.Error;
                else if (status.IndexOf("success", StringComparison.OrdinalIgnoreCase) >= 0) state = ResultState.OK;
                else if (status.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0 || status.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0) state = ResultState.Error;
                else state = ResultState.Warning;
                ResultValue jobVal = new ResultValue(state);
                jobVal.addValue("name", name);
                jobVal.addValue("status", job == null ? "not found" : status);
                jobVal.addValue("lastRun", job?.LastRun ?? string.Empty);
                result.addValue("jobs", jobVal);
                message.AppendLine("--" + (state == ResultState.OK ? "OK" : state.ToString().ToUpper()) + ": " + name + (job == null ? " not found" : ", last run " + job.LastRun + ": " + status));
                raise(result, state);
            }

            // Licence: the "expir..." row of --license_info, as a date.
            List<Dictionary<string, string>> license = runTable(commandLinePath, parameter + connection(port, ipaddress) + tenant(tenantId) + " --license_info");
            DateTime expires;
            string expiry = license?.Select(row => column(row, "expir", "valid until")).FirstOrDefault(v => v != string.Empty);
            message.AppendLine("Licence");
            if (expiry != null && DateTime.TryParse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.None, out expires))
            {
                int daysLeft = (int)(expires.Date - DateTime.Today).TotalDays;
                ResultState state = daysLeft < 0 ? ResultState.Error : daysLeft <= maxLicenseDays ? ResultState.Warning : ResultState.OK;
                ResultValue licVal = new ResultValue(state);
                licVal.addValue("expires", expires.ToString("yyyy-MM-dd"));
                licVal.addValue("daysLeft", daysLeft);
                result.addValue("license", licVal);
                message.AppendLine("--" + (state == ResultState.OK ? "OK" : state.ToString().ToUpper()) + ": The licence expires on " + expires.ToString("yyyy-MM-dd") + " (" + daysLeft + " days left)");
                raise(result, state);
            }
            else
            {
                message.AppendLine("--INFO: No licence expiry date was reported");
                result.addValue("license", new ResultValue(ResultState.Info));
            }

            result.Message = message.ToString();
            return result;
        }

        private static void raise(Result result, ResultState state)
        {
            if (state == ResultState.Error || state == ResultState.Warning && result.State == ResultState.OK) result.State = state;
        }

        private static string connection(string port, string ipaddress)
        {
            return string.IsNullOrEmpty(ipaddress) ? string.Empty : " --host " + ipaddress + " --port " + port;
        }

        private static string tenant(string tenantId)
        {
            return string.IsNullOrEmpty(tenantId) ? string.Empty : " --tenant " + tenantId;
        }

        /// <summary>The first column whose header contains one of the names (lower case), else empty.</summary>
        private static string column(Dictionary<string, string> row, params string[] names)
        {
            foreach (string name in names)
            {
                string key = row.Keys.FirstOrDefault(k => k.Contains(name));
                if (key != null) return row[key];
            }
            return string.Empty;
        }

        /// <summary>
        /// Runs the CLI and reads its table: the first line with "|" is the header (lower-cased names),
        /// each further one a row; separator lines of dashes are skipped. Null when the CLI fails.
        /// </summary>
        private List<Dictionary<string, string>> runTable(string cliPath, string arguments)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(cliPath, arguments.Trim())
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(cliPath)
                };
                using (Process process = Process.Start(psi))
                {
                    var stderr = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    if (!process.WaitForExit(CLI_TIMEOUT)) { process.Kill(); return null; }
                    if (process.ExitCode != 0)
                    {
                        log4.Debug("Nakivo CLI exit code " + process.ExitCode + ": " + output + stderr.Result);
                        return null;
                    }
                    List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
                    string[] header = null;
                    foreach (string line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!line.Contains("|") || line.Trim().Trim('-', '+', '|', ' ').Length == 0) continue;
                        string[] cells = line.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                        if (header == null) { header = cells.Select(c => c.ToLowerInvariant()).ToArray(); continue; }
                        Dictionary<string, string> row = new Dictionary<string, string>();
                        for (int i = 0; i < header.Length && i < cells.Length; i++) row[header[i]] = cells[i];
                        rows.Add(row);
                    }
                    return rows;
                }
            }
            catch (Exception e)
            {
                log4.Error("Nakivo CLI " + cliPath, e);
                return null;
            }
        }
    }

    public class Tenants
    {
        public string ID { get; set; }
        public string Name { get; set; }
    }

    public class NakivoJob
    {
        public string ID { get; set; }
        public string Name { get; set; }
        /// <summary>The result of the last run as the CLI names it (e.g. Successful, Failed).</summary>
        public string State { get; set; }
        public string LastRun { get; set; }
    }
}
