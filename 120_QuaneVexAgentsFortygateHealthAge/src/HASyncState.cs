/*
 * Holds a two-value sync state whose default, zero, is Unsynchronized.
 */
namespace QuaneVex.Agents.FortygateHealthAgent
{
    public enum HASyncState
    {
        Unsynchronized = 0,
        Synchronized = 1
    }
}
