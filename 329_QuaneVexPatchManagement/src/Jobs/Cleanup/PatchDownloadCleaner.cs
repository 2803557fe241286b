/*
 * Deletes per-patch download folders under the common application data folder once the patch they
 * hold can be confirmed installed, then prunes the matching entries from the JSON install log. Run
 * may first merge match rules from an overrides file, then reads the log and, for each entry with
 * a PatchId, inspects its Download_ folder: MSI files are read through the Windows Installer COM
 * object for product name and version, and other .exe installers are only counted. Confirmation
 * goes through FindRegistryKey, which walks the 64-bit and 32-bit Uninstall keys, matches names
 * and versions under the effective MatchRule, and then needs either an existing MSI LocalPackage
 * (queried through PowerShell) or an existing uninstall executable. The static settings and
 * MatchRules are shared by all calls. Log entries are removed only for folders actually deleted.
 */
using QuaneVex.Agent.Startup;
using QuaneVex.DataTypes.MessagingSchemes;
using QuaneVex.Utilities.ConnectionToServer;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaneVex.PatchManagement.Jobs.Cleanup
{
    public static class PatchDownloadCleaner
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PatchDownloadCleaner));
        /// <summary>
        /// JSON list of SoftwareInstallEntry records read by Run; it is rewritten in place when
        /// entries are removed.
        /// </summary>
        private static readonly string InstallJsonLogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3", "InstallSoftwareLog.json");
        /// <summary>
        /// Root under which each patch is expected in a subfolder named "Download_" plus the
        /// entry's PatchId.
        /// </summary>
        private static readonly string PatchDownloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3", "patchdownload");
        /// <summary>
        /// When this file exists it decides whether cleanup runs at all: empty or whitespace
        /// content skips cleanup, and content that does not parse into at least one rule also skips
        /// it.
        /// </summary>
        private static readonly string OverridesFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3", "patchDownloadCleanerOverrides");
        /// <summary>
        /// Selects how a registry DisplayName is compared to a software name in
        /// NameMatchesWithMode; each comparison ignores case.
        /// </summary>
        public enum NameMatchingMode
        {
            Substring,
            WordBoundary,
            Exact
        }
        /// <summary>
        /// Global default, used for any MatchRule field left null by an override.
        /// </summary>
        public static NameMatchingMode NameMatching { get; set; } = NameMatchingMode.Exact;
        /// <summary>
        /// Zero or less compares every version segment and needs equal segment counts; a positive N
        /// compares only the first N segments.
        /// </summary>
        public static int VersionSegmentsToMatch { get; set; } = 0;
        /// <summary>
        /// When true, both versions are cut down by GetNumericVersion before being split into
        /// segments.
        /// </summary>
        public static bool RemoveNonNumericFromVersion { get; set; } = true;
        /// <summary>
        /// Keyed by software name, ignoring case; overrides are merged into this static dictionary
        /// and stay in it for later runs in the same process.
        /// </summary>
        public static Dictionary<string, MatchRule> MatchRules { get; set; } = new Dictionary<string, MatchRule>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A folder with no MSI and no counted .exe is deleted only when this is true.
        /// </summary>
        public static bool DeleteEmptyFolders { get; set; } = false;
        /// <summary>
        /// Milliseconds to wait for each PowerShell LocalPackage query before the process is
        /// killed.
        /// </summary>
        public static int PowerShellTimeoutMs { get; set; } = 10000;

        /// <summary>
        /// Entry point of the cleanup; each patch folder is handled on its own, and only the final
        /// log rewrite depends on the results of all of them.
        /// </summary>
        public static void Run()
        {
            // Overrides are processed before the install log is read, so every later registry
            // lookup in this run sees the merged rules.
            if (File.Exists(OverridesFilePath))
            {
                string overrideFileContent = File.ReadAllText(OverridesFilePath).Trim();
                if (ShouldSkipCleanup(overrideFileContent))
                {
                    return;
                }
                
                // An overrides file that has content but yields no rules stops the run, so cleanup
                // never falls back to the defaults when overrides were intended.
                if (!LoadOverrideRules(overrideFileContent))
                {
                    return;
                }
            }

            log4.Info("Starting cleanup of PatchDownload folder");
            var successfullyCleaned = new List<SoftwareInstallEntry>();

            try
            {
                if (!File.Exists(InstallJsonLogFilePath))
                {
                    log4.Warn("Software install log not found: " + InstallJsonLogFilePath);
                    return;
                }

                // A missing, empty or null-deserializing log ends the run without touching any
                // folder.
                var entries = JsonConvert.DeserializeObject<List<SoftwareInstallEntry>>(File.ReadAllText(InstallJsonLogFilePath));
                if (entries == null || entries.Count == 0)
                {
                    log4.Info("No software install entries found in log.");
                    return;
                }

                foreach (var entry in entries)
                {
                    // Entries without a PatchId cannot be tied to a folder and also never reach
                    // the removal list, so they stay in the log.
                    if (string.IsNullOrWhiteSpace(entry.PatchId))
                    {
                        log4.Debug("Skipping entry without PatchId (Software: " + entry.SoftwareName + ", Version: " + entry.SoftwareVersion + ")");
                        continue;
                    }

                    // For example, PatchId "123" maps to patchdownload\Download_123; an entry
                    // whose folder is already gone is skipped and left in the log.
                    string patchFolder = Path.Combine(PatchDownloadPath, "Download_" + entry.PatchId);
                    if (!Directory.Exists(patchFolder))
                    {
                        log4.Debug("Patch folder does not exist: " + patchFolder);
                        continue;
                    }

                    // Scan folder for MSI installers
                    var msiInstallers = GetMsiInstallersInFolder(patchFolder);
                    // The count starts from MSIs whose ProductName could be read; MSI files that
                    // fail to read are not counted at all.
                    int totalInstallers = msiInstallers.Count;

                    // Also count non-MSI installer exes for reference
                    foreach (string exe in Directory.GetFiles(patchFolder, "*.exe", SearchOption.AllDirectories))
                    {
                        // Names are lowercased, so "Unins000.exe" and "UNINSTALL.EXE" are excluded
                        // while "setup.exe" adds one to the count.
                        string exeName = Path.GetFileName(exe).ToLower();
                        if (!exeName.Contains("uninstall") && !exeName.Contains("unins") && !exeName.StartsWith("au_"))
                        {
                            totalInstallers++;
                        }
                    }

                    // Worked cases for the checks below: two MSIs plus one setup.exe gives a total
                    // of 3 against 2 MSIs and is skipped; one setup.exe alone gives a total of 1
                    // and goes to the registry check; three MSIs alone pass to the all-MSI check.
                    log4.Debug(string.Format("Folder {0} contains {1} MSI file(s) and {2} EXE installer(s)",
                        patchFolder, msiInstallers.Count, totalInstallers - msiInstallers.Count));

                    // Safety: if multiple installers but not all verifiable (no MSI), skip for safety
                    if (totalInstallers > 1 && msiInstallers.Count != totalInstallers)
                    {
                        log4.Warn(string.Format(
                            "Folder contains {0} installers but only {1} are MSI (verifiable). Skipping cleanup for safety: {2}",
                            totalInstallers, msiInstallers.Count, patchFolder));
                        log4.Warn("Software from log: " + entry.SoftwareName + " " + entry.SoftwareVersion);
                        continue;
                    }

                    // Since the total always includes the MSI count, this branch is reached only
                    // when no installer of any kind was counted.
                    if (msiInstallers.Count == 0 && totalInstallers == 0)
                    {
                        // No installers at all — folder is empty/corrupted
                        if (DeleteEmptyFolders)
                        {
                            log4.Info("No installers found in " + patchFolder + ", deleting empty/corrupted folder");
                            if (DeleteFolder(patchFolder))
                            {
                                successfullyCleaned.Add(entry);
                            }
                        }
                        else
                        {
                            log4.Debug("No installers found in " + patchFolder + ", but DeleteEmptyFolders is disabled. Skipping.");
                        }
                    }
                    else if (msiInstallers.Count == 0)
                    {
                        // Non-MSI single installer — verify via registry uninstall entry
                        log4.Debug("Single non-MSI installer in " + patchFolder + ", trying to verify via registry: " + entry.SoftwareName + " " + entry.SoftwareVersion);
                        // With no MSI metadata available, the name and version recorded in the log
                        // are what the registry is matched against.
                        if (FindRegistryKey(entry.SoftwareName, entry.SoftwareVersion))
                        {
                            log4.Info("Patch for " + entry.SoftwareName + " " + entry.SoftwareVersion + " confirmed installed.");
                            if (DeleteFolder(patchFolder))
                            {
                                successfullyCleaned.Add(entry);
                            }
                        }
                        else
                        {
                            log4.Debug("No uninstall executable found for " + entry.SoftwareName + " " + entry.SoftwareVersion + ". Folder: " + patchFolder + " will not get deleted.");
                        }
                    }
                    else if (msiInstallers.Count == 1)
                    {
                        // Single MSI — verify it's installed
                        var msi = msiInstallers[0];
                        log4.Debug("Single MSI installer: " + msi.ProductName + " " + msi.ProductVersion);
                        // The MSI's own ProductName and ProductVersion are matched here, not the
                        // log entry's values.
                        if (FindRegistryKey(msi.ProductName, msi.ProductVersion))
                        {
                            log4.Info("MSI installer " + msi.ProductName + " " + msi.ProductVersion + " confirmed installed.");
                            if (DeleteFolder(patchFolder))
                            {
                                successfullyCleaned.Add(entry);
                            }
                        }
                        else
                        {
                            log4.Debug("MSI installer " + msi.ProductName + " " + msi.ProductVersion + " not yet installed. Folder: " + patchFolder + " will not get deleted.");
                        }
                    }
                    else
                    {
                        // Multiple MSIs — verify ALL are installed
                        log4.Info(string.Format("Found {0} MSI installers in {1}, verifying all are installed", msiInstallers.Count, patchFolder));
                        // The loop stops at the first MSI not found, so the folder is kept
                        // whenever any one product is missing.
                        bool allInstalled = true;
                        int verifiedCount = 0;

                        foreach (var msi in msiInstallers)
                        {
                            if (FindRegistryKey(msi.ProductName, msi.ProductVersion))
                            {
                                verifiedCount++;
                                log4.Debug("MSI installed: " + msi.ProductName + " " + msi.ProductVersion);
                            }
                            else
                            {
                                log4.Info("MSI not installed: " + msi.ProductName + " " + msi.ProductVersion + ", folder will not get deleted.");
                                allInstalled = false;
                                break;
                            }
                        }

                        if (allInstalled)
                        {
                            // Reached only when no MSI failed, so verifiedCount equals the number
                            // of MSIs in the folder.
                            log4.Info(string.Format("All {0} MSI installer confirmed installed.", verifiedCount));
                            if (DeleteFolder(patchFolder))
                            {
                                successfullyCleaned.Add(entry);
                            }
                        }
                    }
                }

                if (successfullyCleaned.Count > 0)
                {
                    // The log is rewritten only when at least one folder was deleted in this run.
                    RemoveCleanedEntriesFromLog(entries, successfullyCleaned);
                }
            }
            catch (Exception ex)
            {
                // An exception here ends the whole run, so later entries are not processed and the
                // log is not rewritten for folders already deleted.
                log4.Error(string.Format("Cleanup of the patchdownload directory failed: {0}", ex));
            }
        }

        /// <summary>
        /// The caller passes already trimmed content, so whitespace-only files count as empty and
        /// skip cleanup.
        /// </summary>
        private static bool ShouldSkipCleanup(string overrideFileContent)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(overrideFileContent))
                {
                    log4.Info("Empty overrides file detected at " + OverridesFilePath + ". Skipping PatchDownload cleanup entirely.");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                log4.Error(string.Format("Error while trying to read PatchDownloadCleaner's existing override file: {0}. Skipping PatchDownload cleanup entirely.", ex));
                return true;
            }
        }

        /// <summary>
        /// Returns false to stop Run; true means at least one rule was merged into MatchRules.
        /// </summary>
        private static bool LoadOverrideRules(string overrideFileContent)
        {
            try
            {
                // Expects a JSON object whose property names are software names and whose values
                // hold the optional NameMatching, VersionSegmentsToMatch and
                // RemoveNonNumericFromVersion fields.
                var overrides = JsonConvert.DeserializeObject<Dictionary<string, MatchRule>>(overrideFileContent);

                if (overrides == null || overrides.Count == 0)
                {
                    log4.Warn("PatchDownloadCleaner overrides file at " + OverridesFilePath + " contains content but no valid match rules were parsed. Skipping cleanup as a safety measure.");
                    return false;
                }
                else
                {
                    // Merge or overwrite match rules from override file
                    foreach (var rule in overrides)
                    {
                        // A key already present is replaced, and because MatchRules ignores case,
                        // "App" and "app" count as the same key.
                        MatchRules[rule.Key] = rule.Value;
                        log4.Debug("PatchDownloadCleaner overrides file added match rule for '" + rule.Key + "'.");
                    }
                    log4.Info(string.Format("PatchDownloadCleaner overrides file at {0} loaded {1} match rule override(s).", OverridesFilePath, overrides.Count));
                    return true;
                }
            }
            catch (Exception ex)
            {
                log4.Error(string.Format("Error while trying to parse PatchDownloadCleaner's existing override file: {0}. Skipping PatchDownload cleanup entirely.", ex));
                return false;
            }
        }

        /// <summary>
        /// Deletes recursively; returning false on failure keeps the entry out of the cleaned list,
        /// so it stays in the log and is tried again on a later run.
        /// </summary>
        private static bool DeleteFolder(string patchFolder)
        {
            log4.Info("Deleting folder: " + patchFolder);
            try
            {
                Directory.Delete(patchFolder, true);
                return true;
            }
            catch (Exception ex)
            {
                log4.Error("Failed to delete folder " + patchFolder + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Searches all subfolders; only MSIs with a readable ProductName are returned, and an
        /// error while scanning returns whatever was collected before it.
        /// </summary>
        private static List<MsiInstallerInfo> GetMsiInstallersInFolder(string patchFolder)
        {
            var msiList = new List<MsiInstallerInfo>();
            try
            {
                foreach (string msiPath in Directory.GetFiles(patchFolder, "*.msi", SearchOption.AllDirectories))
                {
                    var info = GetMsiInfo(msiPath);
                    if (info != null && !string.IsNullOrWhiteSpace(info.ProductName))
                    {
                        msiList.Add(info);
                        log4.Debug("  Detected MSI: " + info.ProductName + " " + info.ProductVersion + " (" + Path.GetFileName(msiPath) + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Error scanning folder for MSI installers: " + ex.Message);
            }
            return msiList;
        }

        /// <summary>
        /// Uses late-bound COM through reflection, so no interop assembly is needed; returns null
        /// when the installer object is unavailable, the file cannot be opened, or the ProductName
        /// is empty.
        /// </summary>
        private static MsiInstallerInfo GetMsiInfo(string msiPath)
        {
            object installerObj = null;
            object database = null;

            try
            {
                Type installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                if (installerType == null)
                {
                    log4.Debug("Windows Installer COM not available");
                    return null;
                }

                installerObj = Activator.CreateInstance(installerType);
                // Open mode 0 opens the database read-only, so the package file is not changed.
                database = installerType.InvokeMember("OpenDatabase", BindingFlags.InvokeMethod, null, installerObj, new object[] { msiPath, 0 });

                string productName = GetMsiProperty(database, "ProductName");
                string productVersion = GetMsiProperty(database, "ProductVersion");

                if (string.IsNullOrWhiteSpace(productName))
                {
                    log4.Debug("Could not read ProductName from " + Path.GetFileName(msiPath));
                    return null;
                }

                // A missing ProductVersion becomes an empty string, which only matches an empty
                // registry version when all segments are compared.
                return new MsiInstallerInfo
                {
                    ProductName = productName.Trim(),
                    ProductVersion = (productVersion ?? string.Empty).Trim(),
                    FilePath = msiPath
                };
            }
            catch (Exception ex)
            {
                log4.Debug("Could not read MSI info from " + Path.GetFileName(msiPath) + ": " + ex.Message);
                return null;
            }
            finally
            {
                // A fresh installer object is created for each file, so both COM objects are
                // released here whether reading succeeded or failed.
                if (database != null)
                {
                    try { Marshal.ReleaseComObject(database); } catch { }
                }
                if (installerObj != null)
                {
                    try { Marshal.ReleaseComObject(installerObj); } catch { }
                }
            }
        }

        /// <summary>
        /// Runs a query against the MSI Property table and returns field 1 of the first row; a
        /// missing property or any error yields an empty string.
        /// </summary>
        private static string GetMsiProperty(object database, string propertyName)
        {
            object view = null;
            object record = null;

            try
            {
                view = database.GetType().InvokeMember("OpenView", BindingFlags.InvokeMethod, null, database, new object[] { "SELECT `Value` FROM `Property` WHERE `Property`='" + propertyName + "'" });
                Type viewType = view.GetType();
                viewType.InvokeMember("Execute", BindingFlags.InvokeMethod, null, view, null);

                // Fetch returns null when no row matches, which covers packages that do not define
                // the property.
                record = viewType.InvokeMember("Fetch", BindingFlags.InvokeMethod, null, view, null);
                if (record == null)
                    return string.Empty;

                object value = record.GetType().InvokeMember("StringData", BindingFlags.GetProperty, null, record, new object[] { 1 });
                return value?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                // The record and view are released even on failure so the database can be released
                // afterwards by the caller.
                if (record != null)
                {
                    try { Marshal.ReleaseComObject(record); } catch { }
                }
                if (view != null)
                {
                    try { Marshal.ReleaseComObject(view); } catch { }
                }
            }
        }

        /// <summary>
        /// Matches by PatchId, so every log entry sharing a cleaned PatchId is removed, including a
        /// second entry whose folder was already gone when it was reached.
        /// </summary>
        private static void RemoveCleanedEntriesFromLog(List<SoftwareInstallEntry> entries, List<SoftwareInstallEntry> successfullyCleaned)
        {
            var toRemove = new List<SoftwareInstallEntry>();
            foreach (var cleaned in successfullyCleaned)
            {
                foreach (var entry in entries)
                {
                    if (entry.PatchId == cleaned.PatchId)
                    {
                        toRemove.Add(entry);
                    }
                }
            }

            foreach (var entry in toRemove)
            {
                entries.Remove(entry);
            }

            // The remaining entries replace the whole file, written as indented JSON.
            string jsonToWrite = JsonConvert.SerializeObject(entries, Formatting.Indented);
            File.WriteAllText(InstallJsonLogFilePath, jsonToWrite);
            log4.Info(string.Format("Removed {0} entries from install log after cleanup.", toRemove.Count));
        }

        /// <summary>
        /// Checks the Windows registry uninstall entries for a match against the given software name and version.
        /// </summary>
        private static bool FindRegistryKey(string softwareName, string softwareVersion)
        {
            try
            {
                // The rule is resolved once per lookup, so overrides apply to every registry entry
                // compared for this name.
                var rule = GetEffectiveMatchRule(softwareName);

                // Both 64-bit and 32-bit registry views
                var registryViews = new List<RegistryView>
                {
                    RegistryView.Registry64,
                    RegistryView.Registry32
                };

                // Both views are searched because 64-bit and 32-bit programs register their
                // uninstall entries in separate registry views.
                foreach (var view in registryViews)
                {
                    using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                    using (var subKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        // A view without the Uninstall key is skipped rather than ending the
                        // search.
                        if (subKey == null)
                            continue;

                        foreach (var productCode in subKey.GetSubKeyNames())
                        {
                            using (var productKey = subKey.OpenSubKey(productCode))
                            {
                                // Subkeys without a DisplayName cannot be matched by name and are
                                // ignored.
                                string displayName = productKey?.GetValue("DisplayName") as string ?? string.Empty;
                                if (string.IsNullOrWhiteSpace(displayName))
                                    continue;

                                string displayVersion = productKey?.GetValue("DisplayVersion") as string ?? string.Empty;
                                string uninstallString = productKey?.GetValue("UninstallString") as string ?? string.Empty;

                                bool nameMatches = NameMatchesWithMode(displayName, softwareName, rule.NameMatching.Value);
                                bool versionMatches = VersionsMatch(displayVersion, softwareVersion, rule);

                                if (nameMatches && versionMatches)
                                {
                                    log4.Debug(string.Format(
                                        "Found matching registry key for '{0} - {1}': {2} - {3} (name mode: {4}, version segments: {5})",
                                        softwareName, softwareVersion, displayName, displayVersion,
                                        rule.NameMatching.Value, rule.VersionSegmentsToMatch.Value
                                    ));

                                    // A name and version match alone is not enough; if the
                                    // installed check fails, scanning continues with the remaining
                                    // subkeys and views.
                                    if (CheckIfEntryIsInstalled(uninstallString, productCode, softwareName, softwareVersion))
                                    {
                                        return true;
                                    }
                                }
                                else if (nameMatches)
                                {
                                    log4.Debug("Found matching registry key for " + softwareName + ": " + displayName + ", but version isn't matching: " + softwareVersion + " - " + displayVersion);
                                }
                                else if (versionMatches)
                                {
                                    log4.Debug("Found matching registry key for " + softwareVersion + ": " + displayVersion + ", but name isn't matching: " + softwareName + " - " + displayName);
                                }
                            }
                        }
                    }
                }
                // Reached when no subkey in either view matched and passed the installed check.
                return false;
            }
            catch (Exception ex)
            {
                log4.Error("Error while checking registry for installed software or uninstall string", ex);
                return false;
            }
        }

        /// <summary>
        /// Checks whether there is a registry entry for the given software by trying various methods to get an uninstall path.
        /// These methods include getting a MSI package path, or falling back to the uninstall string's executable path.
        /// This function rates the dismissing of an entry as a false positive as more important than falsely receiving a positive result.
        /// </summary>
        private static bool CheckIfEntryIsInstalled(string uninstallString, string subkeyName, string softwareName, string softwareVersion)
        {
            // The subkey name is passed as the product code, so the LocalPackage query only
            // applies to subkeys named by a GUID.
            string msiFilePath = string.Empty;

            if (!string.IsNullOrWhiteSpace(uninstallString))
            {
                // Check if the uninstall string references an MSI package
                if (!string.IsNullOrWhiteSpace(msiFilePath = GetMsiLocalPackageUniversal(subkeyName)))
                {
                    try
                    {
                        // Throw an exception if the MSI path is relative
                        if (!Path.IsPathRooted(msiFilePath))
                        {
                            throw new Exception("MSI LocalPackage path is not rooted.");
                        }

                        if (File.Exists(msiFilePath))
                        {
                            log4.Debug("Using MSI LocalPackage as uninstall path for " + softwareName + " - " + softwareVersion + ": " + msiFilePath);
                            return true;
                        }
                        else
                        {
                            log4.Debug("MSI LocalPackage " + softwareName + " - " + softwareVersion + " has resolvable path to " + msiFilePath + ", but the file does not exist! Falling back to uninstall path check.");
                        }
                    }
                    catch (Exception msiEx)
                    {
                        log4.Debug("MSI LocalPackage check failed for " + softwareName + " - " + softwareVersion + ": " + msiEx.Message);
                    }
                }
            }

            // If no valid LocalPackage found, fall back to the uninstall string executable path
            var uninstallPath = ExtractInstallerPath(uninstallString);
            // ExtractInstallerPath returns empty for MsiExec commands, so an MSI product without
            // an existing LocalPackage ends up here as not installed.
            if (!string.IsNullOrWhiteSpace(uninstallPath) && File.Exists(uninstallPath))
            {
                log4.Debug("Confirmed uninstall executable exists for " + softwareName + " - " + softwareVersion + ": " + uninstallPath);
                return true;
            }
            else
            {
                log4.Debug("Uninstall path missing or file not found for " + softwareName + " - " + softwareVersion);
                return false;
            }
        }

        /// <summary>
        /// Checks whether there is an override rule for the given software name and returns a matching rule accordingly.
        /// </summary>
        private static MatchRule GetEffectiveMatchRule(string softwareName)
        {
            // The first key equal to the name, ignoring case, wins; for example an override of
            // only VersionSegmentsToMatch 2 for "App" gives Exact naming, 2 segments and numeric
            // stripping from the defaults.
            if (MatchRules != null && MatchRules.Count > 0)
            {
                foreach (var rule in MatchRules)
                {
                    if (!string.IsNullOrWhiteSpace(rule.Key) &&
                        softwareName.Equals(rule.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        log4.Debug("Applying match rule for '" + softwareName + "' due to rule term '" + rule.Key + "'");
                        return new MatchRule
                        {
                            NameMatching = rule.Value.NameMatching ?? NameMatching,
                            VersionSegmentsToMatch = rule.Value.VersionSegmentsToMatch ?? VersionSegmentsToMatch,
                            RemoveNonNumericFromVersion = rule.Value.RemoveNonNumericFromVersion ?? RemoveNonNumericFromVersion
                        };
                    }
                }
            }
            // Without a matching override, a rule built from the current global settings is
            // returned, so every field is non-null for the callers that read Value.
            return new MatchRule
            {
                NameMatching = NameMatching,
                VersionSegmentsToMatch = VersionSegmentsToMatch,
                RemoveNonNumericFromVersion = RemoveNonNumericFromVersion
            };
        }

        /// <summary>
        /// Checks if the display name matches the software name using the specified matching mode.
        /// </summary>
        private static bool NameMatchesWithMode(string displayName, string softwareName, NameMatchingMode mode)
        {
            // Empty names never match, whatever the mode.
            if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(softwareName))
                return false;

            switch (mode)
            {
                case NameMatchingMode.Exact:
                    return displayName.Equals(softwareName, StringComparison.OrdinalIgnoreCase);

                case NameMatchingMode.WordBoundary:
                    return IsWordBoundaryMatch(displayName, softwareName);

                // Any value not handled above falls back to substring matching; for example
                // "Tools" matches "Office Tools Pack".
                case NameMatchingMode.Substring:
                default:
                    return displayName.IndexOf(softwareName, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Checks if the search term appears in displayName as a standalone word (case-insensitive).
        /// A word boundary is defined as: start of string, or a preceding non-letter character.
        /// </summary>
        private static bool IsWordBoundaryMatch(string displayName, string searchTerm)
        {
            // Each occurrence is tested and the search resumes one character later, so overlapping
            // occurrences are also tried.
            int startIndex = 0;
            int pos = displayName.IndexOf(searchTerm, startIndex, StringComparison.OrdinalIgnoreCase);
            while (pos >= 0)
            {
                // Only letters break a boundary, so digits and punctuation count as separators:
                // "Java" matches "Java8 Update" and "Java 8", but not "JavaScript".
                bool atStart = pos == 0 || !char.IsLetter(displayName[pos - 1]);
                int endPos = pos + searchTerm.Length;
                bool atEnd = endPos >= displayName.Length || !char.IsLetter(displayName[endPos]);

                if (atStart && atEnd)
                {
                    return true;
                }

                startIndex = pos + 1;
                if (startIndex >= displayName.Length)
                    break;

                pos = displayName.IndexOf(searchTerm, startIndex, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Universal MSI LocalPackage query:
        /// - Queries the LocalPackage via the default PowerShell
        /// - If a 32-bit PowerShell exists (64-bit Windows), tries it as well when nothing was found
        /// </summary>
        private static string GetMsiLocalPackageUniversal(string productCode)
        {
            // The default PowerShell is found through PATH; its result is used if it returns
            // anything.
            string msiPath = GetMsiLocalPackageViaPowerShell(productCode, use32Bit: false);
            if (!string.IsNullOrWhiteSpace(msiPath))
                return msiPath;

            // If not found, try 32-bit PowerShell (if running in context where it's not found by default)
            bool is64BitWindows = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), @"WindowsPowerShell\v1.0\powershell.exe"));
            if (is64BitWindows)
            {
                msiPath = GetMsiLocalPackageViaPowerShell(productCode, use32Bit: true);
                if (!string.IsNullOrWhiteSpace(msiPath))
                    return msiPath;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets numeric segments from a version string, ignoring non-numeric prefixes/suffixes.
        /// Example: "v1.2.3" -> "1.2.3", "ver 2.5" -> "2.5", "r11.b1.2.5" -> "11.1.2.5"
        /// </summary>
        private static string GetNumericVersion(string version)
        {
            var segments = new StringBuilder();
            foreach (char c in version)
            {
                if (char.IsDigit(c) || c == '.')
                {
                    segments.Append(c);
                }
                else if (segments.Length > 0 && segments[segments.Length - 1] != '.')
                {
                    // Non-numeric character after digits - this is likely the end of the version
                    break;
                }
            }
            // Trailing dots are trimmed, so "2.0." gives "2.0"; a version with no digits gives an
            // empty string.
            return segments.ToString().TrimEnd('.');
        }

        /// <summary>
        /// Compares selected version segments between two version strings.
        /// If match is 0 or less, all segments must be equal.
        /// If match is positive, only the first N segments are compared.
        /// </summary>
        private static bool VersionsMatch(string displayVersion, string softwareVersion, MatchRule rule)
        {
            // Registry values arrive as empty strings when missing, and empty versions give no
            // segments.
            string displayVersionInput = rule.RemoveNonNumericFromVersion.Value
                ? GetNumericVersion(displayVersion)
                : displayVersion;

            string softwareVersionInput = rule.RemoveNonNumericFromVersion.Value
                ? GetNumericVersion(softwareVersion)
                : softwareVersion;

            // Empty segments are dropped, so "1..2" splits into "1" and "2"; segments are compared
            // as text, so "01" and "1" differ.
            var segsA = new System.Collections.Generic.List<string>(displayVersionInput.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries));
            var segsB = new System.Collections.Generic.List<string>(softwareVersionInput.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries));

            int maxPositions;
            if (rule.VersionSegmentsToMatch.Value > 0)
            {
                // If match count is specified, check if both have at least that many segments and those match
                if (segsA.Count < rule.VersionSegmentsToMatch.Value || segsB.Count < rule.VersionSegmentsToMatch.Value)
                {
                    return false;
                }
                maxPositions = rule.VersionSegmentsToMatch.Value;
            }
            else
            {
                // If match count is 0, compare all segments and exigent versions must have the same number of segments to be a match
                if (segsA.Count != segsB.Count)
                {
                    return false;
                }
                maxPositions = segsA.Count;
            }

            for (int i = 0; i < maxPositions; i++)
            {
                if (!segsA[i].Equals(segsB[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Extracts only the first executable path from the UninstallString,
        /// handling quoted paths and arguments. Returns empty string for MSI-based uninstalls.
        /// </summary>
        private static string ExtractInstallerPath(string uninstallString)
        {
            // Commands starting with MsiExec have no executable of their own to check, so they
            // rely on the LocalPackage query.
            if (uninstallString.StartsWith("MsiExec", StringComparison.OrdinalIgnoreCase))
            {
                // Must be handled via explicit LocalPackage query
                return string.Empty;
            }

            // Handle quoted path
            if (uninstallString.StartsWith("\""))
            {
                int endQuote = uninstallString.IndexOf('"', 1);
                if (endQuote > 1)
                {
                    return uninstallString.Substring(1, endQuote - 1);
                }
            }

            // Fallback: take first whitespace-delimited token
            int firstSpace = uninstallString.IndexOf(' ');
            if (firstSpace > 0)
            {
                return uninstallString.Substring(0, firstSpace);
            }

            // No spaces - likely just the path or unknown
            return uninstallString;
        }

        private static string GetMsiLocalPackageViaPowerShell(string productCode, bool use32Bit)
        {
            // Only well-formed product codes are passed into the script
            Guid parsedProductCode;
            // Guid.TryParse accepts the braced GUID form used by MSI uninstall subkeys; other
            // subkey names return empty without starting a process.
            if (!Guid.TryParse(productCode, out parsedProductCode))
            {
                return string.Empty;
            }

            // The script asks the Windows Installer COM object for the product's cached
            // LocalPackage path and writes it to standard output.
            string script = @"
                $installer = New-Object -ComObject WindowsInstaller.Installer
                $msi = $installer.ProductInfo('" + productCode + @"', 'LocalPackage')
                Write-Output $msi
            ";

            // The 32-bit executable is given by full path, while the default one is resolved
            // through PATH.
            string powerShellPath = use32Bit
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), @"WindowsPowerShell\v1.0\powershell.exe")
                : "powershell.exe";

            var psi = new ProcessStartInfo
            {
                FileName = powerShellPath,
                Arguments = "-NoProfile -Command \"" + script + "\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process process = null;

            try
            {
                process = Process.Start(psi);
                if (process == null)
                {
                    log4.Debug("Failed to start PowerShell process for MSI LocalPackage query (use32Bit=" + use32Bit + ")");
                    return string.Empty;
                }

                string stdOut = string.Empty;
                string stdErr = string.Empty;

                // Both streams are read to the end before the wait, and the wait is bounded by
                // PowerShellTimeoutMs; when it expires the process is killed and empty is
                // returned.
                stdOut = process.StandardOutput.ReadToEnd();
                stdErr = process.StandardError.ReadToEnd();

                if (!process.WaitForExit(PowerShellTimeoutMs))
                {
                    log4.Warn("PowerShell process timed out after " + PowerShellTimeoutMs + "ms while querying LocalPackage for " + productCode);
                    try { process.Kill(); } catch (Exception killEx) { log4.Debug("Failed to kill timed-out PowerShell process: " + killEx.Message); }
                    return string.Empty;
                }

                if (!string.IsNullOrWhiteSpace(stdErr))
                {
                    log4.Debug("PowerShell stderr for LocalPackage query (" + productCode + "): " + stdErr.Trim());
                }

                // A non-zero exit code is treated as no result, even when some output was written.
                if (process.ExitCode != 0)
                {
                    log4.Debug("PowerShell exited with code " + process.ExitCode + " for LocalPackage query (" + productCode + ")");
                    return string.Empty;
                }

                // Trimmed output is the package path, or empty when the product has no
                // LocalPackage.
                return stdOut.Trim();
            }
            catch (Exception ex)
            {
                log4.Debug("Exception running PowerShell for LocalPackage query (" + productCode + "): " + ex.Message);
                return string.Empty;
            }
            finally
            {
                if (process != null)
                {
                    // The process handle is disposed on every path, including timeouts and
                    // exceptions.
                    process.Dispose();
                }
            }
        }
    }
}
