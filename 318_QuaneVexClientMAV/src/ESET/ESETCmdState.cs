namespace QuaneVex.Client.MAV.ESET
{
    /// <summary>
    /// Outcome of one ESET RMM (eRmm) command, as ESETCommandStatus reads it from the JSON output:
    /// no "error" object = Success, error id 6 = RMMDisabled, anything else (or unreadable output) = Other.
    /// Agent 209 names the same two states OK and RMM_Deactivated; those names are aliases here.
    /// </summary>
    public enum ESETCmdState
    {
        Other = 0,
        Success = 1,
        RMMDisabled = 2,

        OK = Success,
        RMM_Deactivated = RMMDisabled
    }
}
