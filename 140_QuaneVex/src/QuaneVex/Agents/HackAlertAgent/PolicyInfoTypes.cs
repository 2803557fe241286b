using System;
using System.Runtime.InteropServices;

namespace QuaneVex.Agents.HackAlertAgent
{
    /// <summary>
    /// Audit policy as LsaQueryInformationPolicy gives it (POLICY_AUDIT_EVENTS_INFO): auditing on or off, and a
    /// pointer to one option per audit category (MaximumAuditEventCount of them).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct _POLICY_AUDIT_EVENTS_INFO
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool AuditingMode;
        public IntPtr EventAuditingOptions;
        public int MaximumAuditEventCount;
    }

    /// <summary>
    /// NTSTATUS that LsaSetInformationPolicy returns (PolicyInfo ignores it; 0 is success).
    /// </summary>
    internal enum NtStatus : uint
    {
    }

    /// <summary>
    /// Kind of account that LookupAccountName found (user, group, domain, ...), as Windows numbers it.
    /// </summary>
    internal enum SID_NAME_USE
    {
    }
}
