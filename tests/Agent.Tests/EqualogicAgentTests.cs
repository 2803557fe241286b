using System;
using System.Collections.Generic;
using QuaneVex.Agents.EqualogicAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class EqualogicAgentTests
    {
        [Fact]
        public void A_failed_disk_fails_the_check()
        {
            // Debian's snmpd on a loopback address of its own plays an array member in normal
            // state with one failed disk and one available volume.
            var ip = "127.0.98." + new Random().Next(2, 250);
            NetmailCSNAgentTests.withSnmpd(ip + ":161", new[]
            {
                "override .1.3.6.1.4.1.12740.2.1.5.1.1.1.1 integer 1",
                "override .1.3.6.1.4.1.12740.3.1.1.1.5.1.1.1 octet_str SN1",
                "override .1.3.6.1.4.1.12740.3.1.1.1.8.1.1.1 integer 3",
                "override .1.3.6.1.4.1.12740.3.1.1.1.9.1.1.1 integer 0",
                "override .1.3.6.1.4.1.12740.5.1.7.1.1.4.1.1 octet_str vol1",
                "override .1.3.6.1.4.1.12740.5.1.7.1.1.8.1.1 integer 1000",
                "override .1.3.6.1.4.1.12740.5.1.7.1.1.28.1.1 integer 90",
                "override .1.3.6.1.4.1.12740.5.1.7.7.1.8.1.1 integer 1",
                "override .1.3.6.1.4.1.12740.5.1.7.7.1.13.1.1 integer 450",
            }, () =>
            {
                var agent = AgentRunTests.setUp(new EqualogicAgent(), new TestLink(), new Dictionary<string, string> { ["ip"] = ip });

                var result = agent.execute();

                Assert.Contains("-----ERROR: Disk is failed", result.Message);
                Assert.Equal(ResultState.Failed, result.State);
            });
        }
    }
}
