using System;
using log4net;
using Solrovio.BSTOL.DataTransfer;
using Microsoft.Win32;
using Solrovio.WELRATO.UtilityClasses;
using System.IO;

namespace Solrovio.WELRATO.Workarounds
{
    /// <summary>
    /// Class ChromeX64Workaround provides:
    /// - x64 Scan for Chrome x64 installed with x86 installer
    /// </summary>
    public static class ChromeX64Workaround
    {
        /// <summary>
        /// Allowed return codes 0 and 20.
        /// </summary>
        private static readonly int[] ValidReturnCodes = new[] { 0, 20 };
        private static ILog _log = LogManager.GetLogger(typeof(RegistryScanner));

        #region ChromeX64Workaround

        /// <summary>
        /// Function to modify item if chrome x64 was acquired
        /// <p><param name="subKey">Registry subkey</param></p>
        /// <p><param name="item">WindowsSoftwareReportItem of the Software in the Registry</param></p>
        public static void Modify_Item_For_Chrome_IfNeeded(RegistryKey subKey, WindowsSoftwareRegistryItem item)
        {
            //Check if chrome is in DisplayName and it is x86 - only scan chrome with x64 for x86 to save time
            if (item.ProductName.Contains("Chrome") && item.PathType == RegPathType.x86)
            {
                _log.Info("Chrome x86 detected. Checking if it is really x86 or x64.");
                // Any failure, including a missing InstallLocation, is logged and leaves the item
                // as x86.
                try
                {
                    _log.Info("Chrome installpath is: " + (string)subKey.GetValue("InstallLocation") + ". Looking for a chrome.exe in there.");
                    // Inspects chrome.exe itself to decide the real architecture; only an x64
                    // answer changes the item.
                    var result = CheckExecutable6432.CheckExecutable(Path.Combine((string)subKey.GetValue("InstallLocation"), "chrome.exe"));
                    if (result == RegPathType.x64)
                    {
                        _log.Info("Chrome was detected to be " + result.ToString());
                        //Chrome x64 detected
                        item.PathType = RegPathType.x64;
                    }
                    else if (result == RegPathType.x86)
                    {
                        _log.Info("Chrome was detected to be " + result.ToString());
                    }
                    else
                    {
                        _log.Info("Could not detect if chrome is x86 or x64. Using x86 as without this detection");
                    }
                }
                catch (Exception ex)
                {
                    _log.Info("Could not detect if chrome is x86 or x64 with exception: " + ex.Message);
                }
            }
        }
        #endregion
    }
}
