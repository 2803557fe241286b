using System;
using System.IO;

namespace QuaneVex.Agents.DirectoryFilesCountAgent
{
    /// <summary>
    /// Despite its name this counts files, not bytes.
    /// </summary>
    public sealed class DirectorySize
    {
        /// <summary>
        /// Returns the number of files in dir, and in all subfolders when opt is AllDirectories;
        /// reparse point folders count as 0.
        /// </summary>
        public static long GetDirectorySize(DirectoryInfo dir, SearchOption opt)
        {
            long size = 0;

            // Little check because folders that have the attribute ReparsePoint are links
            // For more informations: http://msdn.microsoft.com/en-us/library/windows/desktop/aa365503.aspx
            if (((File.GetAttributes(dir.FullName) & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint))
            {
                try
                {
                    // Counts all files
                    FileInfo[] fis = dir.GetFiles();
                    // Files already counted stay in the total if listing subfolders then fails.
                    size += fis.Length;

                    // Check recursively all folder if SearchOption has AllDirectories
                    if (opt == SearchOption.AllDirectories)
                    {
                        DirectoryInfo[] dirs = dir.GetDirectories();
                        foreach (DirectoryInfo d in dirs)
                        {
                            size += GetDirectorySize(d, SearchOption.AllDirectories);
                        }
                    }

                }
                catch (UnauthorizedAccessException)
                {
                    // If the access is unauthorized we catch the exception and continue
                }
            }
            return (size);
        }
    }
}
