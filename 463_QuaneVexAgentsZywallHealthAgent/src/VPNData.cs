/*
 * Plain types for a VPN tunnel's name and states; the enum values are the numbers parsed from the
 * device's VPN table, and -1 means unknown.
 */
namespace QuaneVex.Agents.ZywallHealthAgent
{
    class VPNInformation
    {
        public string vpnName { get; set; }
        public VPNState vpnStatus { get; set; }
        public VPNActiveState vpnActiveState { get; set; }
    }

    enum VPNState
    {
        unknown = -1,
        disconnected = 0,
        connected = 1
    }

    enum VPNActiveState
    {
        unknown = -1,
        inactive = 0,
        active = 1
    }
}
