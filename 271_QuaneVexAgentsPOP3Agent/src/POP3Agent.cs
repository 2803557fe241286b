/*
 * Checks that a POP3 server accepts a login. execute reads the server, port, credentials and SSL
 * flag from the agent's parameters and hands them to POP3funcs.checkPOP3Connect, which fills in
 * and returns the same result. A missing server, username or password gives Unknown, and an
 * exception while reading parameters gives Critical.
 */
using System;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.POP3Agent
{
    [QuaneVex.DataTypes.Agents.Agent("POP3Agent",
        "3B7E4A43-7CE9-49c2-952A-75C448D5EA33", true, Author = "John Example", Version = "1.0.511.0",
        CreateDate = "12.08.2008", Category = "Network")]
    public class POP3Agent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(POP3Agent));
        private POP3funcs funcs = new POP3funcs();
     
        public override Result execute()
        {
            Result _result = new Result("main", 100, Guid);

            // If no parameter are specified, return unknown as result.
            if (no_arguments())
            {
                // Returns before the summary value is added below.
                _result.State = ResultState.Unknown;
                return _result;
            }

            try
            {
                // bool.Parse throws on anything but "true" or "false", so a bad useSSL value ends
                // in the Critical branch.
                var useSSL = bool.Parse(Parameter["useSSL"]);
                var port = Parameter["port"];
                var server = Parameter["Pop3Server"];
                var username = Parameter["username"];
                var password = Parameter["password"];
                // The port goes on as a raw string; empty or "0" selects 995 with SSL, else 110.
                _result = funcs.checkPOP3Connect(server, port, username, password, useSSL, _result); 
            }
            catch (Exception ex)
            {
                log4.Error("POP3Connect Agent, main", ex);
                _result.addValue("initFailed", new ResultValue(ResultState.Critical));
                _result.State = ResultState.Critical;
                _result.Message = "Initialization of POP3Connect check has failed!";
            }
            var summary = new ResultValue(_result.State);
            _result.addValue("summary", summary);
            return _result;
        }

        public bool no_arguments()
        {
            // Port and useSSL are not checked here, so an empty useSSL passes and then fails in
            // bool.Parse.
            if (isParameterEmpty("Pop3Server") || isParameterEmpty("username") || isParameterEmpty("password"))
                return true;
            else
                return false;
        }
    }
}
