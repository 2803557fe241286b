/*
 * Runs a monitoring check of a G DATA management server. execute turns the agent's string
 * parameters into typed settings and hands them, with the current Result, to the funcs helper,
 * whose returned Result then gets a summary value mirroring its final state. getRemoteData uses
 * the same credential parameters to fetch the endpoint list as name/value pairs, and
 * getConfigurations offers the check only where the Gdmms service is installed. noArgs gates both
 * execute and getRemoteData, deciding from the useWindowsAuth setting which credentials are
 * mandatory.
 */
using log4net;
using QuaneVex.Agents.Helpers;
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;


namespace QuaneVex.Agents.GDataManagementServerAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("GDataManagementServerAgent", "E0EBA627-2909-4850-B180-EDE8FAA83D5F", false, Author = "Example Author", Version = "1.0.511.0", CreateDate = "27.03.2014", Category = "G DATA")]
    public class GDataManagementServerAgent : GenericAgent
    {
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            // Missing credentials end the check with state Unknown and return before the summary
            // value is added, so this result carries no summary entry.
            if (noArgs())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                int reportSendPercentFailed = 100;
                // Read without an emptiness check; noArgs has already required user and password,
                // and domain as well when Windows authentication is on.
                string password = Parameter["password"];
                string user = Parameter["user"];
                string domain = Parameter["domain"];
                // Windows authentication is the default when the parameter is empty; the
                // useWindowsAuth block further down may switch it off.
                bool useWindowsAuth = true;

                if (!isParameterEmpty("percentFailed"))
                {
                    // Int32.TryParse writes 0 when the text does not parse, so percentFailed set
                    // to "abc" yields 0 here, not 100; only an empty parameter keeps 100.
                    Int32.TryParse(Parameter["percentFailed"], out reportSendPercentFailed);
                }
                else
                {
                    reportSendPercentFailed = 100;
                }


                bool ignoreVssDetect = false;

                try
                {
                    if (!isParameterEmpty("ignoreVssDetect"))
                    {
                        // Boolean.TryParse accepts only true or false, ignoring case; text such as
                        // "yes" or "1" leaves the flag false.
                        Boolean.TryParse(Parameter["ignoreVssDetect"], out ignoreVssDetect);
                    }
                }
                catch (Exception ex)
                {

                }


                bool disableClWithSecErr = false;

                try
                {
                    if (!isParameterEmpty("DisableClWithSecErr"))
                    {
                        Boolean.TryParse(Parameter["DisableClWithSecErr"], out disableClWithSecErr);
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    if (!isParameterEmpty("DisableClWithSecErr"))
                    {
                        Boolean.TryParse(Parameter["DisableClWithSecErr"], out disableClWithSecErr);
                    }
                }
                catch (Exception ex)
                {

                }


                bool ignoreVirusDetections = false;

                try
                {
                    if (!isParameterEmpty("ignoreVirusDetections"))
                    {
                        Boolean.TryParse(Parameter["ignoreVirusDetections"], out ignoreVirusDetections);
                    }
                }
                catch (Exception ex)
                {

                }



                // These defaults survive only when the parameters are empty; unparsable text turns
                // either value into 0.
                int daysServer = 2;
                int daysClient = 4;

                try
                {
                    if (!isParameterEmpty("daysServer"))
                    {
                        Int32.TryParse(Parameter["daysServer"], out daysServer);
                    }
                    if (!isParameterEmpty("daysClient"))
                    {
                        Int32.TryParse(Parameter["daysClient"], out daysClient);
                    }
                }
                catch (Exception ex)
                {

                }


                try
                {
                    if (!isParameterEmpty("useWindowsAuth"))
                    {
                        Boolean.TryParse(Parameter["useWindowsAuth"], out useWindowsAuth);
                    }
                }
                catch (Exception ex)
                {

                }

                // -1 is kept only for an empty parameter; unparsable text yields 0 instead.
                int minLicenseDays = -1;
                try
                {
                    if (!isParameterEmpty("minLicenseDays"))
                    {
                        Int32.TryParse(Parameter["minLicenseDays"], out minLicenseDays);
                    }
                }
                catch (Exception ex)
                {

                }

                bool reportClientsNotAuth = false;

                try
                {
                    if (!isParameterEmpty("reportClientsNotAuth"))
                    {
                        Boolean.TryParse(Parameter["reportClientsNotAuth"], out reportClientsNotAuth);
                    }
                }
                catch (Exception ex)
                {

                }

                bool ignoreReadReports = false;

                try
                {
                    if (!isParameterEmpty("ignoreReadReports"))
                    {
                        Boolean.TryParse(Parameter["ignoreReadReports"], out ignoreReadReports);
                    }
                }
                catch (Exception ex)
                {

                }

                // Passed through unparsed as one raw string.
                string ignoredEndpoints = string.Empty;

                if (!isParameterEmpty("ignoredEndpoints"))
                {
                    ignoredEndpoints = Parameter["ignoredEndpoints"];
                }

                // The current result is passed in, and whatever comes back becomes the result that
                // receives the summary below.
                result = funcs.getManagementServerHealth(user, password, domain, reportSendPercentFailed, ignoreVssDetect, disableClWithSecErr, daysServer, daysClient, minLicenseDays, useWindowsAuth, ignoreVirusDetections, reportClientsNotAuth, ignoreReadReports, ignoredEndpoints, ContainerLink, result);
            }
            catch (Exception ex)
            {
                // Reached when anything outside the per-parameter try blocks throws, including the
                // health call; result is then still the object created at the start, because the
                // assignment never completed.
                log4.Error("GDATA Management Server Agent execute", ex);

                ResultValue resVal = new ResultValue(ResultState.Error);
                result.addValue("unknownInitErr", resVal);
                result.Message = "Unknown error occured during the initialisation of our GDATA Management Server check";
            }

            // The summary copies whatever state the result holds at this point, either the health
            // check's verdict or the state left by the error path.
            ResultValue resValSummary = new ResultValue(result.State);
            result.addValue("summary", resValSummary);

            return result;
        }
        public override RemoteData getRemoteData(string information)
        {
            RemoteData rdata = new RemoteData();

            try
            {
                // Only the "endpoints" request is handled; any other information string returns an
                // empty RemoteData with no error set.
                if (information == "endpoints")
                {
                    // Same credential gate as execute, but reported as an error message instead of
                    // an Unknown state.
                    if (noArgs())
                    {
                        rdata.setError("Please fill out all necessary parameters first!");
                        return rdata;
                    }
                    bool useWindowsAuth = true;

                    if (!isParameterEmpty("useWindowsAuth"))
                    {
                        Boolean.TryParse(Parameter["useWindowsAuth"], out useWindowsAuth);
                    }

                    string password = Parameter["password"];
                    string user = Parameter["user"];
                    // Domain falls back to an empty string when the parameter is empty, the case
                    // noArgs permits with Windows authentication off.
                    string domain = string.Empty;

                    if (!isParameterEmpty("domain"))
                    {
                        domain = Parameter["domain"];
                    }

                    Dictionary<string, string> res = funcs.getEndpoints(user, password, domain, useWindowsAuth);

                    // A null and an empty dictionary both produce "No endpoints found!"; otherwise
                    // each key/value pair is copied unchanged.
                    if (res != null && res.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> item in res)
                        {
                            rdata.addValue(item.Key, item.Value);
                        }
                    }
                    else
                    {
                        rdata.setError("No endpoints found!");
                    }

                }
            }
            catch (Exception ex)
            {
                // Failures are logged at Debug level, not Error as in execute, and the caller sees
                // only a generic message.
                GDataManagementServerAgent.log4.Debug("GDATA management server, remote data", ex);
                rdata.setError("No data available");
            }
            return rdata;
        }
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> configs = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                // The configuration is added only where the Gdmms service is installed; otherwise,
                // or if the lookup throws, the list comes back empty.
                if (Helpers.ServiceInfo.Services.IsServiceInstalled("Gdmms"))
                {
                    QuaneVex.Agent.AgentConfiguration configGeneral = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "Gdata Management Server Overview", 10);
                    configs.Add(configGeneral);
                }
            }
            catch (Exception ex)
            {
                GDataManagementServerAgent.log4.Error("GDataManServer isInstallable", ex);
            }

            return configs;
        }
        /// <summary>
        /// Returns true when a required credential is missing; with Windows auth on, user "u",
        /// password "p" and an empty domain give true, while the same input with useWindowsAuth
        /// "false" gives false.
        /// </summary>
        private bool noArgs()
        {
            bool windowsAuth = true;

            try
            {
                if (!isParameterEmpty("useWindowsAuth"))
                {
                    // Parsed as in execute: an empty parameter keeps Windows auth on, while
                    // non-boolean text turns it off.
                    Boolean.TryParse(Parameter["useWindowsAuth"], out windowsAuth);
                }
            }
            catch (Exception)
            {
            }

            if (windowsAuth)
            {
                return isParameterEmpty("user") ||
                isParameterEmpty("password") ||
                isParameterEmpty("domain");
            }
            else
            {
                return isParameterEmpty("user") ||
                isParameterEmpty("password");
            }
        }

        /// <summary>
        /// One helper instance per agent object, used by both execute and getRemoteData.
        /// </summary>
        private GDataManagementSrvHealthFuncs funcs = new GDataManagementSrvHealthFuncs();

        /// <summary>
        /// Static logger shared by all instances; getRemoteData and getConfigurations reach it
        /// through the class name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(GDataManagementServerAgent));
    }
}
