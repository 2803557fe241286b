namespace QuaneVex.DataTypes.Agents
{
    /// <summary>
    /// SNMP version handed to the SNMP wrapper's constructor; the number is the version
    /// (2 = v2c). DEFAULT leaves the wrapper at its default version.
    /// </summary>
    public enum SnmpVersion
    {
        DEFAULT = 0,
        VER2 = Ver2, Ver2 = 2, Sver2 = Ver2, V2CC = Ver2 // names callers use; ToString() gives Ver2
    }
}
