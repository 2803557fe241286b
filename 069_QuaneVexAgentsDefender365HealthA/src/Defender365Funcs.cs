/*
 * Runs a health check against the Microsoft Defender for Endpoint REST API and writes the outcome
 * into a caller-supplied Result as a state, structured values and a plain-text report.
 * getDefender365Health gets or reuses a bearer token. It then fetches per-device antivirus data,
 * alerts, vulnerabilities and recommendations. Each fetch goes through
 * executeDefenderAPIGetRequest and a parser that turns the JSON "value" array into a typed list.
 * The token and a missing-license flag are instance fields shared by these methods, so the flag is
 * reset at the start of each run and the token must exist before any request is sent. Fetch or
 * parse failures are logged and become empty or partial lists, which the main method then reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.RestAPI.AzureAD;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.Defender365HealthAgent
{
    /// <summary>
    /// Holds the cached token between runs, so one instance can be reused for repeated checks
    /// without logging in each time.
    /// </summary>
    public class Defender365Funcs
    {
        /// <summary>
        /// Null until the first refresh succeeds. Read by executeDefenderAPIGetRequest for every
        /// call, so it must be set before any fetch method runs.
        /// </summary>
        private AuthenticationResult authToken;
        /// <summary>
        /// Base address for all requests. Each fetch appends "/" and its resource name, e.g.
        /// "/alerts".
        /// </summary>
        private const string API_URL = "https://api.securitycenter.microsoft.com/api";

        /// <summary>
        /// Logs under the Defender365HealthAgent type, so output from this class appears under that
        /// agent's logger name.
        /// </summary>
        private static readonly log4net.ILog log4
            = log4net.LogManager.GetLogger(typeof(Defender365HealthAgent));

        /// <summary>
        /// Set to true only by executeDefenderAPIGetRequest, when an error response body contains
        /// "No Tvm license". Nothing in the request path clears it, so it stays true for the rest
        /// of a run once any request hits that error.
        /// </summary>
        private bool isMissingLicenseError = false;

        /// <summary>
        /// Fills result and returns the same object. Servers and clients count as stale when their
        /// last signature update is older than daysServer or daysClient days. Stale servers alone
        /// make the state Crit, while stale clients make it Crit only above
        /// maxPercentageFailedClients percent. reportLevel filters alerts by severity, and
        /// reportLevelCVE filters vulnerabilities or turns that section off with "noCheck".
        /// </summary>
        public Result getDefender365Health(string tenantID, string appID, string clientSecret, int daysServer,
            int daysClient, double maxPercentageFailedClients, string ignoredEndpointsRAW, string reportLevel, string reportLevelCVE ,Result result)
        {
            // Cleared here because the flag is an instance field; a license error from an earlier
            // run would otherwise be read as current in the empty-endpoint branch.
            isMissingLicenseError = false;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Defender365 Endpoint Overview");
            sb.AppendLine("------------------------------------------");

            // Entries are compared later by exact string equality against DnsName, so a name
            // differing only in case is not ignored.
            List <string> ignoredEndpoints = OCCRemoteListParser.parseRemoteList(ignoredEndpointsRAW);

            // A fresh measurement set each run, so values from a previous call on the same Result
            // do not remain.
            result.MeasurementValues = new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.Unknown);

            try
            {
                // When AZTokenRefresher.aquireNewToken returns true for the cached token, a new
                // token for the Defender API scope replaces the field. Otherwise the existing
                // token is reused.
                if (AZTokenRefresher.aquireNewToken(authToken))
                {
                    authToken = AZTokenRefresher.refreshToken(
                        "https://api.securitycenter.microsoft.com/.default", tenantID, appID, clientSecret);
                }

                // A null token means no request can carry authorization, so the run is marked Crit
                // with "credErr" and the data stage below is skipped.
                if (authToken == null)
                {
                    result.State = DataTypes.Agents.ResultState.Crit;
                    result.addValue("credErr",
                        new ResultValue(DataTypes.Agents.ResultState.Crit));
                    log4.Debug("Login error occured");
                    sb.AppendLine(
                        "--ERROR: Login was not possible! Please check your entered settings for correctness!");
                }
            }
            catch (Exception e)
            {
                // Login failures thrown by the refresher are sorted into tenant, application ID or
                // generic credential errors by matching text in the exception message.
                log4.Debug("Login error occured", e);
                string errMsg = e.Message;
                // When an inner exception exists, its message replaces the outer one for the
                // substring checks below.
                if (e.InnerException != null)
                {
                    try
                    {
                        errMsg = e.InnerException.Message;
                    }
                    catch (Exception e1)
                    {
                    }
                }


                // Substring matching on the message text decides which error key is added.
                // Anything not matched falls through to the generic "credErr" branch.
                if (errMsg.Contains("Check to make sure you have the correct tenant ID"))
                {
                    sb.AppendLine(
                        "--ERROR: Login was not possible! The tenant ID seems to be incorrect!");
                    result.State = DataTypes.Agents.ResultState.Crit;
                    result.addValue("tenantErr",
                        new ResultValue(DataTypes.Agents.ResultState.Crit));
                }
                else if (errMsg.Contains("was not found in the directory") && errMsg.Contains("Application with identifier"))
                {
                    sb.AppendLine(
                        "--ERROR: Login was not possible! The application ID seems to be incorrect!");
                    result.State = DataTypes.Agents.ResultState.Crit;
                    result.addValue("appIDErr",
                        new ResultValue(DataTypes.Agents.ResultState.Crit));
                }
                else
                {
                    sb.AppendLine(
                        "--ERROR: Login was not possible! Please check your entered settings for correctness!");
                    result.State = DataTypes.Agents.ResultState.Crit;
                    result.addValue("credErr",
                        new ResultValue(DataTypes.Agents.ResultState.Crit));
                }
            }


            // The data stage runs only while State is still Ok, meaning no login branch above
            // changed it from the state the caller passed in.
            if (result.State == DataTypes.Agents.ResultState.Ok)
            {
                try
                {
                    var allEndpoints = getAllEndpoints();
                    // An empty list can mean the request failed, the body did not parse, or the
                    // tenant returned no devices. One retry is made after a fixed 30-second pause
                    // before giving up.
                    if (allEndpoints.Count == 0)
                    {
                        //maybe a system who works with little random offsets, wait 30 seconds 
                        Thread.Sleep(30000);
                        allEndpoints = getAllEndpoints();
                        // The license flag is checked before the count. A license error raised
                        // during either fetch wins, even if the retry returned devices.
                        if (isMissingLicenseError)
                        {
                            result.State = DataTypes.Agents.ResultState.Crit;
                            result.addValue("noLicense",
                                new ResultValue(DataTypes.Agents.ResultState.Crit));
                            sb.AppendLine("--No data could be obtained from the API! The required!");
                        }
                        else if (allEndpoints.Count == 0)
                        {
                            log4.Debug("no endpoint API url case!");
                            result.State = DataTypes.Agents.ResultState.Crit;
                            result.addValue("noEPData",
                                new ResultValue(DataTypes.Agents.ResultState.Crit));
                            sb.AppendLine(
                                "--No data could be obtained from the API! Please make sure all entered data is correct!");
                        }
                    }


                    // Still Ok here means endpoints were found, either on the first try or on the
                    // retry.
                    if (result.State == DataTypes.Agents.ResultState.Ok)
                    {
                        int totalServers = 0;
                        int totalClients = 0;
                        List<Endpoint> badServers = new List<Endpoint>();
                        List<Endpoint> badClients = new List<Endpoint>();

                        // Cutoffs are measured back from local now. For example, with daysServer =
                        // 3 a server whose last signature update is more than 72 hours old is
                        // counted as bad.
                        DateTime refS = DateTime.Now.AddDays(-daysServer);
                        DateTime refC = DateTime.Now.AddDays(-daysClient);
                        foreach (var ep in allEndpoints)
                        {
                            // Ignored endpoints are left out of both the totals and the bad lists,
                            // so they do not affect the client percentage.
                            if (ignoredEndpoints.Count > 0 && ignoredEndpoints.Contains(ep.DnsName))
                            {
                                continue;
                            }

                            if (ep.isServer)
                            {
                                totalServers++;
                                // Strictly older than the cutoff counts as bad. An update exactly
                                // at the cutoff instant is still fine.
                                if (ep.lastSigUpdate.CompareTo(refS) < 0)
                                {
                                    badServers.Add(ep);
                                }
                            }
                            else
                            {
                                totalClients++;
                                if (ep.lastSigUpdate.CompareTo(refC) < 0)
                                {
                                    badClients.Add(ep);
                                }
                            }
                        }

                        // A single stale server makes the whole result Crit; servers have no
                        // percentage threshold.
                        if (badServers.Count > 0)
                        {
                            result.State = DataTypes.Agents.ResultState.Crit;
                            sb.AppendLine("--ERROR: " + badServers.Count + " servers have a bad state (  of " +
                                          totalServers + " )");
                            foreach (var ep in badServers)
                            {
                                sb.AppendLine(" - " + ep.DnsName + ", Last update :  " + ep.lastSigUpdate);
                                // One "badSrvs" value is added per stale server, in addition to
                                // the "badSrvHeadErr" summary added after the loop.
                                result.addValue("badSrvs",
                                    new ResultValue(DataTypes.Agents.ResultState.Crit)
                                        .addValue("name", ep.DnsName)
                                        .addValue("sigUpdate", ep.lastSigUpdate.ToString()));
                            }

                            result.addValue("badSrvHeadErr",
                                new ResultValue(DataTypes.Agents.ResultState.Crit)
                                    .addValue("count", badServers.Count).addValue("total", totalServers));
                        }
                        else
                        {
                            sb.AppendLine("OK: All servers are okay ( " + totalServers + " servers )");
                            result.addValue("badSrvHeadOK",
                                new ResultValue(DataTypes.Agents.ResultState.Ok).addValue("total", totalServers));
                        }

                        sb.AppendLine();
                        // Percentage of stale clients, rounded to one decimal. For example, 3 of
                        // 40 gives 7.5 and 1 of 3 gives 33.3. With no clients the ratio is 0/0,
                        // which gives NaN. NaN compares false against the threshold, so the
                        // all-clients-OK branch is taken.
                        var percent = Math.Round(((double)badClients.Count/(double)totalClients)*100, 1);
                        // Only strictly exceeding the threshold is an error. With a threshold of
                        // 10, exactly 10.0 percent stays in the OK branch.
                        if (percent > maxPercentageFailedClients)
                        {
                            result.State = DataTypes.Agents.ResultState.Crit;
                            sb.AppendLine("Error: " + badClients.Count + " clients have a bad state ( " + percent +
                                          "% , your tresshold was " + maxPercentageFailedClients + "% )");
                            foreach (var ep in badClients)
                            {
                                sb.AppendLine(" - " + ep.DnsName + ", Last update :  " + ep.lastSigUpdate);
                                result.addValue("badClients",
                                    new ResultValue(DataTypes.Agents.ResultState.Crit)
                                        .addValue("name", ep.DnsName)
                                        .addValue("sigUpdate", ep.lastSigUpdate.ToString()));
                            }

                            result.addValue("badClHeadErr",
                                new ResultValue(DataTypes.Agents.ResultState.Crit)
                                    .addValue("total", totalClients).addValue("count", badClients.Count)
                                    .addValue("perc", percent));
                        }
                        else
                        {
                            // Below the threshold, the summary is Ok when no client is stale and
                            // Info when some are.
                            if (badClients.Count == 0)
                            {
                                sb.AppendLine("OK: All clients are okay ( " + totalClients + " clients )");
                                result.addValue("badCHeadOK",
                                    new ResultValue(DataTypes.Agents.ResultState.Ok).addValue("total",
                                        totalClients));
                            }
                            else
                            {
                                sb.AppendLine("OK: " + badClients.Count + " clients have a bad state ( " + percent +
                                              "% , thresshold: " + maxPercentageFailedClients + "% )");
                                result.addValue("badClHeadInf",
                                    new ResultValue(DataTypes.Agents.ResultState.Info)
                                        .addValue("total", totalClients).addValue("count", badClients.Count)
                                        .addValue("perc", percent));
                                // Stale clients under the threshold are still listed individually,
                                // each as a Crit value, even though the overall state is not
                                // changed.
                                foreach (var ep in badClients)
                                {
                                    sb.AppendLine(" - " + ep.DnsName + ", Last update :  " + ep.lastSigUpdate);
                                    result.addValue("badClients",
                                        new ResultValue(DataTypes.Agents.ResultState.Crit)
                                            .addValue("name", ep.DnsName)
                                            .addValue("sigUpdate", ep.lastSigUpdate.ToString()));
                                }
                            }
                        }

                        // Alerts are fetched for the whole tenant. Filtering by endpoint,
                        // resolution and severity happens in this loop.
                        List<Alert> allAlert = getAlerts();
                        sb.AppendLine();
                        sb.AppendLine("Alert Overview");
                        sb.AppendLine("------------------------------------");
                        int countAlert = 0;
                        foreach (var a in allAlert)
                        {
                            // Unlike the endpoint loop, this check has no count guard; Contains on
                            // an empty list simply returns false.
                            if (ignoredEndpoints.Contains(a.DnsName))
                            {
                                log4.Debug("ignored due to ignored endpoints: " + a.DnsName);
                                continue;
                            }

                            log4.Debug("alert: " + a.ThreatName + " Date: " + a.LastUpdate.ToString());
                            // Resolved alerts are logged and skipped, so they never count toward
                            // Crit.
                            if (a.isResolved)
                            {
                                log4.Debug("IsResolved: " + a.isResolved.ToString() + " date: " +
                                           a.ResolveDate.ToString());
                                continue;
                            }

                            // reportLevel sets the lowest severity still reported. See
                            // ignoreDueSeverity for which combinations are dropped.
                            if (ignoreDueSeverity(reportLevel, a.Severity))
                            {
                                log4.Debug("ignored due to report level: " + reportLevel + " alertsev: " + a.Severity);
                                continue;
                            }


                            // Every alert that passes all filters forces the overall state to
                            // Crit, regardless of its severity.
                            countAlert++;
                            result.State = DataTypes.Agents.ResultState.Crit;
                            result.addValue("alerts",
                                new ResultValue(DataTypes.Agents.ResultState.Crit)
                                    .addValue("threatFamily", a.ThreatName)
                                    .addValue("title", a.Title)
                                    .addValue("computer", a.DnsName)
                                    .addValue("desc", a.Description)
                                    .addValue("lastUpdate", a.LastUpdate.ToString()).addValue("sev", a.Severity));
                            sb.AppendLine("--Alert " + a.Title + " found , last updated on " +
                                          a.LastUpdate.ToString());
                            sb.AppendLine("------Severity: " + a.Severity);
                            sb.AppendLine("------Computer: " + a.DnsName);
                        }

                        // "noAlerts" is added only when nothing passed the filters, including when
                        // the alert fetch failed and returned an empty list.
                        if (countAlert == 0)
                        {
                            sb.AppendLine("--OK: No alerts found!");
                            result.addValue("noAlerts", new ResultValue(DataTypes.Agents.ResultState.Ok));
                        }

                        // Any value other than "noCheck" enables the section and is passed to
                        // ignoreDueSeverity as the minimum level.
                        if (reportLevelCVE != "noCheck")
                        {
                            sb.AppendLine();
                            sb.AppendLine("Vulnerabilities Overview");
                            sb.AppendLine("------------------------------------");
                            int cntCve = 0;
                            List<ResultValue> allVul = new List<ResultValue>();

                            var cves = getVulnerabilities();
                            // cntCve counts every matching vulnerability, but entries are listed
                            // only while the counter is below maxShow. With 15 matches, the first
                            // nine are listed and "totalCnt" reports 15.
                            int maxShow = 10;
                            foreach (var cve in cves)
                            {
                                if (ignoreDueSeverity(reportLevelCVE, cve.Severity))
                                {
                                    continue;
                                }

                                cntCve++;
                                if (cntCve >= maxShow)
                                {
                                    continue;
                                }

                                sb.AppendLine("---Vulnerability found " + cve.Name + " with score: " +
                                              cve.CVSScore);
                                // The state becomes Crit whenever at least one vulnerability
                                // matches, because the first match is always below the listing
                                // cap.
                                result.State = DataTypes.Agents.ResultState.Crit;
                                ResultValue tempVul = new ResultValue(DataTypes.Agents.ResultState.Crit);
                                tempVul.addValue("name", cve.Name);
                                tempVul.addValue("score", cve.CVSScore);
                                tempVul.addValue("severity", cve.Severity);
                                tempVul.addValue("desc", cve.Description);
                                allVul.Add(tempVul);
                            }

                            if (cntCve == 0)
                            {
                                result.addValue("noVulFnd", new ResultValue(DataTypes.Agents.ResultState.Ok));

                                sb.AppendLine("---OK: No vulnerabilities found (based on your selection)");
                            }
                            else
                            {
                                var vulOVVal = new ResultValue(DataTypes.Agents.ResultState.Crit);
                                vulOVVal.addValue("totalCnt", cntCve);
                                // Each collected vulnerability is nested under the single
                                // "vulnerOV" value as a repeated "items" entry.
                                allVul.ForEach(item => { vulOVVal.addValue("items", item); });
                                result.addValue("vulnerOV",
                                    vulOVVal);
                            }
                        }

                        // Any failure while building recommendations is swallowed. The section is
                        // advisory, and its outcome never changes the result state.
                        try
                        {
                            //recommendation

                            var rec = getRecommendations();
                            List<ResultValue> allRec = new List<ResultValue>();
                            sb.AppendLine();
                            sb.AppendLine("Recommendations");
                            sb.AppendLine("-------------------------------------------");
                            int cntReo = 0;
                            int maxShoRec = 10;
                            // The list arrives sorted by exposure, highest first. The first ten
                            // are kept as items, while cntReo counts all of them for "totalCnt".
                            foreach (var r in rec)
                            {
                                if (cntReo < maxShoRec)
                                {
                                    var tempRec = new ResultValue(DataTypes.Agents.ResultState.Info);
                                    tempRec.addValue("name", r.Name);
                                    tempRec.addValue("percentage", r.exposurePercentage);
                                    tempRec.addValue("severityScore", r.SeverityScore);
                                    allRec.Add(tempRec);
                                }

                                cntReo++;
                            }

                            // With no recommendations, only the section heading appears in the
                            // message and no "recommOV" value is added.
                            if (allRec.Count > 0)
                            {
                                var recOVVal = new ResultValue(DataTypes.Agents.ResultState.Info);
                                recOVVal.addValue("totalCnt", cntReo);
                                allRec.ForEach(item => { recOVVal.addValue("items", item); });
                                result.addValue("recommOV",
                                    recOVVal);
                            }
                        }
                        catch (Exception e)
                        {
                        }

                        // Measurements are written only on this fully successful path. percent can
                        // be NaN when there are no clients.
                        result.MeasurementValues.setValue("Bad servers", badServers.Count);
                        result.MeasurementValues.setValue("Percentage failed clients", percent);
                        result.MeasurementValues.setValue("Alerts", countAlert);
                    }
                }
                catch (Exception e)
                {
                    // Any unexpected exception in the data stage marks the run Crit with
                    // "unknownErr". The message keeps whatever text was appended before the
                    // failure.
                    log4.Error("Defender365 health unknown", e);
                    result.addValue("unknownErr", new ResultValue(DataTypes.Agents.ResultState.Crit));
                    sb.AppendLine("--An error has occured during the execution of our Defender365 health check!");
                    result.State = DataTypes.Agents.ResultState.Crit;
                }
            }

            // The message is assigned on every path, including login failures, so the caller
            // always receives the report text.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Public entry that ensures a token with the given credentials before fetching devices. It
        /// returns an empty list when no token could be obtained.
        /// </summary>
        public List<Endpoint> getAllEndpoints(string tenantID, string appID, string clientSecret)
        {
            List<Endpoint> endpoints = new List<Endpoint>();
            if (AZTokenRefresher.aquireNewToken(authToken))
            {
                authToken = AZTokenRefresher.refreshToken(
                    "https://api.securitycenter.microsoft.com/.default", tenantID, appID, clientSecret);
            }

            if (authToken != null)
            {
                endpoints = getAllEndpoints();
            }

            return endpoints;
        }


        /// <summary>
        /// Parses the "deviceavinfo" response into Endpoint objects. Any failure outside the
        /// per-field try blocks stops parsing, and the devices added so far are returned.
        /// </summary>
        private List<Endpoint> getAllEndpoints()
        {
            var result = new List<Endpoint>();


            try
            {
                // On a failed request this is an empty string. Parsing that throws and is caught
                // below, so the caller gets an empty list.
                string responseMessage = executeDefenderAPIGetRequest("deviceavinfo");
                var json = JObject.Parse(responseMessage);


                // If the response has no "value" array, the loop throws and the outer catch
                // returns an empty list.
                foreach (JObject single in json["value"])
                {
                    Endpoint ep = new Endpoint();
                    // These keys are read without null checks. A missing key or a null value
                    // throws and ends parsing for all remaining devices.
                    ep.Id = ((JValue) single["machineId"]).Value.ToString();
                    ep.DnsName = ((JValue) single["computerDnsName"]).Value.ToString();
                    ep.OsName = ((JValue) single["osPlatform"]).Value.ToString();
                    ep.LastSeen = DateTime.Parse(((JValue) single["lastSeenTime"]).Value.ToString());

                    // A boolean JValue renders as "True", so only a JSON true sets the flag. A
                    // null value gives null through ?. and leaves the flag unset.
                    if (((JValue) single["avIsEngineUpToDate"]).Value?.ToString() == "True")
                    {
                        ep.isEngUpToDate = true;
                    }

                    if (((JValue) single["avIsPlatformUpToDate"]).Value?.ToString() == "True")
                    {
                        ep.isPlatUpToDate = true;
                    }

                    if (((JValue) single["avIsSignatureUpToDate"]).Value?.ToString() == "True")
                    {
                        ep.isSigUpToDate = true;
                    }

                    try
                    {
                        // The signature update time is preferred. The data refresh time is used
                        // instead only when the signature time is null and the device reports its
                        // signature as up to date.
                        if (single["avSignatureUpdateTime"].Type != JTokenType.Null)
                        {
                            ep.lastSigUpdate =
                                DateTime.Parse(((JValue) single["avSignatureUpdateTime"]).Value.ToString());
                        }
                        else if (single["avModeDataRefreshTime"].Type != JTokenType.Null && ep.isSigUpToDate)
                        {
                            ep.lastSigUpdate =
                                DateTime.Parse(((JValue) single["avModeDataRefreshTime"]).Value.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        // Reached when a key is missing or a date does not parse. If the refresh
                        // time also fails here, the exception escapes to the outer catch and
                        // parsing stops.
                        ep.lastSigUpdate =
                            DateTime.Parse(((JValue) single["avModeDataRefreshTime"]).Value.ToString());
                    }

                    try
                    {
                        // Platform and engine update times are optional. Any failure leaves the
                        // field at its default without affecting the device.
                        if (single["avPlatformUpdateTime"].Type != JTokenType.Null)
                        {
                            ep.lastPlatformUpdate =
                                DateTime.Parse(((JValue) single["avPlatformUpdateTime"]).Value.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                    }

                    try
                    {
                        if (single["avEngineUpdateTime"].Type != JTokenType.Null)
                        {
                            ep.lastEnginUpdate = DateTime.Parse(((JValue) single["avEngineUpdateTime"]).Value
                                .ToString());
                        }
                    }
                    catch (Exception e)
                    {
                    }


                    result.Add(ep);
                }
            }
            catch (Exception e)
            {
                log4.Error("Parsing endpoint error occured", e);
            }

            return result;
        }

        /// <summary>
        /// Parses the "alerts" response into Alert objects. Failures are handled the same way as
        /// for endpoints: logged, with a partial or empty list returned.
        /// </summary>
        private List<Alert> getAlerts()
        {
            var result = new List<Alert>();

            try
            {
                string responseMessage = executeDefenderAPIGetRequest("alerts");
                // The full response body is written at debug level, which can be large for tenants
                // with many alerts.
                log4.Debug("Alert JSON: " + responseMessage);
                var json = JObject.Parse(responseMessage);
                foreach (JObject single in json["value"])
                {
                    Alert alert = new Alert();

                    alert.Id = ((JValue) single["id"]).Value.ToString();
                    alert.DnsName = ((JValue) single["computerDnsName"]).Value.ToString();
                    alert.Severity = ((JValue) single["severity"]).Value.ToString();
                    try
                    {
                        // A JSON null leaves ThreatName unset. A missing key makes the indexer
                        // return null, and .Type then throws, which the catch turns into "N/A".
                        if (single["threatFamilyName"].Type != JTokenType.Null)
                        {
                            alert.ThreatName = ((JValue) single["threatFamilyName"]).Value.ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        alert.ThreatName = "N/A";
                    }

                    alert.Title = ((JValue) single["title"]).Value.ToString();
                    alert.Description = ((JValue) single["description"]).Value.ToString();
                    alert.LastUpdate = DateTime.Parse(((JValue) single["lastUpdateTime"]).Value.ToString());
                    try
                    {
                        // A JSON null resolvedTime still returns a non-null token, so this check
                        // only requires the key to exist. The status must also read "Resolved".
                        if ((single["resolvedTime"] != null) &&
                            (((JValue) single["status"]).Value.ToString() == "Resolved"))
                        {
                            // The resolve date is taken from lastUpdateTime, not from
                            // resolvedTime.
                            alert.ResolveDate = DateTime.Parse(((JValue) single["lastUpdateTime"]).Value.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                    }


                    result.Add(alert);
                }
            }
            catch (Exception e)
            {
                log4.Error("Parsing alert error occured", e);
            }

            return result;
        }


        /// <summary>
        /// Parses the "recommendations" response. Any non-numeric count or score throws and ends
        /// parsing, and the sort below is then skipped.
        /// </summary>
        private List<Recommendation> getRecommendations()
        {
            var result = new List<Recommendation>();

            try
            {
                string responseMessage = executeDefenderAPIGetRequest("recommendations");
                var json = JObject.Parse(responseMessage);
                foreach (JObject single in json["value"])
                {
                    Recommendation rec = new Recommendation();

                    rec.Name = ((JValue) single["recommendationName"]).Value.ToString();
                    rec.SeverityScore = int.Parse(((JValue) single["severityScore"]).Value.ToString());
                    rec.ActiveAlert = bool.Parse(((JValue) single["activeAlert"]).Value.ToString());
                    rec.exposedMachines = int.Parse(((JValue) single["exposedMachinesCount"]).Value.ToString());
                    rec.totalMachines = int.Parse(((JValue) single["totalMachineCount"]).Value.ToString());
                    result.Add(rec);
                }

                // The comparison is reversed (y against x), so the list is ordered by
                // exposurePercentage from highest to lowest.
                result.Sort((x, y) => y.exposurePercentage.CompareTo(x.exposurePercentage));
            }
            catch (Exception e)
            {
                log4.Error("Parsing recommendations error occured", e);
            }

            return result;
        }


        /// <summary>
        /// Parses the vulnerabilities response. A null or non-numeric cvssV3 throws and ends the
        /// loop, and the entries read so far are returned.
        /// </summary>
        private List<Vulnerability> getVulnerabilities()
        {
            var result = new List<Vulnerability>();

            try
            {
                string responseMessage = executeDefenderAPIGetRequest("Vulnerabilities");
                var json = JObject.Parse(responseMessage);

                foreach (JObject single in json["value"])
                {
                    Vulnerability cve = new Vulnerability();

                    cve.Name = ((JValue) single["name"]).Value.ToString();
                    cve.CVSScore = double.Parse(((JValue) single["cvssV3"]).Value.ToString());
                    cve.Severity = ((JValue) single["severity"]).Value.ToString();
                    cve.Description = ((JValue) single["description"]).Value.ToString();
                    result.Add(cve);
                }
            }
            catch (Exception e)
            {
                log4.Error("Parsing CVE error occured", e);
            }

            return result;
        }


        /// <summary>
        /// Returns true when an item of this severity should be dropped at the given level.
        /// Informational and Low are always dropped. Medium and Unknown are kept only at level
        /// "Medium". High is dropped only at level "Critical". UnSpecified, Critical and any
        /// unlisted string are never dropped. For example, a "High" alert at level "Medium" is
        /// kept.
        /// </summary>
        private bool ignoreDueSeverity(string reportLevel, string severity)
        {
            bool isIgnored = false;
            switch (severity)
            {
                case "Informational":
                case "Low":
                    isIgnored = true;
                    break;
                case "Medium":
                case "Unknown":
                    if (reportLevel != "Medium")
                    {
                        isIgnored = true;
                    }

                    break;
                case "High":
                    if (reportLevel == "Critical")
                    {
                        isIgnored = true;
                    }

                    break;
                case "UnSpecified":
                case "Critical":
                    break;
            }

            return isIgnored;
        }

        private string executeDefenderAPIGetRequest(string subURL)
        {
            // Stays empty when the request fails, which callers see as a parse failure and an
            // empty list.
            string responseMessage = string.Empty;
            try
            {
                HttpWebRequest request = WebRequest.Create(API_URL + "/" + subURL) as HttpWebRequest;
                request.Method = "GET";
                request.PreAuthenticate = true;
                // If authToken is null, this line throws. The general catch below logs it and the
                // method returns an empty string.
                request.Headers.Add("Authorization", "Bearer " + authToken.AccessToken);
                request.Accept = "application/json";
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        responseMessage = reader.ReadToEnd();
                    }
                }
            }
            catch (WebException e)
            {
                log4.Error("execute API request failed", e);
                // On HTTP errors, the error body is read only to look for the missing-license text
                // that sets the shared flag.
                if (e.Response != null)
                {
                    using (StreamReader reader = new StreamReader(e.Response.GetResponseStream()))
                    {
                        string exDetail = reader.ReadToEnd();
                        if (exDetail.Contains("No Tvm license"))
                        {
                            isMissingLicenseError = true;
                        }
                    }
                }
                    
            }
            catch (Exception e)
            {
                // Other failures, such as a null token or a malformed URL, are logged only, and
                // the empty string is returned.
                log4.Error("execute API request failed", e);
            }

            return responseMessage;
        }
    }
}
