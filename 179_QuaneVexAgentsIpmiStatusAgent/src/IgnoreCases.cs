namespace QuaneVex.Agents.IpmiStatusAgent
{
    /// <summary>
    /// Members are numbered from zero in declaration order.
    /// </summary>
    public enum IgnoreCases
    {
        WortmannMiniServerG2,
        ASUSServer,
        SuperMicroWarnLo,
        Critical001, // asked for by the Misavia IPMI agent on every run; no check here reads it
        SensorUnavailable = WortmannMiniServerG2 // the Misavia IPMI agent's name for its Mini-Server models
    }
}
