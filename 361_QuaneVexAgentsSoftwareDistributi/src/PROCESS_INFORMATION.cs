/*
 * Mirrors the Win32 PROCESS_INFORMATION layout, which holds the process and thread handles and
 * IDs.
 */
using System;

namespace QuaneVex.Agents.SoftwareDistributionAgent {
    internal struct PROCESS_INFORMATION {
        public nint hProcess;
        public nint hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }
}
