/*
 * Severity levels for detections: unknown is -1, and notice through alert are numbered 0 to 3.
 */
namespace QuaneVex.Agents.McAfeeEpoHealthAgent

{
    enum ThreatSeverity
    {
        unknown = -1,
        notice = 0,
        warning,
        critical,
        alert,
    }
}
