using System.Collections.Generic;
using QuaneVex.Agents.SynologyNASBackupAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The NAS web API over HTTPS, against a server on 127.0.0.1.</summary>
    public class SynologyNASBackupAgentTests
    {
        [Fact]
        public void The_login_is_not_sent_to_a_NAS_whose_certificate_is_not_trusted()
        {
            var server = new SelfSignedHttps("{}");
            try
            {
                var agent = AgentRunTests.setUp(new SynologyNASBackupAgent(), new TestLink(), new Dictionary<string, string>
                {
                    ["host"] = "127.0.0.1:" + server.Port,
                    ["username"] = "admin",
                    ["password"] = "secret",
                });

                var result = agent.execute();

                Assert.Equal(0, server.Requests);
                Assert.NotNull(result.toJson()["data"]["credErr"]);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
