using System;
using System.Diagnostics;
using log4net;

namespace Solrovio.WELRATO.UtilityClasses
{
    /// <summary>
    /// Runs an installer process (bdsrun) with a time limit and reports how it ended, as
    /// InstallModule.PrepareAndExecuteBds expects.
    /// </summary>
    public static class RunExecutable
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(RunExecutable));

        /// <summary>
        /// Exit code 0 is success; any other code is returned as it is. A process still running
        /// after the timeout is killed and reported as InternalErrorCode.ProcessDidNotFinishInTime,
        /// one that could not be started as ProcessDidNotFinish.
        /// </summary>
        /// <param name="outputLine">Receives each line of standard output; may be null.</param>
        public static ExternalProcessResult ExecuteExternalProcess(TimeSpan timeout, string workingDirectory, string fileName,
            string arguments, Action<string> outputLine)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments ?? string.Empty)
            {
                WorkingDirectory = workingDirectory,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            try
            {
                using (var process = new Process { StartInfo = startInfo })
                {
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) outputLine?.Invoke(e.Data); };
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) _log.Debug(e.Data); };
                    _log.Debug("Start process: " + fileName + " " + arguments);
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    if (!process.WaitForExit((int)Math.Min(int.MaxValue, timeout.TotalMilliseconds)))
                    {
                        try { process.Kill(); } catch (Exception e) { _log.Warn("Killing '" + fileName + "' failed: " + e.Message); }
                        return new ExternalProcessResult
                        {
                            Success = false,
                            ReturnCode = (int)InternalErrorCode.ProcessDidNotFinishInTime,
                            ReturnCodeType = ReturnCodeType.Internal,
                            Message = $"Process '{fileName}' did not finish within {timeout}"
                        };
                    }
                    process.WaitForExit();
                    return new ExternalProcessResult
                    {
                        Success = process.ExitCode == 0,
                        ReturnCode = process.ExitCode,
                        ReturnCodeType = ReturnCodeType.Unknown,
                        Message = $"Process '{fileName}' exited with code {process.ExitCode}"
                    };
                }
            }
            catch (Exception e)
            {
                _log.Error("Running '" + fileName + "' failed: " + e.Message);
                return new ExternalProcessResult
                {
                    Success = false,
                    ReturnCode = (int)InternalErrorCode.ProcessDidNotFinish,
                    ReturnCodeType = ReturnCodeType.Internal,
                    Message = e.Message
                };
            }
        }
    }
}
