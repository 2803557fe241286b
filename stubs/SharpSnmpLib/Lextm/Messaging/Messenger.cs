// Stands in for Lextm.SharpSnmpLib (a replacement written for this project): request/response over UDP, walks and tables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum WalkMode { Default = 0, WithinSubtree = 1 }

    public static class Messenger
    {
        private static int _messageId = new Random().Next(1, 1 << 20);
        private static int _requestId = new Random().Next(1, 1 << 20);

        public static int NextMessageId => Interlocked.Increment(ref _messageId) & 0x7FFFFFFF;
        public static int NextRequestId => Interlocked.Increment(ref _requestId) & 0x7FFFFFFF;
        /// <summary>msgMaxSize sent in v3 requests: the largest UDP payload.</summary>
        public static int MaxMessageSize => 65507;

        /// <summary>GET; throws on timeout and when the agent answers with an error status.</summary>
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            var request = SnmpMessage.ForCommunity(version, community, new Pdu(SnmpType.GetRequestPdu, NextRequestId, 0, 0, variables));
            return Checked(Transport.Request(request, endpoint, timeout)).Variables;
        }

        /// <summary>GET-NEXT walk from <paramref name="table"/>; returns the number of variables added to <paramref name="list"/>.</summary>
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            int count = 0;
            var current = table;
            while (true)
            {
                var request = SnmpMessage.ForCommunity(version, community,
                    new Pdu(SnmpType.GetNextRequestPdu, NextRequestId, 0, 0, new List<Variable> { new Variable(current) }));
                var pdu = Transport.Request(request, endpoint, timeout).Pdu();
                if (pdu.ErrorStatus.ToInt32() == 2) break; // noSuchName: end of the MIB in v1
                Checked(pdu);
                var next = pdu.Variables.FirstOrDefault();
                if (next == null || !Accept(next, table, current, mode)) break;
                list.Add(next);
                count++;
                current = next.Id;
            }
            return count;
        }

        public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list,
            int timeout, int maxRepetitions, WalkMode mode, IPrivacyProvider privacy, ISnmpMessage report)
            => BulkWalk(version, endpoint, community, OctetString.Empty, table, list, timeout, maxRepetitions, mode, privacy, report);

        /// <summary>GET-BULK walk (v2c, or v3 where <paramref name="community"/> is the user name); returns the number of variables added.</summary>
        public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, OctetString contextName, ObjectIdentifier table,
            IList<Variable> list, int timeout, int maxRepetitions, WalkMode mode, IPrivacyProvider privacy, ISnmpMessage report)
        {
            if (version == VersionCode.V1) throw new NotSupportedException("SNMPv1 has no GET-BULK");
            if (version == VersionCode.V3 && report == null) report = GetNextDiscovery(SnmpType.GetBulkRequestPdu).GetResponse(timeout, endpoint);
            int count = 0;
            var current = table;
            while (true)
            {
                var pdu = new Pdu(SnmpType.GetBulkRequestPdu, NextRequestId, 0, maxRepetitions, new List<Variable> { new Variable(current) });
                var request = version == VersionCode.V3
                    ? SnmpMessage.V3Request(pdu, NextMessageId, community, contextName, privacy, MaxMessageSize, report)
                    : SnmpMessage.ForCommunity(version, community, pdu);
                var variables = Checked(Transport.Request(request, endpoint, timeout)).Variables;
                if (variables.Count == 0) return count;
                foreach (var next in variables)
                {
                    if (!Accept(next, table, current, mode)) return count;
                    list.Add(next);
                    count++;
                    current = next.Id;
                }
            }
        }

        /// <summary>Walks a table (v1 GET-NEXT, v2c GET-BULK) into [row, column - 1]; rows in the order of the first column seen.</summary>
        public static Variable[,] GetTable(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, int timeout, int maxRepetitions)
        {
            if (version == VersionCode.V3) throw new NotSupportedException("GetTable needs a community (v1 or v2c)");
            var list = new List<Variable>();
            if (version == VersionCode.V1) Walk(version, endpoint, community, table, list, timeout, WalkMode.WithinSubtree);
            else BulkWalk(version, endpoint, community, table, list, timeout, maxRepetitions, WalkMode.WithinSubtree, null, null);
            int depth = table.ToNumerical().Length;
            var rows = new List<string>();
            var cells = new List<Tuple<string, int, Variable>>();
            foreach (var v in list)
            {
                var ids = v.Id.ToNumerical();
                if (ids.Length < depth + 3 || ids[depth] != 1) continue; // table.1.column.index
                var index = string.Join(".", ids.Skip(depth + 2));
                if (!rows.Contains(index)) rows.Add(index);
                cells.Add(Tuple.Create(index, (int)ids[depth + 1], v));
            }
            var result = new Variable[rows.Count, cells.Count == 0 ? 0 : cells.Max(c => c.Item2)];
            foreach (var c in cells) result[rows.IndexOf(c.Item1), c.Item2 - 1] = c.Item3;
            return result;
        }

        /// <summary>SNMPv3 engine discovery; the report it answers with is what v3 requests are built from.</summary>
        public static Discovery GetNextDiscovery(SnmpType type) => new Discovery(NextMessageId, NextRequestId, type);

        private static bool Accept(Variable next, ObjectIdentifier table, ObjectIdentifier current, WalkMode mode)
            => !(next.Data is EndOfMibView) && next.Id.CompareTo(current) > 0 && (mode != WalkMode.WithinSubtree || next.Id.StartsWith(table));

        private static ISnmpPdu Checked(ISnmpMessage response) => Checked(response.Pdu());

        private static ISnmpPdu Checked(ISnmpPdu pdu)
        {
            if (pdu.TypeCode == SnmpType.ReportPdu)
                throw new Exception("SNMPv3 agent answered with a report: " + string.Join("; ", pdu.Variables));
            if (pdu.ErrorStatus.ToInt32() != 0)
                throw new Exception($"SNMP error status {pdu.ErrorStatus} at index {pdu.ErrorIndex}");
            return pdu;
        }
    }

    /// <summary>An SNMPv3 discovery request (no user, no engine id) of a given PDU type.</summary>
    public sealed class Discovery
    {
        private readonly SnmpMessage _request;

        internal Discovery(int messageId, int requestId, SnmpType type)
        {
            _request = new SnmpMessage
            {
                Version = VersionCode.V3, MessageId = messageId, Flags = Levels.Reportable,
                Scope = new Scope(null, null, new Pdu(type, requestId, 0, 0, new List<Variable>())),
            };
        }

        /// <summary>Sends the discovery and returns the agent's report (engine id, boots, time).</summary>
        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver)
        {
            var report = Transport.Request(_request, receiver, timeout);
            if (report.Pdu().TypeCode != SnmpType.ReportPdu || report.EngineId.Length == 0)
                throw new Exception("discovery was not answered with a report");
            return report;
        }
    }

    /// <summary>One request, one answer over UDP.</summary>
    internal static class Transport
    {
        public static SnmpMessage Request(SnmpMessage request, IPEndPoint receiver, int timeout)
        {
            var bytes = request.ToBytes();
            var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            using (var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
                socket.SendTo(bytes, receiver);
                var buffer = new byte[65536];
                while (true)
                {
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0) throw Timeout(receiver, timeout);
                    socket.ReceiveTimeout = remaining;
                    EndPoint from = new IPEndPoint(receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    int length;
                    try { length = socket.ReceiveFrom(buffer, ref from); }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
                    { throw Timeout(receiver, timeout); }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset || e.SocketErrorCode == SocketError.ConnectionRefused)
                    { Thread.Sleep(Math.Min(remaining, 50)); continue; } // ICMP port unreachable: keep waiting until the deadline
                    SnmpMessage response;
                    try { response = SnmpMessage.Parse(buffer.Take(length).ToArray(), request.Privacy); }
                    catch (Exception) { continue; } // not for us or not SNMP
                    bool match = request.Version == VersionCode.V3
                        ? response.Version == VersionCode.V3 && response.MessageId == request.MessageId
                        : response.Version == request.Version && response.Pdu().RequestId.ToInt32() == request.Pdu().RequestId.ToInt32();
                    if (match) return response;
                }
            }
        }

        private static TimeoutException Timeout(IPEndPoint receiver, int timeout)
            => new TimeoutException($"no SNMP answer from {receiver} within {timeout} ms");
    }
}
