using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Client.Container.Networking.Firewall
{
    /// <summary>
    /// Opening a port in the Windows firewall, through the newer rule API (Advanced) or the older
    /// open-port list (Basic).
    /// </summary>
    public interface IFirewall
    {
        bool isEnabled();
        bool addRule(string name, string descr, int portNo);
        bool addRule(string name, string descr, int portNo, FirewallProtocolType protocolType);
        bool update(string name, int portNo);
        bool update(string name, int portNo, FirewallProtocolType protocolType);
    }
}
