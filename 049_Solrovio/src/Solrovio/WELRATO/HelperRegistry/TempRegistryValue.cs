using System;
using Microsoft.Win32;

namespace Solrovio.WELRATO.HelperRegistry
{
    /// <summary>
    /// Sets a registry value for the length of a using block and then puts the old state back
    /// (InstallModule holds ShutdownJobExecution at 1 while bdsrun runs).
    /// </summary>
    public sealed class TempRegistryValue<T> : IDisposable
    {
        private readonly RegistryHive _hive;
        private readonly RegistryView _view;
        private readonly string _subKey;
        private readonly string _valueName;
        private readonly object _previousValue;
        private readonly RegistryValueKind _previousKind;
        private bool _disposed;

        /// <summary>Creates the key when missing; an int is written as DWORD, a long as QWORD, anything else as text.</summary>
        public TempRegistryValue(RegistryHive hive, RegistryView view, string subKey, string valueName, T value)
        {
            _hive = hive;
            _view = view;
            _subKey = subKey;
            _valueName = valueName;
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (var key = baseKey.CreateSubKey(subKey))
            {
                _previousValue = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (_previousValue != null)
                {
                    _previousKind = key.GetValueKind(valueName);
                }
                var kind = value is int ? RegistryValueKind.DWord : value is long ? RegistryValueKind.QWord : RegistryValueKind.String;
                key.SetValue(valueName, kind == RegistryValueKind.String ? (object)value?.ToString() : value, kind);
            }
        }

        /// <summary>Restores the earlier value, or deletes the value when there was none.</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            using (var baseKey = RegistryKey.OpenBaseKey(_hive, _view))
            using (var key = baseKey.OpenSubKey(_subKey, writable: true))
            {
                if (key == null)
                {
                    return;
                }
                if (_previousValue == null)
                {
                    key.DeleteValue(_valueName, throwOnMissingValue: false);
                }
                else
                {
                    key.SetValue(_valueName, _previousValue, _previousKind);
                }
            }
        }
    }
}
