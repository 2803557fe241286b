/*
 * Writes one host's path access statistics to a semicolon-separated UTF-8 text file for
 * inspection, most-hit paths first and ties by latest access, creating the target directory when
 * needed. A missing or empty statistics set produces a one-line placeholder file instead, and a
 * write failure inside the try replaces the file content with the error text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace QuaneVex.Agents.ADSecurityCheckAgent
{
    public static class DebugExport
    {
        public static void WriteAllPathStatsToTxt(Host host, string filePath)
        {
            // The placeholder branch runs before the try, so it is not covered by the fallback
            // below.
            if (host == null || host.pathStats == null || host.pathStats.Count == 0)
            {
                EnsureDirectory(filePath);
                File.WriteAllText(filePath, "No path stats available.\n", Encoding.UTF8);
                return;
            }

            try
            {
                EnsureDirectory(filePath);

                var sb = new StringBuilder();
                sb.AppendLine("count;lastAccessUtc;normalizedPath;shareLocalPath;username;originalPath");

                foreach (var p in host.pathStats.Values
                    .OrderByDescending(p => p.count)
                    .ThenByDescending(p => p.lastAccessUtc)
                    .ToList())
                {
                    // An unset time becomes an empty column; others use the round-trip "o" format.
                    var last = (p.lastAccessUtc == default(DateTime)) ? "" : p.lastAccessUtc.ToString("o");
                    var norm = p.normalizedPath ?? "";
                    var orig = p.originalPath ?? "";
                    var share = p.shareLocalPath ?? "";
                    var user = p.username ?? "";

                    // Column order follows the header line: count, time, normalized path, share
                    // local path, user, original path.
                    sb.AppendLine(string.Format("{0};{1};{2};{3};{4};{5}",
                        p.count, last, norm, share, user, orig));
                }

                File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Never throw from debug export
                try
                {
                    var msg = "Failed to write path stats: " + ex.GetType().Name + " - " + ex.Message;
                    // Overwrites the target with the error text; the inner catch swallows a second
                    // failure.
                    File.WriteAllText(filePath, msg + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }

        private static void EnsureDirectory(string filePath)
        {
            var dir = Path.GetDirectoryName(filePath);
            // A bare file name yields an empty directory, so nothing is created and the file goes
            // to the current directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }
    }
}
