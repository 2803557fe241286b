using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.Agents.FortygateHealthAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class FortygateHealthAgentTests
    {
        [Fact]
        public void A_configured_tunnel_missing_from_the_VPN_table_fails_the_check()
        {
            var result = runWithVpnTable("branch|-|branch-p2",
                "override .1.3.6.1.4.1.12356.101.12.2.2.1.2.1 octet_str hq",
                "override .1.3.6.1.4.1.12356.101.12.2.2.1.3.1 octet_str hq-p2");

            Assert.True(result.State == ResultState.Bad, result.Message);
        }

        [Fact]
        public void A_tunnel_without_phase_2_is_checked_under_the_name_the_tunnel_list_gives_it()
        {
            var result = runWithVpnTable("hq",
                "override .1.3.6.1.4.1.12356.101.12.2.2.1.2.1 octet_str hq");

            Assert.True(result.State == ResultState.OK, result.Message);
            Assert.Contains("--OK: VPNTunnel state is Up", result.Message);
        }

        // Debian's snmpd on a loopback address of its own plays a firewall with current
        // databases, low load and one VPN tunnel that is up, named by the given rows.
        private static Result runWithVpnTable(string vpnTunnel, params string[] vpnRows)
        {
            var ip = "127.0.120." + new Random().Next(2, 250);
            Result result = null;
            NetmailCSNAgentTests.withSnmpd(ip + ":161", new[]
            {
                "override .1.3.6.1.4.1.12356.101.4.2.2.0 octet_str \"6.00741(2024-05-01 10:00)\"",
                "override .1.3.6.1.4.1.12356.101.4.2.1.0 octet_str \"92.03130(2024-05-01 10:00)\"",
                "override .1.3.6.1.4.1.12356.101.4.1.3.0 integer 5",
                "override .1.3.6.1.4.1.12356.101.4.1.4.0 integer 40",
                "override .1.3.6.1.4.1.12356.101.4.1.7.0 integer 0",
                "override .1.3.6.1.4.1.12356.101.4.1.8.0 integer 10",
                "override .1.3.6.1.4.1.12356.101.4.1.12.0 integer 1",
                "override .1.3.6.1.4.1.12356.101.12.2.2.1.20.1 integer 2",
            }.Concat(vpnRows).ToArray(), () =>
            {
                var agent = AgentRunTests.setUp(new FortygateHealthAgent(), new TestLink(), new Dictionary<string, string>
                {
                    ["ip"] = ip, ["community"] = "public", ["sessionCount"] = "1000", ["patternAge"] = "36500",
                    ["checkAntivir"] = "false", ["ignoreHA"] = "true", ["vpnTunnel"] = vpnTunnel,
                });

                result = agent.execute();
            });
            return result;
        }
    }
}
