using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace QuaneVex.Agents.UltimateLogSensorAgent
{
    /// <summary>
    /// File hashes for UltimateLoggerFuncs' change detection of log files.
    /// </summary>
    internal static class Hashing
    {
        /// <summary>
        /// SHA-1 (hex) of each file, keyed by the path as given. Files are read while others may
        /// still write them; a file that can't be read gets no entry.
        /// </summary>
        public static Dictionary<string, string> createSH1HashForMultipleFiles(List<string> files)
        {
            Dictionary<string, string> hashes = new Dictionary<string, string>();
            using (SHA1 sha1 = SHA1.Create())
            {
                foreach (string file in files)
                {
                    try
                    {
                        using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            hashes[file] = BitConverter.ToString(sha1.ComputeHash(fs)).Replace("-", string.Empty);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return hashes;
        }
    }
}
