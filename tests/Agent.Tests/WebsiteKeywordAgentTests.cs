using System.Collections.Generic;
using System.Net;
using QuaneVex.Agents.WebsiteKeywordAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>Tests that set and read ServicePointManager, which holds for the whole process.</summary>
    [CollectionDefinition("ServicePointManager", DisableParallelization = true)]
    public class ServicePointManagerCollection { }

    /// <summary>The website keyword check against a small HTTP server on 127.0.0.1.</summary>
    [Collection("ServicePointManager")]
    public class WebsiteKeywordAgentTests
    {
        [Theory]
        // An empty page has no keyword on it: an error for the normal check, fine for the reverse one.
        [InlineData("false", ResultState.Error, "--ERROR: The given keyword was not found on the website")]
        [InlineData("true", ResultState.OK, "--OK: The given keyword was not found on the website")]
        public void An_empty_page_with_status_200_is_checked_for_the_keyword(string reverse, ResultState expected, string line)
        {
            var site = HTTPStatusAgentTests.startHttp(request => string.Empty);
            try
            {
                var agent = AgentRunTests.setUp(new WebsiteKeywordAgent(), new TestLink(), new Dictionary<string, string>
                {
                    ["url"] = "http://127.0.0.1:" + ((IPEndPoint)site.LocalEndpoint).Port + "/",
                    ["keyword"] = "Welcome",
                    ["reverse"] = reverse,
                });

                var result = agent.execute();

                Assert.True(result.State == expected, result.Message);
                Assert.Contains(line, result.Message);
                Assert.DoesNotContain("errorcode", result.Message);
            }
            finally
            {
                site.Stop();
            }
        }

        [Fact]
        public void The_ignoreSSL_option_reads_a_self_signed_site_and_leaves_SSL3_off()
        {
            var site = new SelfSignedHttps("Welcome");
            var before = ServicePointManager.SecurityProtocol;
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var agent = AgentRunTests.setUp(new WebsiteKeywordAgent(), new TestLink(), new Dictionary<string, string>
                {
                    ["url"] = "https://127.0.0.1:" + site.Port + "/",
                    ["keyword"] = "Welcome",
                    ["ignoreSSL"] = "true",
                });

                var result = agent.execute();

                Assert.True(result.State == ResultState.OK, result.Message);
                Assert.Equal((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & SecurityProtocolType.Ssl3);
            }
            finally
            {
                ServicePointManager.SecurityProtocol = before;
                site.Stop();
            }
        }
    }
}
