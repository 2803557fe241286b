/*
 * Collects one typed answer for a caller blocked in waitForAnswer. parse echoes accepted keys into
 * the buffer, and Enter signals the AutoResetEvent. waitForAnswer then sends READY, waits for that
 * signal, sends BUSY, and returns the buffer's text after clearing it under the buffer lock.
 */
using log4net;
using System;
using System.Threading;

namespace QuaneVex.Powershell.Console.Parser
{
    internal class PromptParser : BaseParserModule
    {
        /// <summary>
        /// Starts unsignalled, so waitForAnswer blocks until the next Enter.
        /// </summary>
        private AutoResetEvent autoEvent = new AutoResetEvent(false);
        public PromptParser(ICommunicatonChannel channel, IPowershellExecutor executor) : base(channel, executor)
        {
        }

        public override void parse(string message)
        {
            string sendMessage = "";

            if (message == "\r")
            {
                channel.sendNewLine();
                autoEvent.Set();
                return;
            }
            else if (message == "\u007F")
            {
                sendMessage = backspace();
                return;
            }
            else if (ParserTools.Instance.isValidKey(message))
            {
                sendMessage = addMessage(message);
                channel.sendText(sendMessage);
            }
        }

        public String waitForAnswer()
        {
            string result = "";
            channel.sendCommand(TerminalCommands.READY);
            autoEvent.WaitOne();
            autoEvent.Reset();
            channel.sendCommand(TerminalCommands.BUSY);
            lock (messageBuffer)
            {
                result = messageBuffer.ToString();
                resetMessageBuffer();
            }
            return result;
        }
    }
}
