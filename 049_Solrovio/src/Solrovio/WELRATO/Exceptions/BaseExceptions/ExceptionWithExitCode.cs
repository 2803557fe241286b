/*
 * Base for exceptions that carry an exit code supplied by subclasses; the wrapping constructor
 * reuses the inner exception's message and keeps it as InnerException.
 */
using Solrovio.WELRATO.Consts;
using System;

namespace Solrovio.WELRATO.Exceptions.BaseExceptions
{
    internal abstract class ExceptionWithExitCode : Exception
    {
        internal ExceptionWithExitCode(Exception ex)
            : base(ex.Message, ex)
        { }

        internal ExceptionWithExitCode() { }

        internal ExceptionWithExitCode(string message) : base(message)
        {

        }

        internal abstract ExitCode ExitCode { get; }
    }
}
