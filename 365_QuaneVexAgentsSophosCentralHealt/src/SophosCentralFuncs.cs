/*
 * Runs a Sophos Central health check for one tenant and turns it into a Result: a text report
 * built in a StringBuilder plus keyed ResultValue entries, with State set to ERROR by any failing
 * section. setBaseUrlForTenant must run first, because every later request URL is built from the
 * regional baseAPIUrl it stores. The check then pulls endpoints, alerts, SIEM events and, on
 * request, account health, cases, detections and licences through one ManagedSophos client.
 * getTenants and getEndpoints supply selection lists, and getEndpoints adds the group keys that
 * the endpoint ignore filter recognises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using log4net;
using QuaneVex.Client.MAV;
using QuaneVex.DataTypes;
using QuaneVex.Client.MAV.Sophos;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.SophosCentralHealthAgent
{
    /// <summary>
    /// Holds per-instance state (sophosAPI, baseAPIUrl, tenantName) that setBaseUrlForTenant writes
    /// and the health check reads, so calls on one instance share and overwrite that state.
    /// </summary>
    public class SophosCentralFuncs
    {
        /// <summary>
        /// ILog Instance for logging
        /// </summary>
        static readonly ILog log4 = LogManager.GetLogger(typeof(SophosCentralHealthAgent));

        /// <summary>
        /// Regional API root for the selected tenant. It stays empty until setBaseUrlForTenant
        /// finds a matching tenant, and the health check treats empty as "tenant not found".
        /// </summary>
        string baseAPIUrl = String.Empty;
        /// <summary>
        /// Fixed global host used only for the licence request; every other request path is
        /// appended to the tenant-specific baseAPIUrl instead.
        /// </summary>
        string baseLicenceUrl = "https://api.central.sophos.com";
        string endpointUrl = String.Empty;
        string alertUrl = String.Empty;

        /// <summary>
        /// Shared client; getSophosCentralHealth replaces it at the start of each run, and
        /// setBaseUrlForTenant calls getTenants on whatever instance is current.
        /// </summary>
        ManagedSophos sophosAPI = new ManagedSophos();

        /// <summary>
        /// Filled with the matched tenant's name by setBaseUrlForTenant.
        /// </summary>
        string tenantName = String.Empty;
        string lastKnownTenantID = String.Empty;

        /// <summary>
        /// Retrieves Sophos data and checks them based on the given thresholds
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="clientSecret"></param>
        /// <param name="tenantID"></param>
        /// <param name="maxPercentFailedClients"></param>
        /// <param name="maxDaysSinceLastSeen"></param>
        /// <param name="reportLevel"></param>
        /// <param name="alertTimeSpan"></param>
        /// <param name="alertTamper"></param>
        /// <param name="ignoredEndpointsRAW"></param>
        /// <param name="checkHealthDashboard"></param>
        /// <param name="checkCases"></param>
        /// <param name="ignoreSuspicious"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public Result getSophosCentralHealth(String clientID, String clientSecret, String tenantID, Double maxPercentFailedClients, int maxDaysSinceLastSeen, String reportLevel, String alertTimeSpan, Boolean alertTamper, String ignoredEndpointsRAW, Boolean checkHealthDashboard, Boolean checkCases, Boolean ignoreSuspicious, Result result)
        {
            // Convenience overload. It forwards with licence checking off,
            // minDaysSinceLicenseExpiration -1 (no day threshold), no ignored alert types and
            // detection level "none", so the licence and detection sections are skipped.
            return getSophosCentralHealth(clientID, clientSecret, tenantID, maxPercentFailedClients, maxDaysSinceLastSeen, reportLevel, alertTimeSpan, alertTamper, ignoredEndpointsRAW, checkHealthDashboard, checkCases, ignoreSuspicious, false, -1, String.Empty, "none", result);
        }

        /// <summary>
        /// Sections run in a fixed order: tenant lookup, endpoint health (servers, clients, tamper,
        /// last seen), virus overview, optional account health, alerts and SIEM events, then cases,
        /// detections and licences. result.State is only ever assigned ERROR here, never SUCCESS,
        /// so the returned state stays whatever the caller passed in unless some check fails.
        /// Message receives the built report on every path, even after an exception.
        /// </summary>
        public Result getSophosCentralHealth(String clientID, String clientSecret, String tenantID, Double maxPercentFailedClients, int maxDaysSinceLastSeen, String reportLevel, String alertTimeSpan, Boolean alertTamper, String ignoredEndpointsRAW, Boolean checkHealthDashboard, Boolean checkCases, Boolean ignoreSuspicious, Boolean checkLicences, int minDaysSinceLicenseExpiration, String ignoreAlertsRaw, string checkDetectionLevel, Result result)
        {


            //Sophos Report
            StringBuilder sb = new StringBuilder();

            //Sophos api client

            this.sophosAPI = new ManagedSophos();

            // The parsed entries are matched against the fixed names "Heartbeats", "UpdateErrors"
            // and "Prerequisites" in the alert and SIEM filters below; other entries have no
            // effect there.
            List<String> ignoredAlerts = OCCRemoteListParser.parseRemoteList(ignoreAlertsRaw);

            sb.AppendLine("Sophos Central Overview");
            sb.AppendLine("-----------------------------------------");

            ///////////////1. Check all clients/Server/Missing Agents and such things
            ///
            //Spilt tenantID
            if (tenantID.Contains("|-|"))
            {
                // A combined value keeps only its second segment: "Name|-|abc" becomes "abc", and
                // "a|-|b|-|c" becomes "b". A value without the separator is used unchanged.
                tenantID = tenantID.Split(new string[] { "|-|" }, StringSplitOptions.None)[1];
            }

            // ServicePointManager.SecurityProtocol is process-wide, so forcing TLS 1.2 here
            // applies to every HTTPS connection the process opens, not just to this check.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            //This algorithm sucks a bit :)
            List<string> ignoredEndpoints = OCCRemoteListParser.parseRemoteList(ignoredEndpointsRAW);
            // Reset on each run; only the detection section writes values into it.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.None);

            try
            { 

                // Failures inside this lookup are logged and swallowed there, so success is judged
                // only by whether baseAPIUrl is non-empty afterwards.
                setBaseUrlForTenant(clientID, clientSecret, tenantID);
                //If still null, then something went wrong (e.g. they didnt provide a id which really does not exist in the client)
                if (String.IsNullOrEmpty(baseAPIUrl))
                {
                    // Adds both the "noAPIUrl" key and the text line; the ERROR state then blocks
                    // all later checks through the SUCCESS gate below.
                    result.addValue("noAPIUrl", new ResultValue(ResultState.ERROR));
                    sb.AppendLine("--ERROR: We could not find a tenant for the given data. Please make sure authentication data and tenant ID is correct!");
                    result.State = ResultState.ERROR;
                }
            }
            catch (Exception e)
            {
                // Catches exceptions raised outside setBaseUrlForTenant's own handler and logs
                // them at Debug level only.
                log4.Debug("Sophos Central api init tenants", e);
                result.State = ResultState.ERROR;
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                sb.AppendLine("An unknown error has occured during the initialisation of our Sophos Central check!");
            }
            // All remaining checks run only while State is still SUCCESS, so a missing tenant or
            // an init exception leaves just the header and one error line in the report.
            if (result.State == ResultState.SUCCESS)
            {
                try
                {     
                    //Get the enpoints for the tenant// >> exceptionnot failed Loading resource
                    string endpointsAPIUrl = baseAPIUrl + "/endpoint/v1/endpoints";

                    // The list is fetched from the regional root plus the endpoint path, using the
                    // tenant Id resolved above.
                    List<Endpoint> endpoints = sophosAPI.getEndpointsForTenant(clientID, clientSecret, endpointsAPIUrl, tenantID);
                    // An empty list gets exactly one retry after a 30 second pause. A second empty
                    // list sets ERROR, which also skips the whole endpoint and alert block gated
                    // below.
                    if (endpoints.Count == 0)
                    {
                        //1m is( somehow) the timeout for such queries, so add 30s, check again
                        Thread.Sleep(30 * 1000);
                        endpoints = sophosAPI.getEndpointsForTenant(clientID, clientSecret, endpointsAPIUrl, tenantID);
                        //Check again if timeout was it
                        if (endpoints.Count == 0)
                        {
                            log4.Debug("no endpoint API url case!");
                            result.State = ResultState.ERROR;
                            result.addValue("noAPIUrl", new ResultValue(ResultState.ERROR));
                            sb.AppendLine("--No data could be obtained from the API! Please make sure all entered data is correct!");
                        }
                    }

                    // This gate covers endpoint health, virus, account health and alert sections
                    // only. Cases, detections and licences sit after its closing brace and run
                    // whenever their flags ask for them, even after the endpoint fetch came back
                    // empty.
                    if (result.State == ResultState.SUCCESS)
                    {

                        log4.Debug("using maxDaysLastSeen funcs: " + maxDaysSinceLastSeen);

                        int countSrv = 0;
                        int countClients = 0;
                        // One endpoint can land in several of these lists at once (failed,
                        // infected, no tamper, stale), and each section reports it on its own.
                        List<Endpoint> failedClients = new List<Endpoint>();
                        List<Endpoint> failedServices = new List<Endpoint>();
                        List<Endpoint> infectedEndpoints = new List<Endpoint>();
                        List<Endpoint> noTamperEndpoints = new List<Endpoint>();
                        List<Endpoint> maxLastSeenLess = new List<Endpoint>();
                        foreach (Endpoint ep in endpoints)
                        {
                            //First, check if the endpoint is in the ignorelist (by name)
                            if (ignoredEndpoints.Count <= 0 || !(ep.IsServer && ignoredEndpoints.Contains("All server")) && !(!ep.IsServer && ignoredEndpoints.Contains("All clients")) && !ignoredEndpoints.Contains(ep.Name))
                            {

                                if (ep.IsServer)
                                {
                                    countSrv++;
                                    // "bad" always counts as failed; "suspicious" counts only when
                                    // ignoreSuspicious is false. Any other health string passes.
                                    if ((!ignoreSuspicious && ep.OverallHealth == "suspicious") || ep.OverallHealth == "bad")
                                    {
                                        failedServices.Add(ep);

                                    }
                                }
                                else
                                {
                                    countClients++;
                                    if ((!ignoreSuspicious && ep.OverallHealth == "suspicious") || ep.OverallHealth == "bad")
                                    {
                                        failedClients.Add(ep);
                                    }
                                }
                                // Infection is judged by ThreatState, not OverallHealth, with the
                                // same suspicious/bad rule, for servers and clients alike.
                                if ((!ignoreSuspicious && ep.ThreatState == "suspicious") || ep.ThreatState == "bad")
                                {
                                    infectedEndpoints.Add(ep);
                                }

                                // Collected whatever alertTamper says; the list is reported only
                                // when alertTamper is set.
                                if (!ep.TamperProtectionEnabled)
                                {
                                    noTamperEndpoints.Add(ep);
                                }

                                //-1 means no usage, 0 is lastContact for health s
                                if (maxDaysSinceLastSeen != -1)
                                {
                                    // The cutoff is now minus maxDaysSinceLastSeen days,
                                    // recomputed for each endpoint. With 7, an endpoint last seen
                                    // 8 days ago falls before the cutoff and is listed. With 0,
                                    // any LastSeenAt earlier than now counts as stale.
                                    DateTime time = DateTime.Now;
                                    DateTime maxLastContact = time.AddDays(-maxDaysSinceLastSeen);
                                    log4.Debug("maxLastContact: " + maxLastContact + " for EP: " + ep.Name);
                                    log4.Debug("---lastSeenAt: " + ep.LastSeenAt);
                                    if (ep.LastSeenAt.CompareTo(maxLastContact) < 0)
                                    {
                                        maxLastSeenLess.Add(ep);
                                    }
                                }
                            }

                        }

                        //-------------Servers
                        if (failedServices.Count > 0)
                        {
                            result.State = ResultState.ERROR;
                            // The header counts failed servers against all non-ignored servers,
                            // for example "3 servers have a bad state (of 12)".
                            sb.AppendLine("--ERROR: " + failedServices.Count + " servers have a bad state (  of " + countSrv + " )");
                            foreach (Endpoint ep in failedServices)
                            {
                                sb.AppendLine(" - " + ep.Name + ", Overall status:  " + ep.OverallHealth);
                                ResultValue val1 = new ResultValue(ResultState.ERROR);
                                val1.addValue("name", ep.Name);
                                val1.addValue("overallStatus", ep.OverallHealth);
                                //First health
                                if (ep.OverallServiceHealth == "suspicious" || ep.OverallServiceHealth == "bad")
                                {
                                    val1.addValue("overallServiceState", ResultState.ERROR);
                                    foreach (SophosService service in ep.Services)
                                    {
                                        ResultValue val3 = new ResultValue(ResultState.ERROR);
                                        val3.addValue("name", service.Name);
                                        val3.addValue("stateStr", service.Status);

                                        // Only services whose status is "stopped" or "missing" are
                                        // attached under "badServices"; the value built for any
                                        // other service is discarded.
                                        if (service.Status == "stopped" || service.Status == "missing")
                                        {
                                            val1.addValue("badServices", val3);
                                        }
                                    }
                                }
                                else
                                {
                                    val1.addValue("overallServiceState", ResultState.SUCCESS);
                                }
                                val1.addValue("overallServiceStateStr", ep.OverallServiceHealth);

                                //Then threat
                                if (ep.ThreatState == "suspicious" || ep.ThreatState == "bad")
                                {
                                    val1.addValue("threatState", ResultState.ERROR);

                                }
                                else
                                {
                                    val1.addValue("threatState", ResultState.SUCCESS);
                                }
                                val1.addValue("threatStateStr", ep.ThreatState);
                                // One "badSrvs" value is added per failed server, all under the
                                // same key.
                                result.addValue("badSrvs", val1);

                            }
                            ResultValue res = new ResultValue(ResultState.ERROR);
                            res.addValue("count", failedServices.Count);
                            res.addValue("total", countSrv);

                            // Exactly one of "badSrvHeadErr" or "badSrvHeadOK" is added per run,
                            // carrying the failed count and the total, or the total only.
                            result.addValue("badSrvHeadErr", res);

                        }
                        else
                        {
                            sb.AppendLine("OK: All servers are okay ( " + countSrv + " servers )");
                            ResultValue res = new ResultValue(ResultState.SUCCESS);
                            res.addValue("total", countSrv);
                            result.addValue("badSrvHeadOK", res);
                        }
                        sb.AppendLine();
                        //------clients----------

                        Double badClientsPercent = Math.Round(((double)failedClients.Count / (double)countClients) * 100, 1);

                        // Strictly greater: 7.5 against a threshold of 7.5 is not an error. Only
                        // this branch sets ERROR for clients; failures at or below the threshold
                        // go to the last branch.
                        if (badClientsPercent > maxPercentFailedClients)
                        {
                            result.State = ResultState.ERROR;

                            sb.AppendLine("Error: " + failedClients.Count + " clients have a bad state ( " + badClientsPercent + "% , your tresshold was " + maxPercentFailedClients + "% )");
                            foreach (Endpoint ep in failedClients)
                            {
                                sb
                                    .AppendLine(" - " + ep.Name + ",  Overall status:  " + ep.OverallHealth);
                                ResultValue val1 = new ResultValue(ResultState.ERROR);
                                val1.addValue("name", ep.Name);
                                val1.addValue("overallStatus", ep.OverallHealth);
                                //First health
                                if (ep.OverallServiceHealth == "suspicious" || ep.OverallServiceHealth == "bad")
                                {
                                    //If ignore susp. is set, then pass a warning [1]

                                    if (ignoreSuspicious && ep.OverallServiceHealth == "suspicious")
                                    {
                                        val1.addValue("overallServiceState", ResultState.WARNING);
                                    }
                                    else
                                    {
                                        val1.addValue("overallServiceState", ResultState.ERROR);
                                    }
                                    foreach (SophosService service in ep.Services)
                                    {
                                        ResultValue val3 = new ResultValue(ResultState.ERROR);
                                        val3.addValue("name", service.Name);
                                        val3.addValue("stateStr", service.Status);

                                        if (service.Status == "stopped" || service.Status == "missing")
                                        {
                                            val1.addValue("badServices", val3);
                                        }
                                    }
                                }
                                else
                                {
                                    val1.addValue("overallServiceState", ResultState.SUCCESS);
                                }
                                val1.addValue("overallServiceStateStr", ep.OverallServiceHealth);

                                //Then threat
                                if (ep.ThreatState == "suspicious" && ignoreSuspicious)
                                {
                                    val1.addValue("threatState", ResultState.WARNING);
                                }
                                else if (ep.ThreatState == "suspicious" || ep.ThreatState == "bad")
                                {
                                    val1.addValue("threatState", ResultState.ERROR);
                                }
                                else
                                {
                                    val1.addValue("threatState", ResultState.SUCCESS);
                                }
                                val1.addValue("threatStateStr", ep.ThreatState);
                                result.addValue("badClients", val1);


                            }
                            // Head value for the over-threshold case, carrying total, count and
                            // the rounded percentage.
                            ResultValue res = new ResultValue(ResultState.ERROR);
                            res.addValue("total", countClients);
                            res.addValue("count", failedClients.Count);
                            res.addValue("perc", badClientsPercent);
                            result.addValue("badClHeadErr", res);
                        }
                        else if (failedClients.Count == 0)
                        {
                            sb.AppendLine("OK: All clients are okay ( " + countClients + " clients )");
                            ResultValue res = new ResultValue(ResultState.SUCCESS);
                            res.addValue("total", countClients);
                            result.addValue("badCHeadOK", res);
                        }
                        else //<= Add information for that case
                        {
                            // Failures within the threshold: the text says OK and the head value
                            // is WARNING, but result.State is left untouched.
                            sb.AppendLine("OK: " + failedClients.Count + " clients have a bad state ( " + badClientsPercent + "% , thresshold: " + maxPercentFailedClients + "% )");
                            ResultValue res = new ResultValue(ResultState.WARNING);
                            res.addValue("total", countClients);
                            res.addValue("count", failedClients.Count);
                            res.addValue("perc", badClientsPercent);
                            result.addValue("badClHeadInf", res);

                            // Per-client entries repeat the error branch exactly and are still
                            // created with ERROR state each, so consumers tell the two cases apart
                            // only by the head key.
                            foreach (Endpoint ep in failedClients)
                            {
                                sb.AppendLine(" - " + ep.Name + ",  Overall status:  " + ep.OverallHealth);
                                ResultValue val1 = new ResultValue(ResultState.ERROR);
                                val1.addValue("name", ep.Name);
                                val1.addValue("overallStatus", ep.OverallHealth);
                                //First health
                                if (ep.OverallServiceHealth == "suspicious" || ep.OverallServiceHealth == "bad")
                                {
                                    //If ignore susp. is set, then pass a warning [1]

                                    if (ignoreSuspicious && ep.OverallServiceHealth == "suspicious")
                                    {
                                        val1.addValue("overallServiceState", ResultState.WARNING);
                                    }
                                    else
                                    {
                                        val1.addValue("overallServiceState", ResultState.ERROR);
                                    }
                                    foreach (SophosService service in ep.Services)
                                    {
                                        ResultValue val3 = new ResultValue(ResultState.ERROR);
                                        val3.addValue("name", service.Name);
                                        val3.addValue("stateStr", service.Status);

                                        if (service.Status == "stopped" || service.Status == "missing")
                                        {
                                            val1.addValue("badServices", val3);
                                        }
                                    }
                                }
                                else
                                {
                                    val1.addValue("overallServiceState", ResultState.SUCCESS);
                                }
                                val1.addValue("overallServiceStateStr", ep.OverallServiceHealth);

                                //Then threat
                                if (ep.ThreatState == "suspicious" && ignoreSuspicious)
                                {
                                    val1.addValue("threatState", ResultState.WARNING);
                                }
                                else if (ep.ThreatState == "suspicious" || ep.ThreatState == "bad")
                                {
                                    val1.addValue("threatState", ResultState.ERROR);
                                }
                                else
                                {
                                    val1.addValue("threatState", ResultState.SUCCESS);
                                }
                                val1.addValue("threatStateStr", ep.ThreatState);
                                result.addValue("badClients", val1);


                            }
                        }

                        //TAMPER PROTECTION section
                        if (alertTamper)
                        {
                            sb.AppendLine();
                            sb.AppendLine("Endpoints with missing Tamper protection");
                            sb.AppendLine("------------------------------------");
                            if (noTamperEndpoints.Count == 0)
                            {
                                sb.AppendLine("All endpoints have enabled tamper protection!");
                                result.addValue("noMissTamper", new ResultValue(ResultState.SUCCESS));
                            }
                            else
                            {
                                result.State = ResultState.ERROR;
                                foreach (Endpoint ep in noTamperEndpoints)
                                {
                                    sb.AppendLine("---Endpoint: " + ep.Name);
                                    ResultValue val = new ResultValue(ResultState.ERROR);
                                    val.addValue("name", ep.Name);
                                    result.addValue("missTampEps", val);
                                }
                            }
                        }

                        //Connection errors
                        if (maxDaysSinceLastSeen != -1)
                        {
                            sb.AppendLine();
                            sb.AppendLine("Endpoints with connection problems");
                            sb.AppendLine("------------------------------------");
                            // Stale endpoints always set ERROR when the check is enabled. lastSeen
                            // is stored through DateTime.ToString, so its format follows the
                            // current culture.
                            if (maxLastSeenLess.Count == 0)
                            {
                                sb.AppendLine("All endpoints are within their communication treshold!");
                                result.addValue("noCommErrEps", new ResultValue(ResultState.SUCCESS));
                            }
                            else
                            {
                                result.State = ResultState.ERROR;

                                foreach (Endpoint ep in maxLastSeenLess)
                                {
                                    sb.AppendLine("---Endpoint: " + ep.Name);
                                    ResultValue val = new ResultValue(ResultState.ERROR);
                                    val.addValue("name", ep.Name);
                                    val.addValue("lastSeen", ep.LastSeenAt.ToString());
                                    result.addValue("commErrEps", val);

                                }
                            }

                        }

                        //Alert section

                        string alertsUrl = baseAPIUrl + "/common/v1/alerts";
                        // Fetched once and used twice: runtimeDetections entries feed the virus
                        // section through findAlertForEndpoint, and the rest feed the alert
                        // overview further down.
                        List<Alert> alerts = sophosAPI.getAlertsForTenant(clientID, clientSecret, alertsUrl, tenantID);
                        sb.AppendLine();
                        sb.AppendLine("Virus Overview");
                        sb.AppendLine("------------------------------------");
                        // Infection status comes from the endpoint list, not from alerts; alerts
                        // only add date, severity and description when one matches.
                        if (infectedEndpoints.Count == 0)
                        {
                            sb.AppendLine("No infected endpoints found!");
                            result.addValue("noInfect", new ResultValue(ResultState.SUCCESS));
                        }
                        else
                        {
                            // Any infected endpoint sets ERROR.
                            result.State = ResultState.ERROR;
                            foreach (Endpoint ep in infectedEndpoints)
                            {
                                ResultValue val = new ResultValue(ResultState.ERROR);
                                sb.AppendLine("--Name: " + ep.Name);
                                sb.AppendLine("--Threat state: " + ep.ThreatState);
                                // Only endpoint alerts in category runtimeDetections are matched,
                                // by AgentID against the endpoint Id. The first match in list
                                // order wins; with none, the entry holds only name and threat
                                // state.
                                Alert a = findAlertForEndpoint(alerts, ep);
                                if (a != null)
                                {
                                    sb.AppendLine("--Occured at: " + a.RaisedAt.ToString());
                                    sb.AppendLine("--Severity: " + a.Severity);
                                    sb.AppendLine("--Description: " + a.Description);

                                    val.addValue("date", a.RaisedAt.ToString());
                                    val.addValue("sev", a.Severity);
                                    val.addValue("desc", a.Description);

                                }
                                sb.AppendLine();
                                val.addValue("name", ep.Name);
                                val.addValue("threatState", ep.ThreatState);
                                result.addValue("infectInfo", val);
                            }
                        }


                        // Failures here, in the request or in missing data, are caught below and
                        // only logged at Debug. They neither set ERROR nor stop later sections,
                        // and "accHealth" is added only if every step succeeds.
                        if (checkHealthDashboard)
                        {
                            try
                            {
                                sb.AppendLine();
                                sb.AppendLine("Account Health Overview");
                                sb.AppendLine("----------------------------------");
                                string baseurl = baseAPIUrl + "/account-health-check/v1/health-check";
                                AccountHealth accHealth = sophosAPI.getAccountHealthData(clientID, clientSecret, baseurl, tenantID);
                                // The container value stays WARNING whatever the outcome; its
                                // "overallState" and "summaryState" keys carry the real result.
                                ResultValue val = new ResultValue(ResultState.WARNING);

                                //Check epServer
                                Double accHealthPercent = accHealth.epClients.Score + accHealth.epServer.Score + accHealth.exGlobal.Score + accHealth.exServer.Score + accHealth.exClient.Score + accHealth.polClients.Score + accHealth.polServer.Score + accHealth.tamperGlobal.Score + accHealth.tamperClients.Score + accHealth.tamperServer.Score;
                                accHealthPercent = Math.Round(accHealthPercent / 10, 0);
                                Boolean healthError = false;
                                if (accHealthPercent < 95)
                                {
                                    result.State = ResultState.ERROR;
                                    healthError = true;
                                    sb.AppendLine("--Error:  Total score is " + accHealthPercent + "%");
                                    val.addValue("overallState", ResultState.ERROR);
                                }
                                else
                                {
                                    sb.AppendLine("--OK:  Total score is " + accHealthPercent + "%");
                                    val.addValue("overallState", ResultState.SUCCESS);
                                }
                                val.addValue("overallStateStr", accHealthPercent);

                                //----------------
                                if (accHealth.epServer.Snoozed)
                                {
                                    sb.AppendLine("--INFO: Server Protection installed score is " + accHealth.epServer.Score + "%");
                                    val.addValue("epSrvScoreState", ResultState.WARNING);
                                }
                                else if (accHealth.epServer.Score < 100)
                                {
                                    result.State = ResultState.ERROR;
                                    healthError = true;
                                    sb.AppendLine("--Error: Server Protection installed score is " + accHealth.epServer.Score + "%");
                                    val.addValue("epSrvScoreState", ResultState.ERROR);
                                }
                                else
                                {
                                    sb.AppendLine("--OK: Server Protection installed score is " + accHealth.epServer.Score + "%");
                                    val.addValue("epSrvScoreState", ResultState.SUCCESS);
                                }
                                val.addValue("epSrvScore", accHealth.epServer.Score);
                                val.addValue("epSrvUnprot", accHealth.epServer.NotFullyProtected);

                                //------------------
                                if (accHealth.epClients.Snoozed)
                                {
                                    sb.AppendLine("--INFO: Endpoint Protection installed score is " + accHealth.epClients.Score + "%");
                                    val.addValue("epCLScoreState", ResultState.WARNING);
                                }
                                else if (accHealth.epClients.Score < 100)
                                {
                                    result.State = ResultState.ERROR;
                                    healthError = true;
                                    sb.AppendLine("--Error: Endpoint Protection installed score is " + accHealth.epClients.Score + "%");
                                    val.addValue("epCLScoreState", ResultState.ERROR);
                                }
                                else
                                {
                                    sb.AppendLine("--OK: Endpoint Protection installed score is " + accHealth.epClients.Score + "%");
                                    val.addValue("epCLScoreState", ResultState.SUCCESS);
                                }
                                val.addValue("epCLScore", accHealth.epClients.Score);
                                val.addValue("epCLUnprot", accHealth.epClients.NotFullyProtected);


                                //--------------
                                if (accHealth.polServer.Snoozed)
                                {
                                    sb.AppendLine("--INFO: Server threat policy setting score is " + accHealth.polServer.Score + "%");
                                    val.addValue("polSrvScoreState", ResultState.WARNING);
                                }
                                else if (accHealth.polServer.Score < 95)
                                {
                                    result.State = ResultState.ERROR;
                                    healthError = true;
                                    sb.AppendLine("--Error: Server threat policy setting score is " + accHealth.polServer.Score + "%");
                                    val.addValue("polSrvScoreState", ResultState.ERROR);
                                }
                                else
                                {
                                    sb.AppendLine("--OK: Server threat policy setting score is " + accHealth.polServer.Score + "%");
                                    val.addValue("polSrvScoreState", ResultState.SUCCESS);
                                }
                                val.addValue("polSrvScore", accHealth.polServer.Score);
                                val.addValue("polSrvUnRec", accHealth.polServer.NotOnRecommended);

                                //-----------------
                                if (accHealth.polClients.Snoozed)
                                {
                                    sb.AppendLine("--INFO: Endpoint threat policy setting score is " + accHealth.polClients.Score + "%");
                                    val.addValue("polCLScoreState", ResultState.WARNING);
                                }
                                else if (accHealth.polClients.Score < 95)
                                {
                                    result.State = ResultState.ERROR;
                                    healthError = true;
                                    sb.AppendLine("--Error: Endpoint threat policy setting score is " + accHealth.polClients.Score + "%");
                                    val.addValue("polCLScoreState", ResultState.ERROR);
                                }
                                else
                                {
                                    sb.AppendLine("--OK: Endpoint threat policy setting score is " + accHealth.polClients.Score + "%");
                                    val.addValue("polCLScoreState", ResultState.SUCCESS);
                                }
                                val.addValue("polCLScore", accHealth.polClients.Score);
                                val.addValue("polCLUnRec", accHealth.polClients.NotOnRecommended);

                                //Exclusions
                                //-----------------
                                if (accHealth.exGlobal.Snoozed)
                                {
                                    sb.AppendLine("--INFO: Exclusions score is " + accHealth.exGlobal.Score + "%");
                                    val.addValue("exScoreState", ResultState.WARNING);
                                }
                                else if (accHealth.exGlobal.Score < 95)
                                {
                                    result.State = ResultState.ERROR;
                                    healthError = true;
                                    sb.AppendLine("--Error: Exclusions score is " + accHealth.exGlobal.Score + "%");
                                    val.addValue("exScoreState", ResultState.ERROR);
                                }
                                else
                                {
                                    sb.AppendLine("--OK: Exclusions score is " + accHealth.exGlobal.Score + "%");
                                    val.addValue("exScoreState", ResultState.SUCCESS);
                                }
                                val.addValue("exScore", accHealth.exGlobal.Score);
                                val.addValue("exSecRisk", accHealth.exGlobal.NumberOfSecurityRisks);


                                if (accHealth.exServer.Snoozed)
                                {
                                    sb.AppendLine("--INFO:  Exclusions server score is " + accHealth.exServer.Score + "%");
                                    val.addValue("exSrvScoreState", ResultState.WARNING);
                                }
                                else if (accHealth.exServer.Score < 95)
                                {
                                    result.State = ResultState.ERROR;
                                    healthError = true;
                                    sb.AppendLine("--Error: Exclusions server score is " + accHealth.exServer.Score + "%");
                                    val.addValue("exSrvScoreState", ResultState.ERROR);
                                }
                                else
                                {
                                    sb.AppendLine("--OK:  Exclusions server score is " + accHealth.exServer.Score + "%");
                                    val.addValue("exSrvScoreState", ResultState.SUCCESS);
                                }
                                val.addValue("exSrvScore", accHealth.exServer.Score);
                                val.addValue("exSrvSecRisk", accHealth.exServer.NumberOfSecurityRisks);

                                if (accHealth.exClient.Snoozed)
                                {
                                    sb.AppendLine("--INFO:  Exclusions Endpoint score is " + accHealth.exClient.Score + "%");
                                    val.addValue("exClScoreState", ResultState.WARNING);
                                }
                                else if (accHealth.exClient.Score < 95)
                                {
                                    result.State = ResultState.ERROR;
                                    healthError = true;
                                    sb.AppendLine("--Error: Exclusions Endpoint score is " + accHealth.exClient.Score + "%");
                                    val.addValue("exClScoreState", ResultState.ERROR);
                                }
                                else
                                {
                                    sb.AppendLine("--OK:  Exclusions Endpoint score is " + accHealth.exClient.Score + "%");
                                    val.addValue("exClScoreState", ResultState.SUCCESS);
                                }
                                val.addValue("exClScore", accHealth.exClient.Score);
                                val.addValue("exClSecRisk", accHealth.exClient.NumberOfSecurityRisks);

                                //Tamper Prot.

                                if (accHealth.tamperGlobal.Snoozed)
                                {
                                    sb.AppendLine("--INFO: Global tamper protection score is " + accHealth.tamperGlobal.Score + "%");
                                    val.addValue("tampGlobScoreState", ResultState.WARNING);
                                }
                                else if (accHealth.tamperGlobal.Score < 100)
                                {
                                    result.State = ResultState.ERROR;
                                    healthError = true;
                                    sb.AppendLine("--Error: Global tamper protection score is " + accHealth.tamperGlobal.Score + "%");
                                    val.addValue("tampGlobScoreState", ResultState.ERROR);
                                }
                                else
                                {
                                    sb.AppendLine("--OK: Global tamper protection score is " + accHealth.tamperGlobal.Score + "%");
                                    val.addValue("tampGlobScoreState", ResultState.SUCCESS);
                                }
                                val.addValue("tampGlobScore", accHealth.tamperGlobal.Score);
                                val.addValue("tampGlobEnabled", accHealth.tamperGlobal.Enabled.ToString());


                                if (accHealth.tamperServer.Snoozed)
                                {
                                    sb.AppendLine("--INFO: Server tamper protection score is " + accHealth.tamperServer.Score + "%");
                                    val.addValue("tampSrvScoreState", ResultState.WARNING);
                                }
                                else if (accHealth.tamperServer.Score < 100)
                                {
                                    result.State = ResultState.ERROR;
                                    healthError = true;
                                    sb.AppendLine("--Error: Server tamper protection score is " + accHealth.tamperServer.Score + "%");
                                    val.addValue("tampSrvScoreState", ResultState.ERROR);
                                }
                                else
                                {
                                    sb.AppendLine("--OK: Server tamper protection score is " + accHealth.tamperServer.Score + "%");
                                    val.addValue("tampSrvScoreState", ResultState.SUCCESS);
                                }
                                val.addValue("tampSrvScore", accHealth.tamperServer.Score);
                                val.addValue("tampSrvDisabled", accHealth.tamperServer.Disabled);

                                if (accHealth.tamperClients.Snoozed)
                                {
                                    sb.AppendLine("--INFO: Endpoint tamper protection score is " + accHealth.tamperClients.Score + "%");
                                    val.addValue("tampCLScoreState", ResultState.WARNING);
                                }
                                else if (accHealth.tamperClients.Score < 100)
                                {
                                    result.State = ResultState.ERROR;
                                    healthError = true;
                                    sb.AppendLine("--Error: Endpoint tamper protection score is " + accHealth.tamperClients.Score + "%");
                                    val.addValue("tampCLScoreState", ResultState.ERROR);
                                }
                                else
                                {
                                    sb.AppendLine("--OK: Endpoint tamper protection score is " + accHealth.tamperClients.Score + "%");
                                    val.addValue("tampCLScoreState", ResultState.SUCCESS);
                                }
                                val.addValue("tampCLScore", accHealth.tamperClients.Score);
                                val.addValue("tampCLDisabled", accHealth.tamperClients.Disabled);

                                // summaryState is ERROR when the average or any non-snoozed
                                // category failed.
                                if (healthError)
                                {
                                    val.addValue("summaryState", ResultState.ERROR);
                                }
                                else
                                {
                                    val.addValue("summaryState", ResultState.SUCCESS);
                                }



                                result.addValue("accHealth", val);

                            }
                            catch (Exception e)
                            {
                                log4.Debug("No critical error, check health dashboard failed", e);
                            }
                        }

                        // The default window is 24 hours. If alertTimeSpan cannot be parsed, the
                        // constructor throws, the empty catch swallows it and the default stays.
                        GenericTime spanAlert = new GenericTime("24|h");
                        try
                        {
                            spanAlert = new GenericTime(alertTimeSpan);
                        }
                        catch (Exception) { }
                        //Alert empty habdler

                        sb.AppendLine();
                        sb.AppendLine("Alert Overview");
                        sb.AppendLine("----------------------------------");

                        int countBtAlerts = 0;
                        // One counter and limit are shared by the alert loop and the SIEM loop.
                        // The counter rises before the limit test, so only counts 1 to 19 are
                        // reported: at most 19 entries across both sources. Later matches still
                        // count toward the "no alerts" check.
                        int alertLimit = 20;

                        //Alerts check
                        //Added env change 11.6.2019, throw event for every alert type
                        foreach (Alert alert in alerts)
                        {
                            // Compares the alert's age in hours with the window converted from
                            // minutes to hours; alerts inside the window continue.
                            if ((DateTime.Now - alert.RaisedAt).TotalHours <= spanAlert.getAsMinutes() / 60)
                            {
                                // Each ignore filter drops an alert only when its name is in the
                                // ignore list and the description contains the matching phrase.
                                // UpdateErrors needs both of its phrases to appear.
                                if (!ignoredAlerts.Contains("Heartbeats") ||
                                    !alert.Description.Contains("reported computer not sending heartbeat signals"))
                                {
                                    if (!ignoredAlerts.Contains("UpdateErrors") ||
                                        !(alert.Description.Contains("firmware update from version") && alert.Description.Contains("failed because of the following reason")))
                                    {
                                        if (!ignoredAlerts.Contains("Prerequisites") ||
                                            !alert.Description.Contains("device doesn't meet Sophos prerequisites and might not be protected."))
                                        {
                                            // Drops low severity and runtimeDetections alerts;
                                            // runtimeDetections ones already appear in the virus
                                            // section.
                                            if (alert.Severity != "low" && alert.Category != "runtimeDetections")
                                            {
                                                // Keeps only endpoint and server product alerts, and
                                                // then drops missing-heartbeat categories.
                                                if (alert.Product == "endpoint" || alert.Product == "server")
                                                {
                                                    if (!alert.Category.Contains("Event::Endpoint::HeartbeatMissing"))
                                                    {
                                                        // High and other non-medium severities always
                                                        // report; medium reports only when reportLevel is
                                                        // "medium". Each reported alert sets ERROR.
                                                        if ((alert.Severity != "medium" && alert.Severity != "low") || reportLevel == "medium")
                                                        {
                                                            countBtAlerts++;
                                                            if (countBtAlerts < alertLimit)
                                                            {
                                                                ResultValue val = new ResultValue(ResultState.ERROR);
                                                                result.State = ResultState.ERROR;
                                                                sb.AppendLine("---ERROR: " + alert.RaisedAt + " , Severity: " + alert.Severity + ", Desc: " + alert.Description);
                                                                val.addValue("date", alert.RaisedAt.ToString());
                                                                val.addValue("sev", alert.Severity);
                                                                val.addValue("desc", alert.Description);
                                                                result.addValue("alerts", val);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        //---------Alert API URL SIEM / 30.08.2019
                        string siemUrl = baseAPIUrl + "/siem/v1/events";
                        // SIEM events come from a separate API. They pass their own category
                        // filters before the same ignore filters and the shared limit.
                        List<SIEMEvent> siem = sophosAPI.getSIEMEventsForTenant(clientID, clientSecret, siemUrl, tenantID);

                        foreach (SIEMEvent alert in siem)
                        {
                            if ((DateTime.Now - alert.RaisedAt).TotalHours <= spanAlert.getAsMinutes() / 60)
                            {
                                // Low severity, ServiceNotRunning and any firewall category are
                                // dropped outright.
                                if (alert.Severity != "low")
                                {
                                    if (!alert.Category.Contains("ServiceNotRunning"))
                                    {

                                        if (!alert.Category.Contains("Event::Firewall"))
                                        {


                                            // Blocked-application events are dropped only when the
                                            // description also says "Controlled application
                                            // blocked".
                                            if (!alert.Category.Contains("Event::Endpoint::Application::Blocked") || !alert.Description.Contains("Controlled application blocked"))
                                            {

                                                // Grouped as (not NonCompliant and not
                                                // CorePuaDetection) or reportLevel not "medium". So
                                                // those two categories are dropped only when
                                                // reportLevel is "medium".
                                                if (!alert.Category.Contains("Event::Endpoint::NonCompliant") && !alert.Category.Contains("Event::Endpoint::CorePuaDetection") || reportLevel != "medium")
                                                {
                                                    if (!alert.Category.Contains("Event::Endpoint::HeartbeatMissing"))
                                                    {
                                                        // Medium severity events are kept only when
                                                        // reportLevel is "medium"; the empty branch is the
                                                        // skip path.
                                                        if ((alert.Severity == "medium" || alert.Severity == "low") && reportLevel != "medium")
                                                        {
                                                        }
                                                        else
                                                        {

                                                            //IGNORE ALERTS HERE
                                                            if (!ignoredAlerts.Contains("Heartbeats") ||
                                                            !alert.Description.Contains("reported computer not sending heartbeat signals"))
                                                            {
                                                                if (!ignoredAlerts.Contains("UpdateErrors") ||
                                                                    !(alert.Description.Contains("firmware update from version") && alert.Description.Contains("failed because of the following reason")))
                                                                {
                                                                    if (!ignoredAlerts.Contains("Prerequisites") ||
                                                                        !alert.Description.Contains("device doesn't meet Sophos prerequisites and might not be protected."))
                                                                    {
                                                                        countBtAlerts++;
                                                                        if (countBtAlerts < alertLimit)
                                                                        {
                                                                            ResultValue val = new ResultValue(ResultState.ERROR);
                                                                            result.State = ResultState.ERROR;
                                                                            // SIEM text and "desc" put the event Location in
                                                                            // front of the description, separated by a comma.
                                                                            sb.AppendLine("---ERROR: " + alert.RaisedAt + " , Severity: " + alert.Severity + ", Desc: " + alert.Location + "," + alert.Description);
                                                                            val.addValue("date", alert.RaisedAt.ToString());
                                                                            val.addValue("sev", alert.Severity);
                                                                            val.addValue("desc", alert.Location + "," + alert.Description);
                                                                            result.addValue("alerts", val);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }


                        //---------End Alert API URL/


                        if (countBtAlerts == 0)
                        {
                            result.addValue("noAlertsFnd", new ResultValue(ResultState.SUCCESS));
                            sb.AppendLine("--OK: No active alerts found");
                        }
                    }



                    //Cases functions

                    if (checkCases)
                    {
                        // Runs whenever checkCases is set, outside the endpoint gate. Any
                        // exception from getCases goes to the outer catch and sets ERROR.
                        sb.AppendLine();
                        sb.AppendLine("Case Overview");
                        sb.AppendLine("----------------------------------");

                        string casesUrl = baseAPIUrl + "/cases/v1/cases";
                        List<SophosCaseEntry> cases = sophosAPI.getCases(clientID, clientSecret, casesUrl, tenantID);
                        int countCases = 0;
                        // Same counting pattern as the alerts: the count rises before the test
                        // against 10, so at most 9 cases are listed, though all matching cases
                        // count.
                        int maxCases = 10;
                        foreach (SophosCaseEntry ce in cases)
                        {
                            // Medium and low cases are skipped unless reportLevel is "medium".
                            // After that, only the statuses new, actionRequired and triage count
                            // as open.
                            if ((ce.Severity == "medium" || ce.Severity == "low") && reportLevel != "medium")
                            {

                            }
                            else
                            {
                                if (ce.Status == "new" || ce.Status == "actionRequired" || ce.Status == "triage")
                                {
                                    countCases++;
                                    if (countCases < maxCases)
                                    {
                                        ResultValue val = new ResultValue(ResultState.ERROR);
                                        result.State = ResultState.ERROR;
                                        sb.AppendLine("---ERROR: " + ce.UpdatedAt + " , Severity: " + ce.Severity + ", Desc: " + ce.Name + "," + ce.Status + ", Type: " + ce.Type);
                                        val.addValue("date", ce.UpdatedAt.ToString());
                                        val.addValue("id", ce.Id);
                                        val.addValue("sev", ce.Severity);
                                        val.addValue("desc", ce.Name);
                                        val.addValue("type", ce.Type);
                                        val.addValue("caseStatus", ce.Status);
                                        val.addValue("count", ce.DetectionCount);
                                        result.addValue("cases", val);
                                    }
                                }
                            }
                        }
                        if (countCases == 0)
                        {
                            result.addValue("noCasesFnd", new ResultValue(ResultState.SUCCESS));
                            sb.AppendLine("--OK: No open cases found");
                        }
                    }

                    //New detection functions

                    if (checkDetectionLevel != "none")
                    {
                        // Any value other than "none" enables this section. Errors are caught
                        // below and logged at Debug, so a failed detection query leaves State
                        // unchanged.
                        sb.AppendLine();
                        sb.AppendLine("Detection Overview");
                        sb.AppendLine("----------------------------------");


                        try
                        {
                            string detectionUrl = baseAPIUrl + "/detections/v1/queries/detections/counts";
                            DetectionCount countDetects = sophosAPI.getDetectionCount(clientID, clientSecret, detectionUrl, tenantID);

                            // Built without an explicit state; the per-level keys and
                            // "summaryState" carry the outcome.
                            ResultValue val = new ResultValue();
                            Boolean anyDetectFound = false;
                            // Level rules: "medium" flags medium, high and critical counts; "high"
                            // flags high and critical; any other value flags critical only. A
                            // count of zero is always OK.
                            if (countDetects.Medium > 0 && checkDetectionLevel == "medium")
                            {
                                val.addValue("medState", ResultState.ERROR);
                                result.State = ResultState.ERROR;
                                anyDetectFound = true;
                                sb.AppendLine("---ERROR: Medium count is " + countDetects.Medium);
                            }
                            else
                            {
                                val.addValue("medState", ResultState.SUCCESS);
                                sb.AppendLine("---OK: Medium count is " + countDetects.Medium);
                            }

                            if (countDetects.High > 0 && (checkDetectionLevel == "medium" || checkDetectionLevel == "high"))
                            {
                                val.addValue("highState", ResultState.ERROR);
                                result.State = ResultState.ERROR;
                                anyDetectFound = true;
                                sb.AppendLine("---ERROR: High count is " + countDetects.High);
                            }
                            else
                            {
                                val.addValue("highState", ResultState.SUCCESS);
                                sb.AppendLine("---OK: High count is " + countDetects.High);
                            }

                            if (countDetects.Critical > 0)
                            {
                                val.addValue("critState", ResultState.ERROR);
                                result.State = ResultState.ERROR;
                                anyDetectFound = true;
                                sb.AppendLine("---ERROR: Critical count is " + countDetects.Critical);
                            }
                            else
                            {
                                val.addValue("critState", ResultState.SUCCESS);
                                sb.AppendLine("---OK: Critical count is " + countDetects.Critical);
                            }

                            val.addValue("medCnt", countDetects.Medium);
                            val.addValue("highCnt", countDetects.High);
                            val.addValue("critCnt", countDetects.Critical);

                            // Raw counts are published as measurement values at every level once
                            // the count request succeeds.
                            result.MeasurementValues.setValue("Medium (Detections)", countDetects.Medium);
                            result.MeasurementValues.setValue("High (Detections)", countDetects.High);
                            result.MeasurementValues.setValue("Critical (Detections)", countDetects.Critical);



                            if (anyDetectFound)
                            {
                                result.State = ResultState.ERROR;
                                val.addValue("summaryState", ResultState.ERROR);
                            }
                            else
                            {
                                val.addValue("summaryState", ResultState.SUCCESS);
                            }

                            // Individual detections are fetched only when some flagged count is
                            // above zero, and the level string is passed on to getDetections.
                            if (anyDetectFound)
                            {
                                //Retrieve detections
                                string detectionsUrl = baseAPIUrl + "/detections/v1/queries/detections";
                                List<Detection> detects = sophosAPI.getDetections(clientID, clientSecret, detectionsUrl, tenantID, checkDetectionLevel);

                                foreach (Detection det in detects)
                                {
                                    // Severity is cast to int and mapped to a label, so 7 becomes
                                    // "High (7)".
                                    String severityStr = translateSeverityCVVToString((int)det.Severity);
                                    sb.AppendLine("---Found detection " + det.ProcessName + " at " + det.DetectionTime);
                                    sb.AppendLine("-------Endpoint: " + det.Endpoint);
                                    sb.AppendLine("-------Severity: " + severityStr);
                                    ResultValue res = new ResultValue(ResultState.ERROR);
                                    res.addValue("procName", det.ProcessName);
                                    res.addValue("endpoint", det.Endpoint);
                                    res.addValue("date", det.DetectionTime.ToString());
                                    res.addValue("sev", severityStr);

                                    val.addValue("detections", res);
                                }

                            }

                            result.addValue("detectionOV", val);
                        }
                        catch (Exception e)
                        {
                            log4.Debug("Detection error, Sophos", e);
                        }
                    }

                    if (checkLicences)
                    {
                        sb.AppendLine();
                        sb.AppendLine("Licences Overview");
                        sb.AppendLine("----------------------------------");

                        // Licences use the fixed global host, not the tenant's regional URL, while
                        // still passing the tenant Id.
                        string detectionUrl = baseLicenceUrl + "/licenses/v1/licenses";
                        List<SophosLicenceEntry> licences = sophosAPI.getLicences(clientID, clientSecret, detectionUrl, tenantID);
                        int successLc = 0;

                        List<ResultValue> licResVals = new List<ResultValue>();

                        foreach (SophosLicenceEntry lic in licences)
                        {
                            ResultValue val = new ResultValue(ResultState.WARNING);

                            // Every licence gets a line and a value, so licResVals grows by one
                            // per licence whatever its outcome.
                            sb.AppendLine("--Info: licence found: " + lic.Name);

                            // Three cases on EndDate. "unlimited" takes validity from
                            // lic.EndDateValid, with daysLeft -1. "N/A" is invalid, with daysLeft
                            // 0. Anything else is parsed as a date.
                            bool anyLicIssue = false;
                            Boolean endDateValid = true;
                            Double daysLeft = -1;
                            // Placeholder only; TryParse overwrites it.
                            DateTime endDateDT = new DateTime(2099, 12, 31);
                            if (lic.EndDate != "unlimited")
                            {
                                daysLeft = 0;
                                if (lic.EndDate == "N/A")
                                {
                                    endDateValid = false;
                                    val.addValue("daysLeft", daysLeft);
                                }
                                else
                                {
                                    if (DateTime.TryParse(lic.EndDate, out endDateDT))
                                    {
                                        // Days until expiry rounded to whole days: an end date
                                        // 20.4 days ahead gives 20. With
                                        // minDaysSinceLicenseExpiration 30, 20 is below the
                                        // threshold and the licence is marked invalid. With -1 the
                                        // day threshold is skipped and any parsed date passes.
                                        daysLeft = Math.Round((endDateDT - DateTime.Now).TotalDays, 0);
                                        if (minDaysSinceLicenseExpiration != -1 && daysLeft < minDaysSinceLicenseExpiration)
                                        {
                                            endDateValid = false;
                                        }
                                        val.addValue("daysLeft", daysLeft);
                                    }
                                    else
                                    {
                                        // An unparseable date is invalid and adds no "daysLeft"
                                        // key.
                                        endDateValid = false;
                                    }
                                }
                            }
                            else
                            {
                                daysLeft = -1;
                                endDateValid = lic.EndDateValid;
                                val.addValue("daysLeft", daysLeft);
                            }

                            if (endDateValid)
                            {
                                sb.AppendLine("--OK: licence is valid: " + lic.EndDate);
                                val.addValue("endDateState", ResultState.SUCCESS);
                            }
                            else
                            {
                                sb.AppendLine("--Error: licence expirationdate: " + lic.EndDate);
                                val.addValue("endDateState", ResultState.ERROR);
                                anyLicIssue = true;
                            }

                            // Over-licensing is a separate issue; either it or an invalid end date
                            // marks the licence as failed.
                            if (lic.OverLicencing)
                            {
                                sb.AppendLine("--Error: licence is overLicencing");
                                val.addValue("overLicenceState", ResultState.ERROR);
                                anyLicIssue = true;
                            }
                            else
                            {
                                sb.AppendLine("--OK: licence is not overLicencing: " + lic.Name);
                                val.addValue("overLicenceState", ResultState.SUCCESS);
                            }

                            val.addValue("name", lic.Name);
                            val.addValue("licType", lic.LicType);
                            val.addValue("quantity", lic.Quantity);
                            val.addValue("usage", lic.Usage);
                            val.addValue("endDate", lic.EndDate);

                            // successLc counts licences with neither issue and is compared with
                            // the total below.
                            if (!anyLicIssue)
                            {
                                successLc++;
                            }
                            licResVals.Add(val);

                        }

                        // No licences gives a WARNING value and an "Error" text line but leaves
                        // State unchanged.
                        if (licResVals.Count == 0)
                        {
                            result.addValue("noLicencesFnd", new ResultValue(ResultState.WARNING));
                            sb.AppendLine("--Error: No licence found");
                        }
                        else
                        {

                            ResultValue licOVVal = new ResultValue(ResultState.SUCCESS);

                            // One failing licence is enough to make the overview ERROR and set
                            // result State to ERROR; "succCnt" records how many passed.
                            if (successLc < licResVals.Count)
                            {
                                result.State = ResultState.ERROR;
                                licOVVal = new ResultValue(ResultState.ERROR);
                            }
                            licOVVal.addValue("succCnt", successLc);
                            // Each per-licence value is attached under the repeated "items" key of
                            // the overview.
                            licResVals.ForEach(item =>
                            {
                                licOVVal.addValue("items", item);
                            });
                            result.addValue("licences", licOVVal);
                        }

                    }
                }
                catch (Exception e)
                {
                    // Any exception not caught by an inner section lands here: logged at Error,
                    // "unknownErr" added and State set to ERROR. Report text and values added
                    // before the failure are kept.
                    log4.Error("Sophos Central health unknown", e);
                    result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                    sb.AppendLine("--An error has occured during the execution of our Sophos Central Health check!");
                    result.State = ResultState.ERROR;
                }
            }

            // Runs on every path, including the init error and the exception cases.
            result.Message = sb.ToString();
            return result;

        }



        /// <summary>
        /// Returns tenant Id to Name for the given credentials. On duplicate Ids the first name
        /// wins. On an exception the error is logged and the dictionary built so far is returned,
        /// which is empty when getTenants itself throws.
        /// </summary>
        public Dictionary<String, String> getTenants(string clientID, string clientSecret)
        {

            // Uses its own client rather than the shared sophosAPI field, so calling it leaves the
            // health-check state alone.
            ManagedSophos api = new ManagedSophos();

            Dictionary<String, String> entries = new Dictionary<string, string>();

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                List<Tenant> tenants = api.getTenants(clientID, clientSecret);

                foreach (Tenant t in tenants)
                {
                    if (!entries.ContainsKey(t.Id))
                    {
                        entries.Add(t.Id, t.Name);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Sophos Central, get tenants", e);
            }

            return entries;
        }

        /// <summary>
        /// Returns endpoint name to overall health for selection lists. It always starts with the
        /// "All clients" and "All server" keys, which the health check's ignore filter treats as
        /// group selectors.
        /// </summary>
        public Dictionary<String, String> getEndpoints(String clientID, String clientSecret, String tenantID)
        {

            ManagedSophos api = new ManagedSophos();

            Dictionary<String, String> entries = new Dictionary<string, string>();
            entries.Add("All clients", "Client");
            entries.Add("All server", "Server");

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Expects the combined "…|-|id" form and always takes the second segment. Without
                // the separator, indexing [1] throws, the catch logs it, and only the two preset
                // entries are returned.
                tenantID = tenantID.Split(new string[] { "|-|" }, StringSplitOptions.None)[1];
                // The tenant lookup goes through the shared sophosAPI field and writes baseAPIUrl
                // and tenantName on this instance, while the endpoints below are fetched with the
                // local client.
                setBaseUrlForTenant(clientID, clientSecret, tenantID);

                string endpointsAPIUrl = baseAPIUrl + "/endpoint/v1/endpoints";

                List<Endpoint> endpoints = api.getEndpointsForTenant(clientID, clientSecret, endpointsAPIUrl, tenantID);

                foreach (Endpoint ep in endpoints)
                {
                    // Duplicate endpoint names keep the first health value. An endpoint named "All
                    // clients" or "All server" does not replace the preset entry.
                    if (!entries.ContainsKey(ep.Name))
                    {
                        entries.Add(ep.Name, ep.OverallHealth);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Sophos Central remote data, get endpoints", e);
            }

            return entries;
        }

        /// <summary>
        /// Loads the tenants which contains this API access client
        /// Then find the tenant which contains the given id and set the report url to it
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="clientSecret"></param>
        /// <param name="tenantID"></param>
        private void setBaseUrlForTenant(string clientID, string clientSecret, string tenantID)
        {
            // Scans the tenants visible to the credentials and takes the first whose Id equals
            // tenantID exactly. With no match, baseAPIUrl and tenantName keep their previous
            // values. Exceptions are logged at Debug and not rethrown, so callers check baseAPIUrl
            // instead.
            try
            {
                List<Tenant> tenants = this.sophosAPI.getTenants(clientID, clientSecret);
                foreach (Tenant t in tenants)
                {
                    if (t.Id == tenantID)
                    {
                        // Every endpoint, alert, SIEM, health, case and detection path is appended
                        // to this regional root.
                        baseAPIUrl = t.ApiURL; // so it becomes https://api-uk03.central.sophos.com/
                        tenantName = t.Name;
                        break;
                    }
                }
            }catch(Exception e)
            {
                log4.Debug("Sophos Central, setBaseUrl failed", e);
            }
        }

        /// <summary>
        /// Trys to find the corresponding alert for the endpoint (via endpoint id)
        /// </summary>
        /// <param name="alerts"></param>
        /// <param name="ep"></param>
        /// <returns></returns>
        private Alert findAlertForEndpoint(List<Alert> alerts, Endpoint ep)
        {
            // Linear scan that returns the first matching alert, or null when none match,
            // including for an empty list.
            Alert a = null;
            foreach (Alert al in alerts)
            {
                if (al.Product == "endpoint" && al.Category == "runtimeDetections") {

                    if (ep.Id == al.AgentID)
                    {
                        a = al;
                        break;
                    }
                }
            }
            return a;
        }

        /// <summary>
        /// Maps an integer score to a label using decimal bands. Because the input is an int, the
        /// bands reduce to 1–3 Low, 4–6 Medium, 7–8 High and 9 or more Critical. Zero and negative
        /// values return an empty string. For example, 5 gives "Medium (5)".
        /// </summary>
        private String translateSeverityCVVToString(int severity)
        {
            String sev = String.Empty;

            // These are separate if statements rather than else-if, but the bands do not overlap,
            // so at most one assignment happens.
            if (severity >= 0.1 && severity <= 3.9)
            {
                sev = "Low (" + severity + ")";
            }
            if (severity >= 4 && severity <= 6.9)
            {
                sev = "Medium (" + severity + ")";
            }
            if (severity >= 7 && severity <= 8.9)
            {
                sev = "High (" + severity + ")";
            }
            if (severity >= 9)
            {
                sev = "Critical (" + severity + ")";
            }

            return sev;
        }
    }
}
