namespace QuaneVex.DataTypes.SyslogServer{
    /// <summary>
    /// NO_ERROR is zero, so an unset reason reads as no error.
    /// </summary>
    public enum ErrorReason{
        NO_ERROR = 0,
        INIT = 1,
        PROCESS = 2,
        FILTER = 3,
        UNKNOWN = 4
    }
}
