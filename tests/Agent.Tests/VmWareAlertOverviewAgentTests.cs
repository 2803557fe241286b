using System.Collections.Generic;
using QuaneVex.Agents.VmWareAlertOverviewAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class VmWareAlertOverviewAgentTests
    {
        // What VmWareAlert.ps1 prints for host10 with one red, unacknowledged alarm.
        private const string Output = "THIS_IS_THE_BEGINNING_OF_THE_QUANEVEX_API_CONTENT!!" +
            "{\"scriptStatus\":\"OK\",\"message\":\"\",\"extraData\":{\"version\":[{\"esx\":\"8.0.2 Build 22380479\",\"vcenter\":\"\"}]," +
            "\"triggeredAlarms\":[{\"name\":\"Disk usage\",\"description\":\"Default alarm to monitor disk usage\",\"source\":\"host10\"," +
            "\"OverallStatus\":\"red\",\"ack\":false,\"time\":\"2026-12-01T10:00:00\"}]}}";

        private static Result run(string ignoredSources)
        {
            var agent = AgentRunTests.setUp(new VmWareAlertOverviewAgent(), new TestLink { PowerShellOutput = Output }, new Dictionary<string, string>
                { ["server"] = "vcenter", ["user"] = "monitor", ["password"] = "secret", ["isHost"] = "true", ["name"] = "host10", ["ignoredSources"] = ignoredSources });
            return agent.execute();
        }

        [Fact]
        public void Ignore_entry_hides_only_the_alarm_it_names()
        {
            var named = run("Disk usage/host10");
            Assert.Null(named.toJson()["data"]["alerts"]);
            Assert.NotNull(named.toJson()["data"]["noAlerts"]);

            // An entry without a source, and one for host1, leave the alarm of host10 reported.
            foreach (var entry in new[] { "Disk usage", "Disk usage/host1" })
            {
                var result = run(entry);
                Assert.True(result.toJson()["data"]["alerts"] != null, entry + ": " + result.Message);
            }
        }
    }
}
