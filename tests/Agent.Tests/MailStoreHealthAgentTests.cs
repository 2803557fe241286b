using System.Collections.Generic;
using QuaneVex.Agents.MailStoreHealthAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>MailStoreHealthAgent chooses its edition from the isSPE setting.</summary>
    public class MailStoreHealthAgentTests
    {
        [Fact]
        public void MailStoreHealthAgent_isSPE_false_runs_the_standard_check()
        {
            var agent = AgentRunTests.setUp(new MailStoreHealthAgent(), new TestLink(),
                new Dictionary<string, string> { ["username"] = "admin", ["password"] = "secret", ["isSPE"] = "false" });

            var result = agent.execute();

            // The SPE check would end in ConfigError here, as no instanceID is given; the standard
            // check looks for a local MailStore Server installation, which this host lacks.
            Assert.NotEqual(ResultState.ConfigError, result.State);
            Assert.Contains("MailStore Health Overview", result.Message);
            Assert.NotNull(result.toJson()["data"]["notInstalled"]);
        }
    }
}
