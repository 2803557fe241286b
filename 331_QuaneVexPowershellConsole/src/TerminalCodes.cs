namespace QuaneVex.Powershell.Console
{
    /// <summary>
    /// Key sequences the browser terminal (xterm) sends, as the parsers compare them. The same
    /// sequences move the terminal's cursor when echoed back.
    /// </summary>
    internal static class TerminalCodes
    {
        internal const string CURSOR_UP = "\u001B[A";
        internal const string CURSOR_DOWN = "\u001B[B";
        internal const string CURSOR_RIGHT = "\u001B[C";
        internal const string CURSOR_LEFT = "\u001B[D";
        internal const string BACKSPACE = "\u007F";
        internal const string DELETE = "\u001B[3~";
        /// <summary>Erase from the cursor to the end of the line.</summary>
        internal const string ERASE_TO_END = "\u001B[K";
    }
}
