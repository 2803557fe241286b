/*
 * States for the proxy; CREATED is zero, so any unassigned ProxyState value reads as CREATED.
 */
namespace QuaneVex.RemoteInstall.Proxy
{
    public enum ProxyState
    {
        CREATED = 0,
        WAITING = 1,
        RUNNING = 2,
        DONE = 3,
        ERROR = 4
    }
}
