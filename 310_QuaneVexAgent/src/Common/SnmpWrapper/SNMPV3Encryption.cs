namespace QuaneVex.Agent.Common.SnmpWrapper
{
    /// <summary>
    /// Translation of SNMP v3 encryption types required for communication via SharpSNMP library
    /// </summary>
    public enum SNMPV3Encryption
    {
        /// <summary>
        /// Numbering starts at 1, so a default-initialised value of 0 matches no member.
        /// </summary>
        Default = 1,
        DES = 2,
        AES = 3,
        AES192 = 4,
        AES256 = 5
    }
}
