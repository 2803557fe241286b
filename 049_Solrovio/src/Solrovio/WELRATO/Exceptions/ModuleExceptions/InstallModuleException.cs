/*
 * Installation-failure exception with exit code ErrorDuringInstall; its overridden Message shows
 * the numeric code and enum name instead of the wrapped exception's text, which remains in
 * InnerException.
 */
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using System;

namespace Solrovio.WELRATO.Exceptions.ModuleExceptions
{
    internal class InstallModuleException : ExceptionWithExitCode
    {
        internal InstallModuleException() { }

        internal InstallModuleException(Exception ex)
            : base(ex)
        { }

        public override string Message => $"An error occurred during the installation. Error code: {(int)ExitCode}, Error message: {ExitCode}";

        internal override ExitCode ExitCode => ExitCode.ErrorDuringInstall;
    }
}
