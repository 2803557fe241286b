/*
 * Monitors Exchange message queues as an agent. execute reads the queue limit, queue name,
 * optional credentials, server, authentication method and maximum queue age. It hands them to the
 * shared helper, whose returned result becomes the agent's result, and then appends a summary
 * value. getRemoteData acknowledges the request, collects the available queues through the same
 * helper and adds an "ALL" entry. getConfigurations proposes one default configuration only when
 * the local host appears in the domain's Exchange server list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using Agents;
using Agents.ExchangeQueueAgent;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.ExchangeQueueAgent
{
    using log4net;

    [DataTypes.Agents.Agent("ExchangeQueueAgent", "15C94021-5B53-45d7-B8DE-92F354C481DD", true, Author = "Alex Example", Version = "1.0.0.367", CreateDate = "02.09.2008", Category = "Network")]
    public class ExchangeQueueAgent : GenericAgent
	{
		private static readonly ILog log4 = LogManager.GetLogger(typeof(ExchangeQueueAgent));

        /// <summary>
        /// One helper instance shared by execute and getRemoteData for all queue queries.
        /// </summary>
        private ExchangeQueueFuncs funcs = new ExchangeQueueFuncs();

        public ExchangeQueueAgent()
            : base()
        {
        }

        public override Result execute()
        {
            Result addSumValue = new Result("main", 100, Guid);

            // If messageMax or queue is missing, the agent returns a Disabled result right away,
            // with no measurement values and no summary.
            if (no_arguments())
            {
                addSumValue.State = ResultState.Disabled;
                return addSumValue;
            }
            addSumValue.MeasurementValues = new MeasurementValues(MeasurementUnit.Multiple);
            try
            {
                addSumValue.OnlyMainStateRelevant = true;
				// parameters
                int messageMax = int.Parse(Parameter["messageMax"]);
				string queue = Parameter["queue"];
				// username and password
                string username = string.Empty;
                // Credentials left unset stay empty strings and are passed to the helper as they
                // are.
                string password = string.Empty;
                string domain = string.Empty;
                if (!isParameterEmpty("password")) { password = Parameter["password"]; }
                if (!isParameterEmpty("username")) { username = Parameter["username"]; }
                if (!isParameterEmpty("domain")) { domain = Parameter["domain"]; }

                string serverName = string.Empty;
                // Reading server is wrapped so that any failure leaves serverName empty instead of
                // aborting the check.
                try
                {
                    if (!isParameterEmpty("server"))
                    {
                        serverName = Parameter["server"];
                    }
                }
                catch (Exception)
                {
                }
                // Kerberos is used unless authMethod is set.
                string authMethod = "Kerberos";
                try
                {
                    if (!isParameterEmpty("authMethod"))
                    {
						authMethod = Parameter["authMethod"];
					}
                }
                catch (Exception)
                {
                }


                // -1 remains only when the parameter is empty. Double.TryParse writes 0 on
                // failure, so a value such as "abc" yields 0, not -1.
                double maxHoursInQueue = -1;
                try
                {
                    if (!isParameterEmpty("maxHoursInQueue"))
                    {
						Double.TryParse(Parameter["maxHoursInQueue"], out maxHoursInQueue);
					}
                }
                catch (Exception)
                {
                }

                // run agent: 29.11.2021 V2 new PS SDK based way
                addSumValue = funcs.getExchangeQueueHealthV2(messageMax, queue, maxHoursInQueue, Interval, Guid, username, password, domain, serverName, authMethod, ContainerLink, addSumValue);
            }
            catch (Exception e)
            {
                // Any exception from parsing or from the helper call ends up here, marking the
                // result as Error with a fixed message.
                log4.Error("Exchange Queue, execute", e);
                addSumValue.Message = "Could not read message queue information";
                addSumValue.State = ResultState.Error;
                // Adds an Error value under this key so the failure shows up among the measurement
                // values.
                addSumValue.addValue("unkownInitErr", new ResultValue(ResultState.Error));
            }

            // The summary copies the final state and is added on both the success and the error
            // path, after the helper's result has replaced addSumValue.
            ResultValue summary = new ResultValue(addSumValue.State);
            addSumValue.addValue("summary", summary);
            log4.Debug("JSON Exchange Queue: " + addSumValue.toJson());
            return addSumValue;
        }

        public override RemoteData getRemoteData(string information, string messageId)
        {
            RemoteData remotedata = new RemoteData(600000);
            try
            {
                // The request is acknowledged first, before the queue lookup, which may be slow or
                // throw.
                ContainerLink.ackMessageProcessing(messageId, Guid, remotedata);

                string username = string.Empty;
                string password = string.Empty;
                string domain = string.Empty;
                if (!isParameterEmpty("password")) { password = Parameter["password"]; }
                if (!isParameterEmpty("username")) { username = Parameter["username"]; }
                if (!isParameterEmpty("domain")) { domain = Parameter["domain"]; }

                // Server and auth method are resolved with the same defaults as in execute, so
                // both paths query the same target.
                string serverName = string.Empty;
                try
                {
                    if (!isParameterEmpty("server"))
                    {
                        serverName = Parameter["server"];
                    }
                }
                catch (Exception)
                {
                }

                string authMethod = "Kerberos";
                try
                {
                    if (!isParameterEmpty("authMethod"))
                    {
                        authMethod = Parameter["authMethod"];
                    }
                }
                catch (Exception)
                {
                }

                // Each queue returned by the helper is added as one key/value entry.
                foreach (var item in funcs.getExchangeQueuesV2(Guid, username, password, domain, serverName, authMethod, ContainerLink))
                {
                    remotedata.addValue(item.Key, item.Value);
                }

                // "ALL" is appended after the real queues, matching the "ALL" queue value used by
                // the default configuration.
                remotedata.addValue("ALL", "-");
            }
            catch (Exception e)
            {
                log4.Error("Exchange Queue getRemoteData", e);
                // The exception message is recorded, and the result is still finished and returned
                // below.
                remotedata.setError(e.Message.ToString());
            }
            // finished is called on both the success and the error path.
            remotedata.finished();
            return remotedata;
        }

        public bool no_arguments()
        {

            // Both messageMax and queue are required; if either one is empty, execute reports
            // Disabled.
            if (isParameterEmpty("messageMax") || isParameterEmpty("queue"))
            {
                return true;
            }

            return false;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            try
            {
                string host = Dns.GetHostName();

                // The host name is upper-cased before the lookup, so the returned server list has
                // to hold upper-case names for a match.
                if (DetectFunctions.getExchangeServersInDomain().Contains(host.ToUpper()))
                {
                    AgentConfiguration configuration = new AgentConfiguration(AgentType, "Exchange Queues", 1);
                    // The default setting watches all queues with a limit of 50 messages.
                    configuration.addSetting("queue", "ALL");
                    configuration.addSetting("messageMax", "50");
                    configurations.Add(configuration);
                }
            }
            catch (Exception e)
            {
                // Failures are logged only at debug level, and an empty list is returned, meaning
                // no configuration is suggested.
                log4.Debug("ExchangeQueue getConfigurations", e);
            }
            return configurations;
        }
    }
}
