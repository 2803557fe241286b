/*
 * Implements an agent that reads user-count bounds, credentials, server and authentication
 * settings from its parameters and passes them to a helper that performs the Exchange user check
 * and fills in the result. execute first checks the two required bounds, then reads the optional
 * settings with defaults, delegates to getExchangeUserInfoV2 and appends a summary value that
 * mirrors the final state. getConfigurations offers a single configuration only when the local
 * host name is in the domain's Exchange server list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common.DetectFunctions;
using System.Net;
using System.Net.NetworkInformation;
using QuaneVex.Agent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.ExchangeUserInfoAgent
{
    [Agent("ExchangeUserInfoAgent", "4D7E5297-7650-4124-A4FE-905474E2DC97", true, Author = "Alex Sample", Version = "1.0", CreateDate = "09.08.2013", Category = "Network")]
    public class ExchangeUserInfoAgent : GenericAgent
    {
        // local Agent class instances
        ExchangeUserInfoFuncs funcs = new ExchangeUserInfoFuncs();

        // logger instance
        private static readonly log4net.ILog log4 =
        log4net.LogManager.GetLogger(typeof(ExchangeUserInfoAgent));

        // our executing function
        public override Result execute()
        {
            // This Result, built with the agent's Guid, is the object returned on every path,
            // including parameter errors.
            Result full_res = new Result("main", 100, this.Guid);
            
            // If minUsers or maxUsers is missing, the method returns ERROR_WRONG_PARAMETERS at
            // once, with no measurement values and no summary.
            if (no_arguments())
            {
                full_res.State = ResultState.ERROR_WRONG_PARAMETERS;
                return full_res;
            }

            full_res.MeasurementValues = new MeasurementValues(MeasurementUnit.TIME);

            try
            {
                // A non-numeric bound throws here, and the outer catch turns it into an ERROR
                // result carrying the unknownInitErr value.
                int minUsers = Int32.Parse(Parameter["minUsers"]);
                int maxUsers = Int32.Parse(Parameter["maxUsers"]);
                string username = string.Empty;
                string password = string.Empty;
                string domain = string.Empty;
                bool isVirtual = false;

                // isVirtual stays false when it is absent or not a valid boolean, because the
                // empty catch swallows the parse failure; for example, "yes" yields false.
                try
                {
                    if (!isParameterEmpty("isVirtual"))
                    {
                        isVirtual = bool.Parse(Parameter["isVirtual"]);
                    }
                }
                catch (Exception)
                {
                }

                // Credentials and domain stay empty strings when they are not supplied.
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

                string server = string.Empty;
                try
                {
                    if (!isParameterEmpty("server"))
                    {
                        server = Parameter["server"];
                    }
                }
                catch (Exception)
                {

                }

                // Kerberos is used unless authMethod is supplied.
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

                // The helper's returned Result replaces full_res, so the state the summary copies
                // below is whatever the helper set.
                full_res = funcs.getExchangeUserInfoV2(minUsers, maxUsers, isVirtual, Interval, Guid, username, password, domain, server, authMethod, this.ContainerLink, full_res);
            }
            catch (Exception e)
            {
                log4.Error("Exchange User, main", e);
                full_res.Message = "An unknown error has occured while initalizing our Exchange User check!";
                full_res.State = ResultState.ERROR;
                full_res.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            // The summary copies the final state, including the ERROR set by the catch above.
            ResultValue summary = new ResultValue(full_res.State);
            full_res.addValue("summary", summary);

            return full_res;
        }


        /// <summary>
        /// Returns true when either required bound is empty.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("minUsers") || isParameterEmpty("maxUsers"))
            {
                return true;
            }
            return false;
        }


        public override string getList(string information)
        {
            // Listing is not supported, so callers always get NotSupportedException.
            throw new NotSupportedException();
        }


        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> config = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                string localhostname = Dns.GetHostName();
                // The host name is uppercased before the lookup. Any exception from detection is
                // logged at debug level, and the empty list is returned.
                if (DetectFunctions.getExchangeServersInDomain().Contains(localhostname.ToUpper()))
                {
                    QuaneVex.Agent.AgentConfiguration AgentConfig = new QuaneVex.Agent.AgentConfiguration(AgentType, "Exchange UserInfo", 1);
                    config.Add(AgentConfig);
                }
            }
            catch (Exception e)
            {
                log4.Debug("ExchangeUserInfo getConfigurations", e);
            }

            return config;

        }
    }
}
