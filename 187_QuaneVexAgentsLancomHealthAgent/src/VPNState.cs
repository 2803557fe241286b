/*
 * Fourteen contiguous states from 0x00 to 0x0D; eInit is zero, so a default-initialised VPNState
 * reads as eInit.
 */
namespace QuaneVex.Agents.LancomHealthAgent
{
    public enum VPNState
    {
        eInit       = 0x00,
        eSetupWan   = 0x01,
        eReady      = 0x02,
        eWaitForCb  = 0x03,
        eDial       = 0x04,
        eIncomingCall = 0x05,
        eProtocol   = 0x06,
        eConnection = 0x07,
        eDisconnecting = 0x08,
        eCallBack   = 0x09,
        eBundleConnect = 0x0A,
        eProtocol2  = 0x0B,
        eReserved   = 0x0C,
        eBundle     = 0x0D,
    }
}
