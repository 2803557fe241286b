/*
 * Receives backend messages of the form command:payload and dispatches them to file, resize, end
 * and user-switch handling on a RemotePowershell session, wrapping each in BUSY and READY signals
 * to the server. File commands need a FileHandler, which only initWithCredentials or
 * initWithoutCredentials creates; resizing uses a ShellCommandHandler built in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using log4net;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Powershell.Console.Commands
{
    /// <summary>
    /// This class will take over special commands from the se server.
    /// </summary>
    public class CommandManager
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(CommandManager));

        /// <summary>
        /// Null until one of the init methods runs; until then file commands are skipped, and the
        /// server gets no reply but READY.
        /// </summary>
        private FileHandler fileHandler;
        private ShellCommandHandler shellCommandHandler;

        private RemotePowershell shell;
        public readonly HashSet<string> AvailableCommands;

        /// <summary>
        /// Create a command manager
        /// </summary>
        /// <param name="shell">powershell session to work with</param>
        public CommandManager(RemotePowershell shell)
        {
            this.shell = shell;

            AvailableCommands = new HashSet<string>();
            AvailableCommands.Add("edit");
            AvailableCommands.Add("download");
            shellCommandHandler = new ShellCommandHandler(shell);
        }

        /// <summary>
        /// Handle special commands sent from the backend.
        /// </summary>
        /// <param name="message">the message to handle</param>
        public void handle(string message)
        {
            // The finally block always follows BUSY with READY, even after the early return for an
            // empty command or after an exception, so the server sees BUSY, maybe COMMAND_ERROR,
            // then READY.
            shell.sendCommand(TerminalCommands.BUSY);

            try
            {
                // Splits at the first colon only, so "resize:{"cols":120,"rows":40}" gives the
                // command "resize" and the JSON as payload. Without a colon, IndexOf returns -1
                // and Substring throws, which ends in COMMAND_ERROR.
                int firstColonIndex = message.IndexOf(':');
                String command = message.Substring(0, firstColonIndex);
                string payload = message.Substring(firstColonIndex + 1);

                if (string.IsNullOrEmpty(command))
                {
                    log4.Error("command cannot be empty");
                    return;
                }

                // Lowercased so "FILE.SAVE" reaches the same case as "file.save".
                command = command.ToLowerInvariant();
                switch (command)
                {
                    case "file_save":
                    case "file.save":
                        log4.Info("command file.save");
                        fileHandler?.save(payload);
                        break;
                    case "file_edit":
                    case "file.edit":
                        log4.Info("command file.edit");
                        fileHandler?.edit(payload);
                        break;
                    case "file_download":
                        log4.Info("command file.download");
                        fileHandler?.download(payload);
                        break;
                    case "end":
                        exitShell(payload);
                        break;
                    case "resize":
                        shellCommandHandler.resize(payload);
                        break;
                    case "switch_user":
                        log4.Info("command switch_user");
                        JObject exitReason = new JObject();
                        exitReason["reason"] = "Changing user";
                        exitShell(exitReason.ToString(), true);

                        log4.Info("creating shell instance");
                        shell.ParserManager.ClearCachedParsers();
                        // Cached parsers are dropped after the old session ends, and the
                        // pre-connect parser is driven with "Switch-User"; if the current parser
                        // is not a PreConnectParser, the cast yields null and the call throws into
                        // the catch.
                        shell.ParserManager.CurrentParserType = Parser.ParserType.PRE_CONNECT;
                        (shell.ParserManager.CurrentParser as Parser.PreConnectParser).parse("Switch-User");
                        break;
                    default:
                        // Unknown commands are only logged; the server gets READY but no
                        // COMMAND_ERROR.
                        log4.ErrorFormat("No handler for the command {0} could be found.", command);
                        break;
                }
            }
            catch (Exception e)
            {
                log4.Error("Could not process command", e);
                shell.sendCommand(TerminalCommands.COMMAND_ERROR, e.Message);
            }
            finally
            {
                shell.sendCommand(TerminalCommands.READY);
            }
        }

        /// <summary>
        /// The shell closes before the payload is parsed, so non-JSON input throws only after exit
        /// and reaches handle's catch as COMMAND_ERROR.
        /// </summary>
        private void exitShell(string payload, bool changeUser = false)
        {
            log4.Info("terminating shell");
            if (changeUser)
            {
                shell.exitForUserChange();
            }
            else
            {
                shell.exit();
            }

            if (!string.IsNullOrEmpty(payload))
            {
                JObject payloadParsed = JObject.Parse(payload);
                log4.InfoFormat("Remote closed connection: {0}", payloadParsed.Value<string>("reason"));
            }
            else
            {
                log4.InfoFormat("Remote closed connection without reason.");
            }
        }

        internal void initWithCredentials(SimpleImpersonation.UserCredentials credentials)
        {
            log4.InfoFormat("Creating file handler with credentials");
            // The shell serves as both executor and channel; calling either init method again
            // replaces the handler.
            fileHandler = new FileHandler(shell, shell, credentials);
        }

        internal void initWithoutCredentials()
        {
            log4.Info("Creating file handler without credentials");
            fileHandler = new FileHandler(shell, shell, credentials: null);
        }
    }
}
