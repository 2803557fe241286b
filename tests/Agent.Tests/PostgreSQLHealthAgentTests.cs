using System;
using System.Collections.Generic;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The PostgreSQL health check's start from its settings.</summary>
    public class PostgreSQLHealthAgentTests
    {
        [Fact]
        public void Empty_useWindowsAuth_with_credentials_runs_the_check()
        {
            // No server listens on the port, so the check reaches the connect and reports that.
            var port = QNAPBackupHealthAgentTests.freePort();
            var agent = AgentRunTests.setUp(new QuaneVex.Agents.PostgreSQLHealthAgent.PostgreSQLHealthAgent(), new TestLink(),
                new Dictionary<string, string>
                {
                    ["dbServer"] = "127.0.0.1", ["db"] = "postgres", ["port"] = port.ToString(),
                    ["username"] = "monitor", ["password"] = "secret", ["useWindowsAuth"] = ""
                });

            Assert.False(agent.no_arguments());
            var data = agent.execute().toJson()["data"];

            Assert.Null(data["unknownInitErr"]);
            Assert.NotNull(data["conErr"]);
        }
    }
}
