/*
 * Reads values from the QuaneVex key under the current-user or local-machine hive. Each public
 * lookup tries the native path first. It falls back to the WOW6432Node path when the value there
 * is null or empty. A value is returned as its ToString text, or null when the key or value is
 * absent.
 */
using Microsoft.Win32;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Helper;

public class RegistryReader : IRegistryReader
{
    private const string RegistryPath = @"SOFTWARE\QuaneVex";
    private const string RegistryPathWow6432Node = @"SOFTWARE\WOW6432Node\QuaneVex";


    public string? GetValueFromUser(string name)
    {
        var value = GetValueFromUserInternal(RegistryPath, name);

        // An empty string counts as missing, so the fallback result replaces it even when that
        // result is null.
        if (string.IsNullOrEmpty(value))
        {
            value = GetValueFromUserInternal(RegistryPathWow6432Node, name);
        }

        return value;
    }

    public string? GetValueFromMachine(string name)
    {
        var value = GetValueFromMachineInternal(RegistryPath, name);

        if (string.IsNullOrEmpty(value))
        {
            value = GetValueFromMachineInternal(RegistryPathWow6432Node, name);
        }

        return value;
    }

    private string? GetValueFromUserInternal(string path, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        // The key is disposed when this method returns; a missing subkey or value yields null
        // rather than an exception.
        return key?.GetValue(name)?.ToString();
    }
    
    private string? GetValueFromMachineInternal(string path, string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(path);
        return key?.GetValue(name)?.ToString();
    }
}
