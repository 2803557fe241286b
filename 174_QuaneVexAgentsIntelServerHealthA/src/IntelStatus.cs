/*
 * Defines health states numbered 1 through 7, so an unset zero value names none of them.
 */
namespace QuaneVex.Agents.IntelServerHealthAgent
{
    public enum IntelStatus
    {
        other = 1,
        unknown = 2, 
        ok = 3, 
        nonCritical = 4, 
        critical = 5, 
        nonRecoverable = 6, 
        notSupported = 7,
    }
}
