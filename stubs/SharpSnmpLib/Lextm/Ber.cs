// Stands in for Lextm.SharpSnmpLib (a replacement written for this project): BER (X.690) reading and writing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>Builds BER TLVs.</summary>
    internal static class Ber
    {
        public static byte[] Tlv(byte tag, byte[] content)
        {
            var ms = new MemoryStream(content.Length + 6);
            ms.WriteByte(tag);
            WriteLength(ms, content.Length);
            ms.Write(content, 0, content.Length);
            return ms.ToArray();
        }

        public static byte[] Tlv(byte tag, params byte[][] parts) => Tlv(tag, Concat(parts));

        public static byte[] Concat(params byte[][] parts)
        {
            var ms = new MemoryStream();
            foreach (var p in parts) ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }

        public static void WriteLength(Stream s, int length)
        {
            if (length < 0x80) { s.WriteByte((byte)length); return; }
            var bytes = new List<byte>();
            for (int l = length; l > 0; l >>= 8) bytes.Insert(0, (byte)(l & 0xFF));
            s.WriteByte((byte)(0x80 | bytes.Count));
            foreach (var b in bytes) s.WriteByte(b);
        }

        /// <summary>Two's complement, shortest form.</summary>
        public static byte[] SignedContent(long value)
        {
            var bytes = new List<byte>();
            do { bytes.Insert(0, (byte)(value & 0xFF)); value >>= 8; }
            while (!((value == 0 && (bytes[0] & 0x80) == 0) || (value == -1 && (bytes[0] & 0x80) != 0)));
            return bytes.ToArray();
        }

        /// <summary>Unsigned value, with a leading zero when the top bit is set.</summary>
        public static byte[] UnsignedContent(ulong value)
        {
            var bytes = new List<byte>();
            do { bytes.Insert(0, (byte)(value & 0xFF)); value >>= 8; } while (value != 0);
            if ((bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
            return bytes.ToArray();
        }

        public static byte[] Integer(int value) => Tlv((byte)SnmpType.Integer32, SignedContent(value));
        public static byte[] Octets(byte[] value) => Tlv((byte)SnmpType.OctetString, value ?? new byte[0]);
    }

    /// <summary>Reads BER TLVs from a buffer, keeping absolute offsets (needed to zero the USM digest).</summary>
    internal sealed class BerReader
    {
        private readonly byte[] _buffer;
        public int Position;
        public readonly int End;

        public BerReader(byte[] buffer, int start, int end) { _buffer = buffer; Position = start; End = end; }
        public BerReader(byte[] buffer) : this(buffer, 0, buffer.Length) { }

        public byte[] Buffer => _buffer;
        public bool AtEnd => Position >= End;

        /// <summary>Reads tag and length; returns the tag and leaves Position at the content.</summary>
        public byte ReadHeader(out int length)
        {
            if (Position + 2 > End) throw new FormatException("truncated BER data");
            byte tag = _buffer[Position++];
            int first = _buffer[Position++];
            if (first < 0x80) length = first;
            else
            {
                int count = first & 0x7F;
                if (count == 0 || count > 4) throw new FormatException("unsupported BER length");
                length = 0;
                for (int i = 0; i < count; i++) length = (length << 8) | _buffer[Position++];
            }
            if (length < 0 || Position + length > End) throw new FormatException("BER length beyond data");
            return tag;
        }

        /// <summary>Enters a constructed TLV with the expected tag, returning a reader over its content.</summary>
        public BerReader Enter(byte expectedTag)
        {
            byte tag = ReadHeader(out int length);
            if (tag != expectedTag) throw new FormatException($"expected tag 0x{expectedTag:X2}, got 0x{tag:X2}");
            var inner = new BerReader(_buffer, Position, Position + length);
            Position += length;
            return inner;
        }

        public byte PeekTag() => _buffer[Position];

        public byte[] ReadContent(byte expectedTag) => ReadContent(expectedTag, out _);

        public byte[] ReadContent(byte expectedTag, out int offset)
        {
            byte tag = ReadHeader(out int length);
            if (tag != expectedTag) throw new FormatException($"expected tag 0x{expectedTag:X2}, got 0x{tag:X2}");
            offset = Position;
            var content = new byte[length];
            Array.Copy(_buffer, Position, content, 0, length);
            Position += length;
            return content;
        }

        public int ReadInt() => (int)ToSigned(ReadContent((byte)SnmpType.Integer32));

        public ISnmpData ReadData()
        {
            byte tag = ReadHeader(out int length);
            var content = new byte[length];
            Array.Copy(_buffer, Position, content, 0, length);
            Position += length;
            switch ((SnmpType)tag)
            {
                case SnmpType.Integer32: return new Integer32((int)ToSigned(content));
                case SnmpType.OctetString: return new OctetString(content);
                case SnmpType.Null: return new Null();
                case SnmpType.ObjectIdentifier: return new ObjectIdentifier(content, true);
                case SnmpType.IPAddress: return new IP(content);
                case SnmpType.Counter32: return new Counter32((uint)ToUnsigned(content));
                case SnmpType.Gauge32: return new Gauge32((uint)ToUnsigned(content));
                case SnmpType.TimeTicks: return new TimeTicks((uint)ToUnsigned(content));
                case SnmpType.Counter64: return new Counter64(ToUnsigned(content));
                case SnmpType.NoSuchObject: return new NoSuchObject();
                case SnmpType.NoSuchInstance: return new NoSuchInstance();
                case SnmpType.EndOfMibView: return new EndOfMibView();
                default: return new OctetString(content, (SnmpType)tag); // Opaque and unknown types keep their bytes
            }
        }

        public static long ToSigned(byte[] content)
        {
            if (content.Length == 0) return 0;
            long value = (content[0] & 0x80) != 0 ? -1 : 0;
            foreach (var b in content) value = (value << 8) | b;
            return value;
        }

        public static ulong ToUnsigned(byte[] content)
        {
            ulong value = 0;
            foreach (var b in content) value = (value << 8) | b;
            return value;
        }
    }
}
