using System.Collections.Generic;
using QuaneVex.Agents.TPLinkOmadaControllerAgent;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The controller's open API over HTTPS, against a server on 127.0.0.1.</summary>
    public class TPLinkOmadaControllerAgentTests
    {
        [Fact]
        public void The_client_secret_is_not_sent_to_a_controller_whose_certificate_is_not_trusted()
        {
            var server = new SelfSignedHttps("{}");
            try
            {
                var agent = AgentRunTests.setUp(new TPLinkOmadaControllerAgent(), new TestLink(), new Dictionary<string, string>
                {
                    ["ip"] = "127.0.0.1",
                    ["port"] = server.Port.ToString(),
                    ["omadaID"] = "omada1",
                    ["clientID"] = "client1",
                    ["clientSecret"] = "secret",
                    ["site"] = "Default",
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
