using System.Collections.Generic;
using QuaneVex.Agents.AgfeoHealthAgent;
using SharpSnmpLib.Tests;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The Agfeo health check against Debian's snmpd on 127.0.0.1, whose memory is 2 GiB with 512 MiB available.</summary>
    [Collection("snmpd")]
    public class AgfeoHealthAgentTests
    {
        [Fact]
        public void AgfeoHealthAgent_reports_used_memory_against_maxRamUsage()
        {
            var agent = AgentRunTests.setUp(new AgfeoHealthAgent(), new TestLink(), new Dictionary<string, string>
            {
                ["ip"] = "127.0.0.1", ["community"] = "public", ["port"] = SnmpdFixture.Agent.Port.ToString(),
                ["maxRamUsage"] = "50", ["cpuLoad"] = "1000",
            });

            var result = agent.execute();

            // 1.5 GiB of 2 GiB in use is 75 %, over the limit of 50.
            Assert.Contains("----ERROR: RAM usage is too high: 75 %", result.Message);
        }
    }
}
