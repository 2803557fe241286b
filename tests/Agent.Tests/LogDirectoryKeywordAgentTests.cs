using System.Collections.Generic;
using System.IO;
using QuaneVex.Agents.LogDirectoryKeywordAgent;
using QuaneVex.DataTypes.Events;
using Xunit;

namespace Agent.Tests
{
    public class LogDirectoryKeywordAgentTests
    {
        [Fact]
        public void Appended_allowed_line_is_not_reported_when_no_ignore_keyword_is_given()
        {
            var dir = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var log = Path.Combine(dir, "app.log");
            File.WriteAllText(log, "INFO service started\n");
            var agent = AgentRunTests.setUp(new LogDirectoryKeywordAgent(), new TestLink(), new Dictionary<string, string>
                { ["dirpath"] = dir, ["recursive"] = "false", ["keywordAllow"] = "INFO", ["keywordIgnore"] = "" });
            ExecuteEventArgs alert = null;
            agent.ExecuteForceFailedFinishEvent += (s, e) => alert = e;

            agent.action();
            File.AppendAllText(log, "INFO request served\n");
            agent.action();
            Directory.Delete(dir, true);

            Assert.True(alert == null, alert?.Message);
        }
    }
}
