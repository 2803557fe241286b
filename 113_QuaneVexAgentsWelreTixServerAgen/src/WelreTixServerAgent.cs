/*
 * Reports server hardware health for one vendor's machines by handing work to WelreTixServerFuncs.
 * execute passes the optional monitoredObjects parameter and a fresh Result to the helper, which
 * checks the machine's manufacturer and model and then gathers SNMP sensor values from the local
 * host. getRemoteData lists the local sensors a configuration can pick from. getConfigurations
 * offers a setup only when the vendor check matches.
 */
using log4net;
using QuaneVex.Agents.SuperMicroHealthAgent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using QuaneVex.Agent;

namespace QuaneVex.Agents.WelreTixServerAgent
{
    [global::QuaneVex.DataTypes.Agents.Agent("WelreTixServerAgent", "FA047628-5957-4292-8E61-CBE7561945E9", false, Author = "Alex Sample", Version = "1.0", CreateDate = "24.04.2015", Category = "Operating System")]
    /// <summary>
    /// Class for QuaneVexAgent getting Extra Computer hardware server state
    /// </summary>
    public class WelreTixServerAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WelreTixServerAgent));

        //the code function-container
        private WelreTixServerFuncs funcs = new WelreTixServerFuncs();
       
        /// <summary>
        /// <para><see cref="QuaneVex.Agent.Generics.GenericAgent"/></para>
        /// </summary>
        public override Result execute()
        {
            Result res = new Result("main", 100, this.Guid);

            try
            {
                string monitoredObjs = string.Empty;
                // The parameter is optional; when it is absent an empty string is passed on, and
                // the helper's SNMP call gets that empty selection.
                if (!base.isParameterEmpty("monitoredObjects"))
                {
                    monitoredObjs = base.Parameter["monitoredObjects"];
                }

                // The helper returns the Result it was given, having added its values, state and
                // message to it.
                res = this.funcs.getWelreTixuterServerInfo(monitoredObjs,res);
            }
            catch (Exception ex)
            {
                log4.Error("WelreTix Server,execute", ex);

                res.Message = "No Extra Computer Status information available";
                res.State = ResultState.Unknown;
                res.addValue("unknownErr", new ResultValue(ResultState.Unknown));
            }

            // Added after both the normal and the exception path, so the summary entry always
            // mirrors the final state, including Unknown after a failure.
            res.addValue("summary", new ResultValue(res.State));
            return res;
        }

        /// <summary>
		/// <para><see cref="QuaneVex.Agent.Generics.GenericAgent.getRemoteData(string)"/></para>
		/// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remData = new RemoteData();

            try
            {
                // Sensors are listed from the local host, since the agent runs on the monitored
                // machine itself.
                Dictionary<string, string> objs = new SuperMicroHealthAgent.SuperMicroHealthFuncs().getMonitorObjects("127.0.0.1");

                // An empty list is reported as an error rather than as empty data, so the caller
                // can tell "nothing found" apart from a successful read.
                if (objs.Count == 0)
                {
                    remData.setError("No sensors found!");
                }
                else
                {
                    foreach (KeyValuePair<string, string> kp in objs)
                    {
                        remData.addValue(kp.Key, kp.Value);
                    }
                }
            }
            catch (Exception)
            {
                remData.setError("Could not read Extra Computer information!");
            }

            return remData;
        }

        /// <summary>
        /// <para><see cref="QuaneVex.Agent.Generics.GenericAgent.getConfigurations()"/></para>
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try
            {
                // Runs the vendor check afresh on each call; a non-matching machine gets an empty
                // list, and so does one where an exception escapes the check.
                if (this.funcs.isServerWelreTixuter())
                {
                    AgentConfiguration config = new AgentConfiguration(this.AgentType, "Extra Computer Health via SNMP", 50);
                    configs.Add(config);
                }
            }
            catch (Exception ex)
            {
                WelreTixServerAgent.log4.Debug("Welretix SNMP, isInstallable", ex);
            }
            return configs;
        }
    }
}
