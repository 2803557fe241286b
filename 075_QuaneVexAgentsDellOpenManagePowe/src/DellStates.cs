namespace QuaneVex.Agents.DellOpenManagePowerSupplyAgent
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no member.
    /// </summary>
    public enum DellState
    {
        Other = 1,   //StatusInformation enumeration { other(1), unknown(2), ok(3), nonCritical(4), critical(5), nonRecoverable(6) }
        Unknown = 2,
        OK = 3,
        NonCritical = 4,
        Critical = 5,
        NonRecoverable = 6
    }

    /// <summary>
    /// Values 4 to 6 mean a reading above its threshold and 7 to 9 one below it, each at rising
    /// severity.
    /// </summary>
    public enum ProbeStatus
    {
        other = 1,   //integer { other(1), unknown(2), ok(3), nonCriticalUpper(4), criticalUpper(5), nonRecoverableUpper(6), 
        unknown = 2,  //         nonCriticalLower(7), criticalLower(8), nonRecoverableLower(9), failed(10) }
        ok = 3,
        nonCriticalUpper = 4,
        criticalUpper = 5,
        nonRecoverableUpper = 6,
        nonCriticalLower = 7,
        criticalLower = 8,
        nonRecoverableLower = 9,
        failed = 10
    }

    public enum DiscreteReading
    {
        IsGood = 1,  //integer { isGood (1), isBad (2) }
        IsBad = 2
    }

    /// <summary>
    /// Bit flags: each value is a distinct power of two, so one reported sensor state can carry
    /// several conditions at once; test members with a bitwise AND, not equality.
    /// </summary>
    public enum DellSensorState
    {
        presenceDetected = 1,
        psFailureDetected = 2,
        predictiveFailure = 4,
        psACLost = 8,
        acLostOrOutOfRange = 16,
        acOutOfRangeButPresent = 32,
        configurationError = 64,
    }
}
