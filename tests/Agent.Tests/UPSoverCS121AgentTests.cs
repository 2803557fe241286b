using System;
using System.Collections.Generic;
using QuaneVex.Agents.UPSoverCS121Agent;
using Xunit;

namespace Agent.Tests
{
    public class UPSoverCS121AgentTests
    {
        [Fact]
        public void Output_line_voltage_is_reported_as_read()
        {
            // Debian's snmpd plays a CS121 adapter (UPS-MIB) with one output line at 230 V and
            // 40 % load.
            int port = new Random().Next(20000, 30000);
            NetmailCSNAgentTests.withSnmpd("127.0.0.1:" + port, new[]
            {
                "override .1.3.6.1.2.1.33.1.2.1.0 integer 2",
                "override .1.3.6.1.2.1.33.1.6.1.0 gauge 0",
                "override .1.3.6.1.2.1.33.1.3.3.1.1.1 integer 1",
                "override .1.3.6.1.2.1.33.1.3.3.1.2.1 integer 500",
                "override .1.3.6.1.2.1.33.1.3.3.1.3.1 integer 231",
                "override .1.3.6.1.2.1.33.1.4.4.1.1.1 integer 1",
                "override .1.3.6.1.2.1.33.1.4.4.1.2.1 integer 230",
                "override .1.3.6.1.2.1.33.1.4.4.1.3.1 integer 20",
                "override .1.3.6.1.2.1.33.1.4.4.1.4.1 integer 400",
                "override .1.3.6.1.2.1.33.1.4.4.1.5.1 integer 40",
            }, () =>
            {
                var agent = AgentRunTests.setUp(new UPSoverCS121Agent(), new TestLink(),
                    new Dictionary<string, string> { ["ip"] = "127.0.0.1", ["port"] = port.ToString() });

                var result = agent.execute();

                Assert.Equal(230.0, result.MeasurementValues.Values["Output (Line 1) in V"].Value);
            });
        }

        [Fact]
        public void Alarm_is_named_by_its_type_and_active_since_it_was_raised()
        {
            // The adapter has been up 15 minutes; its on-battery alarm was raised at minute 10.
            int port = new Random().Next(20000, 30000);
            NetmailCSNAgentTests.withSnmpd("127.0.0.1:" + port, new[]
            {
                "override .1.3.6.1.2.1.1.3.0 timeticks 90000",
                "override .1.3.6.1.2.1.33.1.2.1.0 integer 2",
                "override .1.3.6.1.2.1.33.1.6.1.0 uinteger 1",
                "override .1.3.6.1.2.1.33.1.6.2.1.1.1 integer 1",
                "override .1.3.6.1.2.1.33.1.6.2.1.2.1 object_id .1.3.6.1.2.1.33.1.6.3.2",
                "override .1.3.6.1.2.1.33.1.6.2.1.3.1 timeticks 60000",
            }, () =>
            {
                var agent = AgentRunTests.setUp(new UPSoverCS121Agent(), new TestLink(),
                    new Dictionary<string, string> { ["ip"] = "127.0.0.1", ["port"] = port.ToString() });

                var result = agent.execute();

                Assert.Contains("--Description: Alarm on battery" + Environment.NewLine, result.Message);
                Assert.Contains("------Minutes active: 5" + Environment.NewLine, result.Message);
            });
        }
    }
}
