using System;
using System.Text.RegularExpressions;
using QuaneVex.Extension.Handler.Avira.WMI;

namespace QuaneVex.Extension.Intern.Avira
{
    /// <summary>
    /// The Avira installation as its WMI licence data shows it.
    /// </summary>
    static class AviraUtils
    {
        internal static bool IsInstalled()
        {
            return License_Info.GetLicenseInfo() != null;
        }

        /// <summary>
        /// True when the licence owner matches the pattern (ignoring case); throws when Avira is not
        /// installed.
        /// </summary>
        internal static bool CheckLicenseOwner(string pattern)
        {
            License_Info info = License_Info.GetLicenseInfo();
            if (info == null)
            {
                throw new InvalidOperationException("Avira is not installed (no license info in WMI).");
            }
            return info.License_Owner != null && Regex.IsMatch(info.License_Owner, pattern, RegexOptions.IgnoreCase);
        }
    }
}
