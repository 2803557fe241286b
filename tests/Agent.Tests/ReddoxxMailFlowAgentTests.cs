using System;
using System.Net;
using QuaneVex.Agents.ReddoxxMailFlowAgent;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The Reddoxx mail flow check against an appliance played by a small HTTP server on port 80.</summary>
    public class ReddoxxMailFlowAgentTests
    {
        [Fact]
        public void A_missing_completion_is_reported_as_the_interval_in_seconds_plus_one()
        {
            var ip = "127.0.80." + new Random().Next(2, 250);
            string roundtrip = "{\"LastMessageID\":\"id1\",\"Completed\":[]}";
            var appliance = HTTPStatusAgentTests.startHttp(request => request.Contains("/roundtrip/") ? roundtrip : "ok",
                "application/json", new IPEndPoint(IPAddress.Parse(ip), 80));
            try
            {
                var funcs = new ReddoxxMailFlowFuncs();

                funcs.getReddoxxMailFlowInformation(ip, 5);
                roundtrip = "{\"LastMessageID\":\"id2\",\"Completed\":[{\"MessageID\":\"id0\",\"RoundTripTime\":\"0:01:30\"}]}";
                var result = funcs.getReddoxxMailFlowInformation(ip, 5);

                Assert.True(result.IsError, result.Message.ToString());
                Assert.Equal(301, result.MValues.Values["Roundtrip time in seconds"].Value);
            }
            finally
            {
                appliance.Stop();
            }
        }
    }
}
