/*
 * Exception that carries, besides its message, the output text of a command-line call in
 * CliMessage.
 */
using System;

namespace QuaneVex.Agents.NetJapanHealthAgent
{
    [Serializable()]
    public class CLIException : Exception
    {
        private string cliMessage = string.Empty;

        public string CliMessage
        {
            get { return cliMessage; }
            set { cliMessage = value; }
        }

        /// <summary>
        /// The parameterless form leaves CliMessage as an empty string.
        /// </summary>
        public CLIException() : base() { }
        public CLIException(string message, string cliOutput) : base(message)
        {
            cliMessage = cliOutput;
        }
    }
}
