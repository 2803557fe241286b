/*
 * Defines a four-level health scale starting at 1, kept separate from IntelStatus.
 */
namespace QuaneVex.Agents.IntelServerHealthAgent
{
    public enum IntelStatus_2012
    {
        Unavailable = 1,
        Healthy = 2,
        Warning = 3, 
        Critical = 4, 
    }
}
