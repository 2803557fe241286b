namespace QuaneVex.Agents.Helpers.SNMPWrapper
{
    /// <summary>
    /// The helpers' name for the SNMP wrapper; the wrapper itself is compiled once, in 310
    /// (QuaneVex.Agent.Common.SnmpWrapper.SNMP).
    /// </summary>
    public class SNMP : QuaneVex.Agent.Common.SnmpWrapper.SNMP
    {
        public SNMP() { }

        public SNMP(int defaultVersion) : base(defaultVersion) { }
    }
}
