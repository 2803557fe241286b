using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
            withSnmpd(ip + ":161", new[]
            {
                "override .1.3.6.1.4.1.24659.10.1.1 octet_str ok",
                "override .1.3.6.1.4.1.24659.10.1.2 integer 50",
                "override .1.3.6.1.4.1.24659.10.1.3 integer 200",
                "override .1.3.6.1.4.1.24659.10.1.5.0 octet_str \"\"",
                "override .1.3.6.1.4.1.24659.10.1.6.0 octet_str \"\"",
            }, () =>
            {
                var agent = AgentRunTests.setUp(new NetmailCSNAgent(), new TestLink(), new Dictionary<string, string> { ["ip"] = ip });

                var result = agent.execute();

                Assert.True(result.Message.Contains("--Usage: 75 % ( 50  of 200 GB available )"), result.Message);
                Assert.Equal(75.0, (double)result.toJson()["data"]["clusterOverview"][0]["percUsage"]);
            });
        }

        /// <summary>Runs the test while Debian's snmpd answers on the given udp address with the given config lines.</summary>
        internal static void withSnmpd(string agentAddress, string[] confLines, Action test)
        {
            var dir = Path.Combine(Path.GetTempPath(), "snmpd-agent-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "snmpd.conf"),
                new[] { "agentAddress udp:" + agentAddress, "rocommunity public 127.0.0.0/8" }.Concat(confLines));
            var info = new ProcessStartInfo("/usr/sbin/snmpd", $"-f -Lo -C -c \"{Path.Combine(dir, "snmpd.conf")}\" -p \"{Path.Combine(dir, "pid")}\"")
                { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = dir;
            info.EnvironmentVariables["MIBS"] = "";
            var snmpd = Process.Start(info);
            try
            {
                Thread.Sleep(1500);
                test();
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
