using System.Collections.Generic;
using QuaneVex.Agents.DriveSnapshotHealthAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class DriveSnapshotHealthAgentTests
    {
        [Fact]
        public void Without_maxDaysWithoutABackup_the_check_still_runs()
        {
            // The configuration the agent offers itself carries no settings.
            var agent = AgentRunTests.setUp(new DriveSnapshotHealthAgent(), new TestLink(), new Dictionary<string, string>());

            var result = agent.execute();

            Assert.StartsWith("Drive Snapshot Overview", result.Message);
            Assert.NotEqual(ResultState.Unknown, result.State);
        }
    }
}
