namespace QuaneVex.Agents.HPRouterHealthAgent
{
    /// <summary>
    /// Values to check for Fan Status
    /// </summary>
    public enum HPFanState
    {
        /// <summary>
        /// Members start at 0 here, unlike the 1-based enums below.
        /// </summary>
        failed,
        removed,
        off,
        underspeed,
        overspeed,
        ok,
        /// <summary>
        /// maxstate and maxtype mark the end of their ranges rather than a real device state or
        /// type.
        /// </summary>
        maxstate
    }

    /// <summary>
    /// Values to check for FanType
    /// </summary>
    public enum HPFanType
    {
        unknown,
        mm,
        fm,
        im,
        ps,
        rollup,
        maxtype
    }

    /// <summary>
    /// Values to check for PowerSupply State
    /// </summary>
    public enum HPPSState
    {
        /// <summary>
        /// Starts at 1 so casting a raw SNMP integer maps directly to the member.
        /// </summary>
        psNotPresent = 1,
        psNotPlugged,
        psPowered,
        psFailed,
        psPermFailure,
        psMax
    }

    /// <summary>
    /// Values to check for SensorState
    /// </summary>
    public enum SensorState
    {
        /// <summary>
        /// Order matters: a cast integer 1..5 selects these members.
        /// </summary>
        unknown = 1,
        bad,
        warning,
        good,
        notPresent
    }

    /// <summary>
    /// Values to check for EntityClass
    /// </summary>
    public enum EntityClass
    {
        other = 1,
        unknown,
        chassis,
        backplane,
        container,
        powerSupply,
        fan,
        sensor,
        module,
        port,
        stack,
        cpu
    }

    /// <summary>
    /// Values to check for EntityType
    /// </summary>
    public enum EntityType
    {
        other = 1,
        unknown,
        voltsAC,
        voltsDC,
        amperes,
        watts,
        hertz,
        celsius,
        percentRH,
        rpm,
        cmm,
        truthvalue,
    }

    /// <summary>
    /// Values to check for EntityOperState
    /// </summary>
    public enum EntityOperState
    {
        ok = 1,
        unknown = unavailable,
        unavailable = 2,
        disabled = nonoperational,
        nonoperational = 3,
        /// <summary>
        /// 99 stands apart from the 1..3 range, so values 4..98 match no member.
        /// </summary>
        noState = 99
    }
}
