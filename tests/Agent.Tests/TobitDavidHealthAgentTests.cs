using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using QuaneVex.Agents.TobitDavidHealthAgent;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The archive and Strong Box checks on a David folder named by the registry's RootDirectory.</summary>
    public class TobitDavidHealthAgentTests : IDisposable
    {
        private static readonly string[] KEYS = { @"SOFTWARE\Tobit\David", @"SOFTWARE\Wow6432Node\Tobit\David" };
        private readonly string root = Path.Combine(Path.GetTempPath(), "david_" + Guid.NewGuid().ToString("N"));

        public TobitDavidHealthAgentTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "Archive/SYSTEM/DAVID/Errlog"));
            Directory.CreateDirectory(Path.Combine(root, "Code/strongbox"));
            foreach (string k in KEYS)
                using (var key = Registry.LocalMachine.CreateSubKey(k))
                    key.SetValue("RootDirectory", root);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Tobit", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node\Tobit", false);
            Directory.Delete(root, true);
        }

        private string run()
        {
            var agent = AgentRunTests.setUp(new TobitDavidHealthAgent(), new TestLink(), new Dictionary<string, string>
            {
                ["maxCountInArchive"] = "140", ["processTldCount"] = "-1", ["maxBackupDay"] = "1",
            });
            return agent.execute().Message;
        }

        [Fact]
        public void An_archive_with_a_partial_record_is_corrupt()
        {
            // Records are 430 bytes long; one byte more is a torn record.
            File.WriteAllBytes(Path.Combine(root, "Archive/ARCHIVE.DAT"), new byte[431]);
            File.WriteAllBytes(Path.Combine(root, "Archive/ARCHIVE.DIR"), new byte[430]);

            string message = run();

            Assert.Contains("Main archive 'Archive.dat' is corrupt", message);
            Assert.Contains("Main archive 'Archive.dir' is OK", message);
        }

        [Fact]
        public void A_defined_job_without_a_log_is_missing()
        {
            // jobs.dat: one 1024-byte record, the name from offset 2 up to a zero byte.
            var record = new byte[1024];
            record[0] = 0x01;
            Encoding.ASCII.GetBytes("Nightly").CopyTo(record, 2);
            File.WriteAllBytes(Path.Combine(root, "Code/strongbox/jobs.dat"), record);

            Assert.Contains("Job Nightly not found", run());
        }
    }
}
