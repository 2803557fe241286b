using System;
using System.Linq;
using System.Management.Automation.Host;
using System.Text;

namespace QuaneVex.Powershell.Console.Parser
{
    /// <summary>
    /// The line editor every parser shares: the typed line (messageBuffer) with the cursor
    /// position in it, and the echo that keeps the remote terminal's line equal to the buffer.
    /// Each editing method changes the buffer and returns the text to send; the caller sends it.
    /// </summary>
    internal abstract class BaseParserModule : IParserModule
    {
        protected readonly ICommunicatonChannel channel;
        protected readonly IPowershellExecutor executor;
        protected readonly PSHostRawUserInterface rawUI;

        /// <summary>The typed line. Parsers lock it while they change it.</summary>
        protected readonly StringBuilder messageBuffer = new StringBuilder();

        /// <summary>Cursor position in messageBuffer, 0..Length.</summary>
        protected int cursorPos;

        protected BaseParserModule(ICommunicatonChannel channel, IPowershellExecutor executor)
            : this(channel, executor, null)
        {
        }

        protected BaseParserModule(ICommunicatonChannel channel, IPowershellExecutor executor, PSHostRawUserInterface rawUI)
        {
            this.channel = channel;
            this.executor = executor;
            this.rawUI = rawUI;
        }

        public abstract void parse(string message);

        private static string left(int n) => n <= 0 ? string.Empty : string.Concat(Enumerable.Repeat(TerminalCodes.CURSOR_LEFT, n));

        private static string right(int n) => n <= 0 ? string.Empty : string.Concat(Enumerable.Repeat(TerminalCodes.CURSOR_RIGHT, n));

        /// <summary>
        /// Inserts text at the cursor. The echo is the text, then the rest of the line redrawn and
        /// the cursor moved back behind the insert. On an empty line the old screen line is erased
        /// after the text, so a history entry replaces a longer one cleanly.
        /// </summary>
        protected string addMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return string.Empty;
            bool wasEmpty = messageBuffer.Length == 0;
            messageBuffer.Insert(cursorPos, message);
            cursorPos += message.Length;
            string rest = messageBuffer.ToString(cursorPos, messageBuffer.Length - cursorPos);
            return message + rest + (wasEmpty ? TerminalCodes.ERASE_TO_END : string.Empty) + left(rest.Length);
        }

        /// <summary>Removes the character before the cursor; nothing at the line start.</summary>
        protected string backspace()
        {
            if (cursorPos == 0) return string.Empty;
            cursorPos--;
            messageBuffer.Remove(cursorPos, 1);
            string rest = messageBuffer.ToString(cursorPos, messageBuffer.Length - cursorPos);
            return TerminalCodes.CURSOR_LEFT + rest + " " + left(rest.Length + 1);
        }

        /// <summary>Removes the character under the cursor; nothing at the line end.</summary>
        protected string delete()
        {
            if (cursorPos >= messageBuffer.Length) return string.Empty;
            messageBuffer.Remove(cursorPos, 1);
            string rest = messageBuffer.ToString(cursorPos, messageBuffer.Length - cursorPos);
            return rest + " " + left(rest.Length + 1);
        }

        protected string cursorLeft()
        {
            if (cursorPos == 0) return string.Empty;
            cursorPos--;
            return TerminalCodes.CURSOR_LEFT;
        }

        protected string cursorRight()
        {
            if (cursorPos >= messageBuffer.Length) return string.Empty;
            cursorPos++;
            return TerminalCodes.CURSOR_RIGHT;
        }

        protected string homePosition()
        {
            string moves = left(cursorPos);
            cursorPos = 0;
            return moves;
        }

        protected string endPosition()
        {
            string moves = right(messageBuffer.Length - cursorPos);
            cursorPos = messageBuffer.Length;
            return moves;
        }

        protected void resetMessageBuffer()
        {
            messageBuffer.Clear();
            cursorPos = 0;
        }

        /// <summary>The echo of masked input: one '*' a character.</summary>
        protected string blockOutput(string message)
        {
            return new string('*', message?.Length ?? 0);
        }

        /// <summary>Drops control characters (escape sequences' ESC, CR, LF, TAB) from pasted ids and secrets.</summary>
        protected string sanitizeInput(string message)
        {
            if (string.IsNullOrEmpty(message)) return message;
            var clean = new StringBuilder(message.Length);
            foreach (char c in message)
            {
                if (!char.IsControl(c)) clean.Append(c);
            }
            return clean.ToString();
        }
    }

    internal static class PowershellExecutorExtensions
    {
        /// <summary>executeCommand without pipeline input, as DefaultParser calls it.</summary>
        internal static void executeCommand(this IPowershellExecutor executor, string cmd)
        {
            executor.executeCommand(cmd, null);
        }
    }
}
