using System;
using System.IO;
using Microsoft.Win32;
using QuaneVex.Client.MAB.TerraCloud;
using Xunit;

namespace ClientModules.Tests
{
    /// <summary>317: TerraCloud jobs read from the agent's log root (registry ClientDataDir).</summary>
    public class ManagedBackupTests : IDisposable
    {
        private const string EVAULT_REG = @"SOFTWARE\EVault\InfoStage\Agent";
        private readonly string root = Path.Combine(Path.GetTempPath(), "evault_" + Guid.NewGuid().ToString("N"));
        private readonly object previous;
        private readonly bool keyExisted;

        public ManagedBackupTests()
        {
            Directory.CreateDirectory(root);
            using (var existing = Registry.LocalMachine.OpenSubKey(EVAULT_REG)) keyExisted = existing != null;
            using (var key = Registry.LocalMachine.CreateSubKey(EVAULT_REG))
            {
                previous = key.GetValue("ClientDataDir");
                key.SetValue("ClientDataDir", root);
            }
        }

        public void Dispose()
        {
            if (!keyExisted)
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\EVault", false);
                Directory.Delete(root, true);
                return;
            }
            using (var key = Registry.LocalMachine.CreateSubKey(EVAULT_REG))
            {
                if (previous == null) key.DeleteValue("ClientDataDir", false);
                else key.SetValue("ClientDataDir", previous);
            }
            Directory.Delete(root, true);
        }

        /// <summary>The job's files at the paths ManagedTerraCloud builds (backslash-joined, as on Windows).</summary>
        private void job(string name, string statusXml, string log)
        {
            File.WriteAllText(Path.Combine(root, name + ".vvc"), "");
            if (statusXml == null) return;
            string status = Path.Combine(root, name + "\\BackupStatus.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(status));
            File.WriteAllText(status, statusXml);
            if (log != null) File.WriteAllText(root + "\\" + name + "\\" + "task.log", log);
        }

        [Fact]
        public void Jobs_get_status_counts_last_run_and_compressed_size()
        {
            job("Global", null, null);
            job("Daily", @"<JobStatus xmlns:agentdata=""urn:x"">
  <agentdata:result>Completed</agentdata:result>
  <agentdata:dateTime>2024-03-01T22:00:00</agentdata:dateTime>
  <agentdata:errors>0</agentdata:errors>
  <agentdata:warnings>2</agentdata:warnings>
  <agentdata:logFile>task.log</agentdata:logFile>
</JobStatus>", "Start\nVerarbeitete komprimierte Bytes: 1.234.567 (1,2 MB)\nEnde");
            job("Weekly", null, null);

            var info = new ManagedTerraCloud().getProductInfo();

            Assert.Equal(2, info.Jobs.Count);
            var daily = info.Jobs.Find(j => j.Name == "Daily");
            Assert.Equal("Completed", daily.Status);
            Assert.Equal(new DateTime(2024, 3, 1, 22, 0, 0), daily.LastRun);
            Assert.Equal(2, daily.WarningCount);
            Assert.Equal(1234567L, daily.BackupSizeBytesCompressed);
            Assert.Equal("unknown", info.Jobs.Find(j => j.Name == "Weekly").Status);
        }

        [Fact]
        public void A_status_file_being_written_leaves_the_other_jobs_readable()
        {
            job("Daily", @"<JobStatus xmlns:agentdata=""urn:x"">
  <agentdata:result>Completed</agentdata:result>
  <agentdata:errors>1</agentdata:errors>
</JobStatus>", null);
            job("Weekly", @"<JobStatus xmlns:agentdata=""urn:x"">
  <agentdata:result>Comp", null);

            var info = new ManagedTerraCloud().getProductInfo();

            Assert.Equal(2, info.Jobs.Count);
            Assert.Equal(1, info.Jobs.Find(j => j.Name == "Daily").ErrorCount);
            Assert.Equal("unknown", info.Jobs.Find(j => j.Name == "Weekly").Status);
        }
    }
}
