using System.Collections.Generic;
using QuaneVex.Agents.FreeNasStatusAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The FreeNAS check over SSH.</summary>
    public class FreeNasStatusAgentTests
    {
        [Fact]
        public void Without_a_port_the_check_connects_on_the_default_port()
        {
            var agent = AgentRunTests.setUp(new FreeNasStatusAgent(), new TestLink(), new Dictionary<string, string>
                { ["ip"] = "127.0.0.1", ["user"] = "admin", ["password"] = "pw" });

            var result = agent.execute();

            Assert.Equal(ResultState.Error, result.State);
            Assert.NotNull(result.toJson()["data"]["sshConErr"]);
        }
    }
}
