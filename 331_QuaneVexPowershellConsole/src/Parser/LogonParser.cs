/*
 * Handles interactive Windows logon. The first Enter stores the username, and the second turns the
 * buffered characters into a SecureString password, after which finishLoginSetup asks the executor
 * to create a runspace. Whether username is set decides both what Enter stores and whether echo
 * goes through blockOutput. Direct login with given credentials and login as the system user skip
 * the prompts and call finishLoginSetup directly. A failure returns to the username prompt until
 * three typed passwords have failed, then the executor exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using log4net;
using QuaneVex.Powershell.Console.Properties;

namespace QuaneVex.Powershell.Console.Parser
{
    internal class LogonParser : BaseParserModule, IDisposable
    {
        static readonly ILog log4 = LogManager.GetLogger(typeof(LogonParser));

        /// <summary>
        /// Null or empty until the first Enter; once set, parse treats further input as the
        /// password.
        /// </summary>
        private String username;
        private System.Security.SecureString password;

        /// <summary>
        /// Decremented only for typed passwords, not for direct or system logins. A failure when it
        /// is 0 ends the session.
        /// </summary>
        private int maxTries = 3;

        public LogonParser(ICommunicatonChannel channel, IPowershellExecutor executor) : base(channel, executor)
        {

        }

        /// <summary>
        /// Once a username is stored, echo passes through blockOutput, which covers the whole
        /// password entry.
        /// </summary>
        private string filter(string message)
        {
            if (!String.IsNullOrEmpty(username))
                return blockOutput(message);
            else
                return message;
        }

        /// <summary>
        /// Shows the credentials request naming this machine, followed by the username prompt.
        /// </summary>
        public void askForLogin()
        {
            channel.sendTextLine(Resources.ASK_FOR_CREDENTIALS, System.Environment.MachineName);
            channel.sendText(Resources.USERNAME_PROMPT);
        }
        
        /// <summary>
        /// Tries a direct login with the provided username and password
        /// </summary>
        /// <param name="userName">UserName to logon</param>
        /// <param name="password">Password to use.</param>
        public void parseDirectLogin(String userName, System.Security.SecureString password)
        {
            log4.InfoFormat("Direct login request for user: {0}", userName);
            finishLoginSetup(userName, password);
        }

        /// <summary>
        /// Tries a direct login with the system user
        /// </summary>
        public void processNoUserLogin()
        {
            log4.Debug("No user data provided. Using system user.");
            // The system user path calls createRunspace without credentials; the resource name
            // appears only in messages and logs.
            finishLoginSetup(Resources.SYSTEM_USER, null, true);
        }

        /// <summary>
        /// Finishes RunspaceCreation and setup after successful logon
        /// </summary>
        /// <param name="userName">UserName to logon</param>
        /// <returns>Finished?</returns>
        private bool finishLoginSetup(String userName, System.Security.SecureString password, bool useSystemUser = false)
        {
            // BUSY and READY surround runspace creation. Success reports ACCESS_GRANTED, writes an
            // Application event log entry with id 2, and adds a warning line when the system user
            // was used.
            try
            {
                channel.sendCommand(TerminalCommands.BUSY);
                if (useSystemUser)
                {
                    executor.createRunspace();
                }
                else
                {
                    executor.createRunspace(userName, password);
                }
                channel.sendCommand(TerminalCommands.READY);
                channel.sendCommand(TerminalCommands.ACCESS_GRANTED, userName);
                log4.InfoFormat("Access granted to: {0}", userName);

                //Write to event log
                using (var eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "QuaneVex Remote Powershell";
                    String logMessage = String.Format("Successful login via QuaneVex Remote Powershell. Username: {0}", userName);
                    eventLog.WriteEntry(logMessage, EventLogEntryType.Information, 2);
                }

                if (useSystemUser)
                {
                    channel.sendTextLine(Resources.SYSTEM_USER_LOGIN_WARNING);
                }

                return true;
            }
            catch (Exception e)
            {
                channel.sendCommand(TerminalCommands.READY);
                // With tries left, the error is shown and an event with id 3 is logged. The stored
                // username and password are then cleared, so the next Enter is read as a username
                // again.
                if (maxTries > 0)
                {
                    channel.sendText(e.Message);
                    messageBuffer.Clear();
                    cursorPos = 0;
                    channel.sendCommand(TerminalCommands.ACCESS_DENIED, userName);
                    log4.InfoFormat("Access denied to: {0} {1}", userName, e.Message);

                    //Write to event log
                    using (var eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = "QuaneVex Remote Powershell";
                        String logMessage = String.Format("Failed login via QuaneVex Remote Powershell. Username: {0}", userName);
                        eventLog.WriteEntry(logMessage, EventLogEntryType.Error, 3);
                    }

                    this.username = null;
                    if (this.password != null) this.password.Dispose();
                    this.password = null;
                    channel.sendNewLine();
                    channel.sendText(Resources.USERNAME_PROMPT);

                }
                else
                {
                    // No tries left: ACCESS_DENIED_MAX_REQUESTS is sent and the executor exits.
                    channel.sendCommand(TerminalCommands.ACCESS_DENIED_MAX_REQUESTS);
                    log4.Error("Max login requests reached. Aborting.");
                    executor.exit();
                }
                return false;
            }
        }

        public override void parse(string message)
        {
            lock (messageBuffer)
            {
                if (message == "\r")
                {
                    // First Enter: an empty username is refused with a message and the prompt is
                    // shown again. Otherwise the name is reported with the USERNAME command and
                    // the password prompt follows.
                    if (String.IsNullOrEmpty(username))
                    {
                        if (messageBuffer.Length == 0)
                        {
                            channel.sendTextLine(Resources.USERNAME_CANT_BE_EMPTY);
                            channel.sendText(Resources.USERNAME_PROMPT);
                            return;
                        }
                        this.username = messageBuffer.ToString();
                        channel.sendCommand(TerminalCommands.USERNAME, this.username);
                        log4.InfoFormat("Login attemped by: {0}", this.username);

                        messageBuffer.Clear();
                        cursorPos = 0;

                        channel.sendNewLine();
                        channel.sendText(Resources.PASSWORD_PROMPT);
                    }
                    else
                    {
                        channel.sendNewLine();

                        // Each buffered character is copied into a new SecureString before the
                        // buffer is cleared.
                        this.password = new System.Security.SecureString();
                        foreach (char c in messageBuffer.ToString().ToCharArray())
                        {
                            this.password.AppendChar(c);
                        }

                        messageBuffer.Clear();
                        // The try is counted before login, so with 3 tries the third failed
                        // password reaches the exit branch.
                        maxTries--;

                        if (finishLoginSetup(username, password))
                            return;
                    }
                }
                else
                {
                    String sendMessage = "";
                    if (ParserTools.Instance.isValidKey(message))
                    {
                        // The left and right arrows keep cursorPos within 0..buffer length, and
                        // echo the arrow only when the position changed.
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
                            // Backspace steps back two columns, rewrites from the character before
                            // the cursor, blanks the old last column with a space, and moves left
                            // again. For example, "abc" at cursor 3 echoes left, left, "b", space,
                            // left. At cursor 0 a space fills the column before the text.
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
                            // An insert in mid-line rewrites the tail and moves back over it. For
                            // example, "ac" at cursor 1 plus "b" echoes "bc" and one left move,
                            // leaving cursorPos at 2.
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
        }

        /// <summary>
        /// Releases the password kept after a typed login. A SecureString passed to
        /// parseDirectLogin is never stored in this field, so it is not disposed here.
        /// </summary>
        public void Dispose()
        {
            if (password != null)
            {
                password.Dispose();
            }
        }
    }
}
