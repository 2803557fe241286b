using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using log4net;

namespace QuaneVex.Utilities
{
    /// <summary>
    /// Starts a program as another (domain) user from a service: logs the user on, makes a
    /// primary token and creates the process with it (LogonUser, DuplicateTokenEx,
    /// CreateProcessAsUser; the way 315's obsolete Client.Container.ProgramStarter does, which
    /// points here). Failures throw Win32Exception with the Windows error, as 334 Proxy catches
    /// it. Windows only: elsewhere advapi32 is missing and the call throws.
    /// </summary>
    public static class ProgramStarter
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProgramStarter));

        private const uint GENERIC_ALL = 0x10000000;
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int SECURITY_IMPERSONATION = 2;
        private const int TOKEN_PRIMARY = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES
        {
            public int Length;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, ref SECURITY_ATTRIBUTES attributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            ref SECURITY_ATTRIBUTES processAttributes, ref SECURITY_ATTRIBUTES threadAttributes, bool inheritHandles,
            int creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        /// <summary>
        /// Runs commandLine (program path and arguments; a path with spaces must be quoted) as
        /// user in domain, in workingDirectory. Returns once the process is created.
        /// </summary>
        public static bool start(string user, string domain, string password, string commandLine, string workingDirectory)
        {
            log4.InfoFormat("start {0} for user {1}\\{2}", commandLine.Split(' ')[0], domain, user);
            IntPtr logonToken = IntPtr.Zero, primaryToken = IntPtr.Zero;
            try
            {
                if (!LogonUser(user, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out logonToken))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "can not log on user " + domain + "\\" + user);

                SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
                sa.Length = Marshal.SizeOf(sa);
                if (!DuplicateTokenEx(logonToken, GENERIC_ALL, ref sa, SECURITY_IMPERSONATION, TOKEN_PRIMARY, out primaryToken))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "can not duplicate the token of " + domain + "\\" + user);

                STARTUPINFO si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(si);
                si.lpDesktop = "";
                PROCESS_INFORMATION pi;
                if (!CreateProcessAsUser(primaryToken, null, commandLine, ref sa, ref sa, false, 0, IntPtr.Zero, workingDirectory, ref si, out pi))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "can not create the process for " + domain + "\\" + user);

                CloseHandle(pi.hProcess);
                CloseHandle(pi.hThread);
                return true;
            }
            finally
            {
                if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
                if (logonToken != IntPtr.Zero) CloseHandle(logonToken);
            }
        }

        /// <summary>
        /// Runs program with arguments as user in domain, in workingDirectory, and waits for it.
        /// Returns { exit code, standard output }.
        /// </summary>
        public static object[] startAndGetStandardOut(string user, string domain, string password, string program, string arguments, string workingDirectory)
        {
            log4.InfoFormat("startAndGetStandardOut {0} for user {1}\\{2}", program, domain, user);
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                WorkingDirectory = workingDirectory, UserName = user, Domain = domain, Password = new System.Security.SecureString()
            };
            foreach (char c in password) psi.Password.AppendChar(c);
            using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return new object[] { p.ExitCode, output };
            }
        }
    }
}
