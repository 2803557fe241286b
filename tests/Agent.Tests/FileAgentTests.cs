using System.Collections.Generic;
using System.IO;
using QuaneVex.Agents.FileAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class FileAgentTests
    {
        [Fact]
        public void FileAgent_with_only_a_file_expects_it_to_exist()
        {
            var file = Path.GetTempFileName();
            var agent = AgentRunTests.setUp(new FileAgent(), new TestLink(), new Dictionary<string, string> { ["file"] = file });

            var result = agent.execute();
            File.Delete(file);

            Assert.True(result.State == ResultState.OK, result.Message);
            Assert.Contains("--OK: File exists", result.Message);
        }
    }
}
