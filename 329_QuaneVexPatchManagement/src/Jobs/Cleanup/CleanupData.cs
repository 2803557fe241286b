/*
 * Data-only classes with public get/set properties and no behaviour: an update entry groups
 * identity, software name and version, install and uninstall commands with lists of download files
 * and key/value variables, a match rule holds three optional settings, and installer info records
 * a product name, version and file path.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace QuaneVex.PatchManagement.Jobs.Cleanup
{
    public class CustomVariable
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class InstallFile
    {
        public string RelativeTargetName { get; set; }
        public string DownloadUrl { get; set; }
        public string Checksum { get; set; }
    }

    /// <summary>
    /// All three settings are nullable, so a rule can leave any of them unset and a missing value
    /// stays null rather than taking a default.
    /// </summary>
    public class MatchRule
    {
        public PatchDownloadCleaner.NameMatchingMode? NameMatching { get; set; }
        public int? VersionSegmentsToMatch { get; set; }
        public bool? RemoveNonNumericFromVersion { get; set; }
    }

    public class InstallMswUpdate
    {
        public string Identity { get; set; }
        public string TargetSoftwareIdentity { get; set; }
        public string SoftwareName { get; set; }
        public string SoftwareVersion { get; set; }
        public string Description { get; set; }
        public List<InstallFile> Files { get; set; }
        public List<CustomVariable> CustomVariables { get; set; }
        public string InstallationCommand { get; set; }
        public string UninstallationCommand { get; set; }

    }
    public class MsiInstallerInfo
    {
        public string ProductName { get; set; } = string.Empty;
        public string ProductVersion { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
    }
}
