namespace QuaneVex.DataTypes.SyslogServer{
    /// <summary>
    /// NO_ERROR is zero, so an unset reason reads as no error.
    /// </summary>
    public enum ErrorReason{
        NO_ERROR = 0,
        INIT = 1,
        // names 339 SyslogServer uses for the same reasons
        COULD_NOT_CONNECT = INIT,
        PROCESS = 2,
        FILTER = 3,
        FILTERING_FAILED = FILTER,
        UNKNOWN = 4
    }
}
