using System.Collections.Generic;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The MySQL query duration check's query rules before it connects.</summary>
    public class MySqlQueryDurationAgentTests
    {
        [Theory]
        [InlineData("SELECT id, last_update FROM orders", false)]
        [InlineData("SELECT id FROM orders; DELETE FROM orders", true)]
        public void A_query_is_refused_only_for_a_forbidden_command(string query, bool refused)
        {
            // No server listens on the port, so a query that passes the rules reaches the connect.
            var port = QNAPBackupHealthAgentTests.freePort();
            var agent = AgentRunTests.setUp(new QuaneVex.Agents.MySqlQueryDurationAgent.MySqlQueryDurationAgent(), new TestLink(),
                new Dictionary<string, string>
                {
                    ["DatabaseName"] = "shop", ["DBServer"] = "127.0.0.1", ["Port"] = port.ToString(),
                    ["Username"] = "monitor", ["Password"] = "secret", ["Query"] = query, ["maxQueryDuration"] = "500"
                });

            var data = agent.execute().toJson()["data"];

            Assert.Equal(refused, data["comNotAllowedVal"] != null || data["sqlInjErrVal"] != null);
        }
    }
}
