using QuaneVex.Agents.Helpers;

namespace QuaneVex.Agents.SecurepointHealthSNMPAgent
{
    /// <summary>
    /// Beschreibt den Status der Dienste innerhalb einer Node im Cluster
    /// bzw. des Nodes an sich.
    /// Werte sind Benennung der Security OIDs
    /// </summary>
    public enum AppStatus
    {
        /// <summary>
        /// Explicit numbers must match the integers the device reports over SNMP, so members must
        /// not be renumbered or reordered. There is no zero member, so a default or unset value is
        /// not one of the names.
        /// </summary>
        up = 1,
        down = 2,
        starting = 3,
        error = 4,
        shouldDown = 5,
        shouldUp = 6,
        unconfigured = 7,
        disabled = 8,
        noService = 9
    }

    /// <summary>
    /// Beschreibt den Status des Cluster selbst. Werte sind
    /// Benennung der Security OIDs
    /// </summary>
    public enum ClusterStatus
    {
        disabled = 0,
        enabled = 1
    }

    /// <summary>
    /// Beschreibt den Status einer Wireguard VPN Verbindung.
    /// Werte sind Benennung der Security OIDs
    /// </summary>
    public enum WireguardStatus
    {
        /// <summary>
        /// Here unknown is 2, not a fallback at the end or at zero, so each enum needs its own
        /// mapping.
        /// </summary>
        disconnected = 0,
        connected = 1,
        unknown = 2,
        deleted = 3
    }

    /// <summary>
    /// Beschreibt den Status einer IPSec Verbindung. Werte sind
    /// Benennung des in den 'Security OIDs' geforderten Wert
    /// </summary>
    public enum IPSecStatus
    {
        unknown = 0,
        up = 1,
        down = 2
    }

    /// <summary>
    /// Beschreibt den Status einer Open VPN Verbindung. Werte sind
    /// Benennung des in den 'Security OIDs' geforderten Wert
    /// </summary>
    public enum OVPNStatus
    {
        /// <summary>
        /// Numbering starts at 1 and unknown is the last value, 7.
        /// </summary>
        connecting = 1,
        assignip = 2,
        addroutes = 3,
        connected = 4,
        reconnecting = 5,
        exiting = 6,
        unknown = 7
    }
}
