using System;
using System.Runtime.InteropServices;

namespace QuaneVex.Extension.WinApiProcess
{
    /// <summary>
    /// Used to retrieve process' information from the OS native API supporting QuaneVex extensions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct PROCESS_INFORMATION
    {
        /// <summary>
        /// Process handle.
        /// </summary>
        public IntPtr hProcess;

        /// <summary>
        /// Thread handle.
        /// </summary>
        public IntPtr hThread;

        /// <summary>
        /// Process ID.
        /// </summary>
        public int dwProcessId;

        /// <summary>
        /// Thread ID.
        /// </summary>
        public int dwThreadId;
    }
}
