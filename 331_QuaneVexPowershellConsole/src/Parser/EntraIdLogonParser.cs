/*
 * Collects a client id, a tenant id and a client secret keystroke by keystroke, one prompt after
 * another, then asks the executor to create a runspace with them. The EntraIdState field decides
 * which value Enter stores, and echo goes through blockOutput only while the secret is typed.
 * Arrows, backspace and typed text are edited inline against the inherited messageBuffer and
 * cursorPos. Once the secret is entered, input is ignored until finishLoginSetup either succeeds
 * or, with tries left, restarts at the client id. After three failed attempts the executor is told
 * to exit.
 */
using log4net;
using QuaneVex.Powershell.Console.Properties;
using System;
using System.Diagnostics;
using System.Linq;

namespace QuaneVex.Powershell.Console.Parser
{
    internal class EntraIdLogonParser : BaseParserModule
    {
        private String clientId;
        private String tenantId;

        /// <summary>
        /// Starts at ClientId and advances only on Enter; a failed login sets it back to ClientId.
        /// </summary>
        private EntraIdState state = EntraIdState.ClientId;

        /// <summary>
        /// Decremented once per submitted secret. A failed login when it has reached 0 ends the
        /// session instead of prompting again.
        /// </summary>
        private int maxTries = 3;
        /// <summary>
        /// False while a login attempt is running and after the final failure, so keystrokes are
        /// then dropped.
        /// </summary>
        private bool canParse = true;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(EntraIdLogonParser));

        public EntraIdLogonParser(ICommunicatonChannel channel, IPowershellExecutor executor) : base(channel, executor)
        {
        }

        /// <summary>
        /// Only the secret's echo goes through blockOutput; the id prompts echo text unchanged.
        /// </summary>
        private string filter(string message)
        {
            if (state == EntraIdState.ClientSecret)
                return blockOutput(message);
            else
                return message;
        }

        /// <summary>
        /// Shows the credentials request and the client id prompt. It is used at start and again
        /// after a failed attempt.
        /// </summary>
        public void askForCredentials()
        {
            channel.sendTextLine(Resources.ASK_FOR_ENTRAID_CREDENTIALS);
            channel.sendText(Resources.ENTRAID_CLIENT_ID_PROMPT);
        }

        private enum EntraIdState
        {
            ClientId,
            TenantId,
            ClientSecret
        }

        public override void parse(string message)
        {
            // Set only when Enter completes the secret, and used after the lock is released.
            String clientSecret = null;
            lock (messageBuffer)
            {
                if (!canParse)
                {
                    return;
                }
                if (message == "\r")
                {
                    switch (state)
                    {
                        case EntraIdState.ClientId:
                            // An empty client id or tenant id is refused with a message and the
                            // same prompt, but an empty secret is accepted.
                            if (messageBuffer.Length == 0)
                            {
                                channel.sendTextLine(Resources.ENTRAID_CLIENT_ID_CANT_BE_EMPTY);
                                channel.sendText(Resources.ENTRAID_CLIENT_ID_PROMPT);
                                return;
                            }

                            clientId = messageBuffer.ToString();

                            messageBuffer.Clear();
                            cursorPos = 0;

                            channel.sendNewLine();
                            state = EntraIdState.TenantId;
                            channel.sendText(Resources.ENTRAID_TENANT_ID_PROMPT);
                            break;

                        case EntraIdState.TenantId:
                            if (messageBuffer.Length == 0)
                            {
                                channel.sendTextLine(Resources.ENTRAID_TENANT_ID_CANT_BE_EMPTY);
                                channel.sendText(Resources.ENTRAID_TENANT_ID_PROMPT);
                                return;
                            }

                            tenantId = messageBuffer.ToString();

                            messageBuffer.Clear();
                            cursorPos = 0;

                            channel.sendNewLine();
                            state = EntraIdState.ClientSecret;
                            channel.sendText(Resources.ENTRAID_CLIENT_SECRET_PROMPT);
                            break;

                        case EntraIdState.ClientSecret:
                            clientSecret = messageBuffer.ToString();

                            messageBuffer.Clear();
                            cursorPos = 0;

                            channel.sendNewLine();
                            // The try is counted here, before the login runs.
                            maxTries--;
                            canParse = false;
                            break;
                    }
                }
                else
                {
                    var sendMessage = "";
                    if (ParserTools.Instance.isValidKey(message))
                    {
                        // The left and right arrows keep cursorPos within 0..buffer length, and
                        // echo the arrow only when the position actually changed.
                        if (message == "\u001B[D")
                        {
                            cursorPos--;
                            if (cursorPos < 0)
                            {
                                cursorPos = 0;
                            }
                            else
                            {
                                sendMessage = message;
                            }
                        }
                        else if (message == "\u001B[C")
                        {
                            cursorPos++;
                            if (cursorPos > messageBuffer.Length)
                            {
                                cursorPos = messageBuffer.Length;
                            }
                            else
                            {
                                sendMessage = message;
                            }
                        }
                        else if (message == "\u007F")
                        {
                            // Backspace redraw: two left moves step back past the deleted
                            // character and the one before it, the tail is rewritten, a space
                            // blanks the old last column, and left moves bring the cursor back.
                            // For example, "abc" at cursor 3 becomes "ab" at cursor 2 and echoes
                            // left, left, "b", space, left. At cursor 0 there is no character
                            // before the cursor, so a space fills that column before the whole
                            // buffer is rewritten.
                            if (cursorPos > 0)
                            {
                                cursorPos--;
                                messageBuffer.Remove(cursorPos, 1);
                                sendMessage = "\u001B[D";
                                sendMessage += "\u001B[D";
                                if (cursorPos == 0)
                                {
                                    sendMessage += " ";
                                    sendMessage += filter(messageBuffer.ToString());
                                }
                                else
                                {
                                    sendMessage += filter(messageBuffer.ToString(cursorPos - 1, messageBuffer.Length - cursorPos + 1));
                                }
                                sendMessage += " ";
                                sendMessage += string.Concat(Enumerable.Repeat("\u001B[D", messageBuffer.Length - cursorPos));
                                sendMessage += "\u001B[D";
                            }
                        }

                        else
                        {
                            // If sanitizeInput leaves nothing, the key is dropped without echo.
                            message = sanitizeInput(message);

                            if (string.IsNullOrEmpty(message))
                                return;

                            // An insert in mid-line rewrites the tail and moves back over it. For
                            // example, "ac" at cursor 1 plus "b" echoes "bc" and one left move,
                            // and cursorPos becomes 2.
                            if (cursorPos < messageBuffer.Length)
                            {
                                messageBuffer.Insert(cursorPos, message);
                                sendMessage = filter(messageBuffer.ToString(cursorPos, messageBuffer.Length - cursorPos));
                                sendMessage += string.Concat(Enumerable.Repeat("\u001B[D", messageBuffer.Length - cursorPos - message.Length));
                            }
                            else
                            {
                                messageBuffer.Append(message);
                                sendMessage = filter(message);
                            }

                            cursorPos += message.Length;
                        }

                        channel.sendText(sendMessage);
                    }
                }
            }

            // The login runs outside the lock on messageBuffer.
            if (clientSecret != null)
            {
                finishLoginSetup(clientSecret);
            }
        }

        /// <summary>
        /// Finishes RunspaceCreation and setup after successful logon
        /// </summary>
        /// <param name="clientSecret">Client secret to logon with</param>
        /// <returns>Finished?</returns>
        private bool finishLoginSetup(String clientSecret)
        {
            // BUSY and READY surround runspace creation. On success, ACCESS_GRANTED carries the
            // client id and an Application event log entry with id 2 is written.
            try
            {
                channel.sendCommand(TerminalCommands.BUSY);
                executor.createRunspaceWithEntraId(clientId, tenantId, clientSecret);
                channel.sendCommand(TerminalCommands.READY);
                channel.sendCommand(TerminalCommands.ACCESS_GRANTED, clientId);
                log4.InfoFormat("Entra ID access granted for client: {0}", clientId);

                //Write to event log
                using (var eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "QuaneVex Remote Powershell";
                    String logMessage = String.Format("Successful Entra ID login via QuaneVex Remote Powershell. ClientId: {0}", clientId);
                    eventLog.WriteEntry(logMessage, EventLogEntryType.Information, 2);
                }

                return true;
            }
            catch (Exception e)
            {
                channel.sendCommand(TerminalCommands.READY);
                String logOutput;
                // For an AggregateException the inner exception's message is shown; otherwise the
                // exception's own message is used.
                if (e is AggregateException && e.InnerException != null)
                {
                    logOutput = e.InnerException.Message;
                }
                else
                {
                    logOutput = e.Message;
                }

                // maxTries was already decremented for this attempt, so the third failure lands in
                // the else branch.
                if (maxTries > 0)
                {
                    channel.sendText(logOutput);
                    messageBuffer.Clear();
                    cursorPos = 0;
                    channel.sendCommand(TerminalCommands.ACCESS_DENIED, clientId);
                    log4.InfoFormat("Entra ID access denied for client: {0} {1}", clientId, logOutput);


                    //Write to event log
                    using (var eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = "QuaneVex Remote Powershell";
                        String logMessage = String.Format("Failed Entra ID login via QuaneVex Remote Powershell. ClientId: {0}", clientId);
                        eventLog.WriteEntry(logMessage, EventLogEntryType.Error, 3);
                    }

                    // The ids are cleared, the state machine restarts at the client id, and
                    // parsing is enabled again.
                    clientId = null;
                    tenantId = null;
                    state = EntraIdState.ClientId;
                    channel.sendNewLine();
                    canParse = true;
                    askForCredentials();

                }
                else
                {
                    // canParse stays false, so no further input is read while the executor exits.
                    canParse = false;
                    channel.sendCommand(TerminalCommands.ACCESS_DENIED_MAX_REQUESTS);
                    log4.Error("Max login requests reached. Aborting.");
                    executor.exit();
                }
                return false;
            }
        }
    }
}
