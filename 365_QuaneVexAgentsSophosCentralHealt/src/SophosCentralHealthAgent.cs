/*
 * Runs a Sophos Central health check as an agent and supplies lookup lists for its settings form.
 * execute reads credentials and optional thresholds from Parameter and fills in defaults for any
 * that are empty. It then hands everything to SophosCentralFuncs.getSophosCentralHealth, which
 * returns the Result. getRemoteData answers lookup requests for tenants, endpoints or ignorable
 * alert types. Both entry points check the credential parameters first and turn any exception into
 * an error instead of letting it escape.
 */
using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.SophosCentralHealthAgent
{
    [Agent("SophosCentralHealthAgent", "F448B07B-A846-499A-BCC5-AE80C6106F6E", true, Author = "Alex Example", Version = "1.0", CreateDate = "02.08.2019", Category = "antivirus")]
    public class SophosCentralHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SophosCentralHealthAgent));
        /// <summary>
        /// A single helper instance per agent, shared by execute and getRemoteData.
        /// </summary>
        SophosCentralFuncs funcs = new SophosCentralFuncs();

        /// <summary>
        /// Aborts without contacting Sophos Central when clientID, clientSecret or tenantID is
        /// empty. Otherwise it builds the full option set and delegates the check.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            if (no_arguments())
            {
                result.State = ResultState.Aborted;
                return result;
            }
            try
            {
                string clientID = Parameter["clientID"];
                string clientSecret = Parameter["clientSecret"];
                string tenantID = Parameter["tenantID"];

                // Optional numeric settings use int.Parse, so a non-numeric value throws into the
                // outer catch and the whole run ends in Error rather than falling back to the
                // default.
                int maxPercentFailedClients = 25;
                if (!isParameterEmpty("maxPercentFailedClients"))
                {
                    maxPercentFailedClients = int.Parse(Parameter["maxPercentFailedClients"]);
                }

                string reportLevel = "warning";
                if (!isParameterEmpty("reportLevel"))
                {
                    reportLevel = Parameter["reportLevel"];
                }

                string ignoredEndpoints = string.Empty;
                // Unlike most options, this read and the alertTamperProtection read have their own
                // empty catch. A failure there silently keeps the default and the check still
                // runs.
                try
                {
                    if (!isParameterEmpty("ignoredEndpoints"))
                    {
                        ignoredEndpoints = Parameter["ignoredEndpoints"];
                    }
                }
                catch (Exception)
                {
                }

                bool alertTamperProtection = false;
                try
                {
                    if (!isParameterEmpty("alertTamperProtection"))
                    {
                        alertTamperProtection = bool.Parse(Parameter["alertTamperProtection"]);
                    }
                }
                catch (Exception)
                {
                }

                // Stays at -1 when the parameter is empty, and that value is passed on unchanged.
                int maxDaysSinceLastSeen = -1;
                if (!isParameterEmpty("maxDaysSinceLastSeen"))
                {
                    maxDaysSinceLastSeen = int.Parse(Parameter["maxDaysSinceLastSeen"]);
                }
                log4.Debug("using maxDaysLastSeen: " + maxDaysSinceLastSeen);

                string alertTimespan = "24|H";
                if (!isParameterEmpty("alertTimespan"))
                {
                    alertTimespan = Parameter["alertTimespan"];
                }

                string ignoreAlerts = string.Empty;
                if (!isParameterEmpty("ignoreAlerts"))
                {
                    ignoreAlerts = Parameter["ignoreAlerts"];
                }

                // Boolean options use bool.Parse, which accepts only "true" or "false" in any
                // letter case. Any other text throws and the run ends in Error.
                bool checkHealthDashboard = false;
                if (!isParameterEmpty("checkHealthDashboard"))
                {
                    checkHealthDashboard = bool.Parse(Parameter["checkHealthDashboard"]);
                }

                bool checkCases = false;
                if (!isParameterEmpty("checkCases"))
                {
                    checkCases = bool.Parse(Parameter["checkCases"]);
                }

                bool ignoreSuspicious = false;
                if (!isParameterEmpty("ignoreSuspicious"))
                {
                    ignoreSuspicious = bool.Parse(Parameter["ignoreSuspicious"]);
                }

                bool checkLicences = false;
                if (!isParameterEmpty("checkLicences"))
                {
                    checkLicences = bool.Parse(Parameter["checkLicences"]);
                }

                int minDaysSinceLicExpi = 30;
                if (!isParameterEmpty("minDaysSinceLicenseExpiration"))
                {
                    minDaysSinceLicExpi = int.Parse(Parameter["minDaysSinceLicenseExpiration"]);
                }

                string checkDetectionLevel = "none";
                if (!isParameterEmpty("checkDetectionLevel"))
                {
                    checkDetectionLevel = Parameter["checkDetectionLevel"];
                }

                // The prepared result goes in and is replaced by the returned one. The argument
                // order must match getSophosCentralHealth's signature, since several neighbouring
                // arguments share a type and a swap would still compile.
                result = funcs.getSophosCentralHealth(clientID, clientSecret, tenantID, maxPercentFailedClients, maxDaysSinceLastSeen, reportLevel, alertTimespan, alertTamperProtection, ignoredEndpoints, checkHealthDashboard, checkCases, ignoreSuspicious, checkLicences, minDaysSinceLicExpi, ignoreAlerts, checkDetectionLevel, result);
            }
            catch (Exception ex)
            {
                // Parse errors and failures inside getSophosCentralHealth both land here. They get
                // one generic message, and the exception is only logged at Debug level.
                log4.Debug("Sophos Central, init", ex);
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.Message = "An unknown error has occured during the initialisation of our Sophos Central check!";
            }
            // Added after both the success and the error path, so "summary" always mirrors the
            // final State.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// Returns choices for the settings form, picked by information. The "endpoints" request
        /// needs tenantID as well, "ignoreAlerts" needs no remote call, and any other value lists
        /// tenants.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            try
            {
                if (no_arguments_remoteData())
                {
                    data.setError("Please fill out all parameters first!");
                    return data;
                }
                string clientID = Parameter["clientID"];
                string clientSecret = Parameter["clientSecret"];

                switch (information)
                {
                    case "endpoints":
                        // Endpoints are listed per tenant, so this repeats the check with tenantID
                        // included on top of the credential check above.
                        if (no_arguments())
                        {
                            data.setError("Please fill out all parameters first!");
                            return data;
                        }
                        string tenantID = Parameter["tenantID"];
                        Dictionary<string, string> endpoints = funcs.getEndpoints(clientID, clientSecret, tenantID);
                        // An empty result only sets an error; the loop below then adds nothing.
                        if (endpoints.Count == 0)
                        {
                            data.setError("No endpoints found!");
                        }
                        foreach (KeyValuePair<string, string> kvp in endpoints)
                        {
                            data.addValue(kvp.Key, kvp.Value);
                        }
                        break;
                    case "ignoreAlerts":
                        // A fixed list whose keys equal their labels, returned without calling
                        // Sophos Central.
                        data.addValue("Heartbeats", "Heartbeats");
                        data.addValue("UpdateErrors", "UpdateErrors");
                        data.addValue("Prerequisites", "Prerequisites");
                        break;
                    default:
                        // Any unrecognised information string, including null or empty, falls
                        // through to the tenant listing.
                        Dictionary<string, string> tenants = funcs.getTenants(clientID, clientSecret);
                        if (tenants.Count == 0)
                        {
                            data.setError("No tenants found!");
                        }
                        foreach (KeyValuePair<string, string> kvp in tenants)
                        {
                            // The stored key joins the dictionary value and key with "|-|" while
                            // the label shows only the value. A pair ("k1", "Main") becomes key
                            // "Main|-|k1" with label "Main".
                            data.addValue(kvp.Value + "|-|" + kvp.Key, kvp.Value);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Sophos Central , remote data", ex);
                // Replaces the real exception with a generic message; details go only to the Debug
                // log.
                data.setError("No data available");
            }

            return data;
        }

        /// <summary>
        /// True when any of the three settings needed for a health check is empty.
        /// </summary>
        public bool no_arguments()
        {
            return (isParameterEmpty("clientID") || isParameterEmpty("clientSecret") || isParameterEmpty("tenantID"));
        }

        /// <summary>
        /// Credential-only variant of no_arguments, so tenants can be listed before a tenantID has
        /// been chosen.
        /// </summary>
        public bool no_arguments_remoteData()
        {
            return (isParameterEmpty("clientID") || isParameterEmpty("clientSecret"));
        }
    }
}
