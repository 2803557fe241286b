using System;
using System.Collections.Generic;
using log4net;
using Microsoft.Win32;
using Solrovio.BSTOL.DataTransfer;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Workarounds;

namespace Solrovio.WELRATO.UtilityClasses
{
    /// <summary>
    /// Reads the registry for the software scan (the Uninstall keys of both registry views) and the
    /// Windows Update group policy values (FeatureUpdateGPOSettings).
    /// </summary>
    public static class RegistryScanner
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(RegistryScanner));
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>A value of the WindowsUpdate policy key, or null when it (or the key) is missing.</summary>
        public static object GetWindowsUpdateValue(string valueName)
        {
            try
            {
                return Registry.GetValue(RegistryConsts.TargetReleaseVersionSettings.RootKey, valueName, null);
            }
            catch (Exception e)
            {
                _log.Warn($"Reading '{RegistryConsts.TargetReleaseVersionSettings.RootKey}\\{valueName}' failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Every installed program with a DisplayName from HKLM's Uninstall key, 64-bit view (x64)
        /// and 32-bit view (x86); a 32-bit Chrome entry is checked for being x64 (ChromeX64Workaround).
        /// Duplicates (same six fields) are listed once.
        /// </summary>
        public static List<WindowsSoftwareRegistryItem> ExecuteScan()
        {
            var items = new List<WindowsSoftwareRegistryItem>();
            var seen = new HashSet<WindowsSoftwareRegistryItem>();
            var views = Environment.Is64BitOperatingSystem
                ? new[] { (RegistryView.Registry64, RegPathType.x64), (RegistryView.Registry32, RegPathType.x86) }
                : new[] { (RegistryView.Registry32, RegPathType.x86) };
            foreach (var (view, pathType) in views)
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var uninstall = baseKey.OpenSubKey(UninstallKey))
                {
                    if (uninstall == null)
                    {
                        continue;
                    }
                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        using (var subKey = uninstall.OpenSubKey(name))
                        {
                            var displayName = subKey?.GetValue("DisplayName") as string;
                            if (string.IsNullOrEmpty(displayName))
                            {
                                continue;
                            }
                            var item = new WindowsSoftwareRegistryItem
                            {
                                Name = name,
                                ProductName = displayName,
                                Company = subKey.GetValue("Publisher") as string,
                                Version = subKey.GetValue("DisplayVersion") as string,
                                Language = subKey.GetValue("Language")?.ToString(),
                                PathType = pathType
                            };
                            ChromeX64Workaround.Modify_Item_For_Chrome_IfNeeded(subKey, item);
                            if (seen.Add(item))
                            {
                                items.Add(item);
                            }
                        }
                    }
                }
            }
            return items;
        }
    }
}
