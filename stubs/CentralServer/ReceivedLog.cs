// Stand-in for a host program: part of the central server stand-in (stubs/CentralServer), not of the product.
// Writes what the stand-in receives: short lines to the console, the same lines plus the raw bodies to a log file.
using System;
using System.IO;

namespace QuaneVex.Stubs.CentralServer
{
    public sealed class ReceivedLog
    {
        private readonly object gate = new object();
        private readonly string path;
        private readonly TextWriter console;

        public ReceivedLog(string path, TextWriter console)
        {
            this.path = System.IO.Path.GetFullPath(path);
            this.console = console;
            string dir = System.IO.Path.GetDirectoryName(this.path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        public string Path => path;

        /// <summary>A line for the console and the file.</summary>
        public void Line(string text)
        {
            lock (gate)
            {
                console?.WriteLine(text);
                File.AppendAllText(path, $"{DateTime.UtcNow:O} {text}{Environment.NewLine}");
            }
        }

        /// <summary>A line for the file only (raw request bodies).</summary>
        public void FileOnly(string text)
        {
            lock (gate)
            {
                File.AppendAllText(path, $"{DateTime.UtcNow:O} {text}{Environment.NewLine}");
            }
        }
    }
}
