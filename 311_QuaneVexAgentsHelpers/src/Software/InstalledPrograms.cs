/*
 * Builds a list of installed software keyed by display name from two sources: Windows Installer
 * products reported through msi.dll, and subkeys of a registry Uninstall key. GetInstalledPrograms
 * merges the two, with Windows Installer entries taking precedence. isProgramInstalled searches
 * the merged list for both registry paths. Each entry is a ProductInfo holding a display name,
 * install location and version string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace QuaneVex.Agents.Helpers.Software
{
    public static class InstalledPrograms
    {
        /// <summary>
        /// Only one of these paths is read per call: sixtyFourBit true selects the Wow6432Node
        /// path, and false selects the other.
        /// </summary>
        private static readonly string INSTALL_KEY_32 = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private static readonly string INSTALL_KEY_64 = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        public enum MSIINSTALLCONTEXT
        {
            MSIINSTALLCONTEXT_NONE = 0,
            MSIINSTALLCONTEXT_USERMANAGED = 1,
            MSIINSTALLCONTEXT_USERUNMANAGED = 2,
            MSIINSTALLCONTEXT_MACHINE = 4,
            MSIINSTALLCONTEXT_ALL = 7
        }

        public enum MSIGETPRODUCTERRORCODES
        {
            ErrorNoMoreItems = 0x103,
            ErrorUnknownProduct = 0x645,
            ErrorUnknownProperty = 0x648
        }

        // Get All Products Information
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 MsiGetProductInfo(string product, string property, [Out] StringBuilder valueBuf,ref Int32 len);

        // Installed Products
        [DllImport("msi.dll", SetLastError = true)]
        private static extern Int32 MsiEnumProducts(Int32 iProductIndex, StringBuilder lpProductBuf);

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(InstalledPrograms));
        
        /// <summary>
        /// Windows Installer results are collected first. When a registry entry has the same
        /// display name, the Windows Installer data is kept and the registry entry is dropped.
        /// </summary>
        public static Dictionary<string, ProductInfo> GetInstalledPrograms(bool sixtyFourBit)
        {
            var foundProdcuts = GetInstalledProgramsFromMSI();

            var listFromRegistry = GetInstalledProgramsFromRegistry(sixtyFourBit);
            foreach (var dictionaryEntry in listFromRegistry)
            {
                if (!foundProdcuts.ContainsKey(dictionaryEntry.Key))
                {
                    foundProdcuts.Add(dictionaryEntry.Key, dictionaryEntry.Value);
                }
            }

            return foundProdcuts;
        }

        /// <summary>
        /// Name comparison ignores case through ToLower, while the version must match exactly, and
        /// a null or empty version accepts any. A match in either registry view gives true. For
        /// example, "foo" with "1.2" matches an entry "Foo" at "1.2" but not one at "1.2.0".
        /// </summary>
        public static bool isProgramInstalled(string name, string version)
        {
            bool isInstalled = false;
            // Each GetInstalledPrograms call enumerates the Windows Installer products again, so
            // this method does that work twice.
            var data = GetInstalledPrograms(false);
            foreach (var entry in data)
            {
                if (entry.Key.ToLower() == name.ToLower())
                {
                    if(string.IsNullOrEmpty(version) || !(entry.Value.VersionInfo != version))
                        isInstalled = true;
                }
            }

            // Only the sixtyFourBit lookup is wrapped in a try. An exception there, such as from
            // an absent registry key, leaves the earlier result, while the same failure in the
            // first lookup propagates to the caller.
            try
            {
                var data2 = GetInstalledPrograms(true);
                foreach (var entry2 in data2)
                {
                    if (entry2.Key.ToLower() == name.ToLower())
                    {
                        if (string.IsNullOrEmpty(version) || !(entry2.Value.VersionInfo != version))
                            isInstalled = true;
                    }
                }
            }
            catch (Exception ex){}
            
            return isInstalled;
        }
        
        private static Dictionary<string, ProductInfo> GetInstalledProgramsFromMSI()
        {
            var installedPrograms = new Dictionary<string, ProductInfo>();
            int index = 0;

            // The buffer holds one product code: 39 characters fit a braced 38-character GUID and
            // its terminator. Enumeration continues while MsiEnumProducts returns 0, with the
            // index advancing on each call, and ends at the first nonzero code.
            StringBuilder lpProductBuf = new StringBuilder(39);
            while (0 == MsiEnumProducts(index++, lpProductBuf))
            {
                var productCode = lpProductBuf.ToString();
                
                // Sizes are in characters and passed by reference. Return codes aren't checked, so
                // each field is whatever its buffer holds afterwards.
                Int32 productNameSize = 512;
                StringBuilder productName = new StringBuilder(productNameSize);
                MsiGetProductInfo(productCode, "ProductName", productName, ref productNameSize);

                var installLocationSize = 1024;
                StringBuilder installLocation = new StringBuilder(installLocationSize);
                MsiGetProductInfo(productCode, "InstallLocation", installLocation, ref installLocationSize);

                int productVersionSize = 64;
                var sbProductVersion = new StringBuilder(productVersionSize);
                MsiGetProductInfo(productCode, "VersionString", sbProductVersion, ref productVersionSize);

                // Products sharing a display name, including several with an empty one, keep only
                // the first one encountered.
                if (!installedPrograms.ContainsKey(productName.ToString()))
                {
                    var pInfo = new ProductInfo();
                    pInfo.DisplayName = productName.ToString();
                    pInfo.InstallLocation = installLocation.ToString();
                    pInfo.VersionInfo = sbProductVersion.ToString();

                    installedPrograms.Add(productName.ToString(), pInfo);
                }
            }
            return installedPrograms;
        }

        private static Dictionary<string, ProductInfo> GetInstalledProgramsFromRegistry(bool sixtyFourBit)
        {
            var installedPrograms = new Dictionary<string, ProductInfo>();
            var InstallKey = INSTALL_KEY_32;

            if (sixtyFourBit)
                InstallKey = INSTALL_KEY_64;
            
            using (var localMachineUninstallKey = Registry.LocalMachine.OpenSubKey(InstallKey))
            {
                var programsKeyNames = localMachineUninstallKey.GetSubKeyNames();

                foreach (var userProgramName in programsKeyNames)
                {
                    using (var userProgramKey = localMachineUninstallKey.OpenSubKey(userProgramName))
                    {
                        // Subkeys with no DisplayName, or an empty one, are skipped, so every key
                        // added here is a non-empty name. The first subkey with a given name wins.
                        if (!IsProgramVisible(userProgramKey)) continue;

                        var name = (string)userProgramKey.GetValue("DisplayName");
                        
                        if (!installedPrograms.ContainsKey(name))
                        {
                            var pInfo = new ProductInfo();
                            // Missing InstallLocation or DisplayVersion values default to empty
                            // strings.
                            var path = userProgramKey.GetValue("InstallLocation", "").ToString();
                            var displayVersion = userProgramKey.GetValue("DisplayVersion", "").ToString();
                            
                            pInfo.DisplayName = name;
                            pInfo.InstallLocation = path;
                            pInfo.VersionInfo = displayVersion;

                            installedPrograms.Add(name, pInfo);
                        }
                    }
                }
            }
            return installedPrograms;
        }

        private static bool IsProgramVisible(RegistryKey subkey)
        {
            var name = (string)subkey.GetValue("DisplayName");

            return !string.IsNullOrEmpty(name);
        }
    }
}
