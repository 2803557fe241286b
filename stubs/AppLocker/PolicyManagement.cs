// Stand-in for Microsoft.Security.ApplicationId.PolicyManagement (the AppLocker policy store): the
// effective policy, the local policy and file hashes. On Windows they go through the AppLocker
// PowerShell cmdlets (Get-AppLockerPolicy, Set-AppLockerPolicy, Get-AppLockerFileInformation with
// New-AppLockerPolicy), exchanging AppLocker policy XML; off Windows there is no policy store and
// every call throws PlatformNotSupportedException, as the callers' catch blocks expect of a failing
// policy call. Only what ProtectMeFromLocky (282) calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Microsoft.Security.ApplicationId.PolicyManagement.PolicyModel;

namespace Microsoft.Security.ApplicationId.PolicyManagement
{
    public static class PolicyManager
    {
        /// <summary>The policy in force: local policy merged with the domain's.</summary>
        public static AppLockerPolicy GetEffectivePolicy()
        {
            return AppLockerPolicy.FromXml(AppLockerShell.Run("Get-AppLockerPolicy -Effective -Xml"));
        }

        /// <summary>Replaces the local AppLocker policy.</summary>
        public static void SetLocalPolicy(AppLockerPolicy policy)
        {
            string file = Path.Combine(Path.GetTempPath(), "applocker-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                File.WriteAllText(file, policy.ToXml());
                AppLockerShell.Run("Set-AppLockerPolicy -XmlPolicy " + AppLockerShell.Quote(file));
            }
            finally
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public static class FileManager
    {
        /// <summary>
        /// The AppLocker SHA-256 hash of a file, taken from the hash rule AppLocker builds for it.
        /// </summary>
        public static FileHash GetFileHash(string path)
        {
            string xml = AppLockerShell.Run("Get-AppLockerFileInformation -Path " + AppLockerShell.Quote(path)
                + " | New-AppLockerPolicy -RuleType Hash -User Everyone -Xml");
            XElement hash = XDocument.Parse(xml).Descendants("FileHash").FirstOrDefault();
            if (hash == null)
            {
                throw new InvalidOperationException("AppLocker gave no hash for " + path);
            }
            FileHash result = new FileHash(FileHashType.Sha256, (string)hash.Attribute("Data"));
            result.SourceFileName = (string)hash.Attribute("SourceFileName");
            long length;
            if (long.TryParse((string)hash.Attribute("SourceFileLength"), out length))
            {
                result.SourceFileLength = length;
            }
            return result;
        }
    }

    internal static class AppLockerShell
    {
        internal static string Quote(string text)
        {
            return "'" + text.Replace("'", "''") + "'";
        }

        /// <summary>Runs a Windows PowerShell command and returns its output; a failure throws.</summary>
        internal static string Run(string command)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                throw new PlatformNotSupportedException("The AppLocker policy store exists only on Windows");
            }
            ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -Command \"Import-Module AppLocker; " + command.Replace("\"", "\\\"") + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0 || error.Result.Trim().Length > 0)
                {
                    throw new InvalidOperationException("AppLocker: " + command + " failed: " + error.Result.Trim());
                }
                return output;
            }
        }
    }
}
