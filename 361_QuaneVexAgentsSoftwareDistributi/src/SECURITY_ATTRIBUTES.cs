/*
 * Mirrors the Win32 SECURITY_ATTRIBUTES layout; nLength must hold the structure's size in bytes.
 */
using System;

namespace QuaneVex.Agents.SoftwareDistributionAgent {
    internal struct SECURITY_ATTRIBUTES {
        public uint nLength;
        public nint lpSecurityDescriptor;
        public bool bInheritHandle;
    }
}
