/*
 * Exception whose exit code is chosen by the thrower instead of fixed by type; the constructors
 * differ only in adding a message or wrapping an inner exception, and each stores the code.
 */
using Solrovio.WELRATO.Consts;
using System;

namespace Solrovio.WELRATO.Exceptions.BaseExceptions
{
    internal sealed class TerminationException : ExceptionWithExitCode
    {
        internal TerminationException(ExitCode exitCode)
        {
            ExitCode = exitCode;
        }

        internal TerminationException(ExitCode exitCode, string message)
            : base(message)
        {
            ExitCode = exitCode;
        }

        internal TerminationException(ExitCode exitCode, Exception inner)
            : base(inner)
        {
            ExitCode = exitCode;
        }

        internal override ExitCode ExitCode { get; }
    }
}
