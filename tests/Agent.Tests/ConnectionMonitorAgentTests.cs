using System.Collections.Generic;
using QuaneVex.Agents.ConnectionMonitorAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class ConnectionMonitorAgentTests
    {
        [Fact]
        public void The_offered_configuration_runs_the_check()
        {
            var agent = new ConnectionMonitorAgent();
            AgentRunTests.setUp(agent, new TestLink(), new Dictionary<string, string>(agent.getConfigurations(new List<object>())[0].Settings));

            var result = agent.execute();

            Assert.NotEqual(ResultState.Unknown, result.State);
            Assert.Contains("TCP Connection Overview", result.Message);
        }
    }
}
