using System;
using System.Collections.Generic;
using QuaneVex.Agents.HPRouterHealthAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class HPRouterHealthAgentTests
    {
        [Fact]
        public void Two_fans_in_one_tray_are_both_checked()
        {
            // Debian's snmpd on a loopback address of its own plays a switch with two fans in
            // tray 1 (ICF fan table: tray, type, state, failures); the second one has failed.
            var ip = "127.0.155." + new Random().Next(2, 250);
            NetmailCSNAgentTests.withSnmpd(ip + ":161", new[]
            {
                "override .1.3.6.1.4.1.11.2.14.11.5.1.54.2.1.1.2.1 integer 1",
                "override .1.3.6.1.4.1.11.2.14.11.5.1.54.2.1.1.2.2 integer 1",
                "override .1.3.6.1.4.1.11.2.14.11.5.1.54.2.1.1.3.1 integer 2",
                "override .1.3.6.1.4.1.11.2.14.11.5.1.54.2.1.1.3.2 integer 2",
                "override .1.3.6.1.4.1.11.2.14.11.5.1.54.2.1.1.4.1 integer 5",
                "override .1.3.6.1.4.1.11.2.14.11.5.1.54.2.1.1.4.2 integer 0",
                "override .1.3.6.1.4.1.11.2.14.11.5.1.54.2.1.1.6.1 integer 0",
                "override .1.3.6.1.4.1.11.2.14.11.5.1.54.2.1.1.6.2 integer 3",
            }, () =>
            {
                var agent = AgentRunTests.setUp(new HPRouterHealthAgent(), new TestLink(), new Dictionary<string, string>
                    { ["ip"] = ip, ["maxCPUUsage"] = "-1", ["maxRAMUsage"] = "-1" });

                var result = agent.execute();

                Assert.True(result.Message.Contains("--ERROR: 2, Fan 1 state is failed"), result.Message);
                Assert.Equal(ResultState.ERROR, result.State);
            });
        }
    }
}
