/*
 * Provides one shared, lazily created instance that tells parsers whether a key sequence may be
 * written into the line.
 */
using QuaneVex.Powershell.Console.Properties;
using System;
using System.Linq;

namespace QuaneVex.Powershell.Console.Parser
{
    internal class ParserTools
    {
        private static readonly Lazy<ParserTools> lazy = new Lazy<ParserTools>(() => new ParserTools());

        public static ParserTools Instance { get { return lazy.Value; } }

        // Key that are not written to message buffer
        private String[] bannedKeys = new String[] { TerminalCodes.CURSOR_UP, TerminalCodes.CURSOR_DOWN, TerminalCodes.CURSOR_RIGHT, TerminalCodes.CURSOR_LEFT, "\t", "\x1b[1;2D", "\x1b[1;2C", "\x1b[1;2A", "\x1b[1;2B", "\x1b[1;5A", "\x1b[1;5B", "\u001Bb", "\u001Bf", "\x1b[5~", "\x1b[6~", "\x1b[3~" };

        private ParserTools() { }

        /// <summary>
        /// Compares the whole string exactly against the listed navigation and Tab sequences, so
        /// any other text, including a multi-character paste, counts as valid.
        /// </summary>
        internal bool isValidKey(String key)
        {
            if (bannedKeys.Contains(key))
                return false;
            else
                return true;
        }        
    }
}
