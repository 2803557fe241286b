/*
 * Produces a readable Windows edition name. It combines the platform and major/minor numbers from
 * Environment.OSVersion with the product type from GetVersionEx and the processor architecture
 * from GetSystemInfo. isOldOS compares that name against a fixed list, and ServicePack reports the
 * CSD version text from GetVersionEx. The P/Invoke structs mirror the Win32 layouts field for
 * field, so their field order and sizes must not change.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
namespace QuaneVex.Agent.Common.OSInformation
{
    public class OSInformation
    {
        /// <summary>
        /// Returned by ServicePack when the CSD version text is empty.
        /// </summary>
        public static string NO_SERVICE_PACK_INSTALLED = "No Service Pack Installed";
        /// <summary>
        /// Sequential layout matching the Win32 OSVERSIONINFOEX. wProductType is the field the
        /// edition logic reads, comparing it with VER_NT_WORKSTATION and VER_NT_SERVER.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            /// <summary>
            /// Marshalled inline as a fixed 128-character buffer, matching the C array in the
            /// native struct. A different SizeConst would shift every later field.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public UInt16 wServicePackMajor;
            public UInt16 wServicePackMinor;
            public UInt16 wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }
        /// <summary>
        /// Mirrors the Win32 SYSTEM_INFO. Only the processor architecture inside the leading union
        /// is read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEM_INFO
        {
            internal _PROCESSOR_INFO_UNION uProcessorInfo;
            public UInt32 dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public UInt32 dwNumberOfProcessors;
            public UInt32 dwProcessorType;
            public UInt32 dwAllocationGranularity;
            public UInt16 dwProcessorLevel;
            public UInt16 dwProcessorRevision;
        }

        /// <summary>
        /// Explicit offsets reproduce the native union. The 32-bit dwOemId shares its first two
        /// bytes with wProcessorArchitecture, and wReserved overlays the next two.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct _PROCESSOR_INFO_UNION
        {
            [FieldOffset(0)]
            internal UInt32 dwOemId;
            [FieldOffset(0)]
            internal UInt16 wProcessorArchitecture;
            [FieldOffset(2)]
            internal UInt16 wReserved;
        }
        /// <summary>
        /// Values of wProductType and wProcessorArchitecture as defined by the Windows SDK.
        /// </summary>
        const int VER_NT_WORKSTATION = 1;
        const Int16 PROCESSOR_ARCHITECTURE_AMD64 = 9;
        const Int16 PROCESSOR_ARCHITECTURE_IA64 = 6;
        const int VER_NT_SERVER = 3;

        [DllImport("kernel32.dll")]
        static extern void GetSystemInfo(out SYSTEM_INFO lpSystemInfo);

        [DllImport("kernel32")]
        private static extern bool GetVersionEx(
            ref OSVERSIONINFOEX osvi
            );

        public OSInformation()
        {

        }

        public string getOSVersionString(bool revision)
        {
            OperatingSystem OSInfo = System.Environment.OSVersion;
            OSVERSIONINFOEX osVersionInfo = new OSVERSIONINFOEX();
            // GetVersionEx uses this size to know it is filling the extended OSVERSIONINFOEX
            // layout rather than the shorter OSVERSIONINFO.
            osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(osVersionInfo);
            GetVersionEx(ref osVersionInfo);
            SYSTEM_INFO systemInfo = new SYSTEM_INFO();
            GetSystemInfo(out systemInfo);


            string sfullversion = "";
            // Win9x branch: minor 10 is 98 and minor 90 is Me. Any other minor, such as 0, leaves
            // the name empty.
            if (OSInfo.Platform == PlatformID.Win32Windows)
            {
                if (OSInfo.Version.Minor == 10) sfullversion = "Windows 98";
                if (OSInfo.Version.Minor == 90) sfullversion = "Windows Me";
            } // Version 4.x für Win 9x

            // The version numbers come from Environment.OSVersion. GetVersionEx only supplies the
            // product type, which splits each major/minor pair into a client name and a server
            // name.
            if (OSInfo.Platform == PlatformID.Win32NT)
            {
                if (OSInfo.Version.Major == 4) sfullversion = "Windows NT 4.0";
                if (OSInfo.Version.Major == 5)
                {
                    switch (OSInfo.Version.Minor)
                    {
                        case 0:
                            if (osVersionInfo.wProductType == VER_NT_SERVER)
                            {
                                sfullversion = "Windows 2000 Server";
                            }
                            else
                            {
                                sfullversion = "Windows 2000";
                            }
                            break;
                        case 1:
                            sfullversion = "Windows XP";
                            break;
                        // Version 5.2 example: a workstation product type on AMD64 (9) or IA64 (6)
                        // yields the XP x64 name, and the inner break leaves the switch. Every
                        // other combination falls through to Server 2003.
                        case 2:
                            if (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                            {
                                if (systemInfo.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_AMD64 ||
                                     systemInfo.uProcessorInfo.wProcessorArchitecture == PROCESSOR_ARCHITECTURE_IA64)
                                {
                                    sfullversion = "Windows XP Professional x64 Edition";
                                    break;
                                }
                            }
                            sfullversion = "Windows Server 2003";
                            break;
                    }
                }
                // Minors 0 to 3 map to client/server pairs. Any other minor under major 6 leaves
                // the name empty.
                if (OSInfo.Version.Major == 6)
                {
                    switch (OSInfo.Version.Minor)
                    {
                        case 0:
                            if (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                            {
                                sfullversion = "Windows Vista";
                            }
                            else
                            {
                                sfullversion = "Windows Server 2008";
                            }
                            break;
                        case 1:
                            if (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                            {
                                sfullversion = "Windows 7";
                            }
                            else
                            {
                                sfullversion = "Windows Server 2008 R2";
                            }
                            break;
                        case 2:
                            if (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                            {
                                sfullversion = "Windows 8";
                            }
                            else
                            {
                                sfullversion = "Windows Server 2012";
                            }
                            break;
                        case 3:
                            if (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                            {
                                sfullversion = "Windows 8.1";
                            }
                            else
                            {
                                sfullversion = "Windows Server 2012 R2";
                            }
                            break;
                    }

                }
                if (OSInfo.Version.Major == 10)        //https://docs.microsoft.com/en-us/windows/release-information/
                {
                    switch (OSInfo.Version.Minor)
                    {
                        // Minors 0 and 1 are handled alike. For non-workstation types the build
                        // number decides: build 17763 is above 17622 and gives Server 2019, while
                        // build 14393 gives Server 2016.
                        case 0:
                        case 1:
                            if (osVersionInfo.wProductType == VER_NT_WORKSTATION)
                            {
                                sfullversion = "Windows 10";
                            }
                            else if (OSInfo.Version.Build > 17622)
                            {
                                sfullversion = "Windows Server 2019";
                            }
                            else
                            {
                                sfullversion = "Windows Server 2016";
                            }
                            break;
                    }
                }

            }

            if (revision)
            {
                sfullversion += ", Revision " + OSInfo.Version.Revision.ToString();
            }

            if (sfullversion == "")                    // wenn sfullversion noch nicht belegt ist
                sfullversion = "Unbekannte Windows-Version";

            return sfullversion;
        }
        /// <summary>
        /// Calls GetVersionEx on every access. Non-empty szCSDVersion text is returned unchanged,
        /// and an empty value becomes NO_SERVICE_PACK_INSTALLED.
        /// </summary>
        public string ServicePack
        {
            get
            {
                string sp = string.Empty;
                var osVersionInfo = new OSVERSIONINFOEX();
                osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
                // If the call fails, sp stays empty and szCSDVersion stays null, so the empty
                // check below is false and an empty string is returned.
                if (GetVersionEx(ref osVersionInfo))
                {
                    sp = osVersionInfo.szCSDVersion;
                }
                if (osVersionInfo.szCSDVersion == string.Empty)
                {
                    return NO_SERVICE_PACK_INSTALLED;
                }
                else
                {
                    return sp;
                }
            }
        }


        /// <summary>
        /// True only for the exact names listed, which must match the strings that
        /// getOSVersionString(false) produces. The XP x64 Edition name and every version 6 or later
        /// return false. Renaming a label in getOSVersionString without updating this list changes
        /// the result.
        /// </summary>
        public bool isOldOS()
        {
            string os = this.getOSVersionString(false);
            if (os == "Windows XP" ||
                 os == "Windows XP" ||
                 os == "Windows NT 4.0" ||
                 os == "Windows Me" ||
                 os == "Windows 98" ||
                 os == "Windows 2000" ||
                 os == "Windows 2000" ||
                 os == "Windows 2000 Server" ||
                 os == "Windows Server 2003"
                 )
            {
                return true;
            }
            return false;
        }
    }
}
