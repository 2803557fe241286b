using System.Collections.Generic;
using System.IO;
using QuaneVex.Agents.FileChangeAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class FileChangeAgentTests
    {
        [Fact]
        public void FileChangeAgent_reports_a_change_as_measurement()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "first");
            var agent = AgentRunTests.setUp(new FileChangeAgent(), new TestLink(), new Dictionary<string, string> { ["filepath"] = file });

            agent.execute();
            File.WriteAllText(file, "second");
            var result = agent.execute();
            File.Delete(file);

            Assert.True(result.State == ResultState.Error, result.Message);
            Assert.NotNull(result.MeasurementValues);
            Assert.Equal(0, result.MeasurementValues.Values["File changed"].Value);
        }
    }
}
