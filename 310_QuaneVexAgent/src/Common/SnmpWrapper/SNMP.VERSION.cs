namespace QuaneVex.Agent.Common.SnmpWrapper
{
    public partial class SNMP
    {
        /// <summary>
        /// The SNMP version by name (366 calls new SNMP(SNMP.VERSION.V2)); the numbers are the ones SNMP(int) takes.
        /// </summary>
        public enum VERSION
        {
            V1 = 1,
            V2 = 2,
            V3 = 3
        }

        public SNMP(VERSION defaultVersion) : this((int)defaultVersion)
        {
        }
    }
}
