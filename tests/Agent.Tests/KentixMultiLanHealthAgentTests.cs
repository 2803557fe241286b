using System;
using System.Collections.Generic;
using QuaneVex.Agents.KentixMultiLanHealthAgent;
using Xunit;

namespace Agent.Tests
{
    public class KentixMultiLanHealthAgentTests
    {
        [Fact]
        public void Unarmed_sensor_is_judged_when_not_only_armed_sensors_are_checked()
        {
            // Debian's snmpd plays a firmware 2 sensor whose unarmed temperature probe reads 45.0 C
            // against a device range of 10 to 30.
            var ip = "127.0.161." + new Random().Next(2, 250);
            NetmailCSNAgentTests.withSnmpd(ip + ":161", new[]
            {
                "override .1.3.6.1.4.1.37954.2.1.1.1.0 integer 450",
                "override .1.3.6.1.4.1.37954.2.1.1.2.0 integer 10",
                "override .1.3.6.1.4.1.37954.2.1.1.3.0 integer 30",
                "override .1.3.6.1.4.1.37954.2.1.1.4.0 integer 1",
                "override .1.3.6.1.4.1.37954.2.1.1.6.0 integer 0",
            }, () =>
            {
                var agent = AgentRunTests.setUp(new KentixMultiLanHealthAgent(), new TestLink(),
                    new Dictionary<string, string> { ["ip"] = ip, ["onlyAlarmSensors"] = "false" });

                var result = agent.execute();

                Assert.True(result.Message.Contains("--Error: Temperature is 45C (min: 10, max: 30)"), result.Message);
            });
        }
    }
}
