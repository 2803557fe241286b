/*
 * Security Center generation found on a host, or NOT_FOUND when none.
 */
namespace QuaneVex.Agents.Helpers.Windows.SecurityCenter {
    public enum SecurityCenterVersion {
        SECURITY_CENTER_V1,
        SECURITY_CENTER_V2,
        NOT_FOUND
    }
}
