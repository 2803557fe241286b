namespace QuaneVex.Powershell.Console.Parser
{

    /// <summary>
    /// An interface for a parser module which parses each input line
    /// </summary>
    interface IParserModule
    {

        /// <summary>
        /// Parse a message
        /// </summary>
        /// <param name="message"></param>
        void parse(string message);
    }
}
