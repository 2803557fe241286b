/*
 * Checks parsed arguments against the file system and against the action read from a JSON action
 * file, ending the run with a TerminationException whose ExitCode names the problem.
 * ValidateCommandLineParameters first confirms that Command is a defined RunMode, then branches on
 * Scope to the patch check, the software check or both. File checks go through an
 * ISystemCallsProxy, either supplied by the caller or created as SystemCallsProxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using Solrovio.WELRATO.TransferData.CommonData;
using log4net;
using Action = Solrovio.WELRATO.TransferData.CommonData.Action;

namespace Solrovio.WELRATO.CommandLine
{
    public class CommandLineValidator
    {
        private readonly ISystemCallsProxy _systemCallsProxy;

        /// <summary>
        /// Only the scan, download, install and download-and-install modes appear here, so
        /// ClearDownloads never matches a JSON action. An action missing from the keys makes the
        /// indexer throw KeyNotFoundException instead of a TerminationException.
        /// </summary>
        private readonly Dictionary<Action, ApplicationArguments.RunMode> _allowedActionToRunModeRelations =
            new Dictionary<Action, ApplicationArguments.RunMode>()
            {
                {Action.Scan, ApplicationArguments.RunMode.Scan},
                {Action.Download, ApplicationArguments.RunMode.Download},
                {Action.Install, ApplicationArguments.RunMode.Install},
                {Action.DownloadAndInstall, ApplicationArguments.RunMode.DownloadAndInstall}
            };

        private static ILog _log = LogManager.GetLogger(typeof(CommandLineParser));

        internal CommandLineValidator()
        {
            _systemCallsProxy = new SystemCallsProxy();
        }

        internal CommandLineValidator(ISystemCallsProxy systemCallsProxy)
        {
            _systemCallsProxy = systemCallsProxy;
        }

        /// <summary>
        /// Requires the command-line RunMode to be the one mapped from the file's action. For
        /// example, Action.Download with RunMode.Install ends with InvalidInputFile.
        /// </summary>
        public void ValidateCommandLineParamAndJsonActionCompliant(Action action, ApplicationArguments.RunMode runMode)
        {
            if (_allowedActionToRunModeRelations[action] != runMode)
            {
                _log.Error($"Command RunMode does not match Action in JSON Action file ({runMode} <> {action})");
                throw new TerminationException(ExitCode.InvalidInputFile);
            }
        }

        public void ValidateCommandLineParameters(ApplicationArguments opts)
        {
            if (opts == null)
            {
                _log.Error("Arguments are empty.");
                throw new TerminationException(ExitCode.MissingMandatoryCommandLineParameter);
            }

            ValidateGlobalParameters(opts);

            // Scope comes from CommandLineParser.DetermineRunScope, and any value other than the
            // three handled here ends with UnexpectedError.
            switch (opts.Scope)
            {
                case ApplicationArguments.RunScope.Patch:
                    ValidatePatchParameters(opts);
                    break;
                case ApplicationArguments.RunScope.Software:
                    ValidateSoftwareParameters(opts);
                    break;
                case ApplicationArguments.RunScope.PatchAndSoftware:
                    ValidatePatchParameters(opts);
                    ValidateSoftwareParameters(opts);
                    break;
                default:
                    _log.ErrorFormat("Unsupported scope '{0}' detected.", opts.Scope);
                    throw new TerminationException(ExitCode.UnexpectedError);
            }
        }

        private static void ValidateGlobalParameters(ApplicationArguments opts)
        {
            // The parser's Enum.TryParse accepts numeric text such as '42', so Command can hold a
            // value with no named member, and this check catches it.
            if (!Enum.IsDefined(typeof(ApplicationArguments.RunMode), opts.Command))
            {
                _log.Error("Internal error - unknown command '" + opts.Command + "'");
                throw new TerminationException(ExitCode.UnexpectedError);
            }
        }

        /// <summary>
        /// Acts only for Download and DownloadAndInstall, and is called only from
        /// ValidateSoftwareParameters, so a Patch-only scope keeps AuthHeader as given. The header
        /// is dropped only when FileDepotUrl is null or empty.
        /// </summary>
        private static void CheckAndAdjustDownloadParameters(ApplicationArguments opts)
        {
            if (opts.Command == ApplicationArguments.RunMode.Download || opts.Command == ApplicationArguments.RunMode.DownloadAndInstall)
            {
                if (opts.AuthHeader != null && string.IsNullOrEmpty(opts.FileDepotUrl))
                {
                    _log.Warn("No FileDepot provided, AuthHeader will be ignored");
                    opts.AuthHeader = null;
                }
            }
        }

        private void CheckBdsRunExecutable()
        {
            // Looks for the helper executable in the folder of the running assembly, not the
            // current directory, and tests it through the proxy.
            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var file = Path.Combine(directory, FileConsts.BBSRunExecutableFileName);
            if (!_systemCallsProxy.File_Exists(file))
            {
                _log.Error("Required executable '" + file + "' not found. Please check the application folder.");
                throw new TerminationException(ExitCode.RequiredExecutableNotFound);
            }
        }

        /// <summary>
        /// Checks in order for no value, an absent file and an empty file. The first two give
        /// MissingInputFile and the last gives InvalidInputFile, and each is logged with the
        /// parameter name before the single throw.
        /// </summary>
        private void CheckFileFromCommandLine(string parameterName, string parameterValue)
        {
            ExitCode exitCode;
            if (string.IsNullOrEmpty(parameterValue))
            {
                _log.Error($"Command line error: parameter '{parameterName}' is missing");
                exitCode = ExitCode.MissingInputFile;
            }
            else if (!_systemCallsProxy.File_Exists(parameterValue))
            {
                _log.Error($"Command line error: {parameterName} file '{parameterValue}' does not exist");
                exitCode = ExitCode.MissingInputFile;
            }
            else if (_systemCallsProxy.File_IsEmpty(parameterValue))
            {
                _log.Error($"Command line error: {parameterName} file '{parameterValue}' is empty");
                exitCode = ExitCode.InvalidInputFile;
            }
            else
            {
                return;
            }

            throw new TerminationException(exitCode);
        }

        private void ValidatePatchParameters(ApplicationArguments opts)
        {
            CheckFileFromCommandLine("PatchActionFile", opts.PatchActionFile);
        }

        /// <summary>
        /// Install and DownloadAndInstall need the install file and the helper executable, plus the
        /// scan file while AutoScan is on, which is the parser's default. Download needs only the
        /// install file, and Scan needs the scan file and the executable. So '-c Install' with only
        /// --SoftwareInstallFile fails on SoftwareScanFile unless '--AutoScan false' is given.
        /// </summary>
        private void ValidateSoftwareParameters(ApplicationArguments opts)
        {
            if (opts.Command == ApplicationArguments.RunMode.Install || opts.Command == ApplicationArguments.RunMode.DownloadAndInstall)
            {
                CheckFileFromCommandLine("SoftwareInstallFile", opts.SoftwareInstallFile);
                CheckBdsRunExecutable();

                if (opts.AutoScan)
                    CheckFileFromCommandLine("SoftwareScanFile", opts.SoftwareScanFile);
            }
            else if (opts.Command == ApplicationArguments.RunMode.Download)
            {
                CheckFileFromCommandLine("SoftwareInstallFile", opts.SoftwareInstallFile);
            }
            else if (opts.Command == ApplicationArguments.RunMode.Scan)
            {
                CheckFileFromCommandLine("SoftwareScanFile", opts.SoftwareScanFile);
                CheckBdsRunExecutable();
            }
            else if (opts.Command == ApplicationArguments.RunMode.ClearDownloads)
            {
                // The parser gives ClearDownloads Software scope, so it is checked here, and
                // DeleteObject is the one value it must carry.
                if (opts.DeleteObject == null)
                {
                    _log.Error($"The Command {nameof(ApplicationArguments.RunMode.ClearDownloads)} requires, that a '{nameof(opts.DeleteObject)}' is set.");
                    throw new TerminationException(ExitCode.MissingMandatoryCommandLineParameter);
                }

                // Only InstallFile, in any letter case, needs an install file. 'All' or a patch
                // identity needs none here.
                if (opts.DeleteObject.Equals("installfile", StringComparison.OrdinalIgnoreCase))
                {
                    CheckFileFromCommandLine("SoftwareInstallFile", opts.SoftwareInstallFile);
                }
            }

            CheckAndAdjustDownloadParameters(opts);
        }
    }
}
