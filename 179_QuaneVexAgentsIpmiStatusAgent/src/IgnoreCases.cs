namespace QuaneVex.Agents.IpmiStatusAgent
{
    /// <summary>
    /// Members are numbered from zero in declaration order.
    /// </summary>
    public enum IgnoreCases
    {
        MiniServerMissingMemorySensors = WortmannMiniServerG2, // declared first (WortmannMiniServerG2 then needs its 0) so that ToString() stays WortmannMiniServerG2
        WortmannMiniServerG2 = 0,
        ASUSServer,
        SoftwareCheckNotSupportForEmbeddedAndProp = ASUSServer,
        SuperMicroWarnLo,
        Critical001, // asked for by the Misavia IPMI agent on every run; no check here reads it
        SensorUnavailable = WortmannMiniServerG2 // the Misavia IPMI agent's name for its Mini-Server models
    }
}
