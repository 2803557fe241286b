/*
 * Reads SSH connection settings and a Nagios command list from the agent's parameters, passes them
 * with the Result to NagiosFunctions.getNagiosInformation, and returns the Result it gets back. A
 * "summary" value holding the final state is added whether or not an exception was caught.
 */
using QuaneVex.DataTypes.Agents;
using System;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.GenericNagiosAgent
{
    [Agent("GenericNagiosAgent", "798E3BC6-2862-4091-9A69-3ECB390AD68A", true,
     Author = "Jane Roe",
     Version = "1.0",
     CreateDate = "16.04.2012",
     Category = "Operating System")]
    public class GenericNagiosAgent : GenericAgent
    {
        private NagiosFunctions funcs = new NagiosFunctions();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(GenericNagiosAgent));
        
        /// <summary>
        /// Executes the agent
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            Result r = new Result("main", 102, this.Guid);

            if(no_arguments())
            {
                // Execution still continues, but getNagiosInformation only runs commands while the
                // state is OK, so this state stops any command from running.
                r.State = ResultState.ConfigurationError;
            }

            try
            {
                
                //Mandatory params
                string sshServer = Parameter["sshServer"];
                string username = Parameter["username"];
                string password = Parameter["password"];
                string nagiosCommandsRAW = Parameter["nagiosCommand"];

                string keyFile = string.Empty;
                // Port defaults to 22. If TryParse fails, it sets port to 0, so "abc" yields port
                // 0, not 22.
                int port = 22;

                if (!isParameterEmpty("keyFile"))
                {
                    keyFile = Parameter["keyFile"];
                }

                //Optional parameter port
                try
                {
                    if (!isParameterEmpty("port"))
                    {
                        int.TryParse(Parameter["port"], out port);
                    }
                }
                catch (Exception)
                {
                }

                // The returned Result replaces r, so its state and message come from the SSH run.
                r = funcs.getNagiosInformation(sshServer, username, password, port, keyFile, nagiosCommandsRAW, r);
            }
            catch (Exception ex)
            {
                // Only exceptions that getNagiosInformation lets through land here, and they mark
                // the whole check Critical.
                log4.Error("Generic Nagios funcs , init", ex);
                r.Message = "Unknown error occured while initializing our Nagios check!";
                r.State = ResultState.Critical;
                r.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            //Add the state summary, which returns the worst state of the sub check results
            r.addValue("summary", new ResultValue(r.State));

            //Finish the execution and return the result
            return r;
        }

        /// <summary>
        /// Returns true when any of the four mandatory parameters is empty.
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("sshServer") || 
                isParameterEmpty("username") ||
                isParameterEmpty("password") ||
                isParameterEmpty("nagiosCommand");
        }
    }
}
