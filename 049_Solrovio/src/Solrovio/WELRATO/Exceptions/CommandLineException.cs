// Gap filled for 049 (not in the first commit): the exception CommandProcessor.Validate documents
// (cref CommandLineException) for an invalid command line; it ends the run with
// CommandLineParameterParseError unless a more specific exit code is given.
using System;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions.BaseExceptions;

namespace Solrovio.WELRATO.Exceptions
{
    internal sealed class CommandLineException : ExceptionWithExitCode
    {
        private readonly ExitCode _exitCode;

        internal CommandLineException(string message, ExitCode exitCode = ExitCode.CommandLineParameterParseError)
            : base(message)
        {
            _exitCode = exitCode;
        }

        internal override ExitCode ExitCode => _exitCode;
    }
}
