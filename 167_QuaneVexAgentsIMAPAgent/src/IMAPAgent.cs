/*
 * Runs an IMAP login check as an agent: it reads the server, SSL flag, credentials and an optional
 * port from the agent's parameters, then passes them to IMAPFuncs.getImapState. It adds a summary
 * value carrying the final state. Missing mandatory parameters end the run early with an Info
 * result.
 */
using System;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;

using QuaneVex.DataTypes.Agents;

using log4net;
using log4net.Config;


namespace QuaneVex.Agents.IMAPAgent
{
    [DataTypes.Agents.AgentAttribute("IMAPAgent", "EAFE6081-3888-413d-B76A-B2F992C4E85E", true, Author = "Alex Example", Version = "1.0", CreateDate = "25.08.2008", Category = "Email")]
    public class IMAPAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(IMAPAgent));
        IMAPFuncs funcs = new IMAPFuncs();

        /// <summary>
        /// Executes this action
        /// in this case executed the IMAPFuncs getImapState method
        /// </summary>
        /// <returns>Result result, which returns the state, message etc.</returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            if (no_arguments())
            {
                // Returns before any connection is tried, so no summary value is added in this
                // case.
                result.State = DataTypes.Agents.ResultState.Info;
                return result;
            }

            try
            {
                //mandatory
                bool useSSL = Boolean.Parse(Parameter["useSSL"]);
                string imapServer = Parameter["IMAPServer"];
                string username = Parameter["username"];
                string password = Parameter["password"];
                //not mandatory
                int port = -1;//default
                // When the value is not a number, TryParse leaves port at 0, which getImapState
                // treats like the -1 default and replaces with 143 or 993.
                try { if (!isParameterEmpty("port")) int.TryParse(Parameter["port"], out port); }
                catch (Exception) { }
                
                // The Result created above is passed in and returned, so values set there build on
                // it.
                result = funcs.getImapState(imapServer, username, password, port, useSSL, result );
                
            }
            catch (Exception ex)
            {
                log4.Debug("Imap execute", ex);
                // Reached when useSSL is text that Boolean.Parse rejects; getImapState handles
                // connection and login errors itself.
                result.State = DataTypes.Agents.ResultState.Critical;
                result.Message = "An unknown error has occured during the initalisation of our IMAP check!";
                result.addValue("unknownInitErr", new ResultValue(DataTypes.Agents.ResultState.Critical));
            }
            // Mirrors the final state, whichever path set it.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns true if any mandatory parameter is not set
        /// </summary>
        /// <returns></returns>
        public bool no_arguments()
        {
            // Checks the four values execute reads without a default; port is left out because it
            // has one.
            if (isParameterEmpty("IMAPServer") || isParameterEmpty("useSSL") || isParameterEmpty("username") || isParameterEmpty("password"))
            {
                return true;
            }
            return false;
        }
    }
}
