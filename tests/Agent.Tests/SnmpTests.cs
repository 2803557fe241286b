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
    }
}
