/*
 * Runs a monitoring check that reads message-count and size thresholds, credentials, server and
 * authentication method from the agent's parameters and hands them to ExchangeMessageFuncs, which
 * fills and returns the Result. execute falls back to built-in defaults for each parameter and
 * turns any exception during setup or the call into an Unknown state. It then appends a summary
 * value that mirrors the final state. getConfigurations offers one configuration only when the
 * local host name is among the domain's Exchange servers. SortableDictionary reorders a dictionary
 * by descending value by rebuilding it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using QuaneVex.Agent.Common.DetectFunctions;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.PowerShell.API;
namespace QuaneVex.Agents.ExchangeMessageOverviewAgent
{
    [Agent("ExchangeMessageOverviewAgent", "0B759811-CBB2-4e3c-8B91-D7745CE7E113", true, Author = "Alex Example", Version = "1.0", CreateDate = "26.11.2012", Category = "Network")]
    public class ExchangeMessageOverviewAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = LogManager.GetLogger(typeof(ExchangeMessageOverviewAgent));

        /// <summary>
        /// One helper instance per agent, reused by every execute call.
        /// </summary>
        private ExchangeMessageFuncs funcs = new ExchangeMessageFuncs();

        public override Result execute()
        {
            // Starting result; it is passed into the Exchange call, which returns the result kept
            // from then on.
            Result result = new Result("main", 100, Guid);

            result.MeasurementValues = new MeasurementValues(MeasurementUnit.ONE);

            ResultValue combine;

            try
            {
                // mails received
                var MAXCOUNTRECEIVED = 10000;
                // int.TryParse sets the out value to 0 when the text is not a valid integer. So a
                // value such as "abc" yields a limit of 0, not the default of 10000; the same
                // holds for every limit below.
                if (!isParameterEmpty("maxCountReceived"))
                {
                    int.TryParse(Parameter["maxCountReceived"], out MAXCOUNTRECEIVED);
                }

                // mails send
                var MAXCOUNTSEND = 1500;
                if (!isParameterEmpty("maxCountSend"))
                {
                    int.TryParse(Parameter["maxCountSend"], out MAXCOUNTSEND);
                }

                // failed mail
                var MAXFAILED = 20;
                if (!isParameterEmpty("maxFailed"))
                {
                    int.TryParse(Parameter["maxFailed"], out MAXFAILED);
                }

                // poisoned mail
                var MAXPOISONED = 5;
                if (!isParameterEmpty("maxPoisoned"))
                {
                    int.TryParse(Parameter["maxPoisoned"], out MAXPOISONED);
                }

                // max send MB
                var MAXSENDMB = -1;
                // The size and defer limits start at -1 and are passed on unchanged unless their
                // parameters are set.
                var MAXRECMB = -1;
                if (!isParameterEmpty("maxSendMB"))
                {
                    int.TryParse(Parameter["maxSendMB"], out MAXSENDMB);
                }

                // max rec in MB
                if (!isParameterEmpty("maxRecMB"))
                {
                    int.TryParse(Parameter["maxRecMB"], out MAXRECMB);
                }

                // max defer
                var MAXDEFER = -1;
                if (!isParameterEmpty("maxDefer"))
                {
                    int.TryParse(Parameter["maxDefer"], out MAXDEFER);
                }

                // username, password & domain
                String username = String.Empty;
                String password = String.Empty;
                String domain = String.Empty;
                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }
                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }
                if (!isParameterEmpty("domain"))
                {
                    domain = Parameter["domain"];
                }
                //fixes issue if agent created before server param(updates...)
                var exchangeServer = String.Empty;
                // Any exception from the lookup is swallowed, leaving the server empty.
                try
                {
                    if (!isParameterEmpty("server"))
                    {
                        exchangeServer = Parameter["server"];
                    }
                }
                catch (Exception)
                {
                }

                // An unset authMethod, or a failing lookup of it, keeps Kerberos.
                var authMethod = "Kerberos";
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
                // The returned Result replaces the local one, so only the helper's state and
                // values reach the summary below.
                result = funcs.getMessageResultFromExchange(MAXCOUNTRECEIVED, MAXCOUNTSEND, MAXFAILED, MAXPOISONED,
                    MAXDEFER, MAXSENDMB, MAXRECMB, Interval, Guid, username, password, domain, exchangeServer, authMethod, ContainerLink, result);
            }
            catch (Exception e)
            {
                log4.Error("Exchange Message Agent execute", e);
                // Any failure while reading parameters or querying Exchange ends here. The check
                // then reports Unknown with an unknownInitErr marker instead of throwing to the
                // caller.
                result.State = ResultState.Unknown;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
                result.Message = "Exchange Message Overview, init check failed";
            }

            // Added on both the success and failure paths, carrying whatever state the result
            // holds at this point.
            combine = new ResultValue(result.State);
            result.addValue("summary", combine);
            log4.Debug("JSON Exchange Message: " + result.toJson());

            return result;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            var configurations = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                var hostname = Dns.GetHostName();
                // Host names are compared in upper case, so the list returned by DetectFunctions
                // must hold upper-case names for a match.
                if(DetectFunctions.getExchangeServersInDomain().Contains(hostname.ToUpper())){
                    var configuration = new QuaneVex.Agent.AgentConfiguration(AgentType, "Exchange Message Overview", 1);
                    configurations.Add(configuration);
                }
            }
            catch (Exception e)
            {
                // A failed detection is logged at Debug level only, and the method returns the
                // empty list, so no configuration is offered.
                log4.Debug("ExchangeMessageOverview getConfigurations", e);
            }

            return configurations;
        }
    }

    public class SortableDictionary<TKey, TValue> : Dictionary<TKey, TValue> where TValue : System.IComparable
    {
        public void Sort()
        {
            List<KeyValuePair<TKey, TValue>> kvps = new List<KeyValuePair<TKey, TValue>>(this);
            // Comparing second to first gives descending order, e.g. values 3, 7, 5 become 7, 5,
            // 3.
            kvps.Sort((KeyValuePair<TKey, TValue> first, KeyValuePair<TKey, TValue> second) => { return second.Value.CompareTo(first.Value); });
            // The pairs are re-added in sorted order, so enumerating the dictionary afterwards is
            // expected to follow that order.
            Clear();
            foreach (var k in kvps)
                Add(k.Key, k.Value);
        }

    }
}
