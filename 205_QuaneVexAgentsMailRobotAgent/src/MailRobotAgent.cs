/*
 * Runs a mail-account check. execute first validates the user parameters against the rule set
 * picked by the "protocol" parameter (empty, "exchange", "exchangeOnline" or any other value), and
 * returns Warning when one is missing. It then reads the parameters with defaults, looks up a
 * persisted "<Guid>ran" flag, and hands everything to the shared MailRobotFuncs instance, whose
 * Result replaces the default one. If that Result's JSON holds data.monstarted[0], the flag is
 * saved, so later runs pass alreadyRan as true. getConfigurations proposes a configuration only on
 * hosts listed as Exchange servers, and getRemoteData asks the helper to delete the agent's own
 * file.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net;

namespace QuaneVex.Agents.MailRobotAgent
{
    [QuaneVex.DataTypes.Agents.Agent("MailRobotAgent", "03271BE9-2E30-4553-B427-6B9F449939EF", true, Author = "Alex Example", Version = "1.0", CreateDate = "13.10.2010", Category = "Mail")]
    public class MailRobotAgent : GenericAgent
    {
        #region constructor

        private static readonly ILog log4 = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const int TIME_TOLERANZ = 5;
        private const int POP_PORT = 110;
        private const int POP_SSL_PORT = 995;
        private const int IMAP_PORT = 143;
        private const int IMAP_SSL_PORT = 993;

        private bool sslEnabled;
        private string username = string.Empty;
        private string password = string.Empty;
        private string protocol = string.Empty;
        private string server = string.Empty;
        private DateTime checkTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 10, 0, 0);
        private DateTime lastCheck = DateTime.MinValue;
        private DateTime firstCheck = DateTime.MinValue;
        private int minMails = 1;

        private string lastPassword = string.Empty;
        private string lastProtocol = string.Empty;
        private string lastServer = string.Empty;
        /// <summary>
        /// Stores the username until it is added to the agent info
        /// </summary>
        private string lastUsername = string.Empty;

        public struct MessageResult
        {
            public string message;
            public bool error;
            public int keyCount;
        }

        /// <summary>
        /// One helper per agent instance, reused by every execute and getRemoteData call.
        /// </summary>
        private MailRobotFuncs funcs = new MailRobotFuncs();

        #endregion constructor

        #region public

        /// <summary>
        /// Checks for Mailproblems
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            //default we say its ok
            Result result = new Result("main", (int)ResultState.Ok, base.Guid);

            //Get Result for Main
            string requestType = String.Empty;
            //checks if parameters are set by user
            if (isParameterEmpty("protocol"))
            {
                //atribute is empty, chek with regular if all args are ok
                if (!allArgs())
                {
                    // An empty protocol always ends here, because allArgs itself requires protocol
                    // to be set. Like the other early returns, this skips the "summary" value
                    // added at the end of execute.
                    result.State = ResultState.Warning;
                    return result;
                }
            }
            else
            {
                // The match is exact and case-sensitive, so any other value, e.g. "Exchange" with
                // a capital E, is validated by allArgs like a plain server protocol.
                requestType = Parameter["protocol"];
                if (requestType == "exchange")
                {
                    if (!allArgsExchange())
                    {
                        result.State = ResultState.Warning;
                        return result;
                    }
                }
                else if (requestType == "exchangeOnline")
                {
                    // Exchange Online does not require loginName, so username may stay empty
                    // below.
                    if (!allArgsExchangeOnline())
                    {
                        result.State = ResultState.Warning;
                        return result;
                    }
                }
                else
                {
                    if (!allArgs())
                    {
                        result.State = ResultState.Warning;
                        return result;
                    }
                }

            }


            try
            {
                //init agent settings...
                username = string.Empty;
                // username is reset each run because the field outlives a single execute. server
                // and sslEnabled are not reset, so they keep the previous run's value when their
                // parameters are empty.
                if (!isParameterEmpty("loginName"))
                {
                    username = Parameter["loginName"];
                }
                password = Parameter["loginPass"];
                if (!isParameterEmpty("sslEnabled"))
                {
                    // bool.Parse accepts only "true" or "false" (any case, surrounding whitespace
                    // allowed). Other text throws and is reported as Critical by the outer catch.
                    sslEnabled = bool.Parse(Parameter["sslEnabled"]);
                }
                if (!isParameterEmpty("receiveServer"))
                {
                    server = Parameter["receiveServer"];
                }
                string time = "10:00";
                string keywordNeg = Parameter["keywordNegative"];
                string keywordPos = Parameter["keywordPositive"];
                if (!isParameterEmpty("minMailsEachDay"))
                {
                    // int.Parse also throws on non-numeric input, which ends in Critical. When the
                    // parameter is absent, minMails becomes 999 instead of the field default of 1.
                    minMails = int.Parse(Parameter["minMailsEachDay"]);
                }
                else
                {
                    minMails = 999;
                }
                // The span is passed as text to getMailRobotInfo unchanged unless the user sets
                // daysToCheck.
                string daysToCheck = "1|days";
                if (!isParameterEmpty("daysToCheck"))
                {
                    daysToCheck = Parameter["daysToCheck"];
                }
                if (!isParameterEmpty("time"))
                {
                    try
                    {
                        time = Parameter["time"];
                    }
                    catch (Exception) { }
                }
                string mailFilter = string.Empty;
                if (!isParameterEmpty("mailFilter"))
                {
                    mailFilter = Parameter["mailFilter"];
                }
                string exchange = string.Empty;
                string ewsURL = string.Empty;
                string emailForExchange = string.Empty;
                string appID = string.Empty;
                string tenantID = string.Empty;
                if (!isParameterEmpty("usedExchange"))
                {
                    exchange = Parameter["usedExchange"];
                }
                if (!isParameterEmpty("ewsURL"))
                {
                    ewsURL = Parameter["ewsURL"];
                }
                if (!isParameterEmpty("emailForExchange"))
                {
                    emailForExchange = Parameter["emailForExchange"];
                }
                if (!isParameterEmpty("appID"))
                {
                    appID = Parameter["appID"];
                }
                if (!isParameterEmpty("tenantID"))
                {
                    tenantID = Parameter["tenantID"];
                }
                int deleteMailsForSpan = -1;
                try
                {
                    if (!isParameterEmpty("deleteMailsForSpan"))
                    {
                        // TryParse sets the value to 0 on failure, so "abc" yields 0 rather than
                        // the -1 kept when the parameter is empty.
                        Int32.TryParse(Parameter["deleteMailsForSpan"], out deleteMailsForSpan);
                    }
                }
                catch (Exception) { }
                bool alreadyRan = false;
                try
                {
                    // Any read error is swallowed and treated as not yet run.
                    if (readDbColumn(base.Guid + "ran") == "Yes")
                    {
                        log4.Debug("found: already ran!");
                        alreadyRan = true;
                    }
                }
                catch (Exception) { }

                // The default Result is passed in and the returned one replaces it, so every later
                // step works on whatever getMailRobotInfo returns.
                result = funcs.getMailRobotInfo(server, username, password, sslEnabled, requestType, time, mailFilter, keywordNeg, keywordPos, minMails, daysToCheck, deleteMailsForSpan, exchange, ewsURL, appID, tenantID, emailForExchange, alreadyRan, Guid, result);
                try
                {
                    // A missing key, a null token or an empty array makes this path throw, and the
                    // catch ignores that. The flag is therefore only written when a first
                    // monstarted entry exists.
                    if (result.toJson()["data"]["monstarted"][0] != null)
                    {
                        saveInDB(base.Guid + "ran", "Yes");
                        log4.Debug("saved: already ran!");
                    }
                }
                catch (Exception) { }

            }
            catch (Exception exSetup)
            {
                // Covers parse failures and exceptions from getMailRobotInfo. In the latter case
                // the default Result is still in use and is the one marked Critical.
                log4.Error("MailRobot, in execute", exSetup);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                result.Message = "An unknown error occured during the initialisation of our MailRobot check!";
            }

            // Reached on every path except the early Warning returns, so the summary mirrors the
            // final state only for runs that passed validation.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("summary " + result.ToString());
            return result;
        }

        #region unused methods

        /// <summary>
        /// Deletes the agent's own file
        /// </summary>
        /// <param name="information"></param>
        /// <returns></returns>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            try
            {
                // information is ignored. On success an empty RemoteData comes back; on failure
                // the error is set on it instead of being thrown.
                funcs.deleteOwnFile(base.Guid);
            }
            catch (Exception ex)
            {
                log4.Debug("RemoteData, error", ex);
                data.setError("Could not read remote Data");
            }
            return data;
        }

        /// <summary>
        /// Not used yet
        /// </summary>
        /// <param name="information"></param>
        /// <returns></returns>
        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Is called when agent will be installed. Agent Checks for Specific Exchange Environment
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> result = new List<AgentConfiguration>();
            try
            {
                string localhost = System.Net.Dns.GetHostName();

                // The host name is upper-cased before the lookup, so the match expects upper-case
                // names in the returned collection. Any error is logged and an empty list is
                // returned.
                if (QuaneVex.Agent.Common.DetectFunctions.DetectFunctions.getExchangeServersInDomain().Contains(localhost.ToUpper()))
                {
                    AgentConfiguration agentConfiguration = new AgentConfiguration(this.AgentType, "MailRobot", 60);
                    result.Add(agentConfiguration);
                }
            }
            catch (Exception ex)
            {
                log4.Error("MailRobot isInstallable", ex);
            }
            return result;
        }

        #endregion unused methods

        #endregion public

        #region local

        /// <summary>
        /// Checks if all necessary args are set by the user.
        /// </summary>
        /// <returns></returns>
        private bool allArgs()
        {
            //are all args here?
            if (!isParameterEmpty("loginName") && !isParameterEmpty("loginPass"))
            {
                // At least one of the two keywords must be present; the other may be empty.
                if (!isParameterEmpty("keywordNegative") || !isParameterEmpty("keywordPositive"))
                {
                    if (!isParameterEmpty("sslEnabled") && !isParameterEmpty("receiveServer"))
                    {
                        if (!isParameterEmpty("protocol"))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }

                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Checks, is all necessary args are set for an Anlyasis of an Exchange Account.
        /// </summary>
        /// <returns></returns>
        private bool allArgsExchange()
        {
            //are all args here?
            if (!isParameterEmpty("emailForExchange") && !isParameterEmpty("loginName")
                 && !isParameterEmpty("loginPass") && !isParameterEmpty("protocol"))
            {
                // Unlike allArgs, no receiveServer or sslEnabled is required here, so server and
                // sslEnabled may hold empty or earlier values when execute continues.
                if (!isParameterEmpty("keywordNegative") || !isParameterEmpty("keywordPositive"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Checks, is all necessary args are set for an Anlyasis of an Exchange Account.
        /// </summary>
        /// <returns></returns>
        private bool allArgsExchangeOnline()
        {
            //are all args here?
            if (!isParameterEmpty("emailForExchange") && !isParameterEmpty("loginPass") && !isParameterEmpty("protocol")
                 && !isParameterEmpty("appID") && !isParameterEmpty("tenantID"))
            {
                // Requires appID and tenantID but not loginName; the keyword rule is the same as
                // in the other checks.
                if (!isParameterEmpty("keywordNegative") || !isParameterEmpty("keywordPositive"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        #endregion local
    }
}
