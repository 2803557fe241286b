/*
 * Reachability states of a remote host, whose names RemoteHost writes into its "online" JSON
 * field.
 */
namespace QuaneVex.RemoteInstall.Proxy.Discovery
{
    public enum RemoteHostOnlineState
    {
        /// <summary>
        /// Zero, so a new RemoteHost's OnlineState starts as UNKNOWN.
        /// </summary>
        UNKNOWN = 0,
        WAITING = 1,
        CHECKING = 2,
        ONLINE = 3,
        OFFLINE = 4
    }
}
