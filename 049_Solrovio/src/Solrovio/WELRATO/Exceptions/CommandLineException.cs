using System;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions.BaseExceptions;

namespace Solrovio.WELRATO.Exceptions
{
    /// <summary>
    /// Thrown by CommandProcessor.Validate for an invalid command line; it ends the run with
    /// CommandLineParameterParseError unless a more specific exit code is given.
    /// </summary>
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
