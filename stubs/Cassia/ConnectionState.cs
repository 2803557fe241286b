// Stand-in for Cassia.ConnectionState and Cassia.ClientProtocolType (Cassia 2.x), with the values
// of WTS_CONNECTSTATE_CLASS and WTSClientProtocolType. The tree reads Disconnected, Down, Console,
// Legacy and RDP.
namespace Cassia
{
    public enum ConnectionState
    {
        Active = 0,
        Connected = 1,
        ConnectQuery = 2,
        Shadowing = 3,
        Disconnected = 4,
        Idle = 5,
        Listening = 6,
        Reset = 7,
        Down = 8,
        Initializing = 9
    }

    public enum ClientProtocolType
    {
        Console = 0,
        Legacy = 1,
        RDP = 2
    }
}
