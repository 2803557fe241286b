namespace QuaneVex.Agent.Common.SnmpWrapper
{
    /// <summary>
    /// Translation of SNMP v3 encryption types required for communication via SharpSNMP library
    /// </summary>
    public enum SNMPV3Encryption
    {
        // The other names callers use are aliases of the value they mean. Within each value the
        // canonical name sits where Enum.ToString()'s binary search lands, so ToString() gives it.
        None = Default, DefaultEncryption = Default, NoEncryption = Default,
        /// <summary>
        /// Numbering starts at 1, so a default-initialised value of 0 matches no member.
        /// </summary>
        Default = 1,
        DefaultPrivProtocol = Default, NoAuthNoPriv = Default,
        DESPrivProtocol = DES,
        DES = 2,
        AES128 = AES,
        AES = 3,
        AESPrivProtocol = AES,
        AES192 = 4,
        AESPrivProtocol192 = AES192,
        AES256 = 5,
        AESPrivProtocol256 = AES256
    }
}
