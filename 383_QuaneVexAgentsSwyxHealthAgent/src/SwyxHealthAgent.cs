/*
 * Provides a monitoring agent whose health check reads optional parameters, falls back to defaults
 * for missing ones, and hands them to a single SwyxFuncs helper that fills in the result.
 * getRemoteData uses the same helper to return either the automatic services or the trunks to a
 * remote caller. getConfigurations offers one configuration only when the IpPbxSrv service is
 * installed on the machine.
 */
using System;
using System.Collections.Generic;
using System.Management;

using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.SwyxHealthAgent
{
    [Agent("SwyxHealthAgent", "B1B07833-69C8-43f8-83B3-1A05557FE342", true,
        Author = "Max Muster",
        Version = "1.0",
        CreateDate = "29.02.2012",
        Category = "Operating System"
    )]
    public class SwyxHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SwyxHealthAgent));
        /// <summary>
        /// One helper instance is shared by execute and getRemoteData for the agent's lifetime.
        /// </summary>
        private SwyxFuncs funcs = new SwyxFuncs();

        public override Result execute()
        {
            // Created before the try block so the catch block can still mark it as an error and
            // the summary line always has a result to describe.
            Result result = new Result("main", 100, Guid);
            try
            {

                var serviceList = string.Empty;
                var trunkList = string.Empty;
                // These defaults apply when a parameter is empty: report level "warning", 24
                // hours, empty service and trunk lists, and no mail queue alert.
                var reportLevel = "warning";
                var hour = 24;
                var alertMailQueue = false;

                if (!isParameterEmpty("reportLevel"))
                {
                    reportLevel = Parameter["reportLevel"];
                }

                if (!isParameterEmpty("hoursToReport"))
                {
                    // A value that is not a valid integer makes TryParse set hour to 0, not back
                    // to 24, so "abc" yields 0.
                    int.TryParse(Parameter["hoursToReport"], out hour);
                }

                if (!isParameterEmpty("serviceList"))
                {
                    serviceList = Parameter["serviceList"];
                }

                if (!isParameterEmpty("trunkList"))
                {
                    trunkList = Parameter["trunkList"];
                }

                if (!isParameterEmpty("alertMailQueue"))
                {
                    // An unparsable value such as "yes" leaves alertMailQueue false.
                    bool.TryParse(Parameter["alertMailQueue"], out alertMailQueue);
                }

                // The helper's return value replaces result, so the summary below reflects
                // whatever object it gives back.
                result = funcs.getSwyxInformation(reportLevel, hour, serviceList, trunkList, alertMailQueue, result);
            }
            catch (Exception ex)
            {
                log4.Error("SwyxHealth init", ex);
                result.Message = "An unknown error occured during the initialisation of our Swyx health check";
                result.State = ResultState.Error;
                // A separate error entry lets consumers tell a setup failure apart from findings
                // of the check itself.
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // Added on both the success and error paths, so the summary always mirrors the final
            // state.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }
        public override RemoteData getRemoteData(string information)
        {
            RemoteData rdata = new RemoteData();

            try
            {
                // Only the exact string "service" selects services; any other value, including
                // null, returns trunks.
                if (information == "service")
                {
                    foreach (KeyValuePair<string, string> entry in funcs.getAutomaticServices())
                    {
                        rdata.addValue(entry.Key, entry.Value);
                    }
                }
                else
                {
                    foreach (KeyValuePair<string, string> entry in funcs.getTrunks())
                    {
                        rdata.addValue(entry.Key, entry.Value);
                    }
                }
            }
            catch (Exception)
            {
                // The exception is not rethrown, so the caller gets an error-flagged RemoteData
                // that may already hold entries added before the failure.
                rdata.setError("Unknown error occured during remote data call");
            }

            return rdata;
        }
        public override List<AgentConfiguration> getConfigurations()
        {
            var result = new List<AgentConfiguration>();

            try
            {
                // Check if Swyx is installed on the target System
                if (Helpers.ServiceInfo.Services.IsServiceInstalled("IpPbxSrv") == true)
                {
                    //it is installed, so we return the needed config
                    AgentConfiguration conf = new AgentConfiguration(base.AgentType, "Health check for Swyx", 5);
                    result.Add(conf);
                }
            }
            catch (Exception ex)
            {
                // The error is only logged and an empty list is returned, so the agent is not
                // offered.
                log4.Error("SwyxHealth isInstallable" + ex);
            }

            return result;
        }
    }
}
