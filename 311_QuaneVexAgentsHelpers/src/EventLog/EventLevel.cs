namespace QuaneVex.Agents.Helpers.EventLog {
    /// <summary>
    /// Severity levels in order from most to least severe, followed by the two audit results.
    /// </summary>
    public enum EventLevel {
        Critical,
        Error,
        Warning,
        Info,
        SecurityAuditSuccess,
        SecurityAuditFailure
    }
}
