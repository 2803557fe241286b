// Stand-in for SimpleImpersonation.Impersonation (SimpleImpersonation v2/v3): RunAsUser with an
// Action, the only overload the tree calls (181, 230, 331). As the library does, it logs the
// account on with advapi32 LogonUser and runs the action under that token
// (WindowsIdentity.RunImpersonated). Where LogonUser cannot be called (no advapi32, as under
// Mono on Linux) it throws ImpersonationException: the action never runs as another user than
// the one asked for.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace SimpleImpersonation
{
    public static class Impersonation
    {
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

        public static void RunAsUser(UserCredentials credentials, LogonType logonType, Action action)
        {
            if (credentials == null) throw new ArgumentNullException(nameof(credentials));
            if (action == null) throw new ArgumentNullException(nameof(action));

            using (SafeAccessTokenHandle token = logon(credentials, logonType))
            {
                WindowsIdentity.RunImpersonated(token, action);
            }
        }

        private static SafeAccessTokenHandle logon(UserCredentials credentials, LogonType logonType)
        {
            SafeAccessTokenHandle token;
            bool ok;
            try
            {
                // NewCredentials needs the WINNT50 provider; the others take the default one.
                int provider = logonType == LogonType.NewCredentials ? LOGON32_PROVIDER_WINNT50 : LOGON32_PROVIDER_DEFAULT;
                ok = LogonUser(credentials.Username, credentials.Domain ?? ".", credentials.Password, (int)logonType, provider, out token);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is BadImageFormatException)
            {
                throw new ImpersonationException("LogonUser is not available on this system, so " + credentials + " cannot be logged on.", e);
            }

            if (!ok)
            {
                throw new ImpersonationException(new Win32Exception(Marshal.GetLastWin32Error()));
            }
            return token;
        }
    }
}
