/*
 * Eight contiguous states from 0 to 7; eUnknown is zero, so it is the default value.
 */
namespace QuaneVex.Agents.LancomHealthAgent
{
    public enum WLANMgmtState
    {
        eUnknown = 0,
        eInitScepClient = 1,
        eCertReqSent = 2,
        eReady = 3,
        eTimeNotSet = 4,
        eNoRandom = 5,
        eSubcaInitScep = 6,
        eDisabled   = 7,
    }
}
