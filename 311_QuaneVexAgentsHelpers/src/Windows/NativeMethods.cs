using System;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using Microsoft.Win32.SafeHandles;

namespace QuaneVex.Agents.Helpers.Windows
{
    /// <summary>
    /// The Win32 calls (kernel32, advapi32, psapi, ntdll) that the Windows helpers make. Windows
    /// only: elsewhere each call throws (DllNotFoundException/EntryPointNotFoundException), which
    /// the callers catch.
    /// </summary>
    public static class NativeMethods
    {
        public const int TOKEN_QUERY = 0x0008;
        public const int TOKEN_ADJUST_PRIVILEGES = 0x0020;
        public const int SE_PRIVILEGE_ENABLED = 0x0002;
        public const uint TH32CS_SNAPPROCESS = 0x00000002;
        public const int DUPLICATE_SAME_ACCESS = 0x00000002;

        [Flags]
        public enum ProcessAccessFlags : uint
        {
            QueryInformation = 0x0400,
            QueryLimitedInformation = 0x1000,
        }

        public enum SystemInformationClass
        {
            SystemProcessorPerformanceInformation = 8,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhysicalMemory;
            public ulong AvailablePhysicalMemory;
            public ulong TotalPageFile;
            public ulong AvailablePageFile;
            public ulong TotalVirtual;
            public ulong AvailableVirtual;
            public ulong AvailableExtendedVirtual;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SystemProcessorPerformanceInformation
        {
            public long IdleTime;
            public long KernelTime;
            public long UserTime;
            public long DpcTime;
            public long InterruptTime;
            public uint InterruptCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_MEMORY_COUNTERS
        {
            public int cb;
            public uint PageFaultCount;
            public IntPtr PeakWorkingSetSize;
            public IntPtr WorkingSetSize;
            public IntPtr QuotaPeakPagedPoolUsage;
            public IntPtr QuotaPagedPoolUsage;
            public IntPtr QuotaPeakNonPagedPoolUsage;
            public IntPtr QuotaNonPagedPoolUsage;
            public IntPtr PagefileUsage;
            public IntPtr PeakPagefileUsage;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;

            /// <summary>The time of day in milliseconds.</summary>
            public long TotalMilliseconds => ((wHour * 60L + wMinute) * 60L + wSecond) * 1000L + wMilliseconds;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class TokenPrivileges
        {
            public int PrivilegeCount = 1;
            public LUID Luid;
            public int Attributes;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

        [DllImport("ntdll.dll")]
        public static extern int NtQuerySystemInformation(SystemInformationClass infoClass, [Out] SystemProcessorPerformanceInformation[] info, int length, out IntPtr returnLength);

        [DllImport("kernel32.dll")]
        public static extern void GetNativeSystemInfo(ref SYSTEM_INFO info);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(ProcessAccessFlags access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetProcessTimes(IntPtr process, out FILETIME creation, out FILETIME exit, out FILETIME kernel, out FILETIME user);

        [DllImport("psapi.dll", SetLastError = true)]
        public static extern bool GetProcessMemoryInfo(IntPtr process, out PROCESS_MEMORY_COUNTERS counters, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FileTimeToSystemTime(ref FILETIME fileTime, out SYSTEMTIME systemTime);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LookupPrivilegeValue(string systemName, string name, out LUID luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(HandleRef token, bool disableAll, TokenPrivileges newState, int length, IntPtr previous, IntPtr returnLength);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool Process32First(IntPtr snapshot, ref PROCESSENTRY32 entry);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool Process32Next(IntPtr snapshot, ref PROCESSENTRY32 entry);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DuplicateHandle(HandleRef sourceProcess, IntPtr sourceHandle, HandleRef targetProcess, out SafeWaitHandle targetHandle, int access, bool inherit, int options);

        /// <summary>psapi PERFORMANCE_INFORMATION: commit and memory figures in pages of PageSize bytes.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PsApiPerformanceInformation
        {
            public int Size;
            public UIntPtr CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache, KernelTotal, KernelPaged, KernelNonPaged, PageSize;
            public int HandlesCount, ProcessCount, ThreadCount;
        }

        /// <summary>psapi ENUM_PAGE_FILE_INFORMATION: one page file's sizes in pages.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ENUM_PAGE_FILE_INFORMATION
        {
            public uint cb;
            public uint Reserved;
            public UIntPtr TotalSize;
            public UIntPtr TotalInUse;
            public UIntPtr PeakUsage;
        }

        /// <summary>Called once per page file; returning true asks for the next one.</summary>
        public delegate bool EnumPageFilesCallback(IntPtr context, ref ENUM_PAGE_FILE_INFORMATION pageFileInfo, [MarshalAs(UnmanagedType.LPWStr)] string fileName);

        [DllImport("psapi.dll", SetLastError = true)]
        public static extern bool GetPerformanceInfo(ref PsApiPerformanceInformation info, int size);

        [DllImport("psapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "EnumPageFilesW")]
        public static extern bool EnumPageFiles(EnumPageFilesCallback callback, IntPtr context);
    }
}
