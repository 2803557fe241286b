/*
 * Immutable holder for one message string, set once through the constructor.
 */
using System;

namespace QuaneVex.Powershell.Console.Parser
{
    internal class ParserEventArgs
    {
        public ParserEventArgs(string s)
        {
            this.Message = s;
        }

        public string Message { get; private set; }
    }

}
