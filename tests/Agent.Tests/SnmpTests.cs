using System;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;
using SharpSnmpLib.Tests;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The agents' SNMP wrapper against Debian's snmpd on 127.0.0.1.</summary>
    [Collection("snmpd")]
    public class SnmpTests
    {
        [Fact]
        public void A_missing_instance_is_answered_with_its_name()
        {
            var snmp = new SNMP(SNMP.Version.v2) { Port = SnmpdFixture.Agent.Port };

            Assert.Equal("quanevex-test", snmp.getSNMPValue(IPAddress.Loopback, "1.3.6.1.2.1.1.5.0", "public"));
            // The agents try their fallback OID when they get this text back.
            Assert.Equal("NoSuchInstance", snmp.getSNMPValue(IPAddress.Loopback, "1.3.6.1.2.1.1.5.1", "public"));
        }

        [Fact]
        public void A_v3_device_that_never_answers_is_not_possible()
        {
            // Nothing listens on this port, so every v3 attempt fails.
            var snmp = new SNMP(SNMP.Version.v3) { Port = 16199, Timeout = 1000 };

            Assert.False(snmp.isPossible("127.0.0.1", "public", "shaaes", "AUTHPRIV", "SHA", "authpass123", "privpass123"));
        }

        [Fact]
        public void A_table_walk_that_fails_every_attempt_throws()
        {
            var snmp = new SNMP(SNMP.Version.v2) { Port = 16199, Timeout = 1000 };

            Assert.ThrowsAny<Exception>(() => snmp.getSnmpTableViaWalk(IPAddress.Loopback, "1.3.6.1.2.1.2.2", "public"));
        }
    }
}
