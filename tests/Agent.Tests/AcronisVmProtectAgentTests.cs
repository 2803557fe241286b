using System.Collections.Generic;
using QuaneVex.Agents.AcronisVmProtectAgent;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The backup server login over HTTPS, against a server on 127.0.0.1.</summary>
    public class AcronisVmProtectAgentTests
    {
        [Fact]
        public void The_login_is_not_sent_to_a_server_whose_certificate_is_not_trusted()
        {
            var server = new SelfSignedHttps("{}");
            try
            {
                var agent = AgentRunTests.setUp(new AcronisVmProtectAgent(), new TestLink(), new Dictionary<string, string>
                {
                    ["ip"] = "127.0.0.1:" + server.Port,
                    ["username"] = "admin",
                    ["password"] = "secret",
                    ["productVersion"] = "6.1.1234",
                });

                var jobs = agent.getRemoteData("jobs");

                Assert.Equal(0, server.Requests);
                Assert.Contains("No data available", jobs.ToString());
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
