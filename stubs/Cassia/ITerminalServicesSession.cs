// Stand-in for Cassia.ITerminalServicesSession (Cassia 2.x): the members the tree reads (013, 201,
// 267, 282, 361), filled by ITerminalServer.GetSessions from the Terminal Services API.
using System;
using System.Security.Principal;

namespace Cassia
{
    public interface ITerminalServicesSession
    {
        string UserName { get; }
        string DomainName { get; }
        NTAccount UserAccount { get; }
        ConnectionState ConnectionState { get; }
        ClientProtocolType ClientProtocolType { get; }
        DateTime? LoginTime { get; }
        DateTime? LastInputTime { get; }
        TimeSpan IdleTime { get; }
    }

    internal class TerminalServicesSession : ITerminalServicesSession
    {
        public string UserName { get; set; }
        public string DomainName { get; set; }
        public ConnectionState ConnectionState { get; set; }
        public ClientProtocolType ClientProtocolType { get; set; }
        public DateTime? LoginTime { get; set; }
        public DateTime? LastInputTime { get; set; }
        public TimeSpan IdleTime { get; set; }

        // As in Cassia: null for a session without a user (services, listeners).
        public NTAccount UserAccount
        {
            get
            {
                if (string.IsNullOrEmpty(UserName))
                {
                    return null;
                }
                return string.IsNullOrEmpty(DomainName) ? new NTAccount(UserName) : new NTAccount(DomainName, UserName);
            }
        }
    }
}
