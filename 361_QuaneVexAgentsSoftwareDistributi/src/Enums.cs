/*
 * Numeric values match the Win32 impersonation-level and token-type constants, so they can be
 * passed straight to native token calls.
 */
namespace QuaneVex.Agents.SoftwareDistributionAgent {
    internal enum SECURITY_IMPERSONATION_LEVEL {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3
    }

    internal enum TOKEN_TYPE {
        TokenPrimary = 1,
        TokenImpersonation = 2
    }
}
