using System;
using Microsoft.Win32;

namespace QuaneVex.Agents.WindowsUpdateAgent
{
    /// <summary>
    /// The OS build that WindowsUpdateFuncs reports ("OS build is ..."). Returns an empty string
    /// when it cannot be read, which the caller skips.
    /// </summary>
    internal static class OSTools
    {
        /// <summary>CurrentBuild and update build revision, e.g. 19045.3803.</summary>
        public static string getOSBuild()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    object build = key?.GetValue("CurrentBuild");
                    if (build == null)
                    {
                        return String.Empty;
                    }
                    object ubr = key.GetValue("UBR");
                    return ubr == null ? build.ToString() : build + "." + ubr;
                }
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
    }
}
