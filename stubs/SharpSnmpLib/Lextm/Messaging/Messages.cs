// Stands in for Lextm.SharpSnmpLib (a replacement written for this project): SNMP messages (v1/v2c community, v3 USM).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    public interface ISnmpMessage
    {
        VersionCode Version { get; }
        Scope Scope { get; }
        /// <summary>The PDU of the message.</summary>
        ISnmpPdu Pdu();
        byte[] ToBytes();
    }

    /// <summary>SNMPv3 GET request (user-based security).</summary>
    public sealed class GetRequestMessage : ISnmpMessage, IWrappedMessage
    {
        private readonly SnmpMessage _message;

        /// <param name="report">The report from discovery: it gives the agent's engine id, boots and time.</param>
        public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables,
            IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
        {
            if (version != VersionCode.V3) throw new ArgumentException("this constructor builds SNMPv3 messages", nameof(version));
            _message = SnmpMessage.V3Request(new Pdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables), messageId, userName,
                OctetString.Empty, privacy, maxMessageSize, report);
        }

        SnmpMessage IWrappedMessage.Inner => _message;
        public VersionCode Version => _message.Version;
        public Scope Scope => _message.Scope;
        public ISnmpPdu Pdu() => _message.Pdu();
        public byte[] ToBytes() => _message.ToBytes();
        /// <summary>Sends the request and waits for the answer; throws TimeoutException when none comes.</summary>
        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) => Transport.Request(_message, receiver, timeout);
    }

    /// <summary>SNMPv1/v2c GET-NEXT request.</summary>
    public sealed class GetNextRequestMessage : ISnmpMessage, IWrappedMessage
    {
        private readonly SnmpMessage _message;

        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        {
            _message = SnmpMessage.ForCommunity(version, community, new Pdu(SnmpType.GetNextRequestPdu, requestId, 0, 0, variables));
        }

        SnmpMessage IWrappedMessage.Inner => _message;
        public VersionCode Version => _message.Version;
        public Scope Scope => _message.Scope;
        public ISnmpPdu Pdu() => _message.Pdu();
        public byte[] ToBytes() => _message.ToBytes();
        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) => Transport.Request(_message, receiver, timeout);
    }

    internal interface IWrappedMessage { SnmpMessage Inner { get; } }

    /// <summary>Any SNMP message, as sent or as parsed.</summary>
    internal sealed class SnmpMessage : ISnmpMessage
    {
        public VersionCode Version { get; set; }
        public OctetString Community = OctetString.Empty;
        public int MessageId, MaxSize = Messenger.MaxMessageSize, EngineBoots, EngineTime;
        public Levels Flags;
        public byte[] EngineId = new byte[0];
        public OctetString UserName = OctetString.Empty;
        public IPrivacyProvider Privacy;
        public DateTime ReceivedAt;
        public Scope Scope { get; set; }
        public ISnmpPdu Pdu() => Scope.Pdu;

        public static SnmpMessage Unwrap(ISnmpMessage message)
            => message as SnmpMessage ?? (message as IWrappedMessage)?.Inner ?? throw new ArgumentException("unknown message type");

        public static SnmpMessage ForCommunity(VersionCode version, OctetString community, ISnmpPdu pdu)
        {
            if (version == VersionCode.V3) throw new ArgumentException("community messages are v1 or v2c", nameof(version));
            return new SnmpMessage { Version = version, Community = community ?? OctetString.Empty, Scope = new Scope(null, null, pdu) };
        }

        /// <summary>A v3 request to the engine that answered the discovery report (engine time advanced by the time since).</summary>
        public static SnmpMessage V3Request(ISnmpPdu pdu, int messageId, OctetString userName, OctetString contextName,
            IPrivacyProvider privacy, int maxSize, ISnmpMessage report)
        {
            var engine = Unwrap(report ?? throw new ArgumentNullException(nameof(report), "a v3 request needs the discovery report"));
            privacy = privacy ?? new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
            var flags = Levels.Reportable;
            if (privacy.AuthenticationProvider.DigestLength > 0) flags |= Levels.Authentication;
            if (!(privacy is DefaultPrivacyProvider)) flags |= Levels.Privacy;
            return new SnmpMessage
            {
                Version = VersionCode.V3, MessageId = messageId, MaxSize = maxSize, Flags = flags,
                EngineId = engine.EngineId, EngineBoots = engine.EngineBoots,
                EngineTime = engine.EngineTime + (int)(DateTime.UtcNow - engine.ReceivedAt).TotalSeconds,
                UserName = userName ?? OctetString.Empty, Privacy = privacy,
                Scope = new Scope(new OctetString(engine.EngineId), contextName, pdu),
            };
        }

        public byte[] ToBytes()
        {
            if (Version != VersionCode.V3)
                return Ber.Tlv((byte)SnmpType.Sequence, Ber.Integer((int)Version), Community.ToBytes(), Scope.Pdu.ToBytes());

            var privacy = Privacy ?? new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
            var auth = (Flags & Levels.Authentication) != 0 ? privacy.AuthenticationProvider : DefaultAuthenticationProvider.Instance;
            var header = Ber.Tlv((byte)SnmpType.Sequence, Ber.Integer(MessageId), Ber.Integer(MaxSize), Ber.Octets(new[] { (byte)Flags }), Ber.Integer(3));
            byte[] msgData, privParams = new byte[0];
            if ((Flags & Levels.Privacy) != 0)
                msgData = Ber.Octets(privacy.Encrypt(Scope.ToBytes(), EngineId, EngineBoots, EngineTime, out privParams));
            else
                msgData = Scope.ToBytes();
            var zeros = new byte[auth.DigestLength];
            var usmPrefix = Ber.Concat(Ber.Octets(EngineId), Ber.Integer(EngineBoots), Ber.Integer(EngineTime), UserName.ToBytes());
            var authTlv = Ber.Octets(zeros);
            var usmContent = Ber.Concat(usmPrefix, authTlv, Ber.Octets(privParams));
            var usm = Ber.Tlv((byte)SnmpType.Sequence, usmContent);
            var securityParameters = Ber.Octets(usm);
            var version = Ber.Integer(3);
            var body = Ber.Concat(version, header, securityParameters, msgData);
            var message = Ber.Tlv((byte)SnmpType.Sequence, body);
            if (zeros.Length > 0)
            {
                int offset = (message.Length - body.Length) + version.Length + header.Length + (securityParameters.Length - usm.Length)
                    + (usm.Length - usmContent.Length) + usmPrefix.Length + (authTlv.Length - zeros.Length);
                var digest = auth.ComputeHash(message, EngineId);
                Array.Copy(digest, 0, message, offset, digest.Length);
            }
            return message;
        }

        /// <summary>Parses a message; privacy (may be null) decrypts and authenticates v3 answers.</summary>
        public static SnmpMessage Parse(byte[] data, IPrivacyProvider privacy)
        {
            var seq = new BerReader(data).Enter((byte)SnmpType.Sequence);
            int version = seq.ReadInt();
            var result = new SnmpMessage { ReceivedAt = DateTime.UtcNow, Privacy = privacy };
            if (version == 0 || version == 1)
            {
                result.Version = (VersionCode)version;
                result.Community = (OctetString)seq.ReadData();
                result.Scope = new Scope(null, null, SharpSnmpLib.Pdu.Read(seq));
                return result;
            }
            if (version != 3) throw new FormatException("unknown SNMP version " + version);
            result.Version = VersionCode.V3;
            var header = seq.Enter((byte)SnmpType.Sequence);
            result.MessageId = header.ReadInt();
            result.MaxSize = header.ReadInt();
            result.Flags = (Levels)header.ReadContent((byte)SnmpType.OctetString).FirstOrDefault();
            if (header.ReadInt() != 3) throw new FormatException("only the user-based security model is supported");
            var usm = seq.Enter((byte)SnmpType.OctetString).Enter((byte)SnmpType.Sequence);
            result.EngineId = usm.ReadContent((byte)SnmpType.OctetString);
            result.EngineBoots = usm.ReadInt();
            result.EngineTime = usm.ReadInt();
            result.UserName = new OctetString(usm.ReadContent((byte)SnmpType.OctetString));
            var digest = usm.ReadContent((byte)SnmpType.OctetString, out int digestOffset);
            var privParams = usm.ReadContent((byte)SnmpType.OctetString);
            if ((result.Flags & Levels.Authentication) != 0 && privacy != null && privacy.AuthenticationProvider.DigestLength > 0)
            {
                var copy = (byte[])data.Clone();
                Array.Clear(copy, digestOffset, digest.Length);
                if (!privacy.AuthenticationProvider.ComputeHash(copy, result.EngineId).SequenceEqual(digest))
                    throw new System.Security.SecurityException("SNMPv3 message failed authentication");
            }
            if ((result.Flags & Levels.Privacy) != 0)
            {
                if (privacy == null) throw new NotSupportedException("encrypted message without a privacy provider");
                var plain = privacy.Decrypt(seq.ReadContent((byte)SnmpType.OctetString), result.EngineId, result.EngineBoots, result.EngineTime, privParams);
                result.Scope = Scope.Read(new BerReader(plain));
            }
            else result.Scope = Scope.Read(seq);
            return result;
        }

        public override string ToString() => $"{Version} {Scope.Pdu.TypeCode}: " + string.Join("; ", Scope.Pdu.Variables);
    }
}
