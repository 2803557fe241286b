/*
 * Holds a VPN name with a VPNState that starts as Unknown.
 */
using System;

namespace QuaneVex.Agents.FortygateHealthAgent
{
    public class VPNInformation
    {
        public String vpnName { get; set; }
        public VPNState vpnStatus { get; set; } = VPNState.Unknown;

        public VPNInformation() { }
    }

    public enum VPNState
    {
        /// <summary>
        /// Up maps from 2 and Down from 1.
        /// </summary>
        Up = 2,
        Down = 1,
        Unknown = 0
    }
}
