/*
 * Runs an external toolkit executable for one of six commands and turns its console output into a
 * success flag and a message. executeToolkit checks that the executable exists and decrypts the
 * proxy password in place. It then builds the command line with buildArguments, quoting each value
 * through escapeArgument, and runs the process while capturing stdout. ParseOutput maps marker
 * phrases in the output to a result, using ExtractShareUrl for log reports and ExtractRollbacks
 * for rollback listings. Failures are returned as (false, message) rather than thrown, and the
 * proxy password is masked in every log line.
 */
namespace QuaneVex.Client.Container.ClientContainerNS.Task
{
    using DataTypes;
    using log4net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using QuaneVex.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using QuaneVex.Agent;
    using QuaneVex.Utilities.Crypto;
    using static System.Net.Mime.MediaTypeNames;
    using System.Management;

#pragma warning disable CA1416 // Validate platform compatibility
    /// <summary>
    /// The instance holds no state; each executeToolkit call is independent.
    /// </summary>
    public class ToolkitTask
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ToolkitTask));

        /**
         * <summary>
         * Executes the toolkit.
         * </summary>
         * <param name="info">Contains the data needed to execute and process the toolkit</param>
         * <returns>A tuple consisting of bool, signaling success and string, containing the error message.</returns>
         */
        public async Task<(bool, string)> executeToolkit(ToolkitTaskInformation info)
        {
            // Fixed location under Program Files (x86); a missing file fails the task before any
            // parameter is touched.
            var toolkitPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "QuaneVex", "tools", "toolkit", "QuaneVex.Toolkit.exe"
            );

            if (!File.Exists(toolkitPath))
            {
                log.Error("Toolkit executable not found at " + toolkitPath);
                return (false, "Toolkit executable not found.");
            }

            try
            {
                // Decryption overwrites the value in the caller's dictionary, so info.Parameters
                // holds the plain password afterwards. Only FormatException is handled here; other
                // errors reach the outer catch.
                if (info.Parameters.ContainsKey(ToolkitTaskParameters.ProxyPassword))
                {
                    var encodedPassword = info.Parameters[ToolkitTaskParameters.ProxyPassword];
                    if (!string.IsNullOrEmpty(encodedPassword))
                    {
                        try
                        {
                            info.Parameters[ToolkitTaskParameters.ProxyPassword] = CryptoService.Instance.decrypt(encodedPassword, false);
                        }
                        catch (FormatException ex)
                        {
                            log.Error("Failed to decode Proxy Password: " + ex.Message);
                            return (false, "Invalid Proxy Password format.");
                        }
                    }
                }

                // An empty string is buildArguments' failure signal, covering both missing
                // required parameters and its own exceptions.
                var arguments = buildArguments(info.Command, info.Parameters);

                if (string.IsNullOrEmpty(arguments))
                {
                    log.Error("Failed to build arguments for toolkit command.");
                    return (false, "Failed to build arguments for toolkit command. Check if parameters are correct.");
                }

                var loggedArguments = arguments;
                // The escaped form of the password is masked because that is the form that appears
                // inside the built arguments.
                if (info.Parameters.TryGetValue(ToolkitTaskParameters.ProxyPassword, out var proxyPassword) && !string.IsNullOrEmpty(proxyPassword))
                    loggedArguments = arguments.Replace(escapeArgument(proxyPassword), "***");

                log.Info("Starting toolkit with arguments: " + loggedArguments);

                var psi = new ProcessStartInfo
                {
                    FileName = toolkitPath,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // Replaced by the captured stdout once the process finishes; stderr is drained but
                // its text is discarded.
                var output = "No toolkit output received.";
                using (var process = new Process { StartInfo = psi })
                {
                    process.Start();
                    // Reading stdout starts before waiting for exit, so a child that fills the
                    // pipe buffer cannot block while this side waits for it to exit. Stderr is
                    // drained the same way.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();
                    // WaitForExit blocks, so it runs on the thread pool to keep this async method
                    // from holding the caller's thread.
                    await Task.Run(() => process.WaitForExit()); // Wait for process exit in background
                    output = await outputTask;
                    await errorTask;
                }


                log.Info(output ?? "");
                log.Info("---------");

                log.Info("Finished toolkit execution. Now processing Output.");
                // The outcome comes only from stdout text; the process exit code is not inspected.
                var result = ParseOutput(output, info.Command);
                var success = result.Type == ToolkitResultType.OK;
                var message = result.Message;

                log.Info($"Success: {success}");
                log.Info("Message: " + message);

                return (success, message);
            }
            catch (Exception ex)
            {
                log.Error("Toolkit execution failed: " + ex.Message);
                return (false, "Toolkit execution failed: " + ex.Message);
            }
        }

        /**
         * <summary>
         * Builds the arguments for the toolkit based on the command type and parameters.
         * </summary>
        */
        private string buildArguments(ToolkitTaskCommandType command, Dictionary<ToolkitTaskParameters, string> parameters)
        {
            try
            {
                log.Info($"Building arguments for command: {command} with parameters:");

                foreach (var param in parameters)
                    log.Info($"{param.Key}: {(param.Key == ToolkitTaskParameters.ProxyPassword ? "***" : param.Value)}");

                // Every command line starts with -n and ends with -k. For example,
                // TOOLKIT_LIST_ROLLBACKS builds "-n -c rollback -l true -k". A command with no
                // case yields "-n -k", which is not empty, so the toolkit still runs and
                // ParseOutput then reports ERROR.
                var args = "-n";
                switch (command)
                {
                    case ToolkitTaskCommandType.TOOLKIT_GET_LOGS:
                        // The report is written to the user's temp folder, whose path is inserted
                        // quoted and escaped so it stays a single argument.
                        args += $" -c report -p \"{escapeArgument(Path.GetTempPath())}\" -u";

                        break;

                    case ToolkitTaskCommandType.TOOLKIT_INSTALL_HOTFIX:
                        args += $" -c hotfix -h ";
                        // Without a HotfixID the -h flag is passed with no value and the toolkit
                        // still runs.
                        args += parameters.ContainsKey(ToolkitTaskParameters.HotfixID) ? "\"" + escapeArgument(parameters[ToolkitTaskParameters.HotfixID]) + "\"" : string.Empty;

                        break;

                    case ToolkitTaskCommandType.TOOLKIT_ROLLBACK_HOTFIX:
                        args += $" -c rollback -r ";
                        // Without a RollbackID the -r flag is passed with no value.
                        args += parameters.ContainsKey(ToolkitTaskParameters.RollbackID) ? " \"" + escapeArgument(parameters[ToolkitTaskParameters.RollbackID]) + "\"" : string.Empty;

                        break;

                    case ToolkitTaskCommandType.TOOLKIT_LIST_ROLLBACKS:
                        args += $" -c rollback -l true";

                        break;

                    case ToolkitTaskCommandType.TOOLKIT_CREATE_TICKET:
                        // Mail, title and description are all required and are joined by commas;
                        // mail a, title b and description c give -t "a","b","c".
                        var valid = true;
                        args += $" -c report -p \"{escapeArgument(Path.GetTempPath())}\" -u -t ";

                        if (parameters.ContainsKey(ToolkitTaskParameters.TicketUserMail))
                            args += "\"" + escapeArgument(parameters[ToolkitTaskParameters.TicketUserMail]) + "\",";
                        else
                            valid = false;

                        if (parameters.ContainsKey(ToolkitTaskParameters.TicketTitle))
                            args += "\"" + escapeArgument(parameters[ToolkitTaskParameters.TicketTitle]) + "\",";
                        else
                            valid = false;

                        if (parameters.ContainsKey(ToolkitTaskParameters.TicketDescription))
                            args += "\"" + escapeArgument(parameters[ToolkitTaskParameters.TicketDescription]) + "\"";
                        else
                            valid = false;

                        if (!valid)
                        {
                            log.Error("Not all parameters provided for ticket creation.");
                            return string.Empty;
                        }

                        break;

                    // Proxy mode is required. The five values after it are positional, so each
                    // missing one is passed as an empty quoted argument to keep the later values
                    // in place.
                    case ToolkitTaskCommandType.TOOLKIT_CHANGE_PROXY:
                        args += " -c proxy -s";
                        if (parameters.ContainsKey(ToolkitTaskParameters.ProxyMode))
                            args += " \"" + escapeArgument(parameters[ToolkitTaskParameters.ProxyMode]) + "\"";
                        else
                        {
                            log.Error("No Proxy Mode provided.");
                            return string.Empty;
                        }

                        if (parameters.ContainsKey(ToolkitTaskParameters.ProxyUrl))
                            args += " \"" + escapeArgument(parameters[ToolkitTaskParameters.ProxyUrl]) + "\"";
                        else { args += " \"\""; }
                        if (parameters.ContainsKey(ToolkitTaskParameters.ProxyPort))
                            args += " \"" + escapeArgument(parameters[ToolkitTaskParameters.ProxyPort]) + "\"";
                        else { args += " \"\""; }
                        if (parameters.ContainsKey(ToolkitTaskParameters.ProxyUser))
                            args += " \"" + escapeArgument(parameters[ToolkitTaskParameters.ProxyUser]) + "\"";
                        else { args += " \"\""; }
                        if (parameters.ContainsKey(ToolkitTaskParameters.ProxyDomain))
                            args += " \"" + escapeArgument(parameters[ToolkitTaskParameters.ProxyDomain]) + "\"";
                        else { args += " \"\""; }
                        if (parameters.ContainsKey(ToolkitTaskParameters.ProxyPassword))
                            args += " \"" + escapeArgument(parameters[ToolkitTaskParameters.ProxyPassword]) + "\"";
                        else { args += " \"\""; }

                        args += " -o";

                        break;
                }

                args += $" -k";
                return args;
            }
            catch (Exception ex)
            {
                log.Error("Error building arguments: " + ex.Message);
                return string.Empty;
            }
        }

        /**
         * <summary>
         * Escapes a value so it stays a single quoted command line argument.
         * </summary>
         */
        private static string escapeArgument(string value)
        {
            // Null becomes an empty string, and empty input is returned as it is.
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;

            // Follows Windows command-line quoting: n backslashes before a quote become 2n
            // followed by an escaped quote, so a\"b becomes a\\\"b.
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so the closing quote added by the caller is not
            // escaped; a temp path ending in one backslash gets two.
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

        /**
        *  <summary>
        *  Parses the output from the toolkit based on the command type.
        *  </summary>
        */
        private ToolkitTaskResult ParseOutput(string output, ToolkitTaskCommandType command)
        {

            // Starts as ERROR with an empty message, which is what the default case returns for an
            // unknown command.
            var result = new ToolkitTaskResult()
            {
                Type = ToolkitResultType.ERROR,
                Message = string.Empty
            };

            switch (command)
            {
                case ToolkitTaskCommandType.TOOLKIT_GET_LOGS:

                    // Log collection counts as successful unless the failure phrase appears; when
                    // no share link is found, the result is still OK and the message says so.
                    bool logFail = output.Contains("Report creation failed.");

                    if (!logFail)
                    {
                        result.Message = ExtractShareUrl(output);
                        result.Type = ToolkitResultType.OK;
                    }
                    else
                    {
                        result.Message = "Logs receiving failed";
                        result.Type = ToolkitResultType.ERROR;
                    }


                    break;

                case ToolkitTaskCommandType.TOOLKIT_INSTALL_HOTFIX:

                    if (output.Contains("Hotfix applied successfully"))
                    {
                        result.Message = "Hotfix installed successfully";
                        result.Type = ToolkitResultType.OK;
                    }
                    else
                    {
                        result.Message = "Hotfix installation failed";
                        result.Type = ToolkitResultType.ERROR;
                    }

                    break;

                case ToolkitTaskCommandType.TOOLKIT_ROLLBACK_HOTFIX:

                    if (output.Contains("Rollback applied successfully"))
                    {
                        result.Message = "Rollback applied successfully";
                        result.Type = ToolkitResultType.OK;
                    }
                    else
                    {
                        result.Message = "Rollback failed";
                        result.Type = ToolkitResultType.ERROR;
                    }

                    break;

                case ToolkitTaskCommandType.TOOLKIT_LIST_ROLLBACKS:

                    var rollbacks = ExtractRollbacks(output);

                    // Listing always reports OK; the message is either a JSON array of rollbacks
                    // or a plain notice.
                    if (rollbacks.Count > 0)
                        result.Message = JsonConvert.SerializeObject(rollbacks);
                    else
                        result.Message = "No rollbacks found";

                    result.Type = ToolkitResultType.OK;

                    break;

                case ToolkitTaskCommandType.TOOLKIT_CREATE_TICKET:

                    if (output.Contains("Ticket created successfully"))
                    {
                        result.Message = "Ticket created successfully";
                        result.Type = ToolkitResultType.OK;
                    }
                    else
                    {
                        result.Message = "Ticket creation failed";
                        result.Type = ToolkitResultType.ERROR;
                    }

                    break;

                case ToolkitTaskCommandType.TOOLKIT_CHANGE_PROXY:

                    if (output.Contains("Proxy settings saved successfully"))
                    {
                        result.Message = "Proxy settings saved successfully";
                        result.Type = ToolkitResultType.OK;
                    }
                    else
                    {
                        result.Message = "Proxy settings change failed";
                        result.Type = ToolkitResultType.ERROR;
                    }

                    break;

                default:
                    log.Error($"Unknown command: {command}");
                    break;
            }

            return result;
        }

        /**
        * <summary>
        * Extracts the share URL from the toolkit output.
        * </summary>
        * <param name="output">The output from the toolkit command.</param>
        * <returns>The extracted share URL or a default message if not found.</returns>
        */
        private string ExtractShareUrl(string output)
        {
            // Returns the first share-file link, taken up to the next whitespace character.
            var match = Regex.Match(output, @"https://share\.vendor\.example/file/\S+");

            if (!match.Success)
                return "Share URL not found";

            return match.Value;
        }

        /**
         * <summary>
         * Extracts the rollbacks from the toolkit output.
         * </summary>
         * <param name="output">The output from the toolkit command.</param> 
         * <returns>The list of rollbacks found in the output.</returns>
         */
        private static List<Rollback> ExtractRollbacks(string output)
        {
            var rollbacks = new List<Rollback>();
            // Five labelled fields separated by whitespace; the first four capture lazily up to
            // the next label, and the install date takes the rest of the line because the dot does
            // not match a newline.
            var regex = @"Internal ID:\s*(.+?)\s+Hotfix ID:\s*(.+?)\s+Name:\s*(.+?)\s+Description:\s*(.+?)\s+InstallDate:\s*(.+)";
            var matches = Regex.Matches(output, regex);

            foreach (Match match in matches)
            {
                if (!match.Success)
                    continue;

                // An unparsable date becomes DateTime.MinValue instead of failing.
                var validDate = DateTime.TryParse(match.Groups[5].Value, out var installDate);

                if (!validDate)
                    installDate = DateTime.MinValue;

                var rollback = new Rollback()
                {
                    InternalId = match.Groups[1].Value,
                    HotfixId = int.Parse(match.Groups[2].Value),
                    Name = match.Groups[3].Value,
                    Description = match.Groups[4].Value,
                    InstallDate = installDate
                };

                rollbacks.Add(rollback);
            }

            return rollbacks;
        }
    }

    /**
     * <summary>
     * Represents the result of a toolkit task execution.
     * </summary>
     */
    class ToolkitTaskResult
    {
        /// <summary>
        /// The result type is serialized by name rather than as a number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ToolkitResultType Type { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    class Rollback
    {
        public int HotfixId { get; set; }
        public string InternalId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public DateTime InstallDate { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// Input to executeToolkit. Parameters may be changed in place during execution, since the
    /// proxy password is decrypted into it.
    /// </summary>
    public class ToolkitTaskInformation
    {
        public ToolkitTaskCommandType Command { get; set; }
        public Dictionary<ToolkitTaskParameters, string> Parameters { get; set; } = new Dictionary<ToolkitTaskParameters, string>();
    }
}
