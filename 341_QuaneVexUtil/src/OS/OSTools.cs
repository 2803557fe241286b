using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace QuaneVex.Util.OS;

/// <summary>
/// A helper class for general OS specific tasks.
/// </summary>
public static class OSTools
{
    /// <summary>
    /// Constant value that IsOS expects for any server edition.
    /// </summary>
    private const int OS_ANYSERVER = 29;

    /// <summary>
    /// Checks if the OS is a server OS using SHLWAPI.DLL
    /// </summary>
    /// <param name="os">a method of SHLWAPI.DLL</param>
    [DllImport("shlwapi.dll", EntryPoint = "#437", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern bool IsOS(int os);

    /// <summary>
    /// Checks if the Operating System is a server OS using SHLWAPI.DLL
    /// </summary>
    /// <returns>true if the OS is a server OS, false otherwise.</returns>
    [SupportedOSPlatform("windows")]
    public static bool IsServer()
    {
        // IsOS is imported by ordinal 437 of shlwapi.dll, so this runs only on Windows.
        return IsOS(OS_ANYSERVER);
    }
}
