namespace QuaneVex.Powershell.Console.Parser
{
    /// <summary>
    /// Parser Type - defines which parser should be executed
    /// </summary>
    public enum ParserType
    {
        /// <summary>
        /// executes raw powershell commands - if this parser is active, no special commands will be parsed
        /// </summary>
        DEFAULT = 0,

        /// <summary>
        /// parse and execute commands in logon mode. Deactived in context of ssh server.
        /// </summary>
        LOGON = 1,

        /// <summary>
        /// parse and execute commands in entraID logon mode.
        /// </summary>
        ENTRAID_LOGON = 2,

        /// <summary>
        /// parse and execute promp commands. Like getting the powershell prompt (PS C;\Program Files) and sending it
        /// back to the server
        /// </summary>
        PROMPT = 3,

        /// <summary>
        /// parse and execute secure promp commands. Like getting the powershell prompt (PS C;\Program Files) and sending it
        /// back to the server
        /// </summary>
        SECURE_PROMPT = 4,

        /// <summary>
        /// parse and execute pre connect commands. Parse and execute pre connection commands (Set the terminal mode, logon mode etc)
        /// </summary>
        PRE_CONNECT = 5
    }
}
