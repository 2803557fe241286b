using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace QuaneVex.Agents.AcronisBackupAndRecoveryAgent
{
    /// <summary>
    /// Drives the Acronis Backup and Recovery command line (acrocmd) on this machine, or against
    /// the management server (AMS) given by Host/Username/Password. Plans and tasks come from
    /// "acrocmd list plans|tasks --output=raw": one header line, then one tab-separated line per item.
    /// </summary>
    public class Acronis
    {
        public bool UseAMS { get; set; }
        public string Host { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IgnoreWarnings { get; set; }
        public string ProcUser { get; set; }
        public string ProcPass { get; set; }

        private readonly string cliPath;

        public Acronis()
        {
            foreach (string pf in new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles") })
            {
                if (!string.IsNullOrEmpty(pf) && File.Exists(Path.Combine(pf, @"Acronis\CommandLineTool\acrocmd.exe")))
                    cliPath = Path.Combine(pf, @"Acronis\CommandLineTool\acrocmd.exe");
            }
            if (cliPath == null)
                throw new AcronisException("Could not locate Acronis Command Line Interface (acrocmd.exe)", null);
        }

        /// <summary>Version 11 (Backup and Recovery 11) or newer: the CLI's file version.</summary>
        public bool Is2011
        {
            get { return FileVersionInfo.GetVersionInfo(cliPath).FileMajorPart >= 11; }
        }

        /// <summary>Plans with their tasks; useAMS lists the centralized plans of the management server.</summary>
        public List<AcronisPlan> getAcronisPlans(bool useAMS)
        {
            List<AcronisPlan> plans = new List<AcronisPlan>();
            foreach (Dictionary<string, string> row in list("plans", useAMS))
                plans.Add(new AcronisPlan { Name = get(row, "Name"), PlanGuid = get(row, "GUID"), State = get(row, "State"), Status = get(row, "Status"), LastStart = date(get(row, "Last start")), Backups = new List<AcronisBackupTask>() });
            foreach (Dictionary<string, string> row in list("tasks", useAMS))
            {
                AcronisPlan plan = plans.Find(p => p.PlanGuid == get(row, "Plan GUID"));
                if (plan == null) continue;
                int progress;
                int.TryParse(get(row, "Progress").TrimEnd('%'), out progress);
                plan.Backups.Add(new AcronisBackupTask { Name = get(row, "Name"), TaskGuid = get(row, "GUID"), ParentGuid = plan.PlanGuid, State = get(row, "State"), Status = get(row, "Status"), LastResult = get(row, "Last result"), LastError = get(row, "Last error"), LastFinish = date(get(row, "Last finish")), LastRunTime = date(get(row, "Last start")), Progress = progress });
            }
            return plans;
        }

        private List<Dictionary<string, string>> list(string what, bool useAMS)
        {
            string args = "list " + what + " --output=raw";
            if (useAMS) args += " --service=ams";
            if (UseAMS && !string.IsNullOrEmpty(Host))
                args += " --host=" + Host + (string.IsNullOrEmpty(Username) ? "" : " --credentials=" + Username + "," + Password);
            ProcessStartInfo psi = new ProcessStartInfo(cliPath, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            if (!string.IsNullOrEmpty(ProcUser))
            {
                string[] du = ProcUser.Split('\\');
                psi.UserName = du[du.Length - 1];
                if (du.Length > 1) psi.Domain = du[0];
                psi.Password = new SecureString();
                foreach (char c in ProcPass ?? "") psi.Password.AppendChar(c);
            }
            string output;
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    if (output.IndexOf("version", StringComparison.OrdinalIgnoreCase) >= 0)
                        throw new Exception("acrocmd: agent and console versions differ. Please start the QuaneVex services as dom-admin. " + output);
                    throw new Exception("acrocmd " + args + " failed: " + output);
                }
            }
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            string[] lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return rows;
            string[] head = lines[0].Split('\t');
            for (int i = 1; i < lines.Length; i++)
            {
                string[] cells = lines[i].Split('\t');
                Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int c = 0; c < head.Length && c < cells.Length; c++) row[head[c].Trim()] = cells[c].Trim();
                rows.Add(row);
            }
            return rows;
        }

        private static string get(Dictionary<string, string> row, string key)
        {
            string v;
            return row.TryGetValue(key, out v) ? v : string.Empty;
        }

        private static DateTime date(string s)
        {
            DateTime d;
            return DateTime.TryParse(s, out d) ? d : DateTime.MinValue;
        }
    }
}
