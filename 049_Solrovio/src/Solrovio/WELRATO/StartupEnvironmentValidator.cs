/*
 * Checks preconditions before the program does its work, and stops it by throwing
 * TerminationException with an ExitCode when one fails. The admin check and the argument and
 * reboot checks are separate methods, so callers choose which to run. All system queries go
 * through an ISystemCallsProxy, which the second constructor lets callers supply in place of the
 * default SystemCallsProxy.
 */
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions.BaseExceptions;

namespace Solrovio.WELRATO
{
    public class StartupEnvironmentValidator
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(CommandLine.ApplicationArguments));

        private readonly ISystemCallsProxy _systemCallsProxy;

        internal StartupEnvironmentValidator()
            : this(new SystemCallsProxy())
        {
        }

        internal StartupEnvironmentValidator(ISystemCallsProxy systemCallsProxy)
        {
            _systemCallsProxy = systemCallsProxy;
        }

        public void ValidateAdminPermissions()
        {
            if (_systemCallsProxy.IsAdministrator() == false)
            {
                _log.Error("Program has not been started with administrative permissions");
                throw new TerminationException(ExitCode.NotStartedAsAdministrator);
            }
        }
        
        public void ValidateStartupEnvironment(CommandLine.ApplicationArguments opts)
        {
            // Null arguments fail before any system query is made.
            if (opts == null)
            {
                _log.Error("Arguments are empty.");
                throw new TerminationException(ExitCode.MissingMandatoryCommandLineParameter);
            }

            // A pending reboot stops the run only when the command is not Download and
            // IgnoreRequiredReboot is unset. Download is tested first, so it proceeds even without
            // the flag.
            if (_systemCallsProxy.IsRebootRequired())
            {
                if (opts.Command == CommandLine.ApplicationArguments.RunMode.Download)
                {
                    _log.Info("Ignore required reboot because DownloadOnly will always work");
                }
                else if (opts.IgnoreRequiredReboot)
                {
                    _log.Info("Ignore required reboot because IgnoreRequiredReboot was set");
                }
                else
                {
                    _log.Error("Stop execution, because a reboot is required.");
                    throw new TerminationException(ExitCode.NotExecutedPendingReboot);
                }
            }
        }
    }
}
