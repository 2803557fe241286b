using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace QuaneVex.Agents.GDataManagementServerAgent
{
    /// <summary>
    /// Logon token that LogonUser hands out for impersonating the database user; closed with CloseHandle.
    /// </summary>
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeTokenHandle() : base(true) { }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        protected override bool ReleaseHandle() => CloseHandle(handle);
    }
}
