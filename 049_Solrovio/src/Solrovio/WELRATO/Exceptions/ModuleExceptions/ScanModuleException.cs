/*
 * Scan-failure exception with exit code ErrorDuringScan; the overridden Message gives the numeric
 * code and enum name, and any wrapped exception is kept as InnerException.
 */
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using System;

namespace Solrovio.WELRATO.Exceptions.ModuleExceptions
{
    internal class ScanModuleException : ExceptionWithExitCode
    {
        internal ScanModuleException() { }

        internal ScanModuleException(Exception ex)
            : base(ex)
        { }

        public override string Message => $"An error occurred during the scan. Error code: {(int)ExitCode}, Error message: {ExitCode}";

        internal override ExitCode ExitCode => ExitCode.ErrorDuringScan;
    }
}
