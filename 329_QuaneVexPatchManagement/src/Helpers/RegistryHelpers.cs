using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using QuaneVex.PatchManagement.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVex.PatchManagement.Helpers
{
    /// <summary>
    /// Applies a job's registry requirements for the time it runs: the values are saved, changed,
    /// and after the job (Job.execute) put back as they were (a value that did not exist is removed
    /// again). Only the Windows Update and power settings a patch run depends on may be changed; an
    /// option outside them makes the save fail, so nothing is changed.
    /// </summary>
    public static class RegistryHelpers
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(RegistryHelpers));
        private static readonly object sync = new object();

        /// <summary>
        /// The keys ScanJob logs as the machine's Windows Update settings, with the value names a job
        /// may set there (049's RegistryConsts, the AU options, fast startup which skips shutdown
        /// scripts).
        /// </summary>
        public static readonly List<RegistryTarget> AllowedTargets = new List<RegistryTarget>
        {
            new RegistryTarget(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ProductVersion", "TargetReleaseVersion", "TargetReleaseVersionInfo", "DeferFeatureUpdates", "DeferFeatureUpdatesPeriodInDays" }),
            new RegistryTarget(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "NoAutoUpdate", "AUOptions", "NoAutoRebootWithLoggedOnUsers" }),
            new RegistryTarget(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings",
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ActiveHoursStart", "ActiveHoursEnd" }),
            new RegistryTarget(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Power",
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "HiberbootEnabled" }),
        };

        private class SavedValue
        {
            public RegistryHive Hive;
            public string SubKey;
            public string Name;
            public bool Existed;
            public object Value;
            public RegistryValueKind Kind;
        }

        private static readonly List<SavedValue> saved = new List<SavedValue>();

        /// <summary>
        /// REG_SZ, REG_DWORD ... or the RegistryValueKind names (String, DWord ...), any case;
        /// anything else is Unknown, where the kind follows the JSON value.
        /// </summary>
        public static RegistryValueKind ParseRegistryValueType(string valueKind)
        {
            switch ((valueKind ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "REG_SZ": case "STRING": return RegistryValueKind.String;
                case "REG_EXPAND_SZ": case "EXPANDSTRING": return RegistryValueKind.ExpandString;
                case "REG_MULTI_SZ": case "MULTISTRING": return RegistryValueKind.MultiString;
                case "REG_DWORD": case "DWORD": return RegistryValueKind.DWord;
                case "REG_QWORD": case "QWORD": return RegistryValueKind.QWord;
                case "REG_BINARY": case "BINARY": return RegistryValueKind.Binary;
                default: return RegistryValueKind.Unknown;
            }
        }

        /// <summary>
        /// Keeps the current state of every value the options name (the first saved state of a value
        /// wins, so a restore always goes back to the state before the first job changed it).
        /// False, saving nothing, when an option is outside AllowedTargets.
        /// </summary>
        public static bool saveRegistrySettings(List<RegistryOption> options)
        {
            var toSave = new List<SavedValue>();
            foreach (RegistryOption option in options)
            {
                RegistryHive hive;
                string subKey;
                if (!isAllowed(option, out hive, out subKey))
                {
                    log4.ErrorFormat("Registry value {0}\\{1} may not be changed by a patch job", option.path, option.key);
                    return false;
                }
                var value = new SavedValue { Hive = hive, SubKey = subKey, Name = option.key };
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(subKey, false))
                {
                    object current = key?.GetValue(option.key, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (current != null)
                    {
                        value.Existed = true;
                        value.Value = current;
                        value.Kind = key.GetValueKind(option.key);
                    }
                }
                toSave.Add(value);
            }
            lock (sync)
            {
                foreach (SavedValue value in toSave)
                {
                    if (!saved.Any(s => s.Hive == value.Hive && string.Equals(s.SubKey, value.SubKey, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(s.Name, value.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        saved.Add(value);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes every option (creating the key); false when one could not be written.
        /// </summary>
        public static bool changeRegistrySettings(List<RegistryOption> options)
        {
            bool allOk = true;
            foreach (RegistryOption option in options)
            {
                try
                {
                    RegistryHive hive;
                    string subKey;
                    if (!isAllowed(option, out hive, out subKey))
                    {
                        allOk = false;
                        continue;
                    }
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                    using (RegistryKey key = baseKey.CreateSubKey(subKey))
                    {
                        JToken token = option.value as JToken;
                        if (option.value == null || (token != null && token.Type == JTokenType.Null))
                        {
                            key.DeleteValue(option.key, false);
                            log4.InfoFormat("Removed registry value {0}\\{1}", subKey, option.key);
                            continue;
                        }
                        RegistryValueKind kind = option.valueKind;
                        object value = convert(option.value, ref kind);
                        key.SetValue(option.key, value, kind);
                        log4.InfoFormat("Set registry value {0}\\{1} = {2} ({3})", subKey, option.key, value, kind);
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Could not set registry value " + option.path + "\\" + option.key, e);
                    allOk = false;
                }
            }
            return allOk;
        }

        /// <summary>
        /// Puts back every saved value and forgets them; true when there was nothing to restore or
        /// all went back.
        /// </summary>
        public static bool restoreRegistrySettings()
        {
            List<SavedValue> toRestore;
            lock (sync)
            {
                toRestore = new List<SavedValue>(saved);
                saved.Clear();
            }
            bool allOk = true;
            foreach (SavedValue value in toRestore)
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(value.Hive, RegistryView.Registry64))
                    using (RegistryKey key = baseKey.CreateSubKey(value.SubKey))
                    {
                        if (value.Existed)
                        {
                            key.SetValue(value.Name, value.Value, value.Kind);
                        }
                        else
                        {
                            key.DeleteValue(value.Name, false);
                        }
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Could not restore registry value " + value.SubKey + "\\" + value.Name, e);
                    allOk = false;
                }
            }
            return allOk;
        }

        private static bool isAllowed(RegistryOption option, out RegistryHive hive, out string subKey)
        {
            splitPath(option.path, out hive, out subKey);
            RegistryHive h = hive;
            string s = subKey;
            return !string.IsNullOrEmpty(option.key) && AllowedTargets.Any(t => t.Hive == h
                && string.Equals(t.SubKeyPath, s, StringComparison.OrdinalIgnoreCase)
                && (t.AllowedValues == null || t.AllowedValues.Contains(option.key)));
        }

        private static void splitPath(string path, out RegistryHive hive, out string subKey)
        {
            string p = (path ?? string.Empty).Trim().Trim('\\');
            int slash = p.IndexOf('\\');
            string first = (slash < 0 ? p : p.Substring(0, slash)).ToUpperInvariant();
            hive = RegistryHive.LocalMachine;
            subKey = p;
            var hives = new Dictionary<string, RegistryHive>
            {
                { "HKEY_LOCAL_MACHINE", RegistryHive.LocalMachine }, { "HKLM", RegistryHive.LocalMachine },
                { "HKEY_CURRENT_USER", RegistryHive.CurrentUser }, { "HKCU", RegistryHive.CurrentUser },
                { "HKEY_USERS", RegistryHive.Users }, { "HKU", RegistryHive.Users },
                { "HKEY_CLASSES_ROOT", RegistryHive.ClassesRoot }, { "HKCR", RegistryHive.ClassesRoot },
            };
            if (hives.TryGetValue(first, out RegistryHive found))
            {
                hive = found;
                subKey = slash < 0 ? string.Empty : p.Substring(slash + 1);
            }
        }

        /// <summary>
        /// The JSON value as the registry type of kind; with Unknown, integers become DWord (QWord
        /// beyond 32 bits), arrays MultiString, anything else String.
        /// </summary>
        private static object convert(object raw, ref RegistryValueKind kind)
        {
            JToken token = raw as JToken ?? JToken.FromObject(raw);
            if (kind == RegistryValueKind.Unknown)
            {
                if (token.Type == JTokenType.Integer)
                {
                    long l = token.Value<long>();
                    kind = l >= int.MinValue && l <= uint.MaxValue ? RegistryValueKind.DWord : RegistryValueKind.QWord;
                }
                else
                {
                    kind = token.Type == JTokenType.Array ? RegistryValueKind.MultiString : RegistryValueKind.String;
                }
            }
            switch (kind)
            {
                case RegistryValueKind.DWord:
                    return unchecked((int)Convert.ToInt64(token.ToString()));
                case RegistryValueKind.QWord:
                    return Convert.ToInt64(token.ToString());
                case RegistryValueKind.MultiString:
                    return token is JArray a ? a.Select(t => t.ToString()).ToArray() : new[] { token.ToString() };
                case RegistryValueKind.Binary:
                    return token is JArray b ? b.Select(t => (byte)t.Value<int>()).ToArray() : Convert.FromBase64String(token.ToString());
                default:
                    return token.ToString();
            }
        }
    }
}
