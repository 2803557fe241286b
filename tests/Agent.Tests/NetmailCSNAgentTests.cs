using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using QuaneVex.Agents.NetmailCSNAgent;
using Xunit;

namespace Agent.Tests
{
    public class NetmailCSNAgentTests
    {
        [Fact]
        public void Cluster_usage_is_the_used_share_in_percent()
        {
            // Debian's snmpd on a loopback address of its own plays a cluster with 50 of 200 GB
            // available.
            var ip = "127.0.161." + new Random().Next(2, 250);
            var dir = Path.Combine(Path.GetTempPath(), "csn-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "snmpd.conf"), new[]
            {
                "agentAddress udp:" + ip + ":161", "rocommunity public 127.0.0.0/8",
                "override .1.3.6.1.4.1.24659.10.1.1 octet_str ok",
                "override .1.3.6.1.4.1.24659.10.1.2 integer 50",
                "override .1.3.6.1.4.1.24659.10.1.3 integer 200",
                "override .1.3.6.1.4.1.24659.10.1.5.0 octet_str \"\"",
                "override .1.3.6.1.4.1.24659.10.1.6.0 octet_str \"\"",
            });
            var info = new ProcessStartInfo("/usr/sbin/snmpd", $"-f -Lo -C -c \"{Path.Combine(dir, "snmpd.conf")}\" -p \"{Path.Combine(dir, "pid")}\"")
                { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = dir;
            info.EnvironmentVariables["MIBS"] = "";
            var snmpd = Process.Start(info);
            try
            {
                Thread.Sleep(1500);
                var agent = AgentRunTests.setUp(new NetmailCSNAgent(), new TestLink(), new Dictionary<string, string> { ["ip"] = ip });

                var result = agent.execute();

                Assert.True(result.Message.Contains("--Usage: 75 % ( 50  of 200 GB available )"), result.Message);
                Assert.Equal(75.0, (double)result.toJson()["data"]["clusterOverview"][0]["percUsage"]);
            }
            finally
            {
                snmpd.Kill();
                snmpd.WaitForExit(5000);
                Directory.Delete(dir, true);
            }
        }
    }
}
