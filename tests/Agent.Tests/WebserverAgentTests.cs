using System.Collections.Generic;
using QuaneVex.Agents.WebserverAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The website change check against an address where nothing answers.</summary>
    public class WebserverAgentTests
    {
        [Fact]
        public void A_site_that_never_answers_is_reported_and_stores_no_fingerprint()
        {
            var agent = AgentRunTests.setUp(new WebserverAgent(), new TestLink(), new Dictionary<string, string>
            {
                ["Website"] = "http://127.0.0.1:" + QNAPBackupHealthAgentTests.freePort() + "/",
            });

            var first = agent.execute();
            var second = agent.execute();

            Assert.True(first.State == ResultState.Critical, first.Message);
            Assert.DoesNotContain("Initialisation of website finished", first.Message);
            Assert.True(second.State == ResultState.Critical, second.Message);
            Assert.DoesNotContain("Website has changed", second.Message);
        }
    }
}
