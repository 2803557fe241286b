using System;
using System.Collections.Generic;
using QuaneVex.Agents.UnitUSVAgent;
using Xunit;

namespace Agent.Tests
{
    public class UnitUSVAgentTests
    {
        [Fact]
        public void Uptime_and_self_test_start_given_as_plain_hundredths()
        {
            // Debian's snmpd on a loopback address of its own plays a UPS that reports its uptime
            // (231 days, 11 hours, 33 minutes) and the self-test start (one hour earlier) as plain
            // numbers of hundredths of a second.
            var ip = "127.0.162." + new Random().Next(2, 250);
            NetmailCSNAgentTests.withSnmpd(ip + ":161", new[]
            {
                "override .1.3.6.1.2.1.1.3.0 integer 2000000000",
                "override .1.3.6.1.2.1.33.1.7.3.0 integer 1",
                "override .1.3.6.1.2.1.33.1.7.5.0 integer 1999640000",
                "override .1.3.6.1.2.1.33.1.7.6.0 integer 3000",
            }, () =>
            {
                var agent = AgentRunTests.setUp(new UnitUSVAgent(), new TestLink(), new Dictionary<string, string> { ["ip"] = ip });

                var message = agent.execute().Message;

                Assert.Contains("--Uptime: 231 days, 11 hours, 33 minutes", message);
                Assert.Contains("--Starttime: " + DateTime.Now.AddHours(-1).ToString("ddd, dd.MM.yyy"), message);
            });
        }
    }
}
