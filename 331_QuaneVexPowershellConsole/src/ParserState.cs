namespace QuaneVex.Powershell.Console
{
    /// <summary>
    /// state of the parser
    /// </summary>
    public enum ParserState
    {
        /// <summary>
        /// remote powershell default state (last state)
        /// </summary>
        UNKOWN = 0,

        /// <summary>
        /// wait for username (rp server sends username before trying to login)
        /// </summary>
        WAIT_FOR_USERNAME = 1,

        /// <summary>
        /// wait for password (rp server sends password before trying to login)
        /// </summary>
        WAIT_FOR_PASSWORD = 2,

        /// <summary>
        /// wait for prompt command (rp server sends prompt command)
        /// </summary>
        WAIT_FOR_PROMPT = 3
    }
}
