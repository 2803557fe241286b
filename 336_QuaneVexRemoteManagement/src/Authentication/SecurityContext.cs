using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using NLog;

namespace QuaneVex.RemoteManagement.Authentication
{
    /// <summary>
    /// The per-room login state CommandManager keeps (validateCredentials): a room is bound to the
    /// first credentials it used; local credentials are checked by a Windows logon (LogonUser) and the
    /// logged-on user must be an administrator; Entra ID credentials must be complete and stay the same
    /// within the room. Off Windows a logon cannot happen, so local credentials never validate there
    /// (use the server's SkipCredentials, as the code allows).
    /// </summary>
    class SecurityContext
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        private readonly LocalCredentials localCredentials;
        private EntraIdCredentials entraIdCredentials;
        private bool? loggedOn;
        private bool administrator;

        public SecurityContext(LocalCredentials credentials)
        {
            localCredentials = credentials;
        }

        public SecurityContext()
        {
        }

        public bool validateLocalCredentials(LocalCredentials credentials)
        {
            if (localCredentials == null || !localCredentials.Equals(credentials))
            {
                return false;
            }

            if (loggedOn == null)
            {
                loggedOn = logon(credentials, out administrator);
            }
            return loggedOn.Value;
        }

        public bool validateEntraIdCredentials(EntraIdCredentials credentials)
        {
            if (credentials == null || string.IsNullOrEmpty(credentials.ClientId) ||
                string.IsNullOrEmpty(credentials.TenantId) || string.IsNullOrEmpty(credentials.ClientSecret))
            {
                return false;
            }

            if (entraIdCredentials == null)
            {
                entraIdCredentials = credentials;
                return true;
            }

            return entraIdCredentials.ClientId == credentials.ClientId &&
                   entraIdCredentials.TenantId == credentials.TenantId &&
                   entraIdCredentials.ClientSecret == credentials.ClientSecret;
        }

        /// <summary>Whether the user of the successful local logon is in the Administrators group.</summary>
        public bool isAdministrator()
        {
            return loggedOn == true && administrator;
        }

        private static bool logon(LocalCredentials credentials, out bool isAdmin)
        {
            isAdmin = false;
            if (!OperatingSystem.IsWindows())
            {
                log.Warn("local credentials can only be checked on Windows");
                return false;
            }

            string domain = string.IsNullOrEmpty(credentials.Domain) ? "." : credentials.Domain;
            if (!LogonUser(credentials.UserName, domain, credentials.Password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out var token))
            {
                log.Info("logon of {user} failed: {error}", credentials.UserName, Marshal.GetLastWin32Error());
                return false;
            }

            using (token)
            using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
            {
                isAdmin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            return true;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);
    }
}
