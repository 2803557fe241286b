using System.Diagnostics;

namespace QuaneVex.Extension.WinApiProcess
{
    /// <summary>
    /// A program started detached from the service (no window, no redirected streams) from one
    /// command line: the program path, which may hold spaces, runs up to ".exe".
    /// </summary>
    internal class WrappedProcess
    {
        private readonly Process process;

        private WrappedProcess(Process process) { this.process = process; }

        public int ExitCode => process.ExitCode;

        public static WrappedProcess StartDetached(string commandLine, string workingDirectory)
        {
            int end = commandLine.IndexOf(".exe", System.StringComparison.OrdinalIgnoreCase) + 4;
            if (end < 4) end = commandLine.Length;
            if (end < commandLine.Length && commandLine[end] == '"') end++;
            var info = new ProcessStartInfo(commandLine.Substring(0, end).Trim('"'), commandLine.Substring(end).Trim())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory ?? string.Empty
            };
            return new WrappedProcess(Process.Start(info));
        }

        /// <summary>Waits at most the given milliseconds; true when the program has ended.</summary>
        public bool WaitForExit(uint milliseconds) => process.WaitForExit(milliseconds > int.MaxValue ? int.MaxValue : (int)milliseconds);

        public bool HasExited() => process.HasExited;

        public void Kill() => process.Kill();
    }
}
