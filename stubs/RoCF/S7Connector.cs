// Stand-in for the third-party library Ro.CF.Communication.S7Connector (a Siemens S7 PLC driver
// over ISO-on-TCP, port 102), which no package registry serves. Only the members that 137_telviRel
// (S7CON) calls are here; 351 (SiemensSPSStatus agent) reaches them only through 137.
// The real library runs only with a valid licence key (S7Connector.Licence). That check stays in
// force here: this replacement knows no valid key and accepts none, so every connection is
// unlicensed. An unlicensed connection is never opened: Get_ConnectionState() answers Closed, the
// state S7CON reports as "SYSTEM: PLC OFFLINE" (vCode 2); PG_RunMode() is false, AG_Read returns
// Nothing and PG_BlockList an empty list, and LastError says why.
using System;
using System.Data;

namespace Ro.CF.Communication
{
    public static class S7Connector
    {
        /// <summary>
        /// The licence key the caller sets before building a connection. Stored, never accepted:
        /// IsLicensed stays false whatever key is set.
        /// </summary>
        public static string Licence { get; set; }

        /// <summary>Always false: no key is valid for this stand-in.</summary>
        public static bool IsLicensed => false;

        internal const string NotLicensedText = "S7Connector: not licensed - no connection opened";
    }

    public enum TypeSeries
    {
        S7300,
        S7400,
        Series1200,
        Series1500
    }

    public enum DataTypes
    {
        Byte,
        Word,
        Int,
        Real
    }

    public enum MemmoryTypes
    {
        Block
    }

    public enum BlockTypes
    {
        OB,
        DB,
        FB,
        FC
    }

    /// <summary>Block language codes as the S7 block header carries them.</summary>
    public enum BlockLanguage
    {
        AWL = 1,
        KOP = 2,
        FUP = 3,
        SCL = 4,
        DB = 5,
        GRAPH = 6,
        SDB = 7,
        CPDDP = 8
    }

    /// <summary>One entry of a PLC block list.</summary>
    public class Block
    {
        public int BlockNr { get; set; }

        /// <summary>A BlockLanguage code.</summary>
        public int BlockLanguage { get; set; }
    }

    /// <summary>A connection to one PLC.</summary>
    public abstract class Base
    {
        /// <summary>Why the connection is not usable; null when it is.</summary>
        public string LastError { get; protected set; }

        public abstract ConnectionState Get_ConnectionState();

        /// <summary>True when the CPU is in RUN.</summary>
        public abstract bool PG_RunMode();

        /// <summary>
        /// Reads count values of the given type from data block dbNumber from byte start on, as an
        /// array (Int as short, Real as float, Byte as byte, Word as ushort); Nothing on failure.
        /// </summary>
        public abstract object AG_Read(short dbNumber, int start, int count, DataTypes dataType, MemmoryTypes memoryType);

        public abstract Block[] PG_BlockList(BlockTypes blockType);

        public abstract void Close();
    }

    /// <summary>A connection over ISO-on-TCP; unlicensed, so it is never opened (see the file header).</summary>
    public class TCPIP : Base
    {
        public TCPIP(string ip, int port, int timeout, TypeSeries series)
        {
            Ip = ip;
            Port = port;
            Timeout = timeout;
            Series = series;
            LastError = S7Connector.IsLicensed ? null : S7Connector.NotLicensedText;
        }

        public string Ip { get; }
        public int Port { get; }
        public int Timeout { get; }
        public TypeSeries Series { get; }

        public override ConnectionState Get_ConnectionState() => ConnectionState.Closed;

        public override bool PG_RunMode() => false;

        public override object AG_Read(short dbNumber, int start, int count, DataTypes dataType, MemmoryTypes memoryType) => null;

        public override Block[] PG_BlockList(BlockTypes blockType) => Array.Empty<Block>();

        public override void Close()
        {
        }
    }
}
