using System.Collections.Generic;
using QuaneVex.Agents.UbiquityControllerAgent;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The controller login over HTTPS, against a server on 127.0.0.1.</summary>
    public class UbiquityControllerAgentTests
    {
        [Fact]
        public void The_login_is_not_sent_to_a_controller_whose_certificate_is_not_trusted()
        {
            var server = new SelfSignedHttps("{}");
            try
            {
                var agent = AgentRunTests.setUp(new UbiquityControllerAgent(), new TestLink(), new Dictionary<string, string>
                {
                    ["host"] = "127.0.0.1",
                    ["port"] = server.Port.ToString(),
                    ["username"] = "admin",
                    ["password"] = "secret",
                    ["detectionMode"] = "standard",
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
