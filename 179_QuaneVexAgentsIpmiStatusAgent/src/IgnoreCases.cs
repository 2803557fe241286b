namespace QuaneVex.Agents.IpmiStatusAgent
{
    /// <summary>
    /// Members are numbered from zero in declaration order.
    /// </summary>
    public enum IgnoreCases
    {
        WortmannMiniServerG2,
        MiniServerMissingMemorySensors = WortmannMiniServerG2,
        ASUSServer,
        SoftwareCheckNotSupportForEmbeddedAndProp = ASUSServer,
        SuperMicroWarnLo
    }
}
