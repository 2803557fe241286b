using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.Agents.CiscoRouterCpuAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class CiscoRouterCpuAgentTests
    {
        [Fact]
        public void Every_processor_of_the_per_processor_table_is_judged()
        {
            // Debian's snmpd on a loopback address of its own plays a router that answers only the
            // per-processor table, for processors 2 to 9 with loads 20 to 90 %.
            var ip = "127.0.55." + new Random().Next(2, 250);
            NetmailCSNAgentTests.withSnmpd(ip + ":161",
                Enumerable.Range(2, 8).Select(i => "override .1.3.6.1.4.1.9.9.109.1.1.1.1.5." + i + " unsigned " + (10 * i)).ToArray(), () =>
            {
                var agent = AgentRunTests.setUp(new CiscoRouterCpuAgent(), new TestLink(), new Dictionary<string, string> { ["ip"] = ip, ["cpuLoad"] = "80" });

                var result = agent.execute();

                Assert.Equal(8, result.toJson()["data"]["cpuInfo"][0]["items"].Count());
                Assert.Contains("CPU 8 was too high : 90", result.Message);
                Assert.Equal(ResultState.Unknown, result.State);
                Assert.Equal(90, result.MeasurementValues.Values["CPU 8 Load "].Value);
            });
        }
    }
}
