using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Management;
using QuaneVex.Logger;

namespace QuaneVex.Util.OS;

/// <summary>
/// OS version information
/// </summary>
[SupportedOSPlatform("windows")]
public class OSInformation
{
    /// <summary>
    /// Wrapper to Kernel GetVersionEx
    /// </summary>
    /// <param name="osvi">OSVERSIONINFOEX</param>
    [DllImport("kernel32", EntryPoint = "GetVersionEx")]
    static extern bool GetVersionEx(ref OSVERSIONINFOEX osvi);

	/// <summary>
	/// Determines if the server has the specified role.
	/// </summary>
	/// <param name="roleId">the role id.</param>
	/// <returns>true if the server has the role, otherwise false.</returns>
	public static bool HasServerFeatureById(uint roleId)
    {
        try {
            // Win32_ServerFeature is a WMI class that exists only on server editions; where it is
            // missing, the call throws ManagementException and the method returns false.
            var wmiClass = new ManagementClass("Win32_ServerFeature");
            foreach (ManagementObject instance in wmiClass.GetInstances ())
			{
                // The ID property is unboxed as uint and must be a uint for this cast to succeed.
                if((uint)instance["ID"] == roleId)
				{
                    instance.Dispose ();
                    return true;
				}
                instance.Dispose ();
			}
            wmiClass.Dispose ();
            return false; 
        } catch (ManagementException fex)
        {
            // Any failure is logged and reported as false, not rethrown.
            SELogger.LogError ($"ManagementException: {fex.ErrorCode}");
        }

        return false;
    }
    
	/// <summary>
	/// Determines whether we are on a terminal server
	/// </summary>
	/// <returns>true if we are hosting terminalservices</returns>
	public static bool isTerminalServer()
    {
        var osVersionInfo = new OSVERSIONINFOEX();
        // GetVersionEx reads the size field to tell which structure version it was given, so it
        // must be set before the call.
        osVersionInfo.dwOSVersionInfoSize = (uint)Marshal.SizeOf(osVersionInfo);
        // The return value is ignored; if the call fails, the suite mask stays zero and the result
        // is false.
        GetVersionEx(ref osVersionInfo);
        // Terminal Services must be present, and the single-user terminal services suite must be
        // absent.
        if (((osVersionInfo.wSuiteMask & SuiteMask.VER_SUITE_TERMINAL) != 0) &&
            ((osVersionInfo.wSuiteMask & SuiteMask.VER_SUITE_SINGLEUSERTS) == 0))
        {
            // terminal server mode -> true
            return true;
        }
        else
        {
            // Wrong version
            return false;
        }
    }

    /// <summary>
    /// Used from GetVersionEx
    /// </summary>
    enum ProductType : byte
    {
        /// <summary>
        /// Windows DC
        /// </summary>
        VER_NT_DOMAIN_CONTROLLER = 2,
        /// <summary>
        /// Windows Server
        /// </summary>
        VER_NT_SERVER = 3,
        /// <summary>
        /// Windows Desktop
        /// </summary>
        VER_NT_WORKSTATION = 1
    }

    /// <summary>
    /// Used from GetVersionEx
    /// </summary>
    [Flags]
    enum SuiteMask : ushort
    {
        /// <summary>
        /// Microsoft BackOffice components are installed.
        /// </summary>
        VER_SUITE_BACKOFFICE = 0x00000004,
        /// <summary>
        /// Windows Server 2003, Web Edition is installed.
        /// </summary>
        VER_SUITE_BLADE = 0x00000400,
        /// <summary>
        /// Windows Server 2003, Compute Cluster Edition is installed.
        /// </summary>
        VER_SUITE_COMPUTE_SERVER = 0x00004000,
        /// <summary>
        /// Windows Server 2003, Datacenter Edition is installed.
        /// </summary>
        VER_SUITE_DATACENTER = 0x00000080,
        /// <summary>
        /// Windows Server 2003, Enterprise Edition is installed.
        /// </summary>
        VER_SUITE_ENTERPRISE = 0x00000002,
        /// <summary>
        /// Windows XP Embedded is installed. 
        /// </summary>
        VER_SUITE_EMBEDDEDNT = 0x00000040,
        /// <summary>
        /// Windows Vista Home Premium, Windows Vista Home Basic, or Windows XP Home Edition.
        /// </summary>
        VER_SUITE_PERSONAL = 0x00000200,
        /// <summary>
        /// With SINGLEUSERTS set and TERMINAL unset, only one interactive remote session is
        /// allowed.
        /// </summary>
        VER_SUITE_SINGLEUSERTS = 0x00000100,
        VER_SUITE_SMALLBUSINESS = 0x00000001,
        /// <summary>
        /// No client access license.
        /// </summary>
        VER_SUITE_SMALLBUSINESS_RESTRICTED = 0x00000020,
        /// <summary>
        /// Windows Server 2003, Storage Edition is installed.
        /// </summary>
        VER_SUITE_STORAGE_SERVER = 0x00002000,
        /// <summary>
        /// Terminal Services is installed.
        /// </summary>
        VER_SUITE_TERMINAL = 0x00000010,
        /// <summary>
        /// Windows Home Server is installed.
        /// </summary>
        VER_SUITE_WH_SERVER = 0x00008000
    }

	/// <summary>
	/// OS Version struct
	/// </summary>
	struct OSVERSIONINFOEX
	{
		/// <summary>
		/// The field order and sizes must match the native OSVERSIONINFOEX layout exactly, or the
		/// marshalled data is misread.
		/// </summary>
		public uint dwOSVersionInfoSize;
		public uint dwMajorVersion;
		public uint dwMinorVersion;
		public uint dwBuildNumber;
		public uint dwPlatformId;
		/// <summary>
		/// Fixed buffer of 128 characters, as in the native struct.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string szCSDVersion;
		public ushort wServicePackMajor;
		public ushort wServicePackMinor;
		public SuiteMask wSuiteMask;
		public ProductType wProductType;
		public byte wReserved;
	}
}
