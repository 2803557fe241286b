/*
 * Drives one run of the tool, from parsed command-line arguments to saved result files and a
 * process exit code. Run converts the command and, when patches are in scope, loads and checks the
 * patch action file. It then dispatches to Scan, Download, Install, DownloadAndInstall or Clear,
 * which hand the work to the patch and software processors and keep the modules they used.
 * SetOperationResult turns those modules' counts into one OperationResultInternal, or
 * HandleException builds that result from an exception instead. All outcomes collect in one
 * TransferFile, which SaveAndExit writes for the scope before ending the run with a
 * TerminationException.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using Solrovio.WELRATO.ActionResultData;
using Solrovio.WELRATO.CommandLine;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using Solrovio.WELRATO.Helper;
using Solrovio.WELRATO.Module;
using Solrovio.WELRATO.Processors.Classes;
using Solrovio.WELRATO.TransferData.CommonData;
using Solrovio.WELRATO.TransferData.RequestData;
using Solrovio.WELRATO.TransferData.ResponseData;
using Solrovio.WELRATO.UtilityClasses;
using Solrovio.BSTOL;
using log4net;
using Action = Solrovio.WELRATO.TransferData.CommonData.Action;

namespace Solrovio.WELRATO.Processors;

/// <summary>
/// Holds the state of a single run: results are only computed while still unset, so a second Run
/// would reuse the first result. Run never calls InitBmaLogger, so bMA messages reach the log only
/// if the caller invoked it first; Dispose releases that logger.
/// </summary>
public class CommandProcessor : IDisposable
{
    private readonly ApplicationArguments _commandLineArguments;
    private readonly ILog _log;
    private readonly SoftwareProcessor _softwareProcessor;
    private readonly PatchesProcessor _patchesProcessor;
    private readonly ExitCodeEvaluator _exitCodeEvaluator;
    /// <summary>
    /// Stays null until SetOperationResult or HandleException fills it. Once it is set,
    /// SetOperationResult keeps it, so the first evaluation is the one that counts.
    /// </summary>
    private OperationResultInternal _operationResult;
    /// <summary>
    /// Starts as None and is set from the arguments at the start of Run. Install switches it to
    /// AutoScan or AutoScanDownload before its follow-up scan, so IsAutoScan and SetOperationResult
    /// see the switched value.
    /// </summary>
    private TransferCommand _currentCommand = TransferCommand.None;

    // Modules
    private SoftwareScanModule? _softwareScanModule;
    /// <summary>
    /// Each module field stays null unless the matching phase ran; SetOperationResult turns a null
    /// module into a null status for the exit-code evaluation.
    /// </summary>
    private DownloadModule? _downloadModule;
    /// <summary>
    /// Collects the status and the named result files from every phase and from HandleException;
    /// nothing is written to disk until SaveAndExit.
    /// </summary>
    private TransferFile _resultFile;
    private InstallPatchModule? _installPatchModule;
    private InstallModule? _installSoftwareModule;
    /// <summary>
    /// Only created by InitBmaLogger for a software scope; Dispose releases it when present.
    /// </summary>
    private BmaMailslotLogger? _bmaLogger = null;

    // If the scope includes patches, the request action file is deserialized.
    // We save that information here for future use.
    private PatchRequestData? _patchRequestData;

        /// <summary>
        /// Builds the processors over the shared logger and starts the result file tagged with the
        /// job and client id. No module is created here, because which modules are needed depends
        /// on the command and scope read in Run.
        /// </summary>
        public CommandProcessor(ApplicationArguments commandLineArguments, ILog log)
        {
            _commandLineArguments = commandLineArguments;
            _log = log;
            _softwareProcessor = new SoftwareProcessor(_log);
            _patchesProcessor = new PatchesProcessor(_log);
            _exitCodeEvaluator = new ExitCodeEvaluator(_log);
            _resultFile = new TransferFile(_commandLineArguments.JobId)
            {
                ClientId = _commandLineArguments.ClientId
            };
        }

        public void Dispose()
        {
            // Only the mailslot logger has anything to release; without one, nothing is done.
            if(_bmaLogger != null)         
            {
                _bmaLogger.Dispose();
                GC.SuppressFinalize(this);
            }
        }

        #region private properties

        /// <summary>
        /// True for Software and PatchAndSoftware. It decides whether the bMA logger, the software
        /// scan branches and the post-install scan are used.
        /// </summary>
        private bool ScopeIncludesSoftware => _commandLineArguments.Scope == ApplicationArguments.RunScope.Software ||
                                              _commandLineArguments.Scope ==
                                              ApplicationArguments.RunScope.PatchAndSoftware;

        /// <summary>
        /// True for Patch and PatchAndSoftware. Only then does Run read the patch action file,
        /// which the patch branches later dereference with the null-forgiving operator.
        /// </summary>
        private bool ScopeIncludesPatches => _commandLineArguments.Scope == ApplicationArguments.RunScope.Patch ||
                                             _commandLineArguments.Scope ==
                                             ApplicationArguments.RunScope.PatchAndSoftware;

        /// <summary>
        /// True once the converted command, or Install's switch before its follow-up scan, has made
        /// the current command AutoScan or AutoScanDownload.
        /// </summary>
        private bool IsAutoScan => _currentCommand == TransferCommand.AutoScan ||
                                   _currentCommand == TransferCommand.AutoScanDownload;

        #endregion

        #region public methods

        /// <summary>
        /// Validates the given command line parameters and the startup environment.
        /// Throws an exception if anything is wrong.
        /// </summary>
        /// <exception cref="CommandLineException"></exception>
        /// <exception cref="TerminationException"></exception>
        public void Validate()
        {
            // Run does not call these checks itself.
            Validators.ValidateCommandLineParameters(_commandLineArguments);
            Validators.ValidateStartupEnvironment(_commandLineArguments);
        }

        /// <summary>
        /// Main method that runs the software with the given command line parameters.
        /// Will always exit using TerminationException.
        /// </summary>
        /// <exception cref="TerminationException"></exception>
        public void Run()
        {
            // Taken before any work, so ExecutionTime covers the conversion, the command and
            // Cleanup, but not the saving of the files.
            var startTicks = DateTime.UtcNow.Ticks;

            _log.Info(
                $"welraTo (v{Assembly.GetExecutingAssembly().GetName().Version}) " +
                $"started with command '{_commandLineArguments.Command}' " +
                $"with ClientId='{_commandLineArguments.ClientId}' for JobId='{_commandLineArguments.JobId}'");

            // Everything the command can throw is caught here, so Cleanup, the execution time and
            // SaveAndExit still run; HandleException then fills _operationResult in place of
            // SetOperationResult.
            try
            {
                // Converted first, so that failures from here on are reported under the right
                // command and IsAutoScan has a value.
                _currentCommand = _commandLineArguments.ToTransferCommand();
                if (ScopeIncludesPatches)
                {
                    // Deserialized with validation and kept in _patchRequestData; the patch
                    // branches of Scan, Download and Install rely on it being set here.
                    _patchRequestData = DataUtil.DeserializeFromFile<PatchRequestData>(_commandLineArguments.PatchActionFile, validateObject: true);

                    var cmdLineValidator = new CommandLine.CommandLineValidator();
                    // Rejects a run whose JSON action disagrees with the command-line command
                    // before any patch work starts.
                    cmdLineValidator.ValidateCommandLineParamAndJsonActionCompliant(_patchRequestData.Action, _commandLineArguments.Command);
                }
                
                // Created for every run from the scope flag and the scan file; both software
                // branches of Scan use it.
                _softwareScanModule =
                    new SoftwareScanModule(ScopeIncludesSoftware, _commandLineArguments.SoftwareScanFile);

                // The GPO feature-update settings are read and logged for every command,
                // ClearDownloads included.
                FeatureUpdateGPOSettings.ReadData();
                _log.Info(FeatureUpdateGPOSettings.GetTargetReleaseVersionInfo());
                _log.Info(FeatureUpdateGPOSettings.GetDeferFeatureUpdatesInfo());

                // Each branch ends by setting the operation result. Response data that is not null
                // is attached to the result file as the patch scan result.
                switch (_commandLineArguments.Command)
                {
                    case ApplicationArguments.RunMode.Scan:
                        // IsAutoScan here reflects only the converted command, so an auto-scan
                        // invocation skips the patch scan in a PatchAndSoftware scope.
                        AddResponseDataToResultFile(Scan(IsAutoScan)?.ToPatchResponseData());
                        break;
                    case ApplicationArguments.RunMode.Download:
                        AddResponseDataToResultFile(Download()?.ToPatchResponseData());
                        break;
                    case ApplicationArguments.RunMode.Install:
                        AddResponseDataToResultFile(Install()?.ToPatchResponseData());
                        break;
                    case ApplicationArguments.RunMode.DownloadAndInstall:
                        AddResponseDataToResultFile(DownloadAndInstall());
                        break;
                    case ApplicationArguments.RunMode.ClearDownloads:
                        // Clear produces no response data, so the result is set directly; with no
                        // modules, the evaluator gets two null statuses.
                        Clear();
                        SetOperationResult();
                        break;
                    default:
                        // Thrown inside the try, so an unknown command ends as a handled failure
                        // with an exit code from HandleException instead of escaping Run.
                        throw new InvalidOperationException("Invalid command specified.");
                }
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            // Runs after success and failure alike; Cleanup itself decides from the exit code
            // whether to delete anything.
            Cleanup();
            _resultFile.ExecutionTime = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - startTicks);
            // Never returns, because SaveAndExit always ends in a TerminationException.
            SaveAndExit(_operationResult, _commandLineArguments.Command);
        }

        #endregion

        #region private methods

#pragma warning disable CS0618
        /// <summary>
        /// Initializes bmaLogger that we can get log messages from the bMA via mailslot.
        /// </summary>
        /// <exception cref="TerminationException"></exception>
        public void InitBmaLogger()
        {
            // Only a software scope needs the bMA logger. If construction fails, startup ends with
            // InitializeExtendedLoggingFailed and the cause kept as the inner exception.
            if (ScopeIncludesSoftware)
            {
                try
                {
                    // Messages arriving from the bMA are routed through Bma2Log4net.
                    _bmaLogger = new BmaMailslotLogger(Bma2Log4net);
                }
                catch (Exception ex)
                {
                    _log.Error(
                        $"Failed to initialize BmaMailslotLogger. Is a bMA running on this computer? ({ex.GetType().Name}: {ex.Message})");
                    throw new TerminationException(ExitCode.InitializeExtendedLoggingFailed, ex);
                }
            }
            else
            {
                _log.Info("Not running in software mode. No bMA logging will be initialized.");
            }
        }
#pragma warning restore CS0618

        /// <summary>
        /// Deletes old downloads on success.
        /// </summary>
        private void Cleanup()
        {
            // _operationResult is always set by this point. A DeleteOldDownloads of zero or below
            // turns deletion off; any positive value, such as 7, is passed unchanged to
            // FileUtils.DeleteOldFiles.
            if ((_operationResult.ExitCode == ExitCode.Success ||
                 _operationResult.ExitCode == ExitCode.SuccessRebootRequired) &&
                _commandLineArguments.DeleteOldDownloads > 0)
            {
                FileUtils.DeleteOldFiles(_commandLineArguments.DeleteOldDownloads, _log);
            }
        }

        /// <summary>
        /// Adds the ResponseData to the resultFile.
        /// </summary>
        private void AddResponseDataToResultFile(PatchResponseData? patchResponseData)
        {
            // Called first so the exit code is known before it is copied into the response; with
            // null data only the result and the status check are applied.
            SetOperationResult();
            if(patchResponseData != null)
            {
                patchResponseData.OperationResult = _operationResult.ToOperationResultDTO;
                string json = DataUtil.Serialize(patchResponseData, validateObject: true);
                // Stored under the patch scan result file name whether the data came from a scan,
                // a download or an install.
                _resultFile.AddFile(_resultFile.GetPatchScanResultFileName(), json);
            }
        }

        /// <summary>
        /// Determines (and sets) the OperationResult. Do not call multiple times, because of AutoScan!
        /// </summary>
        /// <exception cref="Exception"></exception>
        private void SetOperationResult()
        {
            // Only evaluates while nothing is set, so a result from HandleException or an earlier
            // call is kept; the status check below still runs on every call.
            if(_operationResult == null)
            {
                switch (_commandLineArguments.Command)
                {
                    case ApplicationArguments.RunMode.Install:
                    case ApplicationArguments.RunMode.DownloadAndInstall:
                        // The patch status comes from the patch install module and the software
                        // status from the MSW update counts. A software download error makes the
                        // evaluation use Download instead of the current command, which after
                        // Install may already be AutoScan or AutoScanDownload.
                        _operationResult = _exitCodeEvaluator.GetOperationResult(
                            _installPatchModule == null ? null : 
                                                        new OperationStatusData(_installPatchModule.PatchesFailed,
                                                                                _installPatchModule.PatchesSucceeded,
                                                                                _installPatchModule.RebootRequiredGlobal), 
                            _installSoftwareModule == null ? null : 
                                                        new OperationStatusData(_installSoftwareModule.MswUpdatesFailed,
                                                                                _installSoftwareModule.MswUpdatesSucceeded,
                                                                                _installSoftwareModule.RebootRequired),
                            (_installSoftwareModule?.DownloadError ?? false) ? TransferCommand.Download : _currentCommand,
                            _commandLineArguments.Verbose);
                        break;
                    case ApplicationArguments.RunMode.Download:
                        // Uses the download module's counts for patches, and the software module,
                        // which Download only fills when the command is Download.
                        _operationResult = _exitCodeEvaluator.GetOperationResult(
                            _downloadModule == null ? null :
                                                        new OperationStatusData(_downloadModule.PatchesFailed,
                                                                                _downloadModule.PatchesSucceeded,
                                                                                _downloadModule.RebootRequiredGlobal),
                            _installSoftwareModule == null ? null : 
                                                        new OperationStatusData(_installSoftwareModule.MswUpdatesFailed,
                                                                                _installSoftwareModule.MswUpdatesSucceeded,
                                                                                _installSoftwareModule.RebootRequired),
                            _currentCommand,
                            _commandLineArguments.Verbose);
                        break;
                    default:
                        // Scan and ClearDownloads have no module counts, so the evaluator only
                        // sees the command and the verbose flag.
                        _operationResult = _exitCodeEvaluator.GetOperationResult(null, null, _currentCommand,
                            _commandLineArguments.Verbose);
                        break;
                }
            }
            
            // Keeps the status consistent with the exit code: a positive code turns Success into
            // Failure. For example, code 5 gives "ExitCode= 5 - " followed by the enum name. A
            // status that is already Failure keeps its own message.
            if(_resultFile.Status == ExecutionStatus.Success && (int)_operationResult.ExitCode > 0)
            {
                _resultFile.SetStatus(ExecutionStatus.Failure, _currentCommand,
                    $"ExitCode= {(int) _operationResult.ExitCode} - {_operationResult.ExitCode}");
            }
        }

        /// <summary>
        /// Saves all resultfiles and exits normally. 
        /// </summary>
        /// <exception cref="TerminationException"></exception>
        private void SaveAndExit(OperationResultInternal operationResult, ApplicationArguments.RunMode command)
        {
            try
            {
                // Resolved inside the try, so a failure here is also reported as
                // FailedToSaveResultFile.
                var outputDir = FileUtils.GetOutputDirectory(_commandLineArguments.Output, _log);

                // The scope alone decides which result groups are written; any other scope writes
                // nothing but still exits with the code.
                switch (_commandLineArguments.Scope)
                {
                    case ApplicationArguments.RunScope.Patch:
                        _resultFile.SavePatchesScanResults(outputDir);
                        break;
                    case ApplicationArguments.RunScope.Software:
                        _resultFile.SaveSoftwareScanResults(outputDir);
                        break;
                    case ApplicationArguments.RunScope.PatchAndSoftware:
                        _resultFile.SavePatchesScanResults(outputDir);
                        _resultFile.SaveSoftwareScanResults(outputDir);
                        break;
                }
                

                // Failure codes are logged with their number and message. The HRESULT and verbose
                // text are added only when verbose output was requested and the text is present;
                // success codes log their enum description.
                if (operationResult.ExitCode != ExitCode.Success &&
                    operationResult.ExitCode != ExitCode.SuccessRebootRequired)
                {
                    _log.Error(
                        $"The command '{command}' was not executed successfully. " +
                        $"ExitCode: {(int)operationResult.ExitCode}, " +
                        $"Error message: {operationResult.ErrorMsg}");
                    if (_commandLineArguments.Verbose &&
                        !string.IsNullOrWhiteSpace(operationResult.VerboseMessage))
                    {
                        _log.Error($"HRESULT: {operationResult.HRESULT}, Message: {operationResult.VerboseMessage}");
                    }
                }
                else
                {
                    _log.Info(operationResult.ExitCode.GetEnumDescription() ?? "");
                }

                // Thrown on success too: the exit code reaches the caller only through this
                // exception.
                throw new TerminationException(operationResult.ExitCode);
            }
            catch (TerminationException)
            {
                // Rethrown unchanged so the run's own exit code is not replaced by the catch-all
                // below.
                throw;
            }
            catch (Exception e)
            {
                _log.Fatal("Failed to save one or more result file(s) with error: " + e.Message);
                // Any other failure, whether in the output directory or a save, replaces the run's
                // exit code with FailedToSaveResultFile.
                throw new TerminationException(ExitCode.FailedToSaveResultFile, e);
            }
        }

        /// <summary>
        /// Handles an exception that occured and sets all necessary output files.
        /// </summary>
        private void HandleException(Exception exc)
        {
            // Exceptions that carry no exit code of their own fall back to UnexpectedError.
            ExitCode exitCode = ExitCode.UnexpectedError;

            if (exc is ExceptionWithExitCode exceptionWithExitCode)
            {
                exitCode = exceptionWithExitCode.ExitCode;
            }

            // The message is prefixed with the run mode, for example "Install: " followed by the
            // exception text.
            _resultFile.SetStatus(ExecutionStatus.Failure, _currentCommand, _commandLineArguments.Command + ": " + exc.Message);
            StringBuilder stackTraceAndMessages = new StringBuilder();
#pragma warning disable CS8600
#pragma warning disable CS8602
#pragma warning disable CS8604
            // Walks from the outer exception down the InnerException chain and writes each one's
            // type, message and stack trace, separated by a dashed line. lastException ends as the
            // innermost exception, the only one logged.
            Exception? nextException = exc;
            var lastException = nextException;
            while (nextException != null)
            {
                lastException = nextException;
                stackTraceAndMessages.Append(nextException.GetType().Name + ": " + nextException.Message).AppendLine();
                stackTraceAndMessages.AppendLine(nextException.StackTrace);
                stackTraceAndMessages.AppendLine("--------------------------------------------------");
                nextException = nextException.InnerException;
            }

            if (lastException != null)
            {
                _log.Error(lastException.GetType().Name + ": " + lastException.Message);
            }
#pragma warning restore CS8600
#pragma warning restore CS8602
#pragma warning restore CS8604

            var st = stackTraceAndMessages.ToString();
            // The collected chain is stored as a separate exception file in the result file.
            _resultFile.AddFile(FileConsts.ExceptionFileName, st);

            // DetectSpecialExitCode may replace the code chosen above based on the exception
            // itself.
            exitCode = ExitCodeEvaluator.DetectSpecialExitCode(exc, exitCode);
            // Setting _operationResult here makes SetOperationResult, reached through
            // AddResponseDataToResultFile below, keep it instead of evaluating modules. The
            // verbose form also carries the HRESULT and a special message.
            _operationResult = _commandLineArguments.Verbose ?
                        new OperationResultInternal(exitCode, exitCode.GetEnumDescription(), exc.HResult,
                        ExitCodeEvaluator.DetectSpecialExitMessage(exc), _commandLineArguments.Verbose) :
                        new OperationResultInternal(exitCode, exitCode.GetEnumDescription(), _commandLineArguments.Verbose);

            // A failed Scan response is attached whatever the command was, so the patch result
            // file reports the failure; the Failure status set above stays untouched.
            AddResponseDataToResultFile(new PatchResponseData 
                                    {
                                        Action = Action.Scan, 
                                        Timestamp = DateTime.UtcNow,
                                        OperationResult = _operationResult.ToOperationResultDTO, 
                                        Success = false 
                                    });
        }

        private void Clear()
        {
            // Every deletion goes through the install module, relative to its main directory.
            var installModule = new InstallModule();
            var mainDir = InstallModule.GetMainDirName();
            var success = true;

            // DeleteObject picks the target: "All" in any case removes every subdirectory, the
            // install file name removes the directories of each ID listed in the software install
            // file, and anything else is taken as a single ID.
            if (_commandLineArguments.DeleteObject.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                var directories = Directory.EnumerateDirectories(mainDir);

                foreach (var directory in directories)
                {
                    // &= does not short-circuit, so every directory is still attempted after a
                    // failure, and one failed deletion marks the whole clear as Failure. With no
                    // subdirectories, success stays true.
                    success &= installModule.DeleteDirectory(directory);
                }
            }
            else if (_commandLineArguments.DeleteObject.Equals(FileConsts.InstallFileName, StringComparison.OrdinalIgnoreCase))
            {
                var ids = installModule.GetIDsFromInstallFile(_commandLineArguments.SoftwareInstallFile);

                foreach (var id in ids)
                {
                    // Each ID has an install directory and a download directory, both named by
                    // prefix plus ID.
                    success &=
                        installModule.DeleteDirectory(Path.Combine(mainDir, DirConsts.InstallDirNamePrefix + id));
                    success &=
                        installModule.DeleteDirectory(Path.Combine(mainDir, DirConsts.DownloadDirNamePrefix + id));
                }
            }
            else
            {
                // For example, a DeleteObject of "abc" deletes the main directory combined with
                // InstallDirNamePrefix plus "abc" and with DownloadDirNamePrefix plus "abc".
                success &= installModule.DeleteDirectory(
                    Path.Combine(mainDir, DirConsts.InstallDirNamePrefix + _commandLineArguments.DeleteObject));
                success &= installModule.DeleteDirectory(
                    Path.Combine(mainDir, DirConsts.DownloadDirNamePrefix + _commandLineArguments.DeleteObject));
            }

            // The status is always reported under ClearAll, whatever DeleteObject was.
            _resultFile.SetStatus(success ? ExecutionStatus.Success : ExecutionStatus.Failure,
                TransferCommand.ClearAll, null);
        }

        /// <summary>
        /// Returns patch scan data only when a patch scan ran; a software-only scan or an auto-scan
        /// returns null, and its results go straight into the result file.
        /// </summary>
        private PatchScanResponseData? Scan(bool autoScan)
        {
            PatchScanResponseData? patchScanResponseData = null;

            switch (_commandLineArguments.Scope)
            {
                case ApplicationArguments.RunScope.Patch:
                    // _patchRequestData is set in Run whenever patches are in scope, which covers
                    // this branch.
                    patchScanResponseData = _patchesProcessor.ScanForPatches(new PatchScanModule(), _patchRequestData!,
                        _commandLineArguments.Verbose);
                    break;
                case ApplicationArguments.RunScope.Software:
                    _softwareProcessor.ScanForInstalledSoftware(_resultFile, _softwareScanModule!);
                    _resultFile.SetStatus(ExecutionStatus.Success, _currentCommand);
                    break;
                case ApplicationArguments.RunScope.PatchAndSoftware:
                    if (!autoScan) // we do not need to scan for patches if running an AutoScan (just for setting the status in the main file)
                        patchScanResponseData = _patchesProcessor.ScanForPatches(new PatchScanModule(),
                            _patchRequestData!, _commandLineArguments.Verbose);

                    // The processor writes the software results into _resultFile, and Success is
                    // only set after that call returns.
                    _softwareProcessor.ScanForInstalledSoftware(_resultFile, _softwareScanModule!);
                    _resultFile.SetStatus(ExecutionStatus.Success, _currentCommand);
                    break;
            }

            return patchScanResponseData;
        }

        /// <summary>
        /// Only the patch part returns data; the software part stores its module for
        /// SetOperationResult.
        /// </summary>
        private PatchDownloadResponseData? Download()
        {
            PatchDownloadResponseData? patchDownloadResponseData = null;

            switch (_commandLineArguments.Scope)
            {
                case ApplicationArguments.RunScope.Patch:
                    // Kept in a field so SetOperationResult can read its failed, succeeded and
                    // reboot values afterwards.
                    _downloadModule = new DownloadModule();
                    patchDownloadResponseData = _patchesProcessor.DownloadPatches(new PatchScanModule(), _downloadModule,
                        _patchRequestData!, _commandLineArguments.Verbose);
                    break;
                case ApplicationArguments.RunScope.Software:
                    // Software is handled here only when the current command is Download;
                    // otherwise this branch does nothing.
                    if (_currentCommand == TransferCommand.Download)
                    {
                        _installSoftwareModule = _softwareProcessor.InstallSoftware(_resultFile, _commandLineArguments, _currentCommand);
                    }
                    break;
                case ApplicationArguments.RunScope.PatchAndSoftware:
                    _downloadModule = new DownloadModule();
                    patchDownloadResponseData = _patchesProcessor.DownloadPatches(new PatchScanModule(), _downloadModule,
                        _patchRequestData!, _commandLineArguments.Verbose);
                    
                    if (_currentCommand == TransferCommand.Download)
                    {
                        _installSoftwareModule = _softwareProcessor.InstallSoftware(_resultFile, _commandLineArguments, _currentCommand);
                    }
                    break;
            }
            return patchDownloadResponseData;
        }

        private PatchInstallResponseData? Install()
        {
            PatchInstallResponseData? patchInstallResponseData = null;

            switch (_commandLineArguments.Scope)
            {
                case ApplicationArguments.RunScope.Patch:
                    // Stored for SetOperationResult, like the download module.
                    _installPatchModule = new InstallPatchModule();
                    patchInstallResponseData = _patchesProcessor.InstallPatches(new PatchScanModule(), _installPatchModule,
                        _patchRequestData!, _commandLineArguments.Verbose);
                    break;
                case ApplicationArguments.RunScope.Software:
                    _installSoftwareModule = _softwareProcessor.InstallSoftware(_resultFile, _commandLineArguments, _currentCommand);
                    break;
                case ApplicationArguments.RunScope.PatchAndSoftware:
                    _installPatchModule = new InstallPatchModule();
                    patchInstallResponseData = _patchesProcessor.InstallPatches(new PatchScanModule(), _installPatchModule,
                        _patchRequestData!, _commandLineArguments.Verbose);
                    // In the combined scope, patches are installed before software.
                    _installSoftwareModule = _softwareProcessor.InstallSoftware(_resultFile, _commandLineArguments,
                        _currentCommand);
                    break;
            }

            // Decides whether a software install is followed by an automatic scan. The skip cases
            // are checked in this order: download only, option off, reboot required; each still
            // marks the result file as Success.
            if (ScopeIncludesSoftware)
            {
                if (_currentCommand == TransferCommand.Download)
                {
                    _log.Debug("AutoScan will not be executed for DownloadOnly");
                    _resultFile.SetStatus(ExecutionStatus.Success, _currentCommand);
                }
                else if (!_commandLineArguments.AutoScan)
                {
                    _log.Debug("AutoScan after installation skipped by command line option");
                    _resultFile.SetStatus(ExecutionStatus.Success, _currentCommand);
                }
                else if (_installSoftwareModule!.RebootRequired)
                {
                    _log.Debug("AutoScan after installation skipped because a reboot is required");
                    _resultFile.SetStatus(ExecutionStatus.Success, _currentCommand);
                }
                else
                {
                    // The scan's status file is named after the job id and sits in the directory
                    // of the software module's status file; it gets the start and finish messages
                    // around the scan.
                    var statusFile = Path.Combine(Path.GetDirectoryName(_installSoftwareModule.StatusFile)!,
                        _commandLineArguments.JobId);
                    _log.Debug("Perform automatic scan after patch installation");
                    FileUtils.UpdateStatus(statusFile, "Start Scan (after patch and MSW update installation)");
                    // InstallOnly becomes AutoScan and every other command AutoScanDownload. This
                    // makes IsAutoScan true, so Scan skips the patch scan and only rescans
                    // software, and SetOperationResult later sees the changed command.
                    _currentCommand = _currentCommand == TransferCommand.InstallOnly
                        ? TransferCommand.AutoScan
                        : TransferCommand.AutoScanDownload;
                    // The scan's return value is discarded; this method still returns the install
                    // data.
                    Scan(IsAutoScan);
                    FileUtils.UpdateStatus(statusFile, "Finished Scan");
                }
            }

            return patchInstallResponseData;
        }

        private PatchResponseData? DownloadAndInstall()
        {
            // Both phases always run, even if the download returns nothing, and their modules feed
            // SetOperationResult either way.
            var downloadResult = Download()?.ToPatchResponseData();
            var installResult = Install()?.ToPatchResponseData();

            // Without download data, the install data is dropped as well and null is returned, so
            // no patch result file is added for this run.
            if(downloadResult == null)
            {
                return null;
            }

            // The download response carries the merged result. The installation result, success
            // and operation result come from the install phase, and a missing install result means
            // Success is false.
            downloadResult.InstallationResult = installResult?.InstallationResult;
            downloadResult.Success = installResult?.Success ?? false;
            // This fallback is overwritten in AddResponseDataToResultFile, which always sets
            // OperationResult from _operationResult.
            downloadResult.OperationResult = installResult?.OperationResult ?? 
                new OperationResultInternal(ExitCode.UnexpectedError, 
                                            ExitCode.UnexpectedError.GetEnumDescription(), 
                                            _commandLineArguments.Verbose).ToOperationResultDTO;                                  
            return downloadResult;
        }

        /// <summary>
        /// Callback given to BmaMailslotLogger; maps each bMA level to the matching log4net level.
        /// </summary>
        private void Bma2Log4net(BmaMailslotLogger.BmaLogLevel level, string message)
        {
            switch (level)
            {
                case BmaMailslotLogger.BmaLogLevel.Debug:
                    if (message.StartsWith("BFCSocket:", StringComparison.Ordinal)) // bFC provides a lot of logging on debug level -> redirect it to trace
                    {
                        (_log.Logger).Log(MethodBase.GetCurrentMethod()!.DeclaringType, log4net.Core.Level.Trace, message, null);
                    }
                    else
                    {
                        _log.Debug(message);
                    }
                    break;
                case BmaMailslotLogger.BmaLogLevel.Warning:
                    _log.Warn(message);
                    break;
                case BmaMailslotLogger.BmaLogLevel.Error:
                    _log.Error(message);
                    break;
                // ILog has no Trace method, so trace messages go through the underlying logger
                // with Level.Trace, passing this method's declaring type as the boundary log4net
                // uses to locate the caller.
                case BmaMailslotLogger.BmaLogLevel.Trace:
                    (_log.Logger).Log(MethodBase.GetCurrentMethod()!.DeclaringType, log4net.Core.Level.Trace, message, null);
                    break;
                case BmaMailslotLogger.BmaLogLevel.Info:
                // Info and any unrecognized level are logged as Info.
                default:
                    _log.Info(message);
                    break;
            }
        }

        #endregion
    }
