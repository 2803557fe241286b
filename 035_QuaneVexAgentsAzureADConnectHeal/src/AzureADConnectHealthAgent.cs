/*
 * Agent entry point for the Azure AD Connect check. execute checks that credentials are present,
 * reads the tenant, app, secret and optional settings from its parameters, and hands them to a
 * long-lived AzureADConnectFuncs instance. It then adds a summary value that carries the final
 * state. getConfigurations offers a default configuration only on machines where Azure AD Connect
 * is installed.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agents.Helpers.RestAPI;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.Software;
using QuaneVex.Agents.Helpers.Windows;
using log4net;

namespace QuaneVex.Agents.AzureADConnectHealthAgent
{
    [AgentAttribute("AzureADConnectHealthAgent", "BD7708FB-A59F-48E9-A675-1E6993AFC21B", true, Author = "Sam Sample", Version = "6.0.0.0", CreateDate = "30.04.2022", Category = "Operating System")]
    public class AzureADConnectHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AzureADConnectHealthAgent));

        /// <summary>
        /// Kept for the agent's lifetime, so the token cached inside it is reused across
        /// executions.
        /// </summary>
        AzureADConnectFuncs funcs = new AzureADConnectFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            // Missing credentials return a ConfigurationError at once, without a summary value or
            // a message.
            if (no_arguments())
            {
                result.State = ResultState.ConfigurationError;
                return result;
            }
            try
            {
                String tenantID = Parameter["tenantID"];
                String appID = Parameter["appID"];
                string clsec = Parameter["clientSecret"];

                // Default limit of 8 days, used when the parameter is empty.
                double maxDaysWithoutSync = 8;
                if (!isParameterEmpty("maxDaysWithoutSync"))
                {
                    maxDaysWithoutSync = DoubleParser.parseDouble(Parameter["maxDaysWithoutSync"]);
                }
                Boolean ignorePassSync = false;

                // The key is read as ignorePasswSync. Boolean.Parse accepts only true or false
                // text, in any case, and anything else throws into the catch below, giving
                // unknownInitErr.
                if (!isParameterEmpty("ignorePasswSync"))
                {
                    ignorePassSync = Boolean.Parse(Parameter["ignorePasswSync"]);
                }

                result = funcs.getAzureADConnectInfo(tenantID, appID, clsec, maxDaysWithoutSync, ignorePassSync, result);

            }
            catch (Exception e)
            {
                log4.Debug("AzureADConnect - inititialisation failed", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                result.Message = "--Error: An unknown error has occured during the initialisation of our Azure AD connect check!";
            }

            // Added on every path except the early configuration error, and carries whatever state
            // the check ended in.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public Boolean no_arguments()
        {
            return isParameterEmpty( "tenantID") || isParameterEmpty( "appID") || isParameterEmpty( "clientSecret");
        }
        public override RemoteData getRemoteData(String information)
        {
            return base.getRemoteData(information);
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> agentConfs = new List<AgentConfiguration>();

            // An empty list is returned when Azure AD Connect is not installed, so no
            // configuration is offered on that machine.
            if (InstalledPrograms.isProgramInstalled("Microsoft Azure AD Connect", string.Empty))
            {
                AgentConfiguration conf = new AgentConfiguration(Guid, "Azure AD Connect Health", 60);
                // Matches the default of 8 that execute applies when the setting is empty.
                conf.addSetting("maxDaysWithoutSync", "8.0");
                agentConfs.Add(conf);
            }

            return agentConfs;
        }

    }
}
