namespace QuaneVex.Powershell.Console
{
    /// <summary>
    /// Outgoing side of the terminal connection. CommandManager passes the same RemotePowershell as
    /// both this channel and the executor for FileHandler. Every command it handles is bracketed by
    /// sendCommand with BUSY and READY.
    /// </summary>
    interface ICommunicatonChannel
    {

        /// <summary>
        /// send string to server
        /// </summary>
        /// <param name="text"></param>
        void sendText(string text);

        /// <summary>
        /// send a string to the server including some additional arguments for the formatstring.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="args"></param>
        void sendText(string text, params object[] args);

        /// <summary>
        /// same as sendText but appends a new line at the end of the string
        /// </summary>
        /// <param name="text"></param>
        void sendTextLine(string text);

        /// <summary>
        /// same as sendText but appende a new lin
        /// </summary>
        /// <param name="text"></param>
        /// <param name="args"></param>
        void sendTextLine(string text, params object[] args);

        /// <summary>
        /// sends a new line to the server
        /// </summary>
        void sendNewLine();

        /// <summary>
        /// Sends the powershell prompt like PS C:/Program Files&gt; and sets the LastPrompt and LastPromptLength
        /// </summary>
        void showPrompt();

        /// <summary>
        /// send command to server
        /// </summary>
        /// <param name="command"></param>
        void sendCommand(TerminalCommands command);

        /// <summary>
        /// send command with extra data to server
        /// </summary>
        /// <param name="command"></param>
        /// <param name="extraData"></param>
        void sendCommand(TerminalCommands command, string extraData);

        /// <summary>
        /// get the prompt length
        /// </summary>
        int LastPromptLength { get; }
        /// <summary>
        /// get the exact prompt
        /// </summary>
        string LastPrompt { get; }
    }
}
