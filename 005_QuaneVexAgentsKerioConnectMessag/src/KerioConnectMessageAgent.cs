/*
 * A monitoring agent that checks a mail server through its JSON-RPC admin API. execute first makes
 * sure that all seven parameters are set. It then reads the host, the credentials and the three
 * thresholds, and hands them with the prepared Result to KerioConnectMessageFuncs, which does the
 * network work. Last, it adds a "summary" value that mirrors the final state. getConfigurations
 * offers one configuration with interval 30, but only when a Windows service named by
 * KerioConnectMessageFuncs.SERVICE can be queried on this machine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.KerioConnectMessageAgent;
using System.ServiceProcess;

namespace QuaneVex.Agents.KerioConnectMessageAgent
{
    /// <summary>
    /// <para>Kerio Connect Message agent to check the mail queue and mail statistics</para>
    /// </summary>
    [Agent("KerioConnectMessageAgent", "83663A0E-0289-4688-B43C-635909176C8C", true, Author = "Jordan Sample", Version = "1.0.0.000", CreateDate = "08.06.2015", Category = "Email")]
    public class KerioConnectMessageAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(KerioConnectMessageAgent));
        /// <summary>
        /// One helper per agent instance. It keeps the auth token and cookies between calls, and it
        /// rebuilds its message buffer on each run.
        /// </summary>
        private KerioConnectMessageFuncs funcs = new KerioConnectMessageFuncs();

        public override Result execute()
        {
            // The result is created before validation, so even the UnConfigured early return
            // carries this agent's Guid.
            Result result = new Result("main", 100, Guid);

            //check if all required parameter are available
            if (no_arguments())
            {
                result.State = ResultState.UnConfigured;
                return result;
            }
            try
            {
                //load configuration 
                string host = Parameter["host"];
                string username = Parameter["username"];
                string password = Parameter["password"];
                // These are defaults that the parsing below can overwrite.
                int port = 4040;
                int qu = 10;
                int spam = 100;
                int rec = 5000;

                // int.TryParse always writes its out variable, so a value that is set but not
                // numeric leaves 0 here rather than the default.
                if (!isParameterEmpty("port")) int.TryParse(Parameter["port"], out port);
                if (!isParameterEmpty("maxQueue")) int.TryParse(Parameter["maxQueue"], out qu);
                if (!isParameterEmpty("maxRec")) int.TryParse(Parameter["maxRec"], out rec);
                if (!isParameterEmpty("maxSpam")) int.TryParse(Parameter["maxSpam"], out spam);

                //do main
                result = funcs.getKerioConnectMsgInfo(host, port, username, password, qu, rec, spam, result);
            }
            catch (Exception ex)
            {
                log4.Error("Kerio Message, execute", ex);
                result.Message = "Unknown error occured while initalising our Kerio Connect Message check!";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // This runs after the catch, so the summary records Error when initialisation threw
            // and otherwise whatever state the check ended in.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public bool no_arguments()
        {
            // Returns true when any one of the seven required keys is empty.
            if (isParameterEmpty("host") || isParameterEmpty("port") || isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("maxQueue")
                || isParameterEmpty("maxSpam") || isParameterEmpty("maxRec"))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns list of configurations(=instances of agents that are executed periodically) which will be running after checking the evironment.
        /// </summary>
        /// <returns>List of check configurations for the KerioConnectMessageAgent</returns>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults"), SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals")]
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();

            try
            {
                // Constructing a ServiceController does not touch the service. Only reading a
                // property makes it query the service manager.
                ServiceController sc = new ServiceController(KerioConnectMessageFuncs.SERVICE);

                if (sc != null)
                {
                    // Reading Status forces the lookup. If the service is not installed, it throws
                    // InvalidOperationException, the catch handles it, and the list stays empty.
                    string useLess = sc.Status.ToString();

                    // Interval 30 with a fixed display name. At most one configuration is ever
                    // returned.
                    AgentConfiguration ac = new AgentConfiguration(this.AgentType, "Kerio Connect Message Overview", 30);
                    configurations.Add(ac);
                }
            }
            catch (Exception ex)
            {
                // A missing service is the normal "not installable" case, so it is logged at Debug
                // level only.
                log4.Debug("Kerio Connect, Health, isInstallable", ex);
            }

            return configurations;
        }
    }
}
