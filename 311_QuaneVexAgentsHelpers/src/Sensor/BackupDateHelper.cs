/*
 * Bundles host checks used by sensors. BackupDate decides whether a last-backup timestamp is
 * recent enough, and ProductDetectionInfo probes the local machine for storage, virtualization,
 * update and management software. Many probes open a key under HKLM, switching to the WOW6432Node
 * path when OSTools.getArchitecture reports 64, treat the key's presence as installed, and close
 * keys in a finally block. Others query event-log sources, WMI, DNS or Active Directory. Probes
 * with a try block swallow every exception and answer false or an empty list; the two checks that
 * only query event-log sources have no catch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Parser;
using QuaneVex.Agents.Helpers.SNMPWrapper;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.Security.Principal;
using QuaneVex.Agents.Helpers.RestAPI.AzureAD;
using Microsoft.Win32;
using System.Diagnostics;
using QuaneVex.DataTypes;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Management;
using System.Security.Cryptography;
using System.Management.Automation;
using QuaneVex.Database;
using QuaneVex.Utilities;

#region Backup Date
namespace QuaneVex.Agents.Helpers.Sensor
{
    public class BackupDate
    {
        /// <summary>
        /// maxDaysWithoutABackup may be fractional: the elapsed-time test uses it as given, while
        /// the calendar-date test truncates it to whole days.
        /// </summary>
        public static bool backupValidForTimeSpan(DateTime lastBackup, double maxDaysWithoutABackup)
        {
            bool retVal = false;

            // as long as the default ist 1 day and the sensor runs nightly
            // a backup from today or yesterday is always valid (= must be green)

            DateTime dateMinDaysBack = DateTime.Now.AddDays(-(int)maxDaysWithoutABackup);
            // A backup counts as valid if the elapsed days, rounded to one decimal, are below the
            // limit, or if it falls on the calendar date exactly the truncated limit back. Example
            // with limit 1 at 02:00 on day D: a backup at 01:00 on D-1 is 1.04 days old, which
            // rounds to 1.0 and fails the first test, but it matches date D-1 and passes. A backup
            // at 23:00 on D-2 is 1.1 days old and on a different date, so it fails. An age of 0.96
            // also rounds to 1.0, so it only passes through the date test.
            if (Math.Round((DateTime.Now - lastBackup.ToLocalTime()).TotalDays, 1) < maxDaysWithoutABackup ||
               ((dateMinDaysBack.Day == lastBackup.Day) && (dateMinDaysBack.Month == lastBackup.Month) && (dateMinDaysBack.Year == lastBackup.Year)))
            {
                retVal = true;
            }

            return retVal;
        }
    }
}
#endregion



#region ProductDetection
namespace QuaneVex.Agents.Helpers.Sensor
{
    /// <summary>
    /// Has no access modifier, so it is internal to the assembly. All members are static and keep
    /// no state between calls.
    /// </summary>
    class ProductDetectionInfo
    {
        /// <summary>
        /// Returns the full path of arcconf.exe. If the file is in the Program Files subfolder,
        /// that path is used. Otherwise the TOP_PATH registry value is joined with the same file
        /// name, and that second path is not checked for existence. When neither applies, an empty
        /// string is returned, and isAdaptecInstalled's File.Exists treats an empty string as
        /// false.
        /// </summary>
        private static string determineAdaptecUtilityPath()
        {
            string retVal = string.Empty;

            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Adaptec Storage Manager");
            string name = "arcconf.exe";

            if (!File.Exists(Path.Combine(path, name)))
            {
                RegistryKey key = null;
                try
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Adaptec\\RAIDController\\AAC\\");
                    if (key != null)
                    {
                        // If TOP_PATH is absent, GetValue yields null and ToString throws; the
                        // catch then leaves the empty-string result.
                        retVal = Path.Combine(key.GetValue("TOP_PATH").ToString(), name);
                    }
                }
                catch (Exception ex)
                {

                }
                finally
                {
                    try
                    {
                        if (key != null)
                        {
                            key.Close();
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            else
            {
                return Path.Combine(path, name);
            }

            return retVal;
        }


        /// <summary>
        /// True only when the registry key exists; none of its values are read. Any registry error
        /// counts as not virtual.
        /// </summary>
        public static bool isVirtual()
        {
            bool retVal = false;
            RegistryKey key = null;
            try
            {
                string vEnvKey = @"SOFTWARE\Microsoft\Virtual Machine";

                key = Registry.LocalMachine.OpenSubKey(vEnvKey);
                if (key != null)
                {
                    retVal = true;
                }
                else
                {
                    retVal = false;
                }
            }
            catch (Exception)
            {
                retVal = false;
            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return retVal;
        }


        /// <summary>
        /// Compares the short DC name, with the domain suffix removed, to the local host name,
        /// case-insensitively. Returns false when the machine has no domain or the lookup fails.
        /// </summary>
        public static bool isDomainController()
        {
            bool retVal = false;


            try
            {
                string hostName = Dns.GetHostName();

                Domain domain = Domain.GetComputerDomain();
                var domainControllerList = new List<string>();
                foreach (DomainController domainController in domain.DomainControllers)
                {
                    // Example: dc1.corp.example in domain corp.example becomes dc1. The loop stops
                    // at the first controller whose short name matches.
                    string dcName = domainController.Name.Replace("." + domainController.Domain.Name, "");
                    if (string.Equals(dcName, hostName, StringComparison.OrdinalIgnoreCase))
                    {
                        retVal = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Lists the short names of the controllers of the computer's domain, using the same suffix
        /// removal as isDomainController. If an error occurs, including the machine not being in a
        /// domain, the list holds whatever was added before it.
        /// </summary>
        public static List<string> getDomainControllers()
        {
            List<string> retVal = new List<string>();
            try
            {
                string hostName = Dns.GetHostName();

                Domain domain = Domain.GetComputerDomain();
                var domainControllerList = new List<string>();
                foreach (DomainController domainController in domain.DomainControllers)
                {
                    retVal.Add(domainController.Name.Replace("." + domainController.Domain.Name, ""));
                }
            }
            catch (Exception)
            {
            }
            return retVal;
        }


        /// <summary>
        /// Searches the Active Directory configuration partition for msExchExchangeServer objects
        /// whose msExchServerSite equals this computer's site, and returns the first name value of
        /// each result. Any error yields the names collected so far, usually none.
        /// </summary>
        public static List<string> getExchangeServersInDomain()
        {
            List<string> retVal = new List<string>();

            SearchResultCollection results = null;
            DirectorySearcher exSearcher = null;
            try
            {
                // The distinguished name of the computer's own site becomes the filter value, so
                // only servers registered in that same site are returned.
                string ldapSite =
                  ActiveDirectorySite.GetComputerSite().GetDirectoryEntry().Properties["distinguishedName"].Value.
                    ToString();

                DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDse");
                // RootDSE's configurationNamingContext gives the configuration partition path,
                // which becomes the search root.
                string configPath =
                  rootDSE.Properties["configurationNamingContext"].Value?.ToString();

                exSearcher = new DirectorySearcher(
                  new DirectoryEntry("LDAP://" + configPath));

                string objectClassFilter = "objectClass=msExchExchangeServer";
                string serverSiteFilter = "msExchServerSite=" + ldapSite;
                exSearcher.Filter = string.Format("(&({0})({1}))", objectClassFilter, serverSiteFilter);

                exSearcher.PropertiesToLoad.Add("name");
                exSearcher.PropertiesToLoad.Add("msexchcurrentserverroles");
                exSearcher.PropertiesToLoad.Add("networkaddress");
                // A non-zero PageSize makes FindAll use a paged search, so result sets larger than
                // the server's per-query limit are still returned in full.
                exSearcher.PageSize = 1000;

                results = exSearcher.FindAll();

                foreach (SearchResult result in results)
                {
                    retVal.Add(result.Properties["name"][0].ToString());
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    results.Dispose();
                    exSearcher.Dispose();
                }
                catch (Exception ex)
                {
                }
            }
            return retVal;
        }

        /// <summary>
        /// Becomes true when any of three checks hits: a subkey name containing "MegaRAID" under
        /// the first vendor key, a subkey name containing "QWERTYUIOP" under the second, or the
        /// mere presence of the third key. A later check never resets a true from an earlier one.
        /// On 64-bit systems only the WOW6432Node paths are read.
        /// </summary>
        public static bool isMegaRaidInstalled()
        {
            bool retVal = false;

            RegistryKey key = null;
            RegistryKey currentMachine = null;
            try
            {
                currentMachine = Registry.LocalMachine;
                // A value of 64 from OSTools.getArchitecture selects the WOW6432Node branch; any
                // other value uses the plain Software path. The same switch repeats for each key
                // below.
                if (OSTools.getArchitecture() == 64)
                {

                    key = currentMachine.OpenSubKey("Software\\Wow6432Node\\LSICorp");
                }
                else
                {
                    key = currentMachine.OpenSubKey("Software\\LSICorp");
                }

                if (key != null)
                {
                    foreach (string entry in key.GetSubKeyNames())
                    {
                        // string.Contains is case-sensitive here, unlike the lower-cased matching
                        // used elsewhere.
                        if (entry.Contains("MegaRAID"))
                        {
                            retVal = true;
                        }
                    }
                }

                if (OSTools.getArchitecture() == 64)
                {
                    key = currentMachine.OpenSubKey("Software\\Wow6432Node\\LSI Logic Corporation");
                }
                else
                {
                    key = currentMachine.OpenSubKey("Software\\LSI Logic Corporation");
                }

                if (key != null)
                {
                    foreach (string entry in key.GetSubKeyNames())
                    {
                        if (entry.Contains("QWERTYUIOP"))
                        {
                            retVal = true;
                        }
                    }
                }

                if (OSTools.getArchitecture() == 64)
                {
                    key = currentMachine.OpenSubKey("Software\\Wow6432Node\\LSI\\LSA");
                }
                else
                {
                    key = currentMachine.OpenSubKey("Software\\LSI\\LSA");
                }

                if (key != null)
                {
                    retVal = true;
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                try
                {
                    if (currentMachine != null)
                    {
                        currentMachine.Close();
                    }
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return retVal;
        }

        /// <summary>
        /// Reports installed when a management-software key exists or when the exe path from
        /// determineAdaptecUtilityPath exists on disk. The second key name is tried only if the
        /// first is missing.
        /// </summary>
        public static bool isAdaptecInstalled()
        {
            bool retVal = false;

            RegistryKey key = null;
            RegistryKey adaptecNewerKey = null;
            try
            {
                key = Registry.LocalMachine;
                adaptecNewerKey = key.OpenSubKey("Software\\Adaptec\\Adaptec Storage Manager");
                if (adaptecNewerKey == null)
                {
                    adaptecNewerKey = key.OpenSubKey("Software\\Adaptec\\maxView Storage Manager");
                }

                // File.Exists returns false rather than throwing for an empty path, so a failed
                // path lookup simply leaves the decision to the key test.
                if (File.Exists(determineAdaptecUtilityPath()) || adaptecNewerKey != null)
                {
                    retVal = true;
                }

            }
            catch (Exception)
            {

            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                    if (adaptecNewerKey != null)
                    {
                        adaptecNewerKey.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return retVal;
        }

        /// <summary>
        /// True when the install key exists. The finally block still closes the key after the
        /// return value has been chosen, and an error opening the key ends at the last return
        /// false.
        /// </summary>
        public static bool hasVCenterInstalled()
        {
            RegistryKey key = null;
            try
            {
                string registryPath = "SOFTWARE\\VMware, Inc.\\VMware VirtualCenter\\Install";
                key = Registry.LocalMachine.OpenSubKey(registryPath);
                if (key != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return false;

        }

        /// <summary>
        /// Needs both the setup key and a value named ContentDir inside it; the key alone returns
        /// false.
        /// </summary>
        public static bool isWSUS()
        {
            RegistryKey key = null;
            try
            {
                string registryPath = "SOFTWARE\\Microsoft\\Update Services\\Server\\Setup";
                key = Registry.LocalMachine.OpenSubKey(registryPath);
                if (key != null)
                {
                    // List.Contains compares value names case-sensitively, so "ContentDir" must
                    // match exactly.
                    List<string> tmpList = new List<string>(key.GetValueNames());
                    if (tmpList.Contains("ContentDir"))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return false;

        }


        /// <summary>
        /// True when either of the two event-log sources is registered. EventLog.SourceExists
        /// searches all logs and can throw, for example when some logs cannot be read; with no
        /// catch here, that exception reaches the caller.
        /// </summary>
        public static bool isIntelRaidEventLogUsed()
        {
            if (!System.Diagnostics.EventLog.SourceExists("IAANTmon") && !System.Diagnostics.EventLog.SourceExists("IAStorDataMgrSvc"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true at once when either event-log source exists, the same test as
        /// isIntelRaidEventLogUsed; registry keys are read only when neither source exists. On
        /// 64-bit systems the WOW6432Node keys are read. Otherwise both the plain and the
        /// WOW6432Node keys are read, and any one present gives true. An exception, including one
        /// from SourceExists, ends in false.
        /// </summary>
        public static bool hasIntelRaidInstalled()
        {
            RegistryKey key = null;
            RegistryKey intelManagerKey = null;
            RegistryKey foundIntelKey = null;
            RegistryKey foundIntelKey2 = null;
            try
            {
                if (!System.Diagnostics.EventLog.SourceExists("IAANTmon") && !System.Diagnostics.EventLog.SourceExists("IAStorDataMgrSvc"))
                {

                    if (OSTools.getArchitecture() == 64)
                    {
                        key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Intel\\IRST");
                        intelManagerKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Intel\\Intel Matrix Storage Manager");

                        if (key != null || intelManagerKey != null)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Intel\\IRST");
                        intelManagerKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Intel\\Intel Matrix Storage Manager");

                        foundIntelKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Intel\\IRST");
                        foundIntelKey2 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Intel\\Intel Matrix Storage Manager");


                        if (key != null || intelManagerKey != null || foundIntelKey != null || foundIntelKey2 != null)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                // Reached only when at least one of the event-log sources exists.
                return true;
            }
            catch (Exception ex)
            {

            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                    if (intelManagerKey != null)
                    {
                        intelManagerKey.Close();
                    }
                    if (foundIntelKey != null)
                    {
                        foundIntelKey.Close();
                    }
                    if (foundIntelKey2 != null)
                    {
                        foundIntelKey2.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return false;

        }

        /// <summary>
        /// Reads Product Name from one fixed WOW6432Node key, whatever the architecture, with an
        /// empty string as the default when the value is absent. The result is true only when that
        /// text contains "RAID Web Console 2", compared case-sensitively.
        /// </summary>
        public static bool hasIntelRaidWebConsoleInstalled()
        {
            RegistryKey raidWebConsoleKey = null;
            bool isIntelConsoleRunning = false;
            try
            {
                raidWebConsoleKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\LSI Logic Corporation\\QWERTYUIOP");
                if (raidWebConsoleKey != null && raidWebConsoleKey.GetValue("Product Name", "").ToString().Contains("RAID Web Console 2"))
                {
                    isIntelConsoleRunning = true;
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                try
                {
                    if (raidWebConsoleKey != null)
                    {
                        raidWebConsoleKey.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return isIntelConsoleRunning;

        }

        /// <summary>
        /// Tests only the event-log source. As in isIntelRaidEventLogUsed, exceptions from
        /// SourceExists are not caught here.
        /// </summary>
        public static bool isIntelVROC()
        {
            return System.Diagnostics.EventLog.SourceExists(@"VROC_UI");
        }

        /// <summary>
        /// True when the plain or the WOW6432Node key exists, or when any of three event-log
        /// sources does. Because || stops at the first hit, the event-log queries run only when
        /// both keys are absent.
        /// </summary>
        public static bool hasThirdWareRaidInstalled()
        {
            RegistryKey key = null;
            RegistryKey key2 = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\3ware");
                key2 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\3ware");

                if (key != null || key2 != null ||
                     System.Diagnostics.EventLog.SourceExists("3DM2") || System.Diagnostics.EventLog.SourceExists("3wareDrv") || System.Diagnostics.EventLog.SourceExists("3wDrv"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                    if (key2 != null)
                    {
                        key2.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }
            return false;
        }

        public static bool isXenCenterInstalled()
        {
            RegistryKey key = null;
            RegistryKey key2 = null;
            try
            {
                // Both the machine-wide HKLM key and the HKCU key are checked. HKCU is the hive of
                // the account the process runs under, so a service account sees its own hive, not
                // an interactive user's.
                key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Citrix\\XenCenter");
                key2 = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Citrix\\XenCenter");

                if (key != null || key2 != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                    if (key2 != null)
                    {
                        key2.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }
            return false;
        }

        /// <summary>
        /// Key presence is the whole test, read from the WOW6432Node view on 64-bit systems.
        /// </summary>
        public static bool hasFujitsuServerViewSuiteInstalled()
        {
            RegistryKey key = null;
            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Fujitsu\\ServerView Suite");
                }
                else
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Fujitsu\\ServerView Suite");
                }

                if (key != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return false;
        }

        /// <summary>
        /// Returns false on client OS editions as reported by OSTools.isClient, without querying
        /// WMI. On servers it reads Manufacturer from the first Win32_BIOS instance and tests for
        /// "intel" case-insensitively.
        /// </summary>
        public static bool isIntelServer()
        {
            try
            {
                if (OSTools.isClient() == false)
                {
                    string manufacturer = string.Empty;

                    using (ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS"))
                    {
                        foreach (ManagementObject queryObj in moSearcher.Get())
                        {
                            // If there is no BIOS instance, manufacturer stays empty and the
                            // result is false. A null Manufacturer makes ToLower below throw, and
                            // the catch turns that into false.
                            manufacturer = (string)queryObj["Manufacturer"];
                            break;
                        }
                    }

                    if (manufacturer.ToLower().Contains("intel"))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {

            }

            return false;
        }


        /// <summary>
        /// Same key-presence pattern and 64-bit path switch as hasFujitsuServerViewSuiteInstalled,
        /// with a different subkey.
        /// </summary>
        public static bool hasFujitsuServerViewRaidInstalled()
        {
            RegistryKey key = null;
            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Fujitsu\\ServerView RAID");
                }
                else
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Fujitsu\\ServerView RAID");
                }

                if (key != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return false;
        }

        /// <summary>
        /// Key presence only, with the usual switch to the WOW6432Node path on 64-bit systems.
        /// </summary>
        public static bool hasHPInsightInstalled()
        {
            RegistryKey key = null;
            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Compaq Insight Agent");
                }
                else
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Compaq Insight Agent");
                }

                if (key != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return false;
        }


        /// <summary>
        /// Returns the subkey names under the revision-management key as tool names, in the order
        /// GetSubKeyNames returns them. The list is empty when the key is missing or reading fails.
        /// </summary>
        public static List<string> getHPToolInstalled()
        {
            List<string> retVal = new List<string>();

            RegistryKey key = null;
            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Hewlett-Packard\\Version Control\\HPRevisionManagement");
                }
                else
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Hewlett-Packard\\Version Control\\HPRevisionManagement");
                }



                if (key != null)
                {
                    foreach (string tool in key.GetSubKeyNames())
                    {
                        retVal.Add(tool);
                    }

                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return retVal;
        }

        /// <summary>
        /// Checks the WOW6432Node path first and the plain path second, whatever
        /// OSTools.getArchitecture reports; either key being present gives true.
        /// </summary>
        public static bool isPowerCLIInstalled()
        {
            bool retVal = false;

            string registryPath64Bit = "SOFTWARE\\Wow6432Node\\VMware, Inc.\\VMware vSphere PowerCLI";
            string registryPath32Bit = "SOFTWARE\\VMware, Inc.\\VMware vSphere PowerCLI";
            try
            {
                if (Registry.LocalMachine.OpenSubKey(registryPath64Bit) != null)
                {
                    retVal = true;
                }
                else if (Registry.LocalMachine.OpenSubKey(registryPath32Bit) != null)
                {
                    retVal = true;
                }
            }
            catch (Exception)
            {
            }
            return retVal;
        }

        /// <summary>
        /// True only when the key exists; every other path, including errors, reaches the final
        /// return false after the key is closed.
        /// </summary>
        public static bool isSuperMicroUsed()
        {
            RegistryKey key = null;
            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\SUPERMICRO\\SuperDoctor III");
                }
                else
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\SUPERMICRO\\SuperDoctor III");
                }

                if (key != null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return false;
        }
    }
}
#endregion
