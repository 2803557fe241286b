/*
 * Collects a masked answer: typed keys are stored in the buffer but echoed through blockOutput,
 * and Enter releases the caller waiting in waitForAnswer. waitForAnswer then copies the buffered
 * characters into a new SecureString and clears the buffer under its lock. Unlike the plain
 * prompt, it sends no READY or BUSY.
 */
using log4net;
using System;
using System.Threading;

namespace QuaneVex.Powershell.Console.Parser
{
    internal class SecurePromptParser : BaseParserModule
    {
        /// <summary>
        /// Per instance, so Enter in this parser wakes only the caller waiting on this parser.
        /// </summary>
        private AutoResetEvent autoEvent = new AutoResetEvent(false);
        public SecurePromptParser(ICommunicatonChannel channel, IPowershellExecutor executor) : base(channel, executor)
        {
        }

        public override void parse(string message)
        {
            if (message == "\r")
            {
                channel.sendNewLine();
                autoEvent.Set();
                return;
            }
            else if (message == "\u007F")
            {
                backspace();
                return;
            }
            else if (ParserTools.Instance.isValidKey(message))
            {
                addMessage(message);
                channel.sendText(blockOutput(message));
            }
        }

        public System.Security.SecureString waitForAnswer()
        {
            var answer = new System.Security.SecureString();
            // Blocks until Enter is pressed in this parser. A signal left by an earlier Enter
            // releases it at once.
            autoEvent.WaitOne();
            autoEvent.Reset();

            lock (messageBuffer)
            {
                foreach (char c in messageBuffer.ToString().ToCharArray())
                {
                    answer.AppendChar(c);
                }

                messageBuffer.Clear();
            }
            return answer;
        }
    }
}
