/*
 * Turns the raw argument array into an ApplicationArguments object, and stops the process through
 * TerminationException when help is asked for or the input is wrong. ParseCommandLineInternal
 * seeds defaults, splits each token with TryParseKey and hands the key and value to HandleArg. It
 * then checks the required options and the files each command needs, collecting messages in a
 * CommandLineParserResult instead of throwing. Only once that result is free of errors does
 * DetermineRunScope derive Scope from which files were given. The help text is built once into a
 * static field and printed both for help and for any error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Solrovio.BSTOL;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using log4net;

namespace Solrovio.WELRATO.CommandLine
{
    /// <summary>
    /// Parses the command line for the welraTo.
    /// </summary>
    public static class CommandLineParser
    {
		/// <summary>
		/// Parse errors are logged here before the help text is shown, while SoftwareDownloadPath
		/// problems are only logged as warnings.
		/// </summary>
		private static readonly ILog _log = LogManager.GetLogger(typeof(CommandLineParser));

        /// <summary>
        /// Parse and validate the command line arguments.
        /// </summary>
        /// <exception cref="TerminationException"></exception>
        public static ApplicationArguments ParseCommandLine(string[] args)
        {
            // Parsing never throws for bad input. Every problem comes back as a message in the
            // result, and the exit code is chosen below.
            var result = ParseCommandLineInternal(args);

            // Help wins over everything else: when any token is a help switch, no other argument
            // is parsed. So '-c Bogus -h' prints help and ends with ExitCode.Success.
            if (result.HelpCalled)
            {
                Console.WriteLine(HelpText);
                throw new TerminationException(ExitCode.Success);
            }

            if (result.HasErrors)
            {
                _log.ErrorFormat("Command line errors: {0}", result.ErrorText);
                Console.WriteLine(HelpText);

                // An empty inline value, an unknown Command name or a missing Command or JobId
                // sets this flag. Any other error, such as an unrecognized token or a bad boolean,
                // leads to CommandLineParameterParseError instead.
                if (result.HasMissingRequiredArgument)
                    throw new TerminationException(ExitCode.MissingMandatoryCommandLineParameter);

                throw new TerminationException(ExitCode.CommandLineParameterParseError);
            }

            // Runs only on an error-free result, after ValidateCommandFileRequirements has seen
            // the files, so Scope reflects a combination the parser already accepted.
            DetermineRunScope(result.ApplicationArguments);

            return result.ApplicationArguments;
        }

        /// <summary>
        /// Returns a result rather than throwing, so it can be called on its own. ParseCommandLine
        /// is the caller that turns its errors into exit codes.
        /// </summary>
        internal static CommandLineParserResult ParseCommandLineInternal(string[] args)
        {
            if (args.Any(IsHelpArg))
                return new CommandLineParserResult { HelpCalled = true };

            // Defaults are set before any token is read, so an option on the command line
            // overwrites them, and an option repeated later overwrites the earlier one. The two
            // time strings use the invariant constant TimeSpan format, giving '01:00:00' and
            // '14.00:00:00'.
            var result = new CommandLineParserResult
            {
                ApplicationArguments = new ApplicationArguments()
                {
                    ClientId = TransferFile.GetHostIdentification(),
                    AutoScan = true,
                    Verbose = false,
                    IgnoreRequiredReboot = false,
                    DeleteOldDownloads = -1,
                    ClearDownloadedFilesOnError = false,
                    DeleteObject = null,
                    FileDepotUrl = null,
                    TimeoutMswInstallString = TimeSpan.FromHours(1).ToString(null, CultureInfo.InvariantCulture),
                    FileDepotRetentionTimeString = TimeSpan.FromDays(14).ToString(null, CultureInfo.InvariantCulture),
                    UseFileDepotFallback = true
                }
            };

            bool hasError = false;

            // An empty array returns at once with only this message, so the Command and JobId
            // checks below add nothing of their own.
            if (args.Length == 0)
            {
                result.Errors.Add("No arguments provided.");
                result.HasMissingRequiredArgument = true;
                return result;
            }

            // i also advances inside the loop when a separate value is consumed, so each value
            // token is read once and never treated as a key.
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];

                // A token that is neither a prefixed switch nor a NAME=value word is reported and
                // skipped. An example is a second value in '-j 1 2', where '2' is unrecognized.
                if (!TryParseKey(arg, out var key, out var inlineValue))
                {
                    result.Errors.Add("Unrecognized argument: '" + arg + "'");
                    hasError = true;
                    continue;
                }

                // An explicit but empty inline value, as in '--JobId=', is recorded without
                // setting hasError. The required checks therefore still run and also report JobId
                // as missing.
                if (inlineValue == string.Empty)
                {
                    result.Errors.Add("Option '--" + key + "' requires a value.");
                    result.HasMissingRequiredArgument = true;
                    continue;
                }

                // A key written without '=' or ':' takes the next token as its value, unless that
                // token starts with '-' or '/'. So '-j 42' gives JobId 42, while
                // '--DeleteOldDownloads -1' leaves the value null and treats '-1' as the unknown
                // key '1'. A boolean switch given alone, such as '-v', gets a null value.
                if (inlineValue == null && i + 1 < args.Length && !IsKey(args[i + 1]))
                {
                    i++;
                    inlineValue = args[i];
                }

                // HandleArg returns false only for a key it does not know. Problems with a known
                // key's value are added to Errors inside it and still count as handled.
                if (!HandleArg(key, inlineValue, result))
                {
                    result.Errors.Add("Unknown argument: '" + key + "'");
                    hasError = true;
                }
            }

            // Unrecognized or unknown tokens end parsing here, so the required and per-command
            // checks are skipped and only those messages are reported.
            if (hasError)
                return result;

            // CommandSeen and JobIdSeen are set only by a valid value. An invalid Command
            // therefore reports its own message and is also counted as missing here.
            if (!result.CommandSeen)
            {
                result.Errors.Add("Required argument missing: Command.");
                result.HasMissingRequiredArgument = true;
            }
            if (!result.JobIdSeen)
            {
                result.Errors.Add("Required argument missing: JobId.");
                result.HasMissingRequiredArgument = true;
            }

            // Runs even when Command was not seen. Command then holds whatever value
            // ApplicationArguments started with, so a file message may appear next to the
            // missing-Command one.
            ValidateCommandFileRequirements(result);

            return result;
        }

        /// <summary>
        /// Maps one key, in any letter case, to a property of result.ApplicationArguments, with
        /// long names and single-letter short forms sharing a case. Because TryParseKey already
        /// stripped the prefix, '-c', '--c', '/c' and '--Command' all arrive here the same way.
        /// </summary>
        private static bool HandleArg(string key, string value, CommandLineParserResult result)
        {
            switch (key.ToUpperInvariant())
            {
                case "COMMAND":
                case "C":
                    if (string.IsNullOrEmpty(value))
                    {
                        result.Errors.Add("No value provided for Command.");
                        return true;
                    }
                    ApplicationArguments.RunMode cmdMode;
                    // With ignoreCase, 'scan' and 'SCAN' both parse. Numeric text such as '42'
                    // also parses even when no member has that value, which CommandLineValidator
                    // later catches through Enum.IsDefined.
                    if (!Enum.TryParse(value, true, out cmdMode))
                    {
                        result.Errors.Add(
                            "Invalid value for Command: '" + value +
                            "'. Expected: " + string.Join(", ", Enum.GetNames(typeof(ApplicationArguments.RunMode))) + ".");
                        // An unparseable Command is reported as a missing required argument, so
                        // the process ends with MissingMandatoryCommandLineParameter.
                        result.HasMissingRequiredArgument = true;
                        return true;
                    }
                    result.ApplicationArguments.Command = cmdMode;
                    result.CommandSeen = true;
                    break;

                case "JOBID":
                case "J":
                    if (string.IsNullOrEmpty(value))
                    {
                        result.Errors.Add("No value provided for JobId.");
                        return true;
                    }
                    result.ApplicationArguments.JobId = value;
                    result.JobIdSeen = true;
                    break;

                case "SOFTWAREINSTALLFILE":
                case "F":
                    if (string.IsNullOrEmpty(value))
                    {
                        result.Errors.Add("No value provided for SoftwareInstallFile.");
                        return true;
                    }
                    result.ApplicationArguments.SoftwareInstallFile = value;
                    break;

                case "SOFTWARESCANFILE":
                case "S":
                    if (string.IsNullOrEmpty(value))
                    {
                        result.Errors.Add("No value provided for SoftwareScanFile.");
                        return true;
                    }
                    result.ApplicationArguments.SoftwareScanFile = value;
                    break;

                case "PATCHACTIONFILE":
                    if (string.IsNullOrEmpty(value))
                    {
                        result.Errors.Add("No value provided for PatchActionFile.");
                        return true;
                    }
                    result.ApplicationArguments.PatchActionFile = value;
                    break;

                case "OUTPUT":
                case "O":
                    if (string.IsNullOrEmpty(value))
                    {
                        result.Errors.Add("No value provided for Output.");
                        return true;
                    }
                    result.ApplicationArguments.Output = value;
                    break;

                case "CLIENTID":
                case "I":
                    if (string.IsNullOrEmpty(value))
                    {
                        result.Errors.Add("No value provided for ClientId.");
                        return true;
                    }
                    result.ApplicationArguments.ClientId = value;
                    break;

                case "VERBOSE":
                case "V":
                    // ParseBool returns null for a null value too, so '-v' with nothing after it
                    // produces this message with empty quotes.
                    var vb = ParseBool(value);
                    if (vb == null) { result.Errors.Add("Invalid value for Verbose: '" + value + "'. Expected: true or false."); return true; }
                    result.ApplicationArguments.Verbose = vb.Value;
                    break;

                case "FILEDEPOTURL":
                case "D":
                    if (string.IsNullOrEmpty(value))
                    {
                        result.Errors.Add("No value provided for FileDepotUrl.");
                        return true;
                    }
                    result.ApplicationArguments.FileDepotUrl = value;
                    break;

                // DownloadRoute and AuthHeader are stored without any check, so they can end up
                // null or empty when given without a value.
                case "DOWNLOADROUTE":
                    result.ApplicationArguments.DownloadRoute = value;
                    break;

                case "AUTOSCAN":
                    var asc = ParseBool(value);
                    if (asc == null) { result.Errors.Add("Invalid value for AutoScan: '" + value + "'. Expected: true or false."); return true; }
                    result.ApplicationArguments.AutoScan = asc.Value;
                    break;

                case "IGNOREREQUIREDREBOOT":
                    var ir = ParseBool(value);
                    if (ir == null) { result.Errors.Add("Invalid value for IgnoreRequiredReboot: '" + value + "'. Expected: true or false."); return true; }
                    result.ApplicationArguments.IgnoreRequiredReboot = ir.Value;
                    break;

                case "DELETEOLDDOWNLOADS":
                    if (string.IsNullOrEmpty(value)) { result.Errors.Add("No value provided for DeleteOldDownloads."); return true; }
                    int days;
                    // Integer style with the invariant culture accepts '30', '+30' and '-1', but
                    // rejects '30 days' and '1,000'.
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out days)) { result.Errors.Add("Invalid value for DeleteOldDownloads: '" + value + "'. Expected integer."); return true; }
                    result.ApplicationArguments.DeleteOldDownloads = days;
                    break;

                case "CLEARDOWNLOADEDFILESONERROR":
                    var cde = ParseBool(value);
                    if (cde == null) { result.Errors.Add("Invalid value for ClearDownloadedFilesOnError: '" + value + "'. Expected: true or false."); return true; }
                    result.ApplicationArguments.ClearDownloadedFilesOnError = cde.Value;
                    break;

                case "DELETEOBJECT":
                    if (string.IsNullOrEmpty(value)) { result.Errors.Add("No value provided for DeleteObject."); return true; }
                    result.ApplicationArguments.DeleteObject = value;
                    break;

                case "FILEDEPOTRETENTIONTIME":
                    if (string.IsNullOrEmpty(value)) { result.Errors.Add("No value provided for FileDepotRetentionTime."); return true; }
                    // The retention time and the MSW install timeout are kept as text, and nothing
                    // here checks that they parse as a TimeSpan.
                    result.ApplicationArguments.FileDepotRetentionTimeString = value;
                    break;

                case "USEFILEDEPOTFALLBACK":
                    var fb = ParseBool(value);
                    if (fb == null) { result.Errors.Add("Invalid value for UseFileDepotFallback: '" + value + "'. Expected: true or false."); return true; }
                    result.ApplicationArguments.UseFileDepotFallback = fb.Value;
                    break;

                case "AUTHHEADER":
                    result.ApplicationArguments.AuthHeader = value;
                    break;

                case "SOFTWAREDOWNLOADPATH":
                    // This is the only option whose empty value just logs a warning. It adds no
                    // error, and the property keeps its earlier value.
                    if (string.IsNullOrEmpty(value)) { _log.Warn("Parameter 'SoftwareDownloadPath' has no value. The default value will be used."); break; }
                    try
                    {
                        // GetFullPath resolves a relative path such as 'dl' against the current
                        // directory. If it throws on malformed input, the warning below is logged
                        // and parsing continues without an error.
                        var swDlPath = Path.GetFullPath(value);
                        result.ApplicationArguments.SoftwareDownloadPath = swDlPath;
                    }
                    catch
                    {
                        _log.Warn("Parameter 'SoftwareDownloadPath' has no valid value for software installation files path. The default value will be used.");
                    }
                    break;

                case "TIMEOUTMSWINSTALL":
                    if (string.IsNullOrEmpty(value)) { result.Errors.Add("No value provided for TimeoutMswInstall."); return true; }
                    result.ApplicationArguments.TimeoutMswInstallString = value;
                    break;

                default:
                    // An unknown key makes the caller record 'Unknown argument' and set hasError.
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Checks, per command, that at least one of the two acceptable input files was named. It
        /// only tests the properties for null and never touches the files themselves, which
        /// CommandLineValidator examines.
        /// </summary>
        private static void ValidateCommandFileRequirements(CommandLineParserResult result)
        {
            var args = result.ApplicationArguments;
            // ClearDownloads needs no file here, and a Command outside the listed cases passes
            // without a check.
            switch (args.Command)
            {
                case ApplicationArguments.RunMode.Scan:
                    if (args.SoftwareScanFile == null && args.PatchActionFile == null)
                    {
                        result.Errors.Add("Command 'Scan' requires 'SoftwareScanFile' or 'PatchActionFile'.");
                        result.HasMissingRequiredArgument = true;
                    }
                    break;
                case ApplicationArguments.RunMode.Install:
                case ApplicationArguments.RunMode.Download:
                case ApplicationArguments.RunMode.DownloadAndInstall:
                    if (args.SoftwareInstallFile == null && args.PatchActionFile == null)
                    {
                        result.Errors.Add($"Command '{args.Command}' requires 'SoftwareInstallFile' or 'PatchActionFile'.");
                        result.HasMissingRequiredArgument = true;
                    }
                    break;
                case ApplicationArguments.RunMode.ClearDownloads:
                    break;
            }
        }

        /// <summary>
        /// Sets Scope from which input files are present, testing the properties that HandleArg
        /// filled only for null.
        /// </summary>
        private static void DetermineRunScope(ApplicationArguments args)
        {
            var hasSoftware = (args.SoftwareScanFile != null || args.SoftwareInstallFile != null);
            var hasPatch = (args.PatchActionFile != null);

            // ClearDownloads is always given software scope, whatever files were named. For any
            // other command with neither kind of file, Scope is not assigned and keeps its earlier
            // value. For example, '-c Install --SoftwareInstallFile a.txt --PatchActionFile
            // p.json' gives PatchAndSoftware.
            if (args.Command == ApplicationArguments.RunMode.ClearDownloads)
                args.Scope = ApplicationArguments.RunScope.Software;
            else if (hasSoftware && hasPatch)
                args.Scope = ApplicationArguments.RunScope.PatchAndSoftware;
            else if (hasPatch)
                args.Scope = ApplicationArguments.RunScope.Patch;
            else if (hasSoftware)
                args.Scope = ApplicationArguments.RunScope.Software;
        }

        /// <summary>
        /// Accepts 'true' or 'false' in any case, and '1' or '0'. Anything else, including null and
        /// 'yes', yields null so the caller can report the bad value.
        /// </summary>
        private static bool? ParseBool(string value)
        {
            if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1") return true;
            if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) || value == "0") return false;
            return null;
        }

        /// <summary>
        /// '-?' and '/?' are compared ordinally, while the other forms ignore case, so '-H' and
        /// '/HELP' also count.
        /// </summary>
        private static bool IsHelpArg(string arg)
        {
            return string.Equals(arg, "-?", StringComparison.Ordinal)
                || string.Equals(arg, "/?", StringComparison.Ordinal)
                || string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, "/h", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, "/help", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides whether the token after a bare key is its value or the next key.
        /// </summary>
        private static bool IsKey(string arg)
        {
            return arg.StartsWith("-", StringComparison.Ordinal) || arg.StartsWith("/", StringComparison.Ordinal);
        }

        private static bool TryParseKey(string arg, out string key, out string inlineValue)
        {
            key = null;
            inlineValue = null;

            string bare;
            // '--' is tested before '-' so that a long switch loses both dashes.
            if (arg.StartsWith("--", StringComparison.Ordinal))
                bare = arg.Substring(2);
            else if (arg.StartsWith("-", StringComparison.Ordinal) || arg.StartsWith("/", StringComparison.Ordinal))
                bare = arg.Substring(1);
            else
            {
                // Accept key=value style without dash: CLIENTID=...
                var looksLikeWordStyle = arg.IndexOf('=') > 0
                    && arg.Take(arg.IndexOf('=')).All(char.IsLetterOrDigit);
                // A path such as C:\dir, or a word like 'a-b=1', fails this test and is reported
                // as unrecognized.
                if (!looksLikeWordStyle) return false;
                bare = arg;
            }

            var eqIndex = bare.IndexOf('=');
            var colonIndex = bare.IndexOf(':');
            var separatorIndex = -1;
            // When both separators occur, the earlier one wins, so a value may itself contain ':'
            // or '='.
            if (eqIndex >= 0 && colonIndex >= 0) separatorIndex = Math.Min(eqIndex, colonIndex);
            else if (eqIndex >= 0) separatorIndex = eqIndex;
            else if (colonIndex >= 0) separatorIndex = colonIndex;

            if (separatorIndex >= 0)
            {
                key = bare.Substring(0, separatorIndex);
                // A trailing separator leaves an empty inlineValue rather than null, and the
                // caller reports that as an option that requires a value.
                inlineValue = bare.Substring(separatorIndex + 1);
            }
            else
            {
                key = bare;
            }

            // A key that is empty after stripping, as in '--' or '-:x', makes the token
            // unrecognized.
            return key.Length > 0;
        }

        /// <summary>
        /// Builds the usage text printed for help and after every parse error, describing the
        /// options and their defaults.
        /// </summary>
        private static string BuildHelpText()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine();
            sb.AppendLine("Usage: welraTo.exe -c <mode> -j <id> (--SoftwareScanFile <file> | --SoftwareInstallFile <file> | --PatchActionFile <file>) [options]");
            sb.AppendLine();
            sb.AppendLine("Required:");
            sb.AppendLine("  -c, --Command <mode>                     Scan | Download | Install | DownloadAndInstall | ClearDownloads");
            sb.AppendLine("  -j, --JobId <id>                         Unique identification of the current job.");
            sb.AppendLine();
            sb.AppendLine("Required (Scan - at least one):");
            sb.AppendLine("  -s, --SoftwareScanFile <file>            Fully qualified file for software scan preparation.");
            sb.AppendLine("      --PatchActionFile <file>             JSON-File with action information for Microsoft patches.");
            sb.AppendLine();
            sb.AppendLine("Required (Download, Install, DownloadAndInstall - at least one):");
            sb.AppendLine("      --SoftwareInstallFile <file>         Fully qualified file for install operation.");
            sb.AppendLine("      --PatchActionFile <file>             JSON-File with action information for Microsoft patches.");
            sb.AppendLine();
            sb.AppendLine("Options:");
            sb.AppendLine("  -o, --Output <path>                      Path for output files.");
            sb.AppendLine("  -i, --ClientId <id>                      Unique identification of the current client.");
            sb.AppendLine("  -v, --Verbose <bool>                     Enable verbose output. Default: false.");
            sb.AppendLine("  -d, --FileDepotUrl <url>                 URL to file depot server.");
            sb.AppendLine("      --DownloadRoute <string>             Path of the download route.");
            sb.AppendLine("      --AuthHeader <string>                String that is used to authenticate the download call.");
            sb.AppendLine("      --SoftwareDownloadPath <path>        Path where downloaded software installation files will be placed.");
            sb.AppendLine("      --AutoScan <bool>                    Trigger auto-scan after install. Default: true.");
            sb.AppendLine("      --IgnoreRequiredReboot <bool>        Ignore required reboots. Default: false.");
            sb.AppendLine("      --DeleteOldDownloads <days>          Delete downloads older than N days. Default: -1 (disabled).");
            sb.AppendLine("      --ClearDownloadedFilesOnError <bool> Delete downloaded files on error. Default: false.");
            sb.AppendLine("      --DeleteObject <value>               For ClearDownloads: All | InstallFile | <PatchIdentity>.");
            sb.AppendLine("      --FileDepotRetentionTime <timespan>  Max time to keep depot files. Default: 14 days.");
            sb.AppendLine("      --UseFileDepotFallback <bool>        Fallback to original download if depot fails. Default: true.");
            sb.AppendLine("      --TimeoutMswInstall <timespan>       Max time for MSW update. Default: 1 hour.");
            sb.AppendLine("  -?, -h, --help                           Show this help.");
            return sb.ToString();
        }

        /// <summary>
        /// Built once when the class is first used. BuildHelpText reads no other static field, so
        /// its place after _log does not matter.
        /// </summary>
        private static readonly string HelpText = BuildHelpText();
    }
}
