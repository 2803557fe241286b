/*
 * Decides whether an antivirus product other than the managed one appears to be installed, and
 * records the name it found in LastDetectedAVProduct. On client systems it reads the
 * AntivirusProduct class from the WMI SecurityCenter2 namespace. On other systems it searches the
 * machine-wide Uninstall registry keys for display names that contain one of a set of substrings,
 * skipping names that contain an exception substring. Unknown is returned only when the WMI query
 * itself throws; every other path returns NoAntiVirusInstalled or OtherAntiVirusInstalled.
 */
using System;
using System.Linq;
using System.Management;
using System.IO;
using Microsoft.Win32;
using log4net;

namespace QuaneVex.Agents.ManagedESETAgent
{
    public class AVInstallationHelper
    {
        /// <summary>
        /// The logger is keyed by the ManagedESETAgent type, so these messages appear under that
        /// agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ManagedESETAgent));

        /// <summary>
        /// Holds the display name from the most recent match. It is never cleared, so a later call
        /// that finds nothing leaves the earlier name in place.
        /// </summary>
        public string LastDetectedAVProduct
        {
            get { return lastDetectedAVProduct; }
            set
            {
                lastDetectedAVProduct = value;
            }
        }

        private string lastDetectedAVProduct = String.Empty;

        /// <summary>
        /// Picks the WMI path or the registry path from the OS type. The registry path never yields
        /// Unknown because its helper turns failures into false.
        /// </summary>
        public AntiVirusInstallationState CheckInstallationState()
        {
            if (QuaneVex.Utilities.OsInformation.Instance.IsClient)
            {
                // Builds a scope of the form \\MACHINE\root\SecurityCenter2 that targets the local
                // machine by name.
                string scope = @"\\" + System.Environment.MachineName + @"\root\SecurityCenter2";
                try
                {
                    System.Management.ManagementObjectSearcher wmi = new System.Management.ManagementObjectSearcher(scope, "SELECT * FROM AntivirusProduct");
                    System.Management.ManagementObjectCollection col = wmi.Get();
                    // An empty product list means nothing is registered with the security center,
                    // so the result is none.
                    if (col.Count == 0)
                    {
                        return AntiVirusInstallationState.NoAntiVirusInstalled;
                    }
                    else
                    {
                        foreach (System.Management.ManagementObject mo in col)
                        {
                            try
                            {
                                // A product without a displayName makes the ToString call on the
                                // next line throw, and the inner catch then reports
                                // OtherAntiVirusInstalled.
                                log4.Debug("AntiVirus installation found: " + mo.GetPropertyValue("displayName")?.ToString());

                                // Set before the Defender test, so a machine that reports only
                                // Windows Defender still leaves "Windows Defender" in
                                // LastDetectedAVProduct.
                                lastDetectedAVProduct = mo.GetPropertyValue("displayName").ToString();

                                // Defender counts as no antivirus only when it is the sole entry.
                                // Alongside other products it goes through the executable check
                                // like any other entry.
                                if ((mo.GetPropertyValue("displayName") as string) == "Windows Defender" && col.Count == 1)
                                {
                                    return AntiVirusInstallationState.NoAntiVirusInstalled;
                                }

                                // File.Exists returns false for a null path, so entries without
                                // these properties are skipped. An entry counts only when one of
                                // its executables is on disk.
                                if (System.IO.File.Exists(mo.GetPropertyValue("pathToSignedProductExe") as string) ||
                                    System.IO.File.Exists(mo.GetPropertyValue("pathToSignedReportingExe") as string))
                                {
                                    return AntiVirusInstallationState.OtherAntiVirusInstalled;
                                }
                            }
                            catch (Exception)
                            {
                                log4.Debug("Unkown AntiVirus found");
                                return AntiVirusInstallationState.OtherAntiVirusInstalled;
                            }
                        }

                        // Reached when no entry had an existing executable. For example, two
                        // registered products whose files have been removed give
                        // NoAntiVirusInstalled.
                        return AntiVirusInstallationState.NoAntiVirusInstalled;
                    }
                }
                catch (Exception ex)
                {
                    log4.Error(ex);
                }
            }
            else
            {
                // Substrings compared case-insensitively against each registry DisplayName. For
                // example, "Avast Free Antivirus" matches "avast".
                string[] antiVirusListDefaultWildcards = new string[] {
                    "avast", "avg", "avira", "bitdefender", "bullguard", "emsisoft",
                    "escan", "f-secure", "f-secure", "fortinet", "gdata", "eset", "gdata", "kaspersky", "mcafee",
                    "sophos", "symantec", "tencent", "trend micro", "panda"};

                // Names that must match a DisplayName exactly and case-sensitively. They are
                // checked before the substring list and are not subject to the exceptions.
                string[] antiVirusListOtherWildcards = new string[] { "McAfee VirusScan Enterprise" };

                // A substring match is ignored when the DisplayName also contains one of these,
                // case-insensitively. For example, "Sophos Outlook Add-in" contains "sophos" but
                // also matches an exception, so scanning moves on.
                string[] registryExceptions = new string[] {
                    "Avira Launcher", "Evolve75e", "Kaspersky Password Manager", "Kaspersky Security Center 10 Verwaltungskonsole",
                    "LiveUpdate", "RemoteSetup", "Safescan TA/TA+",
                    "Sophos AD Sync Utility", "Symantec Backup Exec", "Symantec Backup Exec Remote Agent for Windows Systems", "Symantec Corporation",
                    "Trend Micro Worry-Free Business Security-Add-in", "Verwaltungs-Plug-in für Kaspersky Endpoint Security für Windows (11.0.0)",
                    "Sophos Outlook Add-in", "ESET Secure Authentication", "ESET Rogue Detection Sensor"
                };

                bool avIsInstalled = this.findAntivirusInstallationInRegistry(antiVirusListDefaultWildcards, registryExceptions, antiVirusListOtherWildcards);
                if (avIsInstalled == true)
                {
                    return AntiVirusInstallationState.OtherAntiVirusInstalled;
                }
                else
                {
                    return AntiVirusInstallationState.NoAntiVirusInstalled;
                }
            }

            return AntiVirusInstallationState.Unknown;
        }

        /// <summary>
        /// Scans the native Uninstall key and, only if that finds nothing, the Wow6432Node one. A
        /// missing key or any other exception is logged and reported as false. If the first scan
        /// throws, the second is not tried.
        /// </summary>
        private bool findAntivirusInstallationInRegistry(string[] wildcards, string[] exceptions, string[] specificName)
        {
            try
            {
                string registry_key_32 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                string registry_key_64 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

                return this.scanRegistryKey(registry_key_32, wildcards, exceptions, specificName) ||
                       this.scanRegistryKey(registry_key_64, wildcards, exceptions, specificName);
            }
            catch (Exception ex)
            {
                log4.Error("Checking registry failed", ex);
            }
            return false;
        }

        /// <summary>
        /// Walks each uninstall subkey and returns true on the first DisplayName that hits the
        /// exact list or an unexcepted substring. OpenSubKey returns null for a missing key, and
        /// the resulting exception reaches the caller's catch.
        /// </summary>
        private bool scanRegistryKey(string registry_key, string[] wildcards, string[] exceptions, string[] specificName)
        {
            using (Microsoft.Win32.RegistryKey key = Registry.LocalMachine.OpenSubKey(registry_key))
            {
                foreach (string subkey_name in key.GetSubKeyNames())
                {
                    using (Microsoft.Win32.RegistryKey subkey = key.OpenSubKey(subkey_name))
                    {
                        string displayName = subkey.GetValue("DisplayName") as string;
                        // Subkeys without a string DisplayName are skipped.
                        if (displayName != null)
                        {
                            if (Array.IndexOf<string>(specificName, displayName) != -1)
                            {
                                log4.Debug("Found Antivirus (exact match): " + displayName);
                                this.LastDetectedAVProduct = displayName;
                                return true;
                            }

                            // Each substring is tried in turn. An excepted match only skips that
                            // substring, but the same exception list applies again to any later
                            // substring that matches.
                            foreach (string wildcard in wildcards)
                            {
                                if (displayName.ToString().ToLower().Contains(wildcard.ToLower()))
                                {
                                    string exception = null;
                                    foreach (string ex in exceptions)
                                    {
                                        if (displayName.ToLower().Contains(ex.ToLower()))
                                        {
                                            exception = ex;
                                            break; 
                                        }
                                    }

                                    if (string.IsNullOrEmpty(exception))
                                    {
                                        log4.Debug("Found Antivirus (wildcard): " + displayName);
                                        this.LastDetectedAVProduct = displayName;
                                        return true; 
                                    }
                                    else
                                    {
                                        log4.Debug(String.Format("Ignoring match {0} according to exception {1} ", displayName, exception));
                                    }
                                }
                            }                            
                        }
                    }
                }
            }
            // No subkey matched, so LastDetectedAVProduct is left unchanged.
            return false;
        }
    }
}
