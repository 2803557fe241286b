using System;
using System.Collections.Generic;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.WelteRix;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The vendor verification before the RAID check, with the vendor's page answered through the container link.</summary>
    public class WelteRixTests
    {
        [Fact]
        public void A_vendor_lookup_that_failed_once_is_taken_up_on_the_next_run()
        {
            new SensorDB("MisaViaAgentHelper", "MisaViaGUID").deleteFromDB("lastSuccessfullVerification");
            var link = new TestLink();
            var agent = AgentRunTests.setUp(new WelteRix(), link, new Dictionary<string, string> { ["serialNumber"] = "1234567" });
            Assert.NotNull(agent.execute().toJson()["data"]["blueVerErr"]);

            link.HttpAnswer = "Seriennummer|Garantie|Service|Stand\n1234567|2030-12-31|nein|" + DateTime.Now.ToString("yyyy-MM-dd");
            var data = agent.execute().toJson()["data"];

            Assert.Null(data["blueVerErr"]);
            Assert.NotNull(data["misaviaSvcInfo"]);
        }
    }
}
