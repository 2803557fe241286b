/*
 * Turns the outcome of a welraTo run into an exit code, an exit message and a log line. The static
 * helpers map exceptions to special exit codes or messages. GetOperationResult combines the patch
 * and MSW status data into three values: a completion rate, whether the command installs, and
 * whether a reboot is required. It looks that triple up in a fixed mapping, logs a summary at a
 * level that matches the outcome, and returns an OperationResultInternal.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text;
using Solrovio.WELRATO.ActionResultData;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Helper;
using Solrovio.BSTOL;
using Newtonsoft.Json;
using log4net;

namespace Solrovio.WELRATO
{
    internal class ExitCodeEvaluator
    {
        private readonly ILog _log;

        /// <summary>
        /// Uses the logger registered for Program, so entries appear under the same logger name as
        /// the application entry point.
        /// </summary>
        internal ExitCodeEvaluator()
        {
            _log = LogManager.GetLogger(typeof(Program));
        }

        /// <summary>
        /// Lets the caller supply the logger that LogExitMessage writes to.
        /// </summary>
        internal ExitCodeEvaluator(ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// The cases are tested in order, so the first matching exception type decides the code. An
        /// exception that matches nothing, or fails a message filter, returns defaultExitCode.
        /// </summary>
        internal static ExitCode DetectSpecialExitCode(Exception exc, ExitCode defaultExitCode = ExitCode.Uninitialized)
        {
            switch (exc)
            {
                case ValidationException _:
                case JsonSerializationException _:
                case JsonReaderException _:
                    return ExitCode.JsonValidationError;
                case InvalidDataException _:
                    return ExitCode.InvalidInputFile;
                case OutOfMemoryException _:
                    return ExitCode.OutOfMemory;
                // Both wuauserv cases match on substrings of the exception message, so any
                // InvalidOperationException with other wording falls through to the default.
                case InvalidOperationException _ when exc.Message.Contains("Cannot start service wuauserv"):
                    return ExitCode.CannotStartWuauserv;
                case InvalidOperationException _ when exc.Message.Contains("Cannot stop wuauserv service"):
                    return ExitCode.CannotStopWuauserv;
                // A FileNotFoundException qualifies only when its message contains that HRESULT
                // text; otherwise the default code is returned.
                case FileNotFoundException _ when exc.Message.Contains("HRESULT: 0x80070002"):
                    return ExitCode.FileNotFound;
                default:
                    return defaultExitCode;
            }
        }

        /// <summary>
        /// Prefers a known Windows Update description of the exception's HResult, then a Windows
        /// Installer one, and falls back to the exception's own message.
        /// </summary>
        internal static string DetectSpecialExitMessage(Exception exc)
        {
            // Casting HResult to uint turns a negative failure code into its unsigned bit pattern,
            // so it matches the unsigned keys of both maps. The Windows Update map is consulted
            // first.
            if (!ExitCodeHelper.WindowsUpdateExitCodeMap.TryGetValue((uint)exc.HResult, out string message) &&
                !ExitCodeHelper.WindowsInstallerExitCodeMap.TryGetValue((uint)exc.HResult, out message))
            {
                message = exc?.Message;
            }

            return message;
        }

        /// <summary>
        /// Returns null only when both inputs are null. A non-null input with zero counts still
        /// counts and yields None.
        /// </summary>
        internal static OperationStatusData.CompletionRate? ComputeCompletionRate(OperationStatusData installPatchStatusData,
            OperationStatusData installMswStatusData)
        {
            if (installPatchStatusData == null && installMswStatusData == null)
            {
                return null;
            }

            // A missing status object contributes zero successes and zero failures to the sums
            // below.
            int succeeded = 0;
            int failed = 0;
            int succeededMsw = 0;
            int failedMsw = 0;
            
            if (installPatchStatusData != null)
            {
                succeeded = installPatchStatusData.Succeeded;
                failed = installPatchStatusData.Failed;
            }

            if (installMswStatusData != null)
            {
                succeededMsw = installMswStatusData.Succeeded;
                failedMsw = installMswStatusData.Failed;
            }

            int succeededSum = succeeded + succeededMsw;
            int failedSum = failed + failedMsw;
            // No success at all means None, even when nothing failed; for example 0 succeeded and
            // 0 failed gives None.
            if (succeededSum == 0)
            {
                return OperationStatusData.CompletionRate.None;
            }

            // Example: 4 patches succeeded and 0 failed, with MSW data null, gives All. With 4
            // succeeded and 1 failed, the result is Some.
            if (failedSum == 0)
            {
                return OperationStatusData.CompletionRate.All;
            }
            return OperationStatusData.CompletionRate.Some;
        }

        /// <summary>
        /// Derives the completion rate, the installation flag and the reboot flag, maps them to an
        /// exit code, and logs the summary before it builds the result. The enum description of the
        /// exit code serves as the exit message.
        /// </summary>
        internal OperationResultInternal GetOperationResult(
            OperationStatusData installPatchStatusData,
            OperationStatusData installMswStatusData,
            TransferCommand currentCommand,
            bool verbose = false)
        {
            var completionRate = ComputeCompletionRate(installPatchStatusData, installMswStatusData);
            // Only these four commands count as installations; any other command is treated as a
            // download when the log text is built.
            bool installation = currentCommand is
                TransferCommand.InstallPatchesAndMswUpdates or
                TransferCommand.InstallPatches or
                TransferCommand.InstallFeatureUpdates or
                TransferCommand.InstallMswUpdates;
            var rebootRequired = IsRebootRequired(installPatchStatusData, installMswStatusData, currentCommand);

            var exitCode = DetermineExitCode(completionRate, installation, rebootRequired);
            var exitMessage = EnumHelper.GetEnumDescription(exitCode);
            LogExitMessage(exitCode, installPatchStatusData, installMswStatusData, installation, rebootRequired);

            return new OperationResultInternal(exitCode, exitMessage, verbose);
        }

        /// <summary>
        /// A reboot is reported when either status says so, except for the
        /// DownloadPatchesAndMswUpdates command. For that command the answer is always false.
        /// </summary>
        private static bool IsRebootRequired(OperationStatusData installPatchStatusData, OperationStatusData installMswStatusData, TransferCommand currentCommand)
        {
            return (installPatchStatusData?.RebootRequired == true || installMswStatusData?.RebootRequired == true)
                   && currentCommand != TransferCommand.DownloadPatchesAndMswUpdates;
        }

        /// <summary>
        /// Any combination of rate, installation and reboot that is missing from ExitCodeMappings
        /// becomes UnexpectedError; this includes a null rate unless the mapping has a key for it.
        /// </summary>
        private static ExitCode DetermineExitCode(OperationStatusData.CompletionRate? completionRate, bool installation, bool rebootRequired)
        {
            (OperationStatusData.CompletionRate? Type, bool Installation, bool RebootRequired) keyTuple = (completionRate, installation, rebootRequired);
            return ErrorHandlingConsts.ExitCodeMappings.TryGetValue(keyTuple, out var rc) ? rc : ExitCode.UnexpectedError;
        }

        /// <summary>
        /// Formats failures as "&lt;failed/total&gt;"; for example 2 failed and 5 succeeded gives
        /// "&lt;2/7&gt;". It returns an empty string for null data or zero failures, which tells
        /// the caller to leave that part out.
        /// </summary>
        private static string GetErrorMessage(OperationStatusData statusData)
        {
            if (statusData?.Failed > 0)
            {
                string failed = statusData.Failed.ToString();
                string total = (statusData.Succeeded + statusData.Failed).ToString();
                string message = "<" + failed + "/" + total + ">";
                return message;
            }
            return string.Empty;
        }
        
        /// <summary>
        /// An UnexpectedError gets only a short error line. Otherwise the message is built as, for
        /// example, "welraTo finished with errors; &lt;2/7&gt; patches failed to install; Reboot is
        /// Required".
        /// </summary>
        private void LogExitMessage(ExitCode exitCode, OperationStatusData installPatchStatusData, OperationStatusData installMswStatusData,
            bool installation, bool rebootRequired)
        {
            if (exitCode == ExitCode.UnexpectedError)
            {
                _log.ErrorFormat("welraTo failed with an internal error; exitcode={0}", exitCode);
                return;
            }

            // A null status is treated as having no failures, because the null comparison with >
            // is false.
            bool haveAnyError = installPatchStatusData?.Failed > 0 || installMswStatusData?.Failed > 0;
            var exitMessageBuilder = new StringBuilder(128);

            if (haveAnyError)
            {
                exitMessageBuilder.Append("welraTo finished with errors");
                var operation = installation ? "install" : "download";
                var errorMessagePatches = GetErrorMessage(installPatchStatusData);
                var errorMessageMswUpdates = GetErrorMessage(installMswStatusData);
                if (!string.IsNullOrEmpty(errorMessagePatches))
                {
                    exitMessageBuilder.Append("; ").Append(errorMessagePatches).Append(" patches failed to ").Append(operation);
                }

                if (!string.IsNullOrEmpty(errorMessageMswUpdates))
                {
                    exitMessageBuilder.Append("; ").Append(errorMessageMswUpdates).Append(" MSW updates failed to ").Append(operation);
                }
            }
            else
            {
                exitMessageBuilder.Append("welraTo finished without errors");
            }

            if (rebootRequired)
            {
                exitMessageBuilder.Append("; Reboot is Required");
            }

            string exitMessage = exitMessageBuilder.ToString();
            // The log level follows severity: any failure is logged as Error, a required reboot
            // alone as Warn, and a clean run as Info.
            if (haveAnyError)
            {
                _log.Error(exitMessage);
            }
            else if (rebootRequired)
            {
                _log.Warn(exitMessage);
            }
            else
            {
                _log.Info(exitMessage);
            }
        }
    }
}
