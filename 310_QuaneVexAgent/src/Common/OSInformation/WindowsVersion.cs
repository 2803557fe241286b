/*
 * Holds fixed display names for Windows releases from 98 to Server 2019 as compile-time constants,
 * which are copied into any code that uses them.
 */
using System;

namespace QuaneVex.Agent.Common.OSInformation
{
    public static class WindowsVersion
    {
        public const string WIN_98 = "Windows 98";
        public const string WIN_ME = "Windows Me";
        public const string WIN_NT = "Windows NT 4.0";
        public const string WIN_2K = "Windows 2000";
        public const string WIN_2K_SERV = "Windows 2000 Server";
        public const string WIN_XP = "Windows XP";
        /// <summary>
        /// The x64 edition of XP has its own label, separate from WIN_XP.
        /// </summary>
        public const string WIN_XP_X64 = "Windows XP Professional x64 Edition";
        public const string WIN_2K3_SERV = "Windows Server 2003";
        public const string VISTA = "Windows Vista";
        public const string WIN_2K8_SERV = "Windows Server 2008";
        public const string WIN_SEVEN = "Windows 7";
        public const string WIN_2K8_SERV_R2 = "Windows Server 2008 R2";
        public const string WIN_8 = "Windows 8";
        public const string WIN_8_1 = "Windows 8.1";
        public const string WIN_2K12_SERV = "Windows Server 2012";
        public const string WIN_2K12_SERV_R2 = "Windows Server 2012 R2";
        public const string WIN_10 = "Windows 10";
        public const string WIN_2K16 = "Windows Server 2016";
        public const string WIN_2K19 = "Windows Server 2019";
        /// <summary>
        /// Fallback label for a release not in this list; unlike the others, it is worded in
        /// German.
        /// </summary>
        public const string UNKNOWN_OS_VERSION = "Unbekannte Windows-Version";
    }
}
