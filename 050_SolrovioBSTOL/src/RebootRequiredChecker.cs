/*
 * Decides whether Windows needs a restart from several independent signals: two HKLM registry
 * keys, optionally the PendingFileRenameOperations value, and the Windows Update Agent's
 * SystemInformation object. Each probe logs what it found and turns any exception into false, so a
 * source that cannot be read counts as "no reboot" instead of failing the caller.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using log4net;
using log4net.Core;
using WUApiLib;

namespace Solrovio.BSTOL
{
    public class RebootRequiredChecker
    {
        private static ILog _log = LogManager.GetLogger(typeof(RebootRequiredChecker));

        /// <summary>
        /// Probes run in the order written and || stops at the first true, so later probes,
        /// including the Windows Update query, are skipped once an earlier one reports a reboot.
        /// When checkPendingFileRenameOperations is false, that probe is never run.
        /// </summary>
        public static bool Check(bool checkPendingFileRenameOperations)
        {
            var result = CheckSubkeyRequired(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update", "RebootRequired")
                        || CheckSubkeyRequired(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing", "RebootPending")
                        || (checkPendingFileRenameOperations && CheckPendingFileRenameOperations())
                        || CheckPendingUpdateReboot();
            return result;
        }

        public static bool CheckPendingFileRenameOperations()
        {
            var result = false;
            var subKeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager";
            var valueName = "PendingFileRenameOperations";

            try {
                // An empty machine name opens the local hive. If the subkey is missing, OpenSubKey
                // gives null and the call on it throws into the catch, which returns false. A
                // value of another type fails the cast and ends there as well.
                using (var localMachine = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, string.Empty))
                using (var subKey = localMachine.OpenSubKey(subKeyPath)) {
                    var renameOperations = (string[]) subKey.GetValue(valueName);
                    if (renameOperations != null) {
                        // The value holds source/target pairs, so only odd indexes are read as
                        // targets. For {"a","b","c",""}, index 1 has target "b" and sets result,
                        // while index 3 is empty and is only traced as a delete; an unpaired last
                        // entry is never read.
                        for (var index = 1; index < renameOperations.Length; index += 2) {
                            if (!string.IsNullOrEmpty(renameOperations[index])) {
                                result = true;
                                _log.DebugFormat("Key={0}.{1}: pending move operation '{2}' -> '{3}'",
                                    subKeyPath, valueName, renameOperations[index - 1], renameOperations[index]);
                            } else {
                                _log.Logger.Log(typeof(RebootRequiredChecker), Level.Trace,
                                    $"Key={subKeyPath}.{valueName}: ignore pending delete operation '{renameOperations[index - 1]}'", null);
                            }
                        }
                    } else {
                        _log.DebugFormat("Key={0}.{1} doesn't exist", subKeyPath, valueName);
                    }

                    if (result) {
                        _log.Info("Reboot required due to pending file operations");
                        return true;
                    }
                    _log.Debug("No reboot required by pending file operations");
                    return false;
                }
            } catch (Exception e) {
                _log.Warn("Failed to query registry for pending file operations", e);
                return false;
            }
        }

        /// <summary>
        /// True when requiredKey is a direct subkey of subKey. A missing parent key leaves
        /// registryKey null, and the resulting exception is logged as a warning and gives false.
        /// </summary>
        private static bool CheckSubkeyRequired(string subKey, string requiredKey)
        {
            try {
                using (var localMachine = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, string.Empty))
                using (var registryKey = localMachine.OpenSubKey(subKey)) {
                    if (registryKey.GetSubKeyNames().Contains(requiredKey)) {
                        _log.DebugFormat("Reboot required because of existing key '{0}' within '{1}'", requiredKey, subKey);
                        return true;
                    }
                    _log.DebugFormat("No Reboot required because key '{0}' is not found within '{1}'", requiredKey, subKey);
                    return false;
                }
            } catch (Exception e) {
                _log.Warn("Failed to query '" + subKey + "' for existence of key '" + requiredKey + "'", e);
                return false;
            }
        }

        private static bool CheckPendingUpdateReboot()
        {
            try {
                // Creates the Windows Update Agent's SystemInformation COM object. Any failure
                // creating it or reading RebootRequired is logged and treated as no reboot.
                var systemInfo = new SystemInformation();
                if (systemInfo.RebootRequired) {
                    _log.Info("Reboot required by Windows update");
                    return true;
                }
                _log.Debug("No reboot required by Windows update");
                return false;
            } catch (Exception e) {
                _log.Warn("Failed to query WUApi", e);
                return false;
            }
       }
    }
}
