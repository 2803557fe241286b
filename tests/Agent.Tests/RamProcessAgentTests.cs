using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using QuaneVex.Agents.RamProcessAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>RamProcessAgent checks the memory of a process that runs under a name of its own.</summary>
    public class RamProcessAgentTests
    {
        [Fact]
        public void A_small_process_is_within_its_limit()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ramproc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var name = "qvram" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var exe = Path.Combine(dir, name);
            File.Copy("/bin/sleep", exe);
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            var proc = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            try
            {
                var agent = AgentRunTests.setUp(new RamProcessAgent(), new TestLink(), new Dictionary<string, string>
                    { ["process"] = name, ["processSingleSize"] = "100|MB", ["processAllSize"] = "", ["checkProcessExists"] = "true" });

                var result = agent.execute();

                Assert.True(result.State == ResultState.Ok, result.Message);
                Assert.Contains("--RAM is OK for " + proc.Id, result.Message);
            }
            finally
            {
                proc.Kill();
                proc.WaitForExit(5000);
                Directory.Delete(dir, true);
            }
        }
    }
}
