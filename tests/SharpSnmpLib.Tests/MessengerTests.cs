// Tests for the SharpSnmpLib stand-in: requests, walks and tables against snmpd in v1, v2c and v3 (USM).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using Xunit;

namespace SharpSnmpLib.Tests
{
    [Collection("snmpd")]
    public class MessengerTests
    {
        private const string SysName = "1.3.6.1.2.1.1.5.0", System = "1.3.6.1.2.1.1", IfNumber = "1.3.6.1.2.1.2.1.0", IfTable = "1.3.6.1.2.1.2.2";
        private static readonly IPEndPoint Agent = SnmpdFixture.Agent;
        private static readonly OctetString Public = new OctetString("public");

        [Theory]
        [InlineData(VersionCode.V1)]
        [InlineData(VersionCode.V2)]
        public void GetReadsTypedValues(VersionCode version)
        {
            var result = Messenger.Get(version, Agent, Public,
                new List<Variable> { new Variable(new ObjectIdentifier("." + SysName)), new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.3.0")) }, 2000);
            Assert.Equal("quanevex-test", result[0].Data.ToString());
            Assert.Equal(SysName, result[0].Id.ToString());
            Assert.True(((TimeTicks)result[1].Data).ToTimeSpan() > TimeSpan.Zero);
        }

        [Theory]
        [InlineData(VersionCode.V1)]
        [InlineData(VersionCode.V2)]
        public void WalkStaysInSubtreeInOrder(VersionCode version)
        {
            var list = new List<Variable>();
            int count = version == VersionCode.V1
                ? Messenger.Walk(version, Agent, Public, new ObjectIdentifier(System), list, 2000, WalkMode.WithinSubtree)
                : Messenger.BulkWalk(version, Agent, Public, new ObjectIdentifier(System), list, 2000, 5, WalkMode.WithinSubtree, null, null);
            Assert.Equal(list.Count, count);
            Assert.True(count > 8);
            Assert.All(list, v => Assert.StartsWith(System + ".", v.Id.ToString()));
            Assert.True(list.Zip(list.Skip(1), (a, b) => a.Id.CompareTo(b.Id) < 0).All(x => x));
            Assert.Contains(list, v => v.Id.ToString() == "1.3.6.1.2.1.1.6.0" && v.Data.ToString() == "test rack");
        }

        [Theory]
        [InlineData(VersionCode.V1)]
        [InlineData(VersionCode.V2)]
        public void GetTableHasOneRowPerInterface(VersionCode version)
        {
            int interfaces = ((Integer32)Messenger.Get(version, Agent, Public, new List<Variable> { new Variable(new ObjectIdentifier(IfNumber)) }, 2000)[0].Data).ToInt32();
            var table = Messenger.GetTable(version, Agent, Public, new ObjectIdentifier(IfTable), 2000, 10);
            Assert.Equal(interfaces, table.GetLength(0));
            Assert.True(table.GetLength(1) >= 20);
            for (int row = 0; row < interfaces; row++)
            {
                Assert.Equal(table[row, 0].Id.ToNumerical().Last().ToString(), table[row, 0].Data.ToString()); // ifIndex column
                Assert.Equal(SnmpType.OctetString, table[row, 1].Data.TypeCode); // ifDescr
            }
        }

        [Theory]
        [InlineData("shaaes", "SHA1", "AES", false)]
        [InlineData("shaaes", "SHA1", "AES", true)]
        [InlineData("md5des", "MD5", "DES", false)]
        [InlineData("md5des", "MD5", "DES", true)]
        [InlineData("sha1aes192", "SHA1", "AES192", false)]
        [InlineData("sha256aes256", "SHA256", "AES256", true)]
        public void V3AuthPrivGetAndBulkWalk(string user, string auth, string priv, bool bouncyCastle)
        {
            var privacy = Privacy(auth, priv, bouncyCastle);
            var report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(2000, Agent);
            var variable = new Variable(new ObjectIdentifier(SysName));
            var reply = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(user),
                new List<Variable> { variable }, privacy, Messenger.MaxMessageSize, report).GetResponse(2000, Agent);
            Assert.Equal(SnmpType.ResponsePdu, reply.Pdu().TypeCode);
            Assert.Equal(0, reply.Pdu().ErrorStatus.ToInt32());
            Assert.True(reply.Pdu().Variables[0].Id == variable.Id);
            Assert.Equal("quanevex-test", reply.Pdu().Variables[0].Data.ToString());

            var list = new List<Variable>();
            Messenger.BulkWalk(VersionCode.V3, Agent, new OctetString(user), new ObjectIdentifier(IfTable), list, 2000, 10, WalkMode.WithinSubtree, privacy, report);
            Assert.Contains(list, v => v.Id.ToString() == IfTable + ".1.2.1"); // ifDescr of the first interface
            Assert.All(list, v => Assert.StartsWith(IfTable + ".", v.Id.ToString()));
        }

        [Fact]
        public void RequestToSilentPortTimesOut()
        {
            var silent = new IPEndPoint(IPAddress.Loopback, 16199);
            var started = DateTime.UtcNow;
            Assert.Throws<TimeoutException>(() => Messenger.Get(VersionCode.V2, silent, Public, new List<Variable> { new Variable(new ObjectIdentifier(SysName)) }, 700));
            Assert.InRange((DateTime.UtcNow - started).TotalMilliseconds, 600, 5000);
        }

        private static IPrivacyProvider Privacy(string auth, string priv, bool bouncyCastle)
        {
            var pass = new OctetString("privpass123");
            IAuthenticationProvider a = auth == "MD5" ? new MD5AuthenticationProvider(new OctetString("authpass123"))
                : auth == "SHA256" ? (IAuthenticationProvider)new SHA256AuthenticationProvider(new OctetString("authpass123"))
                : new SHA1AuthenticationProvider(new OctetString("authpass123"));
            switch (priv)
            {
                case "DES": return bouncyCastle ? new Samples.BouncyCastle.BouncyCastleDESPrivacyProvider(pass, a) : (IPrivacyProvider)new DESPrivacyProvider(pass, a);
                case "AES": return bouncyCastle ? new Samples.BouncyCastle.BouncyCastleAESPrivacyProvider(pass, a) : (IPrivacyProvider)new AESPrivacyProvider(pass, a);
                case "AES192": return bouncyCastle ? new Samples.BouncyCastle.BouncyCastleAES192PrivacyProvider(pass, a) : (IPrivacyProvider)new AES192PrivacyProvider(pass, a);
                default: return bouncyCastle ? new Samples.BouncyCastle.BouncyCastleAES256PrivacyProvider(pass, a) : (IPrivacyProvider)new AES256PrivacyProvider(pass, a);
            }
        }
    }
}
