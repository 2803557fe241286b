/*
 * Names four modes; the values 1 to 3 and 6 to 8 have no name.
 */
namespace QuaneVex.Agents.LancomHealthAgent
{
    public enum ConnectionMode
    {
        Unknown     = 0,
        Active      = 4,
        Passive     = 5,
        Callback    = 9
    }
}
