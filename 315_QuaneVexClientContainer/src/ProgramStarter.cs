/*
 * Starts an executable under another Windows account through P/Invoke. start logs the user on with
 * LogonUser, duplicates the resulting token with DuplicateTokenEx, and passes the copy to
 * CreateProcessAsUser, in that order. The structs mirror the Win32 layouts those calls take. If
 * any step fails, it logs the Win32 error code and throws an Exception whose message is a key
 * string.
 */
using System;
using System.Runtime.InteropServices;
using log4net;

namespace QuaneVex.Client.Container
{
    [System.Obsolete("Please use Utilities.ProgrammStarter instead.")]
    public class ProgramStarter
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProgramStarter));

        /// <summary>
        /// This is the desired access requested for the duplicated token.
        /// </summary>
        private const uint GENERIC_ALL = 0x10000000;

        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }
        public struct SECURITY_ATTRIBUTES
        {
            public int Length;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }
        public struct STARTUPINFO
        {
            public Int32 cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public Int16 wShowWindow;
            public Int16 cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public extern static bool CloseHandle(IntPtr handle);
        [DllImport("advapi32.dll", SetLastError = true)]
        public extern static bool LogonUser(String  pszUsername, String pszDomain, String pszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public extern static bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, ref SECURITY_ATTRIBUTES   lpProcessAttributes,
        ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandle, int dwCreationFlags, IntPtr lpEnvironment, string   lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll")]
        public extern static bool DuplicateTokenEx(IntPtr ExistingTokenHandle, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpThreadAttributes, int TokenType, int ImpersonationLevel, ref IntPtr DuplicateTokenHandle);

        /// <summary>
        /// Returns true on success; each failure path throws instead of returning false. The path
        /// is passed as the command line with a null application name, so a path containing spaces
        /// needs its own quotes inside assistantpath. User, domain and path are logged, but the
        /// password is not.
        /// </summary>
        public static bool start(string user, string domain, string password, string assistantpath)
        {
            log4.InfoFormat("try to start {0} for user {1}/{2}", assistantpath, domain, user);

            IntPtr toko = new System.IntPtr(0);
            IntPtr hDupedToken = new System.IntPtr(0);

            SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
            sa.bInheritHandle = false;
            // Length must hold the marshalled size of the struct. The same sa is passed for the
            // duplicated token and for both the process and thread attributes.
            sa.Length = Marshal.SizeOf(sa);
            sa.lpSecurityDescriptor = (IntPtr)0;

            if (!LogonUser(user, domain, password, 2, 0, ref toko))
            {
                // The error code is read right after the failing call, which LogonUser's import
                // supports through SetLastError.
                int lastErr = Marshal.GetLastWin32Error();
                log4.Error("can not login user " + user + "@" + domain + "; reason " + lastErr);
                // Logon and duplication failures throw the same message, so callers can tell them
                // apart only from the log.
                throw (new Exception("install.invalidcredentials"));
            }

            if (!DuplicateTokenEx(toko, GENERIC_ALL, ref sa, 2, 1, ref hDupedToken))
            {
                log4.Error("can not duplicate token for user " + user + "@" + domain + "; reason " + Marshal.GetLastWin32Error());
                throw (new Exception("install.invalidcredentials"));
            }

            STARTUPINFO si = new STARTUPINFO();
            si.cb = Marshal.SizeOf(si);
            si.lpDesktop = "";

            string appName = assistantpath;
            PROCESS_INFORMATION pi = new PROCESS_INFORMATION();
            // The child starts in c:\ as its working directory, inherits no handles and gets no
            // explicit environment block.
            if (!CreateProcessAsUser(hDupedToken, null, appName, ref sa, ref sa, false, 0, (IntPtr)0, @"c:\", ref si, out pi))
            {
                log4.Error(string.Format("can not create process for user {0}@{1}; reason {2}", user, domain, Marshal.GetLastWin32Error()));
                throw (new Exception("install.createprocesserror"));
            }

            // The process and thread handles and both tokens are released at once, so this code
            // keeps no hold on the started process.
            CloseHandle(pi.hProcess);
            CloseHandle(pi.hThread);
            CloseHandle(hDupedToken);
            CloseHandle(toko);


            log4.InfoFormat("successfully started assistant {0} for user {1}/{2}", assistantpath, domain, user);
            return true;
        }
    }
}
