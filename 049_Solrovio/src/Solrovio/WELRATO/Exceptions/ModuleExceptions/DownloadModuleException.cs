/*
 * Download-failure exception whose exit code is fixed to ErrorDuringDownload; the overridden
 * Message reports the numeric code and enum name, while a wrapped exception stays reachable as
 * InnerException.
 */
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using System;

namespace Solrovio.WELRATO.Exceptions.ModuleExceptions
{
    internal class DownloadModuleException : ExceptionWithExitCode
    {
        internal DownloadModuleException() { }

        internal DownloadModuleException(Exception ex)
            : base(ex)
        { }

        public override string Message => $"An error occurred during the download. Error code: {(int)ExitCode}, Error message: {ExitCode}";

        internal override ExitCode ExitCode => ExitCode.ErrorDuringDownload;
    }
}
