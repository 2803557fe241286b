using System;
using QuaneVex.Agents.GenericNASHealthAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class GenericNASHealthAgentTests
    {
        [Fact]
        public void With_ignoreSMART_a_SMART_warning_on_the_extended_MIB_is_not_critical()
        {
            // Debian's snmpd plays a QNAP with firmware 5.1.0 and one good drive whose SMART code
            // in the extended HDD table is 1 (warning).
            var ip = "127.0.135." + new Random().Next(2, 250);
            const string hdd = ".1.3.6.1.4.1.24681.1.4.1.1.1.1.5.2.1.";
            NetmailCSNAgentTests.withSnmpd(ip + ":161", new[]
            {
                "override .1.3.6.1.2.1.47.1.1.1.1.2.1 octet_str TS-453D",
                "override .1.3.6.1.2.1.47.1.1.1.1.9.1 octet_str 5.1.0",
                "override .1.3.6.1.4.1.55062.1.12.3.0 octet_str TS-453D",
                "override .1.3.6.1.4.1.55062.1.12.6.0 octet_str 5.1.0",
                "override " + hdd + "1.1 integer 1",
                "override " + hdd + "2.1 integer 1",
                "override " + hdd + "3.1 octet_str 3.5",
                "override " + hdd + "4.1 octet_str Good",
                "override " + hdd + "5.1 integer 1",
                "override " + hdd + "6.1 integer 38",
                "override " + hdd + "7.1 integer 0",
                "override " + hdd + "8.1 octet_str WDC",
                "override " + hdd + "9.1 octet_str \"3.64 TB\"",
            }, () =>
            {
                var result = new GenericNasFuncs().getGenericNASHealthV2(ip, "public", 2, 90, -1, -1, "NONE", true, true,
                    false, false, "", false, -1, new Result("main", 100, "A-1"));

                Assert.True(result.State == ResultState.OK, result.Message);
                Assert.Contains("HDD: HDD1", result.Message);
            });
        }
    }
}
