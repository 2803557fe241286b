using System;
using log4net;
using Microsoft.Win32;

namespace Solrovio.WELRATO.UtilityClasses
{
    /// <summary>
    /// Writes one registry value (Program writes the WER LocalDumps settings for welraTo.exe with it).
    /// Failures are logged, never thrown: a missing dump setting must not stop a patch run.
    /// </summary>
    public static class RegistrySetter
    {
        /// <param name="keyPath">Full key path starting with the hive, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\...</param>
        public static bool SetRegistryValue(string keyPath, string valueName, object value, RegistryValueKind kind, ILog log)
        {
            try
            {
                // Values given as text for a DWORD, e.g. "2", are stored as numbers.
                var stored = kind == RegistryValueKind.DWord && value is string s ? int.Parse(s) : value;
                Registry.SetValue(keyPath, valueName, stored, kind);
                log.DebugFormat("Registry value '{0}\\{1}' set to '{2}'", keyPath, valueName, value);
                return true;
            }
            catch (Exception e)
            {
                log.Warn($"Setting registry value '{keyPath}\\{valueName}' failed: {e.GetType().Name} {e.Message}");
                return false;
            }
        }
    }
}
