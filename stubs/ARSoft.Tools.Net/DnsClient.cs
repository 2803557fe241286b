// Stands in for ARSoft.Tools.Net.Dns's DnsClient, DnsMessage, DnsRecordBase, RecordType and ReturnCode (no
// registry serves ARSoft.Tools.Net for net48), with the members 232 calls: a stub resolver sending one
// recursive query over UDP port 53 (over TCP when the answer is truncated) and reading the answer section.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace ARSoft.Tools.Net.Dns
{
    /// <summary>Record types by their numbers on the wire; Unknown (0) is none.</summary>
    public enum RecordType { Unknown = 0, A = 1, Ns = 2, CName = 5, Soa = 6, Ptr = 12, Mx = 15, Txt = 16, Aaaa = 28 }

    /// <summary>The RCODE of a response.</summary>
    public enum ReturnCode { NoError = 0, FormatError = 1, ServerFailure = 2, NxDomain = 3, NotImplemented = 4, Refused = 5 }

    public class DnsMessage
    {
        public ReturnCode ReturnCode { get; set; }
        public List<DnsRecordBase> AnswerRecords { get; } = new List<DnsRecordBase>();
    }

    public class DnsRecordBase
    {
        public DomainName Name { get; set; }
        public RecordType RecordType { get; set; }
        public int TimeToLive { get; set; }
    }

    public class ARecord : DnsRecordBase { public IPAddress Address { get; set; } }
    public class AaaaRecord : DnsRecordBase { public IPAddress Address { get; set; } }
    public class CNameRecord : DnsRecordBase { public DomainName CanonicalName { get; set; } }
    public class PtrRecord : DnsRecordBase { public DomainName PointerDomainName { get; set; } }
    public class MxRecord : DnsRecordBase { public ushort Preference { get; set; } public DomainName ExchangeDomainName { get; set; } }
    public class TxtRecord : DnsRecordBase { public string TextData { get; set; } }
    public class SoaRecord : DnsRecordBase { public DomainName MasterName { get; set; } public DomainName ResponsibleName { get; set; } public uint SerialNumber { get; set; } }

    public class DnsClient
    {
        private readonly IPAddress[] servers;
        private readonly int timeout;
        private static readonly Random random = new Random();

        public DnsClient(IPAddress server, int queryTimeout) : this(new[] { server }, queryTimeout) { }

        public DnsClient(IPAddress[] servers, int queryTimeout)
        {
            this.servers = servers;
            timeout = queryTimeout;
        }

        /// <summary>The DNS servers of the machine's network interfaces that are up, 10 s per query.</summary>
        public static DnsClient Default => new DnsClient(NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().DnsAddresses).Distinct().ToArray(), 10000);

        /// <summary>Asks each server in turn; null when none answers.</summary>
        public DnsMessage Resolve(DomainName name, RecordType recordType = RecordType.A)
        {
            ushort id = (ushort)random.Next(ushort.MaxValue);
            byte[] query = buildQuery(id, name, recordType);
            foreach (IPAddress server in servers)
            {
                try
                {
                    byte[] response = queryUdp(server, query, id);
                    // TC set: the answer did not fit into the datagram, so it is asked again over TCP.
                    if ((response[2] & 0x02) != 0) response = queryTcp(server, query);
                    return parse(response);
                }
                catch (Exception) { }
            }
            return null;
        }

        private static byte[] buildQuery(ushort id, DomainName name, RecordType type)
        {
            MemoryStream ms = new MemoryStream();
            // Header: id, flags with RD (recursion desired), one question.
            ms.Write(new byte[] { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 12);
            foreach (string label in name.Labels)
            {
                byte[] b = Encoding.ASCII.GetBytes(label);
                ms.WriteByte((byte)b.Length);
                ms.Write(b, 0, b.Length);
            }
            ms.WriteByte(0);
            ms.Write(new byte[] { (byte)((int)type >> 8), (byte)type, 0, 1 }, 0, 4);
            return ms.ToArray();
        }

        private byte[] queryUdp(IPAddress server, byte[] query, ushort id)
        {
            using (UdpClient udp = new UdpClient(server.AddressFamily))
            {
                udp.Client.ReceiveTimeout = timeout;
                IPEndPoint endPoint = new IPEndPoint(server, 53);
                udp.Send(query, query.Length, endPoint);
                while (true)
                {
                    byte[] response = udp.Receive(ref endPoint);
                    if (response.Length >= 12 && response[0] == (byte)(id >> 8) && response[1] == (byte)id) return response;
                }
            }
        }

        private byte[] queryTcp(IPAddress server, byte[] query)
        {
            using (TcpClient tcp = new TcpClient(server.AddressFamily) { ReceiveTimeout = timeout, SendTimeout = timeout })
            {
                tcp.Connect(server, 53);
                NetworkStream stream = tcp.GetStream();
                stream.Write(new[] { (byte)(query.Length >> 8), (byte)query.Length }.Concat(query).ToArray(), 0, query.Length + 2);
                byte[] length = readExactly(stream, 2);
                return readExactly(stream, (length[0] << 8) | length[1]);
            }
        }

        private static byte[] readExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(data, read, count - read);
                if (n <= 0) throw new IOException("Connection closed by the DNS server.");
                read += n;
            }
            return data;
        }

        private static DnsMessage parse(byte[] m)
        {
            DnsMessage message = new DnsMessage { ReturnCode = (ReturnCode)(m[3] & 0x0F) };
            int questions = u16(m, 4), answers = u16(m, 6);
            int pos = 12;
            for (int i = 0; i < questions; i++)
            {
                readName(m, ref pos);
                pos += 4;
            }
            for (int i = 0; i < answers; i++)
            {
                DomainName name = readName(m, ref pos);
                RecordType type = (RecordType)u16(m, pos);
                int ttl = (int)u32(m, pos + 4);
                int rdLength = u16(m, pos + 8);
                int rd = pos + 10;
                pos = rd + rdLength;
                DnsRecordBase record;
                int p = rd;
                switch (type)
                {
                    case RecordType.A: record = new ARecord { Address = new IPAddress(m.Skip(rd).Take(4).ToArray()) }; break;
                    case RecordType.Aaaa: record = new AaaaRecord { Address = new IPAddress(m.Skip(rd).Take(16).ToArray()) }; break;
                    case RecordType.CName: record = new CNameRecord { CanonicalName = readName(m, ref p) }; break;
                    case RecordType.Ptr: record = new PtrRecord { PointerDomainName = readName(m, ref p) }; break;
                    case RecordType.Mx: p += 2; record = new MxRecord { Preference = (ushort)u16(m, rd), ExchangeDomainName = readName(m, ref p) }; break;
                    case RecordType.Soa:
                        SoaRecord soa = new SoaRecord { MasterName = readName(m, ref p), ResponsibleName = readName(m, ref p) };
                        soa.SerialNumber = u32(m, p);
                        record = soa;
                        break;
                    case RecordType.Txt:
                        // One or more character strings, each with its length byte.
                        StringBuilder text = new StringBuilder();
                        for (; p < pos; p += 1 + m[p]) text.Append(Encoding.UTF8.GetString(m, p + 1, m[p]));
                        record = new TxtRecord { TextData = text.ToString() };
                        break;
                    default: record = new DnsRecordBase(); break;
                }
                record.Name = name;
                record.RecordType = type;
                record.TimeToLive = ttl;
                message.AnswerRecords.Add(record);
            }
            return message;
        }

        /// <summary>Reads labels up to the root, following compression pointers (top bits 11).</summary>
        private static DomainName readName(byte[] m, ref int pos)
        {
            List<string> labels = new List<string>();
            int p = pos, jumps = 0;
            bool jumped = false;
            while (m[p] != 0)
            {
                if ((m[p] & 0xC0) == 0xC0)
                {
                    if (!jumped) pos = p + 2;
                    jumped = true;
                    if (++jumps > 64) throw new InvalidDataException("DNS name compression loop");
                    p = ((m[p] & 0x3F) << 8) | m[p + 1];
                    continue;
                }
                labels.Add(Encoding.ASCII.GetString(m, p + 1, m[p]));
                p += 1 + m[p];
            }
            if (!jumped) pos = p + 1;
            return new DomainName(labels.ToArray());
        }

        private static int u16(byte[] m, int i) => (m[i] << 8) | m[i + 1];
        private static uint u32(byte[] m, int i) => ((uint)m[i] << 24) | ((uint)m[i + 1] << 16) | ((uint)m[i + 2] << 8) | m[i + 3];
    }
}
