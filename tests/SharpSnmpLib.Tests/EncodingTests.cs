// Tests for the SharpSnmpLib stand-in: BER forms of the values an agent may send, through a full message round trip.
using System.Collections.Generic;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Xunit;

namespace SharpSnmpLib.Tests
{
    public class EncodingTests
    {
        [Fact]
        public void EveryValueTypeSurvivesAMessageRoundTrip()
        {
            var values = new ISnmpData[]
            {
                new Integer32(-129), new Integer32(int.MaxValue), new OctetString(new byte[] { 0x00, 0xFF, 0x0A }),
                new ObjectIdentifier("2.999.4294967295.128"), new IP(new byte[] { 10, 0, 0, 1 }), new Counter32(uint.MaxValue),
                new Gauge32(128), new TimeTicks(360000), new Counter64(ulong.MaxValue), new Null(),
                new NoSuchObject(), new NoSuchInstance(), new EndOfMibView(),
            };
            var variables = new List<Variable>();
            for (int i = 0; i < values.Length; i++) variables.Add(new Variable(new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 4, 1, 99, (uint)i }), values[i]));
            var bytes = new GetNextRequestMessage(42, VersionCode.V2, new OctetString("public"), variables).ToBytes();
            var parsed = SnmpMessage.Parse(bytes, null);
            Assert.Equal(42, parsed.Pdu().RequestId.ToInt32());
            for (int i = 0; i < values.Length; i++)
            {
                Assert.Equal(values[i].TypeCode, parsed.Pdu().Variables[i].Data.TypeCode);
                Assert.Equal(values[i].ToBytes(), parsed.Pdu().Variables[i].Data.ToBytes());
                Assert.Equal(values[i].ToString(), parsed.Pdu().Variables[i].Data.ToString());
            }
            Assert.Equal("00FF0A", ((OctetString)values[2]).ToHexString());
            Assert.Equal(new byte[] { 0x02, 0x02, 0xFF, 0x7F }, values[0].ToBytes());
            Assert.Equal("1:00:00", ((TimeTicks)values[7]).ToTimeSpan().ToString("h\\:mm\\:ss"));
        }
    }
}
