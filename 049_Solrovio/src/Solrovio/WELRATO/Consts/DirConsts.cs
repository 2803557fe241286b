/*
 * Holds fixed folder name prefixes and a base "solrovio" folder under the machine-wide common
 * application data directory, resolved once when the class is first used.
 */
using Solrovio.WELRATO.Helper;
using System;
using System.IO;

namespace Solrovio.WELRATO.Consts
{
    internal static class DirConsts
    {
        internal static readonly string InstallDirNamePrefix = "Install_";

        internal static readonly string DownloadDirNamePrefix = "Download_";

        /// <remarks>
        /// Path was https://docs.microsoft.com/en-us/windows/win32/shell/csidl
        /// </remarks>
        internal static readonly string StandardSolrovioDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "solrovio");
    }
}
