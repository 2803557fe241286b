using Solrovio.WELRATO.CommandLine;

namespace Solrovio.WELRATO.Processors
{
    /// <summary>
    /// The two checks CommandProcessor.Validate runs, in that order: the command line
    /// (CommandLineValidator) and the startup environment (StartupEnvironmentValidator: pending reboot).
    /// Each throws TerminationException with its exit code.
    /// </summary>
    internal static class Validators
    {
        internal static void ValidateCommandLineParameters(ApplicationArguments arguments) =>
            new CommandLineValidator().ValidateCommandLineParameters(arguments);

        internal static void ValidateStartupEnvironment(ApplicationArguments arguments) =>
            new StartupEnvironmentValidator().ValidateStartupEnvironment(arguments);
    }
}
