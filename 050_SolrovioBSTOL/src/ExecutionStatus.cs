namespace Solrovio.BSTOL
{
    /// <summary>
    /// Undetermined is 0, so a missing or default value reads as not yet known.
    /// </summary>
    public enum ExecutionStatus
    {
        Undetermined = 0,
        Success = 1,
        Error = 2,
        Timeout = 3,
        Unavailable = 4,

        /// <summary>The name 049 (welraTo) uses for Error.</summary>
        Failure = Error
    }
}
