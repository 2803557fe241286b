/*
 * Answers two questions about the Windows server setup. HasServerFeatureById scans the WMI
 * Win32_ServerFeature instances for a role ID. isTerminalServer reads the suite mask that
 * GetVersionEx fills in to tell whether terminal services run in multi-user mode.
 */
using System;
using System.Runtime.InteropServices;
using System.Management;
using System.Runtime.InteropServices.ComTypes;

namespace QuaneVex.Agents.Helpers.Windows.Server
{
    public class ServerFeatures
    {
        /// <summary>Role ids of Win32_ServerFeature by name.</summary>
        public enum EWindowsServerFeature : uint { HYPER_V_HOST = 20 }

        [DllImport("kernel32", EntryPoint = "GetVersionEx")]
        static extern bool GetVersionEx(ref OSVERSIONINFOEX osvi);

        /// <summary>
        /// Returns true at the first instance whose ID equals roleId, and false when none match. It
        /// also returns false when WMI throws a ManagementException, such as when the class does
        /// not exist; other exception types propagate to the caller.
        /// </summary>
        public static Boolean HasServerFeatureById(UInt32 roleId)
        {
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_ServerFeature");
                
                foreach (ManagementObject role in managementClass.GetInstances())
                {
                    // The unboxing cast requires ID to be stored as a UInt32. Any other stored
                    // type throws InvalidCastException, which the catch below does not handle.
                    if ((UInt32)role["ID"] == roleId)
                    {
                        role.Dispose();
                        return true;
                    }
                    role.Dispose();
                }
                managementClass.Dispose();
                return false;
            }
            catch (ManagementException)
            {
            }
            return false;
        }

      [Flags]
      private enum SuiteMask : ushort
      {
        VER_SUITE_BACKOFFICE = 0x00000004,
        VER_SUITE_BLADE = 0x00000400,
        VER_SUITE_COMPUTE_SERVER = 0x00004000,
        VER_SUITE_DATACENTER = 0x00000080,
        VER_SUITE_ENTERPRISE = 0x00000002,
        VER_SUITE_EMBEDDEDNT = 0x00000040,
        VER_SUITE_PERSONAL = 0x00000200,
        VER_SUITE_SINGLEUSERTS = 0x00000100,
        VER_SUITE_SMALLBUSINESS = 0x00000001,
        VER_SUITE_SMALLBUSINESS_RESTRICTED = 0x00000020,
        VER_SUITE_STORAGE_SERVER = 0x00002000,
        VER_SUITE_TERMINAL = 0x00000010,
        VER_SUITE_WH_SERVER = 0x00008000
      }

      private enum ProductType : byte
      {
        VER_NT_DOMAIN_CONTROLLER = 0x0000002,
        VER_NT_SERVER = 0x0000003,
        VER_NT_WORKSTATION = 0x0000001
      }


      /// <summary>
      /// Field order and types must match the native structure exactly, because GetVersionEx fills
      /// it by reference; szCSDVersion is marshalled inline as a fixed 128-character buffer.
      /// </summary>
      private struct OSVERSIONINFOEX
      {
        public uint dwOSVersionInfoSize;
        public uint dwMajorVersion;
        public uint dwMinorVersion;
        public uint dwBuildNumber;
        public uint dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public ushort wServicePackMajor;
        public ushort wServicePackMinor;
        public SuiteMask wSuiteMask;
        public ProductType wProductType;
        public byte wReserved;
      };

      public static bool isTerminalServer()
      {
        //http://msdn.microsoft.com/en-us/library/windows/desktop/ms724833%28v=vs.85%29.aspx
        //http://msdn.microsoft.com/en-us/library/windows/desktop/ms725494.aspx
        OSVERSIONINFOEX osVersionInfo = new OSVERSIONINFOEX();
        // GetVersionEx reads this size to tell which structure layout it has been given, and the
        // call fails if the size is not set.
        osVersionInfo.dwOSVersionInfoSize = (uint)Marshal.SizeOf(osVersionInfo);

        GetVersionEx(ref osVersionInfo);
        // Terminal services present but not in single-user terminal services mode counts as a
        // terminal server. The return value of GetVersionEx is ignored, so a failed call leaves
        // the mask zero and gives false.
        if (((osVersionInfo.wSuiteMask & SuiteMask.VER_SUITE_TERMINAL) != 0) &&
            ((osVersionInfo.wSuiteMask & SuiteMask.VER_SUITE_SINGLEUSERTS) == 0))
        {
          return true;
        }
        return false;
      }
    }
}
