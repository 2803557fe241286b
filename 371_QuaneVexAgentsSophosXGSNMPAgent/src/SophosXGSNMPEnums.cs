/*
 * Enumerations that give names to the integer state and type codes for licences, services, network
 * interfaces, access points, high availability and IPsec VPN connections. Each member has an
 * explicit value, so a raw integer can be cast directly to the matching enum.
 */
namespace QuaneVex.Agents.SophosXGSNMPAgent {
    #region Health
    public enum LicenceState {
        none = 0,
        evaluating = 1,
        notsubscribed = 2,
        subscribed = 3,
        expired = 4,
        deactivated = 5
    }

    public enum ServiceState {
        untouched      = 0,
        stopped        = 1,
        initializing   = 2,
        running        = 3,
        exiting        = 4,
        dead           = 5,
        frozen         = 6,
        unregistered   = 7
    }
    #endregion

    #region Network
    /// <summary>
    /// Zero is not defined here, so default(IfType) is unnamed; values 29 to 130 are also unnamed,
    /// so casting 53 gives an IfType whose ToString() returns "53".
    /// </summary>
    public enum IfType {
        other = 1,
        regular1822 = 2,
        hdh1822 = 3,
        ddn_x25 = 4,
        rfc877_x25 = 5,
        ethernet_csmacd = 6,
        iso88023_csmacd = 7,
        iso88024_tokenBus = 8,
        iso88025_tokenRing = 9,
        iso88026_man = 10,
        starLan = 11,
        proteon_10Mbit = 12,
        proteon_80Mbit = 13,
        hyperchannel = 14,
        fddi = 15,
        lapb = 16,
        sdlc = 17,
        t1_carrier = 18,
        cept = 19,
        basicISDN = 20,
        primaryISDN = 21,
        propPointToPointSerial = 22,
        terminalServer_asyncPort = 23,
        softwareLoopback = 24,
        eon = 25,
        ethernet_3Mbit = 26,
        nsip = 27,
        slip = 28,
        tunnel = 131
    }
    #endregion

    #region AP
    public enum APStatus {
        connected     = 0,
        disconnected  = 1
    }
    #endregion

    #region HA
    public enum HAStatus {
        disabled = 0,
        enabled = 1
    }

    public enum HAPeerStatus {
        notapplicable = 0,
        auxiliary = 1,
        standAlone = 2,
        primary = 3,
        faulty = 4,
        ready = 5
    }
    #endregion

    #region IPSecVPN
    public enum IPSecVPNActivatedStatus {
        inactive = 0,
        active = 1
    }

    public enum IPSecVPNConnStatus {
        inactive = 0,
        active = 1,
        partiallyactive = 2
    }

    /// <summary>
    /// Numbering starts at 1, so an uninitialised field holds 0, which matches no member.
    /// </summary>
    public enum IPSecVPNConnType {
        host_to_host  = 1,
        site_to_site  = 2,
        tunnel_interface = 3
    }
    #endregion
}
