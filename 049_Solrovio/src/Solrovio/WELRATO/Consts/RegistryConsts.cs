/*
 * Holds registry key paths, value names and values as strings. One set covers Windows Error
 * Reporting local crash-dump settings, and the other names values under the Windows Update policy
 * key.
 */
using System.IO;

namespace Solrovio.WELRATO.Consts
{
    internal static class RegistryConsts
    {
        internal static class DumpSettings
        {
            /// <summary>
            /// Windows Error Reporting local dump settings; the per-executable subkey applies them
            /// only to welraTo.exe.
            /// </summary>
            internal static readonly string RootKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";

            internal static readonly string WelratoKeyName = "welraTo.exe";
            /// <summary>
            /// Path.Combine joins with the platform separator, which on Windows gives the
            /// LocalDumps key, a backslash and then welraTo.exe.
            /// </summary>
            internal static readonly string WelratoKey = Path.Combine(RootKey, WelratoKeyName);
            internal static readonly string DumpTypeKeyItemName = @"DumpType";
            internal static readonly string DumpCountKeyItemName = @"DumpCount";
            internal static readonly string DumpFolderKeyItemName = @"DumpFolder";

            /// <summary>
            /// These values are stored as text, not numbers, and DumpFolder keeps the
            /// %LocalAppData% variable unexpanded in the string.
            /// </summary>
            internal static readonly string DumpTypeKeyItemValue = "2";
            internal static readonly string DumpCountKeyItemValue = "5";
            internal static readonly string DumpFolderKeyItemValue = @"%LocalAppData%\eyecontact\Dumps";
        }

        internal static class TargetReleaseVersionSettings
        {
            internal static readonly string RootKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";

            internal static readonly string ProductVersionKeyItemName = "ProductVersion";

            /// <summary>
            /// Each of these names is a value under RootKey, not a subkey.
            /// </summary>
            internal static readonly string TargetReleaseVersionStateKeyItemName = "TargetReleaseVersion";
            internal static readonly string TargetReleaseVersionInfoKeyItemName = "TargetReleaseVersionInfo";
            internal static readonly string DeferFeatureUpdatesStateKeyItemName = "DeferFeatureUpdates";
            internal static readonly string DeferFeatureUpdatesPeriodInDaysKeyItemName = "DeferFeatureUpdatesPeriodInDays";
        }
    }
}
