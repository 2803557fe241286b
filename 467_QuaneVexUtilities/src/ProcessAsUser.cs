using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using log4net;

namespace QuaneVex.Utilities {
    /// <summary>
    /// Starts a command line in the desktop sessions of logged-on users from a service running as
    /// LocalSystem: the token of each user's shell process is duplicated and CreateProcessAsUser
    /// starts the command on that user's desktop, without waiting for it. Windows only (advapi32,
    /// userenv, kernel32).
    /// </summary>
    public static class ProcessAsUser {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProcessAsUser));

        private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const int SECURITY_IMPERSONATION = 2;
        private const int TOKEN_PRIMARY = 1;
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const short SW_SHOW = 5;

        /// <summary>
        /// Starts cmdLine (the program path first) once for each user in users ("DOMAIN\user", as
        /// UserByProcess.ListUsers gives them). True when it started for every user.
        /// </summary>
        public static bool Launch(string cmdLine, List<string> users) {
            Dictionary<string, int> shells = UserByProcess.ShellProcesses(Environment.MachineName);
            bool all = true;
            foreach (string user in users) {
                int pid;
                if (!shells.TryGetValue(user, out pid)) {
                    log4.WarnFormat("No desktop session found for {0}", user);
                    all = false;
                    continue;
                }
                all = launchFor(cmdLine, user, pid) && all;
            }
            return all;
        }

        private static bool launchFor(string cmdLine, string user, int shellPid) {
            IntPtr token = IntPtr.Zero, primary = IntPtr.Zero, environment = IntPtr.Zero;
            try {
                using (Process shell = Process.GetProcessById(shellPid)) {
                    if (!OpenProcessToken(shell.Handle, TOKEN_DUPLICATE, ref token)) {
                        log4.ErrorFormat("OpenProcessToken for {0} failed: {1}", user, Marshal.GetLastWin32Error());
                        return false;
                    }
                }
                var sa = new SECURITY_ATTRIBUTES();
                sa.nLength = (uint)Marshal.SizeOf(sa);
                if (!DuplicateTokenEx(token, TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE, ref sa, SECURITY_IMPERSONATION, TOKEN_PRIMARY, ref primary)) {
                    log4.ErrorFormat("DuplicateTokenEx for {0} failed: {1}", user, Marshal.GetLastWin32Error());
                    return false;
                }
                // Without an environment block the process still starts, with the service's environment.
                if (!CreateEnvironmentBlock(ref environment, primary, false)) {
                    log4.WarnFormat("CreateEnvironmentBlock for {0} failed: {1}", user, Marshal.GetLastWin32Error());
                    environment = IntPtr.Zero;
                }
                var si = new STARTUPINFO();
                si.cb = (uint)Marshal.SizeOf(si);
                si.lpDesktop = @"winsta0\default";
                si.dwFlags = STARTF_USESHOWWINDOW;
                si.wShowWindow = SW_SHOW;
                var ta = sa;
                PROCESS_INFORMATION pi;
                if (!CreateProcessAsUser(primary, null, cmdLine, ref sa, ref ta, false, CREATE_UNICODE_ENVIRONMENT, environment, null, ref si, out pi)) {
                    log4.ErrorFormat("CreateProcessAsUser for {0} failed: {1}", user, Marshal.GetLastWin32Error());
                    return false;
                }
                log4.DebugFormat("Started process {0} for {1}", pi.dwProcessId, user);
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return true;
            } catch (Exception e) {
                log4.Error("Could not start process for " + user, e);
                return false;
            } finally {
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                if (primary != IntPtr.Zero) CloseHandle(primary);
                if (token != IntPtr.Zero) CloseHandle(token);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO {
            public uint cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles,
            uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes,
            int impersonationLevel, int tokenType, ref IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, ref IntPtr tokenHandle);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(ref IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
