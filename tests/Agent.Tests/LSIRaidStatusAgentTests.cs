using System;
using System.Collections.Generic;
using QuaneVex.Agents.LSIRaidStatusAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class LSIRaidStatusAgentTests
    {
        [Fact]
        public void Failed_disk_is_judged_by_its_other_error_count()
        {
            // Debian's snmpd plays a MegaRAID controller with one failed disk: media errors 0,
            // other errors 3, predictive failures 0, state 17.
            var ip = "127.0.56." + new Random().Next(2, 250);
            var disk = ".1.3.6.1.4.1.3582.4.1.4.2.1.2.1.";
            NetmailCSNAgentTests.withSnmpd(ip + ":161", new[]
            {
                "override .1.3.6.1.4.1.3582.4.1.1.0 octet_str lsi-host",
                "override " + disk + "7.0 integer 0",
                "override " + disk + "8.0 integer 3",
                "override " + disk + "9.0 integer 0",
                "override " + disk + "10.0 integer 17",
            }, () =>
            {
                var agent = AgentRunTests.setUp(new LSIRaidStatusAgent(), new TestLink(), new Dictionary<string, string> { ["ip"] = ip, ["community"] = "public" });

                var result = agent.execute();
                var row = result.toJson()["data"]["phyDevInfo"][0]["items"][0];

                Assert.Equal(3, (int)row["othErr"]);
                Assert.Equal((int)ResultState.UNKNOWN, (int)row["phyStat"]);
                Assert.Contains("--Error, State is FAILED, other error count : 3", result.Message);
            });
        }
    }
}
