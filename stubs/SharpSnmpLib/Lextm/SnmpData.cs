// Stands in for Lextm.SharpSnmpLib (a replacement written for this project): SNMP data types and their BER forms.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>BER tags of SNMP data and PDUs.</summary>
    public enum SnmpType
    {
        Integer32 = 0x02, OctetString = 0x04, Null = 0x05, ObjectIdentifier = 0x06, Sequence = 0x30,
        IPAddress = 0x40, Counter32 = 0x41, Gauge32 = 0x42, TimeTicks = 0x43, Opaque = 0x44, Counter64 = 0x46,
        NoSuchObject = 0x80, NoSuchInstance = 0x81, EndOfMibView = 0x82,
        GetRequestPdu = 0xA0, GetNextRequestPdu = 0xA1, ResponsePdu = 0xA2, SetRequestPdu = 0xA3, TrapV1Pdu = 0xA4,
        GetBulkRequestPdu = 0xA5, InformRequestPdu = 0xA6, TrapV2Pdu = 0xA7, ReportPdu = 0xA8,
    }

    public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }

    /// <summary>SNMPv3 msgFlags.</summary>
    [Flags]
    public enum Levels { None = 0, Authentication = 1, Privacy = 2, Reportable = 4 }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
        /// <summary>Writes the whole TLV.</summary>
        void AppendBytesTo(Stream stream);
    }

    public static class SnmpDataExtension
    {
        /// <summary>The BER encoding (tag, length, content) of the data.</summary>
        public static byte[] ToBytes(this ISnmpData data)
        {
            var ms = new MemoryStream();
            data.AppendBytesTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>Data that is written as tag + fixed content.</summary>
    public abstract class SimpleData : ISnmpData
    {
        public abstract SnmpType TypeCode { get; }
        internal abstract byte[] Content { get; }
        public void AppendBytesTo(Stream stream)
        {
            var tlv = Ber.Tlv((byte)TypeCode, Content);
            stream.Write(tlv, 0, tlv.Length);
        }
        public override bool Equals(object obj) => obj is SimpleData d && d.TypeCode == TypeCode && d.Content.SequenceEqual(Content);
        public override int GetHashCode() => TypeCode.GetHashCode() ^ Content.Aggregate(17, (h, b) => h * 31 + b);
    }

    public sealed class Integer32 : SimpleData
    {
        private readonly int _value;
        public Integer32(int value) { _value = value; }
        public int ToInt32() => _value;
        public override SnmpType TypeCode => SnmpType.Integer32;
        internal override byte[] Content => Ber.SignedContent(_value);
        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class OctetString : SimpleData
    {
        private readonly byte[] _raw;
        private readonly SnmpType _type;
        public OctetString(string text) : this(Encoding.UTF8.GetBytes(text ?? string.Empty)) { }
        public OctetString(byte[] raw) : this(raw, SnmpType.OctetString) { }
        internal OctetString(byte[] raw, SnmpType type) { _raw = raw ?? new byte[0]; _type = type; }
        public static OctetString Empty => new OctetString(new byte[0]);
        public byte[] GetRaw() => (byte[])_raw.Clone();
        /// <summary>Upper-case hex digits without separators.</summary>
        public string ToHexString() => string.Concat(_raw.Select(b => b.ToString("X2")));
        public PhysicalAddress ToPhysicalAddress() => new PhysicalAddress(GetRaw());
        public override SnmpType TypeCode => _type;
        internal override byte[] Content => _raw;
        public override string ToString() => Encoding.UTF8.GetString(_raw);
    }

    public sealed class IP : SimpleData
    {
        private readonly byte[] _raw;
        public IP(byte[] raw) { _raw = raw; }
        public IP(IPAddress address) : this(address.GetAddressBytes()) { }
        public IPAddress ToIPAddress() => new IPAddress(_raw);
        public override SnmpType TypeCode => SnmpType.IPAddress;
        internal override byte[] Content => _raw;
        public override string ToString() => _raw.Length == 4 ? ToIPAddress().ToString() : BitConverter.ToString(_raw);
    }

    public sealed class Counter32 : SimpleData
    {
        private readonly uint _value;
        public Counter32(uint value) { _value = value; }
        public uint ToUInt32() => _value;
        public override SnmpType TypeCode => SnmpType.Counter32;
        internal override byte[] Content => Ber.UnsignedContent(_value);
        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class Gauge32 : SimpleData
    {
        private readonly uint _value;
        public Gauge32(uint value) { _value = value; }
        public uint ToUInt32() => _value;
        public override SnmpType TypeCode => SnmpType.Gauge32;
        internal override byte[] Content => Ber.UnsignedContent(_value);
        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class Counter64 : SimpleData
    {
        private readonly ulong _value;
        public Counter64(ulong value) { _value = value; }
        public ulong ToUInt64() => _value;
        public override SnmpType TypeCode => SnmpType.Counter64;
        internal override byte[] Content => Ber.UnsignedContent(_value);
        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Hundredths of a second.</summary>
    public sealed class TimeTicks : SimpleData
    {
        private readonly uint _value;
        public TimeTicks(uint value) { _value = value; }
        public uint ToUInt32() => _value;
        public TimeSpan ToTimeSpan() => TimeSpan.FromTicks(_value * 100000L);
        public override SnmpType TypeCode => SnmpType.TimeTicks;
        internal override byte[] Content => Ber.UnsignedContent(_value);
        /// <summary>Ticks first, then the span in brackets (callers cut the text at "(" to keep the number).</summary>
        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture) + " (" + ToTimeSpan().ToString() + ")";
    }

    public sealed class Null : SimpleData
    {
        public override SnmpType TypeCode => SnmpType.Null;
        internal override byte[] Content => new byte[0];
        public override string ToString() => "Null";
    }

    public sealed class NoSuchObject : SimpleData
    {
        public override SnmpType TypeCode => SnmpType.NoSuchObject;
        internal override byte[] Content => new byte[0];
        public override string ToString() => "NoSuchObject";
    }

    public sealed class NoSuchInstance : SimpleData
    {
        public override SnmpType TypeCode => SnmpType.NoSuchInstance;
        internal override byte[] Content => new byte[0];
        public override string ToString() => "NoSuchInstance";
    }

    public sealed class EndOfMibView : SimpleData
    {
        public override SnmpType TypeCode => SnmpType.EndOfMibView;
        internal override byte[] Content => new byte[0];
        public override string ToString() => "EndOfMibView";
    }

    public sealed class ObjectIdentifier : SimpleData, IComparable<ObjectIdentifier>
    {
        private readonly uint[] _ids;

        /// <summary>Dotted form; a leading dot is allowed (".1.3.6.1...").</summary>
        public ObjectIdentifier(string dotted)
        {
            if (dotted == null) throw new ArgumentNullException(nameof(dotted));
            var text = dotted.Trim().TrimStart('.');
            _ids = text.Split('.').Select(p => uint.Parse(p, NumberStyles.None, CultureInfo.InvariantCulture)).ToArray();
            if (_ids.Length < 2) throw new ArgumentException("an OID needs at least two components", nameof(dotted));
        }

        public ObjectIdentifier(uint[] ids)
        {
            if (ids == null || ids.Length < 2) throw new ArgumentException("an OID needs at least two components", nameof(ids));
            _ids = (uint[])ids.Clone();
        }

        internal ObjectIdentifier(byte[] content, bool fromBer)
        {
            var list = new System.Collections.Generic.List<uint>();
            ulong current = 0;
            foreach (var b in content)
            {
                current = (current << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) != 0) continue;
                if (list.Count == 0)
                {
                    uint first = current < 40 ? 0u : current < 80 ? 1u : 2u;
                    list.Add(first);
                    list.Add((uint)(current - first * 40));
                }
                else list.Add((uint)current);
                current = 0;
            }
            _ids = list.ToArray();
        }

        public uint[] ToNumerical() => (uint[])_ids.Clone();

        internal bool StartsWith(ObjectIdentifier prefix)
            => prefix._ids.Length <= _ids.Length && !prefix._ids.Where((id, i) => _ids[i] != id).Any();

        public override SnmpType TypeCode => SnmpType.ObjectIdentifier;

        internal override byte[] Content
        {
            get
            {
                var ms = new MemoryStream();
                WriteBase128(ms, (ulong)_ids[0] * 40 + _ids[1]);
                for (int i = 2; i < _ids.Length; i++) WriteBase128(ms, _ids[i]);
                return ms.ToArray();
            }
        }

        private static void WriteBase128(Stream s, ulong value)
        {
            var groups = new System.Collections.Generic.List<byte>();
            do { groups.Insert(0, (byte)(value & 0x7F)); value >>= 7; } while (value != 0);
            for (int i = 0; i < groups.Count; i++) s.WriteByte((byte)(groups[i] | (i < groups.Count - 1 ? 0x80 : 0)));
        }

        public int CompareTo(ObjectIdentifier other)
        {
            for (int i = 0; i < Math.Min(_ids.Length, other._ids.Length); i++)
                if (_ids[i] != other._ids[i]) return _ids[i].CompareTo(other._ids[i]);
            return _ids.Length.CompareTo(other._ids.Length);
        }

        public static bool operator ==(ObjectIdentifier a, ObjectIdentifier b) => ReferenceEquals(a, b) || (!(a is null) && a.Equals(b));
        public static bool operator !=(ObjectIdentifier a, ObjectIdentifier b) => !(a == b);
        public override bool Equals(object obj) => obj is ObjectIdentifier o && o._ids.SequenceEqual(_ids);
        public override int GetHashCode() => _ids.Aggregate(17, (h, i) => h * 31 + (int)i);
        /// <summary>Dotted form without a leading dot ("1.3.6.1.2.1.1.1.0").</summary>
        public override string ToString() => string.Join(".", _ids);
    }

    /// <summary>A variable binding: OID and value.</summary>
    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new Null()) { }
        public Variable(ObjectIdentifier id, ISnmpData data) { Id = id ?? throw new ArgumentNullException(nameof(id)); Data = data ?? new Null(); }
        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }
        public override string ToString() => $"Variable: Id: {Id}; Data: {Data}";

        internal byte[] ToBytes() => Ber.Tlv((byte)SnmpType.Sequence, Id.ToBytes(), Data.ToBytes());

        internal static Variable Read(BerReader reader)
        {
            var seq = reader.Enter((byte)SnmpType.Sequence);
            var id = (ObjectIdentifier)seq.ReadData();
            return new Variable(id, seq.ReadData());
        }
    }
}
