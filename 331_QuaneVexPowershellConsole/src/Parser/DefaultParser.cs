/*
 * Turns raw terminal keystrokes into an editable PowerShell command line. parse splits pasted
 * multi-line input, processSingleMessage sends each key to an editing, history or completion
 * handler, and Enter hands the buffered text to the executor on a worker thread. The line text and
 * cursor are the inherited messageBuffer and cursorPos, which parse guards by locking
 * messageBuffer. Tab completion keeps its state across consecutive Tab presses, and any other key
 * clears it. History is a linked list whose last node is always an empty entry for the line being
 * typed, and the arrow keys move currentHistoryEntry along it.
 */
using QuaneVex.Powershell.Console.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Management.Automation;
using System.Diagnostics;

namespace QuaneVex.Powershell.Console.Parser
{
    /// <summary>
    /// Default Parser is used to provide Execute Remote-Powershell commands.
    /// </summary>
    internal class DefaultParser : BaseParserModule
    {
        /// <summary>
        /// True only while the previous key was Tab or Shift+Tab, so the next Tab cycles through
        /// lastCompletion instead of asking the executor again.
        /// </summary>
        private bool isInAutoComplete;
        private CommandCompletion lastCompletion;
        /// <summary>
        /// Number of characters to erase before inserting the next completion: the completion's
        /// ReplacementLength on the first cycle, then the length of the text last inserted.
        /// </summary>
        private int lastCompletionLength;

        private LinkedList<string> history = new LinkedList<string>();
        private LinkedListNode<string> currentHistoryEntry;
        private CommandManager CommandManger;

        private HashSet<string> internalCommands = new HashSet<string>();
        public DefaultParser(ICommunicatonChannel channel, IPowershellExecutor executor, CommandManager commandManager, System.Management.Automation.Host.PSHostRawUserInterface rawUI) : base(channel, executor, rawUI)
        {
            // This trailing empty entry is where cursorDown stops and what saveHistory replaces
            // with the executed command.
            history.AddLast(""); //Default Entry
            currentHistoryEntry = history.Last;
            CommandManger = commandManager;
        }


        public override void parse(string message)
        {
            lock (messageBuffer)
            {
                // Any input with a line break takes this path, including a lone "\r" from Enter.
                // For "dir\r\nls\r", "dir" and "ls" are typed in, joined by '\n' in the buffer,
                // and the trailing "\r" then runs both as one command.
                if (message.Contains('\r') || message.Contains('\n'))
                {
                    bool endWithNewLine = message.EndsWith("\r") || message.EndsWith("\n");

                    String[] lines = message.TrimEnd(new char[] { '\r', '\n' }).Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (i > 0)
                        {
                            messageBuffer.Append('\n');
                            cursorPos++;
                            channel.sendText("\r\n");
                        }

                        if (string.IsNullOrEmpty(lines[i]))
                        {
                            continue;
                        }

                        processSingleMessage(lines[i]);
                    }

                    if (endWithNewLine)
                    {
                        processSingleMessage("\r"); //Trigger cmd run
                    }
                    return;
                }

                processSingleMessage(message);
            }
        }

        /// <summary>
        /// Handlers that edit the line return the terminal echo, which is sent in one piece below.
        /// Other text is added to the line only when ParserTools accepts it as a key.
        /// </summary>
        private void processSingleMessage(string message)
        {
            string sendMessage = string.Empty;

            if (message == "\r")
            {
                handleReturn();
            }
            else if (message == "\t" || message == "\u001B[Z")
            {
                handleTab(message);
            }
            else if (message == "\u0003")
            {
                this.messageBuffer.Clear();
                this.executor.executeCommand("\r\n");
                this.cursorPos = 0;
                channel.showPrompt();
            }
            else if (message == TerminalCodes.CURSOR_LEFT)
            {
                sendMessage = cursorLeft();
            }
            else if (message == TerminalCodes.CURSOR_RIGHT)
            {
                sendMessage = cursorRight();
            }
            else if (message == TerminalCodes.CURSOR_UP)
            {
                sendMessage = cursorUp();
            }
            else if (message == TerminalCodes.CURSOR_DOWN)
            {
                sendMessage = cursorDown();
            }
            else if (message == TerminalCodes.BACKSPACE)
            {
                sendMessage = this.backspace();
            }
            else if (message == TerminalCodes.DELETE)
            {
                sendMessage = this.delete();
            }
            else if (message == "\u001B[F")
            {
                sendMessage = this.endPosition();
            }
            else if (message == "\u001B[H")
            {
                sendMessage = this.homePosition();
            }
            else if (ParserTools.Instance.isValidKey(message))
            {
                sendMessage = this.addMessage(message);
            }

            if (!string.IsNullOrEmpty(sendMessage))
            {
                channel.sendText(sendMessage);
            }


            /**
             * Reset Autocomplete when not using tabs for completion
             */
            if (message == "\t" || message == "\u001B[Z")
            {
                isInAutoComplete = true;
            }
            else
            {
                isInAutoComplete = false;
                lastCompletion = null;
                lastCompletionLength = 0;
            }


        }

        /// <summary>
        /// The first Tab of a run asks the executor to complete the whole line at the cursor,
        /// between BUSY and READY. Later Tabs reuse that result, with Tab moving forward and
        /// Shift+Tab moving backward.
        /// </summary>
        private void handleTab(string message)
        {
            if (!isInAutoComplete)
            {
                channel.sendCommand(TerminalCommands.BUSY);
                lastCompletion = executor.tabCompletion(messageBuffer.ToString(), cursorPos);
                channel.sendCommand(TerminalCommands.READY);
            }

            if (lastCompletion != null)
            {
                bool rotateForward = (message == "\t") ? true : false;
                CompletionResult thisComplete = lastCompletion.GetNextResult(rotateForward);
                if (thisComplete != null)
                {
                    if (!messageBuffer.ToString().Equals(thisComplete.CompletionText))
                    {
                        string replacementText = thisComplete.CompletionText;

                        // Example: with "Get-Ch" typed and a ReplacementLength of 6, the first
                        // cycle erases 6 characters and inserts "Get-ChildItem", leaving 13 to
                        // erase on the next Tab.
                        if (lastCompletionLength == 0)
                        {
                            lastCompletionLength = lastCompletion.ReplacementLength;
                        }

                        //Delete previous typed word
                        for (int i = 0; i < lastCompletionLength; i++)
                        {
                            channel.sendText(backspace());
                        }

                        //Add new word
                        channel.sendText(addMessage(replacementText));

                        lastCompletionLength = replacementText.Length;
                    }
                }
            }
            else
            {
                channel.sendCommand(TerminalCommands.READY);
            }
        }

        private void handleReturn()
        {
            // The command runs on its own thread, so parse returns without waiting for the
            // executor.
            Thread runCmdWorker = new Thread(() =>
            {
                channel.sendNewLine();

                channel.sendCommand(TerminalCommands.BUSY);
                var cmd = messageBuffer.ToString();
                executor.executeCommand(cmd);
                channel.sendCommand(TerminalCommands.READY);

                // saveHistory reads the buffer, so it must run before resetMessageBuffer clears
                // it.
                saveHistory();

                resetMessageBuffer();

                if (cmd != "Switch-User")
                {
                    channel.showPrompt();
                }
            });
            runCmdWorker.Start();
        }


        /// <summary>
        /// Lines starting with a space are not recorded. Otherwise the trailing empty entry is
        /// replaced by the command and a new empty entry is appended, so [""] becomes ["dir", ""].
        /// A line equal to the selected entry is not added again.
        /// </summary>
        private void saveHistory()
        {
            if (messageBuffer.ToString().StartsWith(" "))
            {
                return;
            }

            if (currentHistoryEntry == null
                || (messageBuffer.ToString() != currentHistoryEntry.Value))
            {
                history.RemoveLast();
                history.AddLast(messageBuffer.ToString());
                history.AddLast(""); //New Default entry for user input

                currentHistoryEntry = history.Last;
            }
        }

        /// <summary>
        /// Steps to the older entry and retypes it from the home position into a cleared buffer. At
        /// the oldest entry nothing changes and the echo is empty.
        /// </summary>
        private string cursorUp()
        {
            string buf = string.Empty;
            var nextEntry = currentHistoryEntry.Previous;
            if (nextEntry != null)
            {
                //Save scroll position
                this.currentHistoryEntry = nextEntry;

                buf += this.homePosition();
                this.resetMessageBuffer();
                buf += this.addMessage(this.currentHistoryEntry.Value);
            }

            return buf;
        }


        /// <summary>
        /// Mirror of cursorUp toward newer entries; it ends at the empty entry kept for new input.
        /// </summary>
        private string cursorDown()
        {
            string buf = "";

            var nextEntry = currentHistoryEntry.Next;
            if (nextEntry != null)
            {
                this.currentHistoryEntry = nextEntry;
                buf += this.homePosition();
                this.resetMessageBuffer();
                buf += this.addMessage(this.currentHistoryEntry.Value);
            }

            return buf;
        }
    }
}
