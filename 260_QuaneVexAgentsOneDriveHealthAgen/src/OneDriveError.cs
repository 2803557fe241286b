/*
 * Holds a timestamp, file path and message, and joins them into one pipe-separated line.
 */
using System;
using System.IO;

namespace QuaneVex.Agents.OneDriveHealthAgent
{
    public class OneDriveError
    {
        public DateTime UtcTime { get; set; }
        public string FilePath { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            // Only the file name is shown, not its folder.
            return $"{UtcTime:u} | {Path.GetFileName(FilePath)} | {Message}";
        }
    }
}
