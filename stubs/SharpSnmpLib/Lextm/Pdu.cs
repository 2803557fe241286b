// Stands in for Lextm.SharpSnmpLib (a replacement written for this project): PDUs and the scoped PDU.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lextm.SharpSnmpLib
{
    /// <summary>A PDU. For GetBulk, ErrorStatus holds non-repeaters and ErrorIndex max-repetitions.</summary>
    public interface ISnmpPdu : ISnmpData
    {
        Integer32 RequestId { get; }
        Integer32 ErrorStatus { get; }
        Integer32 ErrorIndex { get; }
        IList<Variable> Variables { get; }
    }

    /// <summary>get, get-next, get-bulk, set, response, trap v2, inform and report PDUs (they share one layout).</summary>
    internal sealed class Pdu : ISnmpPdu
    {
        public Pdu(SnmpType type, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
        {
            TypeCode = type;
            RequestId = new Integer32(requestId);
            ErrorStatus = new Integer32(errorStatus);
            ErrorIndex = new Integer32(errorIndex);
            Variables = variables ?? new List<Variable>();
        }

        public SnmpType TypeCode { get; }
        public Integer32 RequestId { get; }
        public Integer32 ErrorStatus { get; }
        public Integer32 ErrorIndex { get; }
        public IList<Variable> Variables { get; }

        public void AppendBytesTo(Stream stream)
        {
            var tlv = Ber.Tlv((byte)TypeCode, RequestId.ToBytes(), ErrorStatus.ToBytes(), ErrorIndex.ToBytes(),
                Ber.Tlv((byte)SnmpType.Sequence, Variables.Select(v => v.ToBytes()).ToArray()));
            stream.Write(tlv, 0, tlv.Length);
        }

        internal static ISnmpPdu Read(BerReader reader)
        {
            var tag = (SnmpType)reader.PeekTag();
            var body = reader.Enter((byte)tag);
            if (tag == SnmpType.TrapV1Pdu) return TrapV1Pdu.ReadBody(body);
            int requestId = body.ReadInt(), status = body.ReadInt(), index = body.ReadInt();
            return new Pdu(tag, requestId, status, index, ReadVariables(body));
        }

        internal static IList<Variable> ReadVariables(BerReader body)
        {
            var list = new List<Variable>();
            var seq = body.Enter((byte)SnmpType.Sequence);
            while (!seq.AtEnd) list.Add(Variable.Read(seq));
            return list;
        }
    }

    /// <summary>SNMPv1 trap PDU (RFC 1157).</summary>
    internal sealed class TrapV1Pdu : ISnmpPdu
    {
        public ObjectIdentifier Enterprise;
        public IP AgentAddress;
        public int Generic, Specific;
        public TimeTicks TimeStamp;
        public SnmpType TypeCode => SnmpType.TrapV1Pdu;
        public Integer32 RequestId => new Integer32(0);
        public Integer32 ErrorStatus => new Integer32(0);
        public Integer32 ErrorIndex => new Integer32(0);
        public IList<Variable> Variables { get; set; }

        public void AppendBytesTo(Stream stream)
        {
            var tlv = Ber.Tlv((byte)TypeCode, Enterprise.ToBytes(), AgentAddress.ToBytes(), Ber.Integer(Generic), Ber.Integer(Specific),
                TimeStamp.ToBytes(), Ber.Tlv((byte)SnmpType.Sequence, Variables.Select(v => v.ToBytes()).ToArray()));
            stream.Write(tlv, 0, tlv.Length);
        }

        internal static TrapV1Pdu ReadBody(BerReader body) => new TrapV1Pdu
        {
            Enterprise = (ObjectIdentifier)body.ReadData(),
            AgentAddress = (IP)body.ReadData(),
            Generic = body.ReadInt(),
            Specific = body.ReadInt(),
            TimeStamp = (TimeTicks)body.ReadData(),
            Variables = Pdu.ReadVariables(body),
        };
    }

    /// <summary>The scoped PDU of a message (for v1/v2c only the PDU is set).</summary>
    public sealed class Scope
    {
        public Scope(OctetString contextEngineId, OctetString contextName, ISnmpPdu pdu)
        {
            ContextEngineId = contextEngineId ?? OctetString.Empty;
            ContextName = contextName ?? OctetString.Empty;
            Pdu = pdu;
        }
        public OctetString ContextEngineId { get; }
        public OctetString ContextName { get; }
        public ISnmpPdu Pdu { get; }

        internal byte[] ToBytes() => Ber.Tlv((byte)SnmpType.Sequence, ContextEngineId.ToBytes(), ContextName.ToBytes(), Pdu.ToBytes());

        internal static Scope Read(BerReader reader)
        {
            var seq = reader.Enter((byte)SnmpType.Sequence);
            var engine = (OctetString)seq.ReadData();
            var name = (OctetString)seq.ReadData();
            return new Scope(engine, name, SharpSnmpLib.Pdu.Read(seq));
        }
    }
}
