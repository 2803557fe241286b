/*
 * Exception for a missing executable: the message embeds the given file name, and the exit code is
 * always RequiredExecutableNotFound.
 */
using Solrovio.WELRATO.Consts;

namespace Solrovio.WELRATO.Exceptions.BaseExceptions
{
    internal class RequiredFileNotFoundException : ExceptionWithExitCode
    {
        internal RequiredFileNotFoundException(string fileName) : base($"Required executable \"{fileName}\" not found. Please check the application folder.")
        {
        }

        internal override ExitCode ExitCode => ExitCode.RequiredExecutableNotFound;
    }
}
