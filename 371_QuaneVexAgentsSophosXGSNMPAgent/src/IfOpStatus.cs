namespace QuaneVex.Agents.SophosXGSNMPAgent {
    /// <summary>
    /// ifOperStatus of IF-MIB (RFC 2863). SophosHelper casts the polled integer straight to it and
    /// the report prints its name, so the numbers are the MIB's.
    /// </summary>
    public enum IfOpStatus {
        up = 1,
        down = 2,
        testing = 3,
        unknown = 4,
        dormant = 5,
        notPresent = 6,
        lowerLayerDown = 7
    }
}
