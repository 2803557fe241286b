/*
 * Defines redundancy states numbered from 1, so a default zero value matches no named member.
 */
namespace QuaneVex.Agents.IntelServerHealthAgent
{
    public enum IntelRedundancyStatus
    {
        other = 1,
        unknown =  2,
        full = 3,
        degraded = 4,
        lost = 5, 
        notRedundant = 6,
        redundancyOffline = 7,
        notApplicable = 8,
    }
}
