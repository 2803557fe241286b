/*
 * Declares the COM storage enums and the stream interfaces ISequentialStream and IStream, so
 * managed code can call native streams directly. The enums supply the flag words passed to Commit,
 * LockRegion and Stat, and the open modes in STGM. Because of PreserveSig, Read and Write return
 * their HRESULT, while the other IStream methods throw on a failing HRESULT under default COM
 * interop.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.IO;
using global::System.Runtime.InteropServices;
using global::System.Runtime.Versioning;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.System.Com
{
    /// <summary>
    /// The values are single bits although the enum is not marked Flags; LockRegion passes one as a
    /// four-byte unsigned value.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal enum LOCKTYPE
    {
        LOCK_WRITE = 1,

        LOCK_EXCLUSIVE = 2,

        LOCK_ONLYONCE = 4
    }

    [Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal enum STGC
    {
        STGC_DEFAULT = 0,

        STGC_OVERWRITE = 1,

        STGC_ONLYIFCURRENT = 2,

        STGC_DANGEROUSLYCOMMITMERELYTODISKCACHE = 4,

        STGC_CONSOLIDATE = 8
    }

    /// <summary>
    /// STGM_DIRECT, STGM_READ and STGM_FAILIFTHERE are zero, so they mean the bits are clear and
    /// HasFlag on them is always true. Example: STGM_READWRITE | STGM_SHARE_EXCLUSIVE | STGM_CREATE
    /// gives 0x2 | 0x10 | 0x1000 = 0x1012.
    /// </summary>
    [Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal enum STGM : uint
    {
        STGM_DIRECT = 0x0,

        STGM_TRANSACTED = 0x10000,

        STGM_SIMPLE = 0x8000000,

        STGM_READ = 0x0,

        STGM_WRITE = 0x1,

        STGM_READWRITE = 0x2,

        STGM_SHARE_DENY_NONE = 0x40,

        STGM_SHARE_DENY_READ = 0x30,

        STGM_SHARE_DENY_WRITE = 0x20,

        STGM_SHARE_EXCLUSIVE = 0x10,

        STGM_PRIORITY = 0x40000,

        STGM_DELETEONRELEASE = 0x4000000,

        STGM_NOSCRATCH = 0x100000,

        STGM_CREATE = 0x1000,

        STGM_CONVERT = 0x20000,

        STGM_FAILIFTHERE = 0x0,

        STGM_NOSNAPSHOT = 0x200000,

        STGM_DIRECT_SWMR = 0x400000
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal enum STATFLAG
    {
        STATFLAG_DEFAULT = 0,

        STATFLAG_NONAME = 1,

        STATFLAG_NOOPEN = 2
    }

    [ComImport]
    [Guid("0C733A30-2A1C-11CE-ADE5-00AA0044773D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [SupportedOSPlatform("windows5.0")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal unsafe interface ISequentialStream
    {
        [PreserveSig()]
        HRESULT Read(void* pv, uint cb, [Optional()] uint* pcbRead);
        [PreserveSig()]
        HRESULT Write(void* pv, uint cb, [Optional()] uint* pcbWritten);
    }

    [ComImport]
    [Guid("0000000C-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [SupportedOSPlatform("windows5.0")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal unsafe interface IStream : ISequentialStream
    {
        /// <summary>
        /// The base methods are declared again with new so IStream's vtable starts with Read and
        /// Write in the same slots as ISequentialStream; COM interop lays out a ComImport interface
        /// from its own members only.
        /// </summary>
        [PreserveSig()]
        new HRESULT Read(void* pv, uint cb, [Optional()] uint* pcbRead);
        [PreserveSig()]
        new HRESULT Write(void* pv, uint cb, [Optional()] uint* pcbWritten);
        /// <summary>
        /// The origin is passed as the System.IO SeekOrigin value, and the optional pointers may be
        /// null when the caller needs no new position or byte counts.
        /// </summary>
        void Seek(long dlibMove, SeekOrigin dwOrigin, [Optional()] ulong* plibNewPosition);
        void SetSize(ulong libNewSize);
        void CopyTo(IStream pstm, ulong cb, [Optional()] ulong* pcbRead, [Optional()] ulong* pcbWritten);
        void Commit([MarshalAs(UnmanagedType.U4)] STGC grfCommitFlags);
        void Revert();
        void LockRegion(ulong libOffset, ulong cb, [MarshalAs(UnmanagedType.U4)] LOCKTYPE dwLockType);
        void UnlockRegion(ulong libOffset, ulong cb, uint dwLockType);
        void Stat(STATSTG* pstatstg, [MarshalAs(UnmanagedType.U4)] STATFLAG grfStatFlag);
        void Clone(out IStream ppstm);
    }
}
