using System.Collections.Generic;
using QuaneVex.Agents.NetworkBoxCloudReputationAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The Network Box cloud reputation check against its ticket service.</summary>
    public class NetworkBoxCloudReputationAgentTests
    {
        [Fact]
        public void An_unreachable_ticket_service_is_not_reported_as_no_alerts()
        {
            // The tests run without a network, so the ticket service cannot be reached.
            var agent = AgentRunTests.setUp(new NetworkBoxCloudReputationAgent(), new TestLink(), new Dictionary<string, string>
                { ["username"] = "user", ["password"] = "secret" });

            var result = agent.execute();

            Assert.True(result.State == ResultState.CRITICAL, result.Message);
            Assert.DoesNotContain("No alerts found", result.Message);
        }
    }
}
