using System.Collections.Generic;
using QuaneVex.Agents.VolumeShadowCopyAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The shadow copy check's settings.</summary>
    public class VolumeShadowCopyAgentTests
    {
        [Fact]
        public void A_minBackupDays_that_is_no_number_gives_an_init_error()
        {
            var agent = AgentRunTests.setUp(new VolumeShadowCopyAgent(), new TestLink(),
                new Dictionary<string, string> { ["minBackupDays"] = "abc" });

            var result = agent.execute();

            Assert.Equal(ResultState.Error, result.State);
            Assert.NotNull(result.toJson()["data"]["unknownInitErr"]);
        }
    }
}
