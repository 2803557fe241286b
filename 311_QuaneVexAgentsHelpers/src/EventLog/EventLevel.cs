namespace QuaneVex.Agents.Helpers.EventLog {
    /// <summary>
    /// Severity levels in order from most to least severe, followed by the two audit results.
    /// </summary>
    public enum EventLevel {
        // Names agents use, aliases of the levels; placed so ToString() gives the original names (Critical = 0 keeps the numbers).
        Information = Info, Success = SecurityAuditSuccess,
        Critical = 0,
        Error,
        Warning,
        Info,
        SecurityAuditSuccess,
        SecurityAuditFailure,
        FailureAudit = SecurityAuditFailure
    }
}
