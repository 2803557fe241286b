using System;

namespace QuaneVex.Util.UPnP.Client
{
    /// <summary>
    /// Networking protocols supported or activated for UPnP.
    /// </summary>
    [Flags]
    public enum NetworkProtocols
    {
        /// <summary>
        /// IPv4.
        /// </summary>
        InterNetworkV4 = 1,
        /// <summary>
        /// IPv6.
        /// </summary>
        InterNetworkV6 = 2,
        /// <summary>
        /// Explicitly given devices.
        /// </summary>
        ExplicitDevices = 4,
        /// <summary>
        /// IPv4 and IPv6.
        /// </summary>
        All = 3,
        /// <summary>
        /// IPv4, IPv6 and explicitly given devices.
        /// </summary>
        AllExplicitDevices = 7,
    }
}
