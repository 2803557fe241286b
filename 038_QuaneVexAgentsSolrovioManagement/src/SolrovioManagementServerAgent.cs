/*
 * Monitoring agent entry point: it reads its configured parameters, falls back to defaults for the
 * optional thresholds, and passes everything with a fresh Result to
 * SolrovioFuncs.getSolrovioStatus. It then adds a summary value copied from the final state.
 * getRemoteData serves the configuration page's selection lists of domains or job names from the
 * same server.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.SolrovioManagementServerAgent
{
    [QuaneVex.DataTypes.Agents.Agent("SolrovioManagementServerAgent", "F538431B-CADB-4FDA-B850-C08CDF342EDC", true, Author = "Alex Sample", Version = "1.0.0.0",
   CreateDate = "04.04.2019", Category = "Network")]
    public class SolrovioManagementServerAgent : GenericAgent
    {
        static readonly ILog log4 = LogManager.GetLogger(typeof(SolrovioManagementServerAgent));
        /// <summary>
        /// One SolrovioFuncs instance serves every call on this agent, so its report builder is
        /// reused across runs.
        /// </summary>
        SolrovioFuncs funcs = new SolrovioFuncs();

        /// <summary>
        /// Method to return the Solrovio Management status
        /// </summary>
        /// <returns>Result of Health Status of the Solrovio Management</returns>
        public override Result execute()
        {
            Result returnVal = new Result("main", 100, Guid);

            // When a required parameter is missing, the run ends with Warning and no values, not
            // even the summary added at the end.
            if (no_arguments())
            {
                returnVal.State = ResultState.Warning;
                return returnVal;
            }
            try
            {
                string baseUrl = string.Empty;
                string username = string.Empty;
                string password = string.Empty;
                string domainName = string.Empty;
                bool checkCompliance = false;
                // The defaults apply when a parameter is empty: 5 compliance errors, 60 days since
                // last contact and a 10 percent job fault share.
                int maxComplianceErrors = 5;
                int maxLastSeenDays = 60;
                int maxJobErrPerc = 10;
                List<string> ignoList = new List<string>();
                // These reads skip the emptiness check because no_arguments has already required
                // username, password, domainName and baseURL.
                username = base.Parameter["username"];
                password = base.Parameter["password"];

                if (!base.isParameterEmpty("baseURL"))
                {
                    baseUrl = base.Parameter["baseURL"];
                }
                if (!base.isParameterEmpty("domainName"))
                {
                    domainName = base.Parameter["domainName"];
                }
                if (!isParameterEmpty("checkCompliance"))
                {
                    // bool.Parse and int.Parse throw on malformed text, for example "yes" or
                    // "10%". The catch below then reports the run as Critical with an error value.
                    checkCompliance =bool.Parse(base.Parameter["checkCompliance"]);
                }
                if (!isParameterEmpty("maxComplianceErrors"))
                {
                    maxComplianceErrors = int.Parse(base.Parameter["maxComplianceErrors"]);
                }
                if (!isParameterEmpty("maxDaysLastSeen"))
                {
                    maxLastSeenDays = int.Parse(base.Parameter["maxDaysLastSeen"]);
                }
                if (!isParameterEmpty("maxJobErrs"))
                {
                    maxJobErrPerc = int.Parse(base.Parameter["maxJobErrs"]);
                }
                if (!isParameterEmpty("ignoredJobs"))
                {
                    // The parsed names are later matched exactly against job names to skip those
                    // jobs.
                    ignoList = OCCRemoteListParser.parseRemoteList(base.Parameter["ignoredJobs"]);
                }

                returnVal = funcs.getSolrovioStatus(baseUrl, username, password, domainName, checkCompliance, maxComplianceErrors, maxLastSeenDays, maxJobErrPerc, ignoList,returnVal);
            }
            catch (Exception ex)
            {
                log4.Error("SolrovioManagementServer, execute", ex);
                returnVal.State = ResultState.Critical;
                returnVal.Message = "An unknown error occured during the initialisation of our Starface status check";
                returnVal.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // The summary value mirrors whatever state the run ended in, including after the
            // catch.
            returnVal.addValue("summary", new ResultValue(returnVal.State));
            return returnVal;
        }

        /// <summary>
        /// Check the parameters
        /// </summary>
        private bool no_arguments()
        {
            if (isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("domainName") || isParameterEmpty("baseURL"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Method to get remote Data (config website input select data)
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remote = new RemoteData();

            try
            {
                // Domain is not required here, because the domain list is one of the choices this
                // method supplies.
                if (isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("baseURL"))
                {
                    remote.setError("Please fill out url, username, password first");
                }
                else
                {
                    string baseUrl = base.Parameter["baseURL"];
                    string username = base.Parameter["username"];
                    string password = base.Parameter["password"];

                    Dictionary<string, string> remoteList = new Dictionary<string, string>();
                    // Only the exact text "jobs" returns job names; any other value returns the
                    // domain list.
                    if (information == "jobs")
                    {
                        remoteList = funcs.remoteJobs(baseUrl, username, password);
                    }
                    else
                    {
                        remoteList = funcs.remoteDomain(baseUrl, username, password);
                    }

                    foreach (KeyValuePair<string, string> pair in remoteList)
                    {
                        remote.addValue(pair.Key, pair.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Solrovio Management Server, getRemoteData", ex);
                // Errors surface to the configuration page as the exception text rather than as an
                // empty list.
                remote.setError(ex.Message);
            }
            return remote;
        }
    }
}
