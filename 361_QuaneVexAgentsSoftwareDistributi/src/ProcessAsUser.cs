using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using log4net;

namespace QuaneVex.Agents.SoftwareDistributionAgent
{
    public class ProcessAsUser
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const short SW_SHOW = 5;

        private const short SW_HIDE = 0;

        private const uint TOKEN_QUERY = 0x0008;

        private const uint TOKEN_DUPLICATE = 0x0002;

        private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;

        private const int GENERIC_ALL_ACCESS = 0x10000000;

        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const int STARTF_FORCEONFEEDBACK = 0x00000040;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", SetLastError = true)]
        private static extern bool CreateProcessAsUser(
           IntPtr hToken,
           string lpApplicationName,
           string lpCommandLine,
           ref SECURITY_ATTRIBUTES lpProcessAttributes,
           ref SECURITY_ATTRIBUTES lpThreadAttributes,
           bool bInheritHandles,
           uint dwCreationFlags,
           IntPtr lpEnvironment,
           string lpCurrentDirectory,
           ref STARTUPINFO lpStartupInfo,
           out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx", SetLastError = true)]
        private static extern bool DuplicateTokenEx(
           IntPtr hExistingToken,
           uint dwDesiredAccess,
           ref SECURITY_ATTRIBUTES lpThreadAttributes,
           Int32 ImpersonationLevel,
           Int32 dwTokenType,
           ref IntPtr phNewToken);

        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
        private static extern bool OpenProcessToken(
            IntPtr ProcessHandle,
            uint DesiredAccess,
            ref IntPtr TokenHandle);

        [DllImport("userenv.dll", EntryPoint = "CreateEnvironmentBlock", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(
            ref IntPtr lpEnvironment,
            IntPtr hToken,
            bool bInherit);

        [DllImport("userenv.dll", EntryPoint = "DestroyEnvironmentBlock", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(
            IntPtr lpEnvironment);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        public static bool LaunchProcessAsUser(string process, string cmdLine, string userPrincipalName, IntPtr token, IntPtr envBlock)
        {
            PROCESS_INFORMATION pi = new PROCESS_INFORMATION();
            SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
            SECURITY_ATTRIBUTES ta = new SECURITY_ATTRIBUTES();

            sa.nLength = (uint)Marshal.SizeOf(sa);
            ta.nLength = (uint)Marshal.SizeOf(ta);

            STARTUPINFO si = new STARTUPINFO();
            si.cb = (uint)Marshal.SizeOf(si);
            si.lpDesktop = "";
            si.dwFlags = 0x00000040 | 0x00000001;
            si.wShowWindow = SW_HIDE;

            bool result = CreateProcessAsUser(
            token,
            process, // refering the process
            process + " " + cmdLine,
            ref sa,
            ref ta,
            false,
            CREATE_UNICODE_ENVIRONMENT, // creation flags
            envBlock,
            null,
            ref si, // pointer to the structure which contains startup information
            out pi // pointer to the structure which receives the identification information about the new process
            );

            if (!result)
            {
                int error = Marshal.GetLastWin32Error();
                string message = string.Format("CreateProcessAsUser Error: {0}", error);
                log.Error(message);
                return result;
            }
            else
            {
                log.Debug($"processID: {(int)pi.dwProcessId}");
                var process2 = Process.GetProcessById((int)pi.dwProcessId);
                if (process2 != null)
                {
                    process2.WaitForExit();
                }
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return result;
            }
        }

        private static IntPtr GetPrimaryToken(int processId)
        {
            IntPtr token = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            Process process = null;
            try
            {
                process = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                string details = string.Format("ProcessID {0} Not Available", processId);
                log.Error(details);
                throw;
            }

            if (OpenProcessToken(process.Handle, TOKEN_DUPLICATE, ref token))
            {
                SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
                sa.nLength = (uint)Marshal.SizeOf(sa);

                bool result = DuplicateTokenEx(
                    token,
                    TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE,
                    ref sa,
                    (int)SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                    (int)TOKEN_TYPE.TokenPrimary,
                    ref primaryToken);

                CloseHandle(token);

                if (!result)
                {
                    int error = Marshal.GetLastWin32Error();
                    string message = string.Format("DuplicateTokenEx Error: {0}", error);
                }
            }
            else
            {
                int error = Marshal.GetLastWin32Error();
                string message = string.Format("OpenProcessToken Error: {0}", error);
            }
            return primaryToken;
        }

        public static IntPtr GetEnvironmentBlock(IntPtr token)
        {
            IntPtr envBlock = IntPtr.Zero;
            bool retVal = CreateEnvironmentBlock(ref envBlock, token, false);
            if (retVal == false)
            {
                //Environment Block, things like common paths to My Documents etc.
                //Will not be created if "false"
                //It should not adversley affect CreateProcessAsUser.
                log.Error("CreateEnvironmentBlock Error - This WILL affect KIM: " + Marshal.GetLastWin32Error().ToString());
            }
            return envBlock;
        }

        public static bool Launch(string application, string appCmdLine, KeyValuePair<string, uint> user)
        {
            log.Info($"start winget for user {user.ToString()}");
            var userToken = GetPrimaryToken((int)user.Value);
            var envBlock = GetEnvironmentBlock(userToken);
            bool success = LaunchProcessAsUser(application, appCmdLine, user.Key, userToken, envBlock);
            CloseHandle(userToken);
            if(!success)
            {
                return false;
            }
            DestroyEnvironmentBlock(envBlock);
            return true;
        }
    }
}
