/*
 * Checks SharePoint sites through Microsoft Graph. The agent reads the tenant, app and secret
 * parameters, an optional site filter and optional limits, then hands them to a helper. The helper
 * signs in with a cached client-credential token, pages through the site list, fetches each site's
 * modification date and drive quota, and grades every site. It checks the quota state, used GB per
 * site, summed used GB and time since the last modification. getRemoteData reuses the same
 * listing, without the per-site detail calls, to offer site names for selection.
 */
using log4net;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.RestAPI.AzureAD;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.SharePoint365SitesOverviewAgent {
    /// <summary>
    /// Host-facing agent: execute runs the check, and getRemoteData supplies the list of site names
    /// to choose from.
    /// </summary>
    [Agent("SharePoint365SitesOverviewAgent", "301E2676-D29A-4641-A250-16B07658DD88", true, Author = "Jane Doe ", Version = "1.0", CreateDate = "14.06.2023", Category = "Network")]
    public class SharePoint365SitesOverviewAgent : GenericAgent {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SharePoint365SitesOverviewAgent));
        /// <summary>
        /// One helper per agent instance, so its cached token and report buffer persist across
        /// execute and getRemoteData calls on that instance.
        /// </summary>
        private readonly SharePoint365SitesOverviewFuncs funcs = new SharePoint365SitesOverviewFuncs();

        public override Result execute() {
            Result result = new Result("main", 100, Guid);

            // Without all three credentials nothing is attempted: the early return yields a
            // Warning with no summary value and no message.
            if (no_arguments()) {
                result.State = ResultState.Warning;
                return result;
            }

            try {
                string tenantID = Parameter["tenantID"];
                string appID = Parameter["appID"];
                string clientSecret = Parameter["clientSecret"];

                string selectedSites = string.Empty;
                if (!isParameterEmpty("selectedSites")) {
                    selectedSites = Parameter["selectedSites"];
                }
                // "positive" keeps only the listed sites; any other value excludes them instead
                // (see the private getAllSites).
                string siteMode = "positive";
                if (!isParameterEmpty("siteMode")) {
                    siteMode = Parameter["siteMode"];
                }

                // The helper compares these limits against -1, and at -1 the matching check only
                // reports Info, so this default disables the check.
                string maxUsedQuota = "-1|B";
                if (!isParameterEmpty("maxUsedQuota")) {
                    maxUsedQuota = Parameter["maxUsedQuota"];
                }

                string maxUsedTotal = "-1|B";
                if (!isParameterEmpty("maxUsedTotal")) {
                    maxUsedTotal = Parameter["maxUsedTotal"];
                }

                // The same -1 default applies here, read in minutes by the helper, and disables
                // the activity check.
                string maxTimeSinceLastActivity = "-1|MIN";
                if (!isParameterEmpty("maxTimeSinceLastActivity")) {
                    maxTimeSinceLastActivity = Parameter["maxTimeSinceLastActivity"];
                }

                // The helper fills and returns the same Result object it was given.
                result = funcs.getSharePointSiteQuotaResult(tenantID, appID, clientSecret, selectedSites, siteMode, maxUsedQuota, maxUsedTotal, maxTimeSinceLastActivity, result);
            } catch (Exception ex) {
                // Only failures not handled inside the helper reach this point; the fixed message
                // replaces anything the helper may have set.
                result.State = ResultState.Critical;

                log4.Error("SharePoint overview init failure", ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.Message = "--An unknown error occured during the initialisation of our SharePoint overview";
            }

            // summary mirrors the final state, so it has to be added after every step that can
            // change the state.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("RAW Sharepoint " + result);
            return result;
        }

        public bool no_arguments() {
            // Only these three are required; every optional parameter gets a default in execute.
            return (isParameterEmpty("tenantID") || isParameterEmpty("appID") || isParameterEmpty("clientSecret"));
        }

        public override RemoteData getRemoteData(string information, string messageId) {
            RemoteData remoteData = new RemoteData(60000);
            // The request is acknowledged before any Graph call is made.
            ContainerLink.ackMessageProcessing(messageId, Guid, remoteData);

            try {
                if (no_arguments()) {
                    remoteData.setError("Not all required arguments are filled out!");
                } else {
                    string tenantID = Parameter["tenantID"];
                    string appID = Parameter["appID"];
                    string clientSecret = Parameter["clientSecret"];

                    // Keys and values are both the site name.
                    Dictionary<string, string> sites = funcs.getAllSites(tenantID, appID, clientSecret);
                    if (sites.Count == 0) {
                        remoteData.setError("No sites available!");
                    } else {
                        foreach (KeyValuePair<string, string> site in sites) {
                            remoteData.addValue(site.Key, site.Value);
                        }
                    }
                }
            } catch (Exception ex) {
                log4.Error("Sites remoteData error", ex);
                // A failure is reported with the same text as an empty list; the details go only
                // to the log.
                remoteData.setError("No sites available!");
            }

            // finished is reached on every path, including errors.
            remoteData.finished();
            return remoteData;
        }
    }

    /// <summary>
    /// Holds the Graph logic. The token and report text are kept in fields, so calls on one
    /// instance share them.
    /// </summary>
    internal class SharePoint365SitesOverviewFuncs {
        /// <summary>
        /// Report text built during one quota run and finally copied into result.Message;
        /// generateAuthToken also appends to it.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        private readonly String API_URL = "https://graph.microsoft.com/v1.0";
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SharePoint365SitesOverviewAgent));
        /// <summary>
        /// Reused across calls; AZTokenRefresher.aquireNewToken decides whether it must be replaced
        /// before use.
        /// </summary>
        private AuthenticationResult authToken;

        public Result getSharePointSiteQuotaResult(string tenantID, string appID, string clientSecret,
                                                   string selectedSitesRAW, string siteMode,
                                                   string maxUsedQuotaRAW, string maxUsedTotalRAW,
                                                   string maxTimeSinceLastActivityRAW, Result result) {
            // Reset for each run, because the helper lives as long as the agent and would
            // otherwise keep adding to the text of earlier runs.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("SharePoint Sites Overview");
            oldMessage.AppendLine("---------------------------------------------");

            // An empty list turns filtering off in getAllSites, whatever siteMode says.
            List<String> selectedSites = QuaneVex.Agents.Helpers.OCC.OCCRemoteListParser.parseRemoteList(selectedSitesRAW);
            int succCnt = 0;
            double totalSpace = 0.0;
            List<ResultValue> siteData = new List<ResultValue>();
            List<ResultValue> badSiteData = new List<ResultValue>();

            // Percentages of remaining quota per site; these are only filled when ten or fewer
            // sites are found.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);

            generateAuthToken(tenantID, appID, clientSecret, result);

            // Site checks run only if the state is still Ok after sign-in; a login failure skips
            // straight to setting the message.
            if (result.State == ResultState.Ok) {
                List<SiteData> sites = getAllSites(true, selectedSites, siteMode);
                // At most 20 good sites get full details and a list entry; bad sites are capped by
                // the comparison further down.
                int maxCnt = 20;
                int maxBadCnt = 20;
                GenericUnit maxUsedQuota = new GenericUnit(maxUsedQuotaRAW);
                GenericUnit maxUsedTotal = new GenericUnit(maxUsedTotalRAW);
                GenericTime maxTimeSinceLastActivity = new GenericTime(maxTimeSinceLastActivityRAW);

                try {
                    // An empty list can mean that no site matched the filter or that listing
                    // failed, since getAllSites logs errors and returns what it has.
                    if (sites.Count == 0) {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR: No sites found ( based on your selection )");
                        result.addValue("noSites", new ResultValue(ResultState.Critical));
                    } else {
                        // Sites arrive sorted by used quota, largest first, so the caps keep the
                        // biggest sites.
                        foreach (SiteData site in sites) {

                            ResultValue value = new ResultValue();
                            oldMessage.AppendLine("--SiteName: " + site.SiteName);
                            value.addValue("siteName", site.SiteName);

                            try {

                                bool good = true;

                                // A null status means addDriveInfo failed or returned no state.
                                // The site goes to badSiteData with only its name and skips the
                                // totals and the success count.
                                if (site.Status == null) {
                                    result.State = ResultState.Critical;
                                    oldMessage.AppendLine("----Error: Quota status is null");
                                    badSiteData.Add(value);
                                    continue;
                                } else if (site.Status.ToLower() != "normal") {
                                    result.State = ResultState.Critical;
                                    value.addValue("quotaState", ResultState.Critical);
                                    oldMessage.AppendLine("----Error: Quota status is " + site.Status + " ( " + site.UsedQuota + " / " + site.TotalQuota + " )");
                                    good = false;
                                } else {
                                    value.addValue("quotaState", ResultState.Ok);
                                    oldMessage.AppendLine("----OK: Quota status is " + site.Status + " ( " + site.UsedQuota + " / " + site.TotalQuota + " )");
                                }

                                // Used quota is in whole GB (see addDriveInfo). With a limit worth
                                // 50 GB, a site with total 100 and remaining 40 has 60 used, and
                                // 60 > 50 is Critical.
                                if (maxUsedQuota.getAsByte() != -1) {
                                    if (site.UsedQuota > maxUsedQuota.getAsGByte()) {
                                        result.State = ResultState.Critical;
                                        value.addValue("quotaLimitState", ResultState.Critical);
                                        oldMessage.AppendLine("----Error: Quota limit reached: " + site.UsedQuota + " / " + maxUsedQuota);
                                        good = false;
                                    } else {
                                        value.addValue("quotaLimitState", ResultState.Ok);
                                        oldMessage.AppendLine("----OK: Quota limit at: " + site.UsedQuota + " / " + maxUsedQuota);
                                    }
                                } else {
                                    value.addValue("quotaLimitState", ResultState.Info);
                                    oldMessage.AppendLine("----INFO: Quota limit at: " + site.UsedQuota + " / " + maxUsedQuota);
                                }

                                if (maxTimeSinceLastActivity.getAsMinutes() != -1) {
                                    // Example: with a limit of 1440 minutes and a last
                                    // modification two days ago, about 2880 > 1440 gives Critical.
                                    // If addSiteInfo failed, LastActivity keeps DateTime.MinValue,
                                    // which makes the elapsed time huge.
                                    if ((DateTime.Now - site.LastActivity).TotalMinutes > maxTimeSinceLastActivity.getAsMinutes()) {
                                        result.State = ResultState.Critical;
                                        value.addValue("activityState", ResultState.Critical);
                                        oldMessage.AppendLine("----Error: Last activity at " + site.LastActivity);
                                        good = false;
                                    } else {
                                        value.addValue("activityState", ResultState.Ok);
                                        oldMessage.AppendLine("----OK: Last activity at " + site.LastActivity);
                                    }
                                } else {
                                    value.addValue("activityState", ResultState.Info);
                                    oldMessage.AppendLine("----INFO: Last activity at " + site.LastActivity);
                                }

                                // Added for every site that gets this far, including sites later
                                // left out by the caps, so the total covers every site that has a
                                // status.
                                totalSpace += site.UsedQuota;

                                // Good sites are counted even past the cap. Beyond 20 they are
                                // left out of siteData but still raise succCnt. Bad sites are
                                // skipped once siteData.Count minus succCnt exceeds maxBadCnt.
                                if (good) {
                                    succCnt++;
                                    if (succCnt > maxCnt) {
                                        continue;
                                    }
                                } else if (siteData.Count - succCnt > maxBadCnt) {
                                    continue;
                                }

                                oldMessage.AppendLine("-----URL: " + site.URL);
                                value.addValue("url", site.URL);
                                value.addValue("totalQuota", site.TotalQuota);
                                value.addValue("remainingQuota", site.RemainingQuota);
                                value.addValue("usedQuota", site.UsedQuota);
                                value.addValue("quotaStateStr", site.Status);
                                oldMessage.AppendLine("--lastActivity: " + site.LastActivity);
                                value.addValue("lastActivity", site.LastActivity);

                                // RemainingQuotaPerc is the remaining share; 40 of 100 GB gives
                                // 40.0.
                                if (sites.Count <= 10) {
                                    result.MeasurementValues.setValue(site.SiteName + " quota % rem", site.RemainingQuotaPerc);
                                }
                                siteData.Add(value);

                            } catch (Exception ex) {
                                // An error while building one site's entry only marks that site
                                // bad; the loop goes on with the next site.
                                oldMessage.AppendLine("----Error: Unexpected Error while trying to parse " + site.SiteName + " to a result value.");
                                log4.Error("Unexpected Error while trying to parse " + site.SiteName + " to a result value.", ex);
                                result.State = ResultState.Critical;
                                badSiteData.Add(value);
                            }
                        }
                    }

                    if (siteData.Count > 0) {
                        bool successCnt = true;

                        // successCnt turns false when a total limit is set and the summed used GB
                        // reaches or passes it.
                        if (maxUsedTotal.getAsGByte() != -1 && totalSpace >= maxUsedTotal.getAsGByte()) {
                            successCnt = false;
                        }

                        ResultValue siteDataOOValue = null;
                        // Ok needs every found site to have passed all its checks. Sites with a
                        // null status never raise succCnt, so any such site also makes this
                        // Critical.
                        if (succCnt == sites.Count && successCnt) {
                            siteDataOOValue = new ResultValue(ResultState.Ok);
                        } else {
                            siteDataOOValue = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                        }

                        if (maxUsedTotal.getAsGByte() != -1) {
                            if (totalSpace < maxUsedTotal.getAsGByte()) {
                                siteDataOOValue.addValue("totalSpaceState", ResultState.Ok);
                            } else {
                                siteDataOOValue.addValue("totalSpaceState", ResultState.Critical);
                                result.State = ResultState.Critical;
                            }
                        } else {
                            siteDataOOValue.addValue("totalSpaceState", ResultState.Info);
                        }

                        siteDataOOValue.addValue("succCnt", succCnt);
                        siteDataOOValue.addValue("totalSpace", totalSpace);
                        siteDataOOValue.addValue("totalCnt", sites.Count);
                        // Each kept site entry is added under the same key "items".
                        siteData.ForEach(item => siteDataOOValue.addValue("items", item));
                        result.addValue("siteData", siteDataOOValue);
                    }

                    // Holds sites with a null status or a processing error; if there are any, the
                    // overall state is always forced to Critical.
                    if (badSiteData.Count > 0) {
                        ResultValue badSiteDataOOValue = null;

                        badSiteDataOOValue = new ResultValue(ResultState.Critical);
                        result.State = ResultState.Critical;

                        badSiteDataOOValue.addValue("totalCnt", badSiteData.Count);
                        badSiteData.ForEach(item => badSiteDataOOValue.addValue("items", item));
                        result.addValue("badSiteData", badSiteDataOOValue);
                    }
                } catch (Exception ex) {
                    result.State = ResultState.Critical;
                    log4.Error("SharePoint overview exec failure", ex);
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--An unknown error occured during the execution of our SharePoint Overview check");
                }
            }

            // Set on every path, so login errors written by generateAuthToken reach the message as
            // well.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Maps sign-in problems to tenantErr, appIDErr or credErr by matching text in the
        /// exception message. A null token with no exception gives credErr.
        /// </summary>
        private void generateAuthToken(string tenantID, string appID, string clientSecret, Result result) {
            try {
                if (AZTokenRefresher.aquireNewToken(authToken)) {
                    authToken = AZTokenRefresher.refreshToken("https://graph.microsoft.com/.default", tenantID, appID, clientSecret);
                }
                if (authToken == null) {
                    result.State = ResultState.Critical;
                    result.addValue("credErr", new ResultValue(ResultState.Critical));
                    log4.Debug("Login error occured");
                    oldMessage.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                }
            } catch (Exception ex) {
                // If there is an inner exception, its message is used for matching instead of the
                // outer one.
                string message = ex.Message;
                if (ex.InnerException != null) {
                    try {
                        message = ex.InnerException.Message;
                    } catch (Exception) {
                    }
                }

                if (message.Contains("Check to make sure you have the correct tenant ID")) {
                    oldMessage.AppendLine("--ERROR: Login was not possible! The tenant ID seems to be incorrect!");
                    result.State = ResultState.Critical;
                    result.addValue("tenantErr", new ResultValue(ResultState.Critical));
                } else if (message.Contains("was not found in the directory") && message.Contains("Application with identifier")) {
                    oldMessage.AppendLine("--ERROR: Login was not possible! The application ID seems to be incorrect!");
                    result.State = ResultState.Critical;
                    result.addValue("appIDErr", new ResultValue(ResultState.Critical));
                } else {
                    oldMessage.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                    result.State = ResultState.Critical;
                    result.addValue("credErr", new ResultValue(ResultState.Critical));
                }
            }
        }

        /// <summary>
        /// Backs the selection list: one flat listing without detail calls, where repeated names
        /// appear only once. If no token can be obtained, the dictionary is empty.
        /// </summary>
        public Dictionary<string, string> getAllSites(string tenantID, string appID, string clientSecret) {
            Dictionary<string, string> sites = new Dictionary<string, string>();
            if (AZTokenRefresher.aquireNewToken(authToken)) {
                authToken = AZTokenRefresher.refreshToken("https://graph.microsoft.com/.default", tenantID, appID, clientSecret);
            }
            if (authToken != null) {
                List<SiteData> sitesData = getAllSites(false, new List<string>(), "positive");
                foreach (SiteData siteData in sitesData) {
                    if (!sites.ContainsKey(siteData.SiteName)) {
                        sites.Add(siteData.SiteName, siteData.SiteName);
                    }
                }
            }
            return sites;
        }

        private List<SiteData> getAllSites(bool detailedInfos, List<string> selectedSites, string siteMode) {
            List<SiteData> siteData = new List<SiteData>();
            try {
                string nextUrl = API_URL + "/sites/getAllSites";
                while (nextUrl != null) {
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(nextUrl);
                wr.Method = "GET";
                wr.PreAuthenticate = true;
                wr.Headers.Add("Authorization", "Bearer " + authToken.AccessToken);
                wr.Accept = "application/json";

                using (HttpWebResponse resp = (HttpWebResponse)wr.GetResponse()) {
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
                        JObject info = JObject.Parse(sr.ReadToEnd());
                        // Null on the last page, which ends the while loop.
                        nextUrl = (string)info["@odata.nextLink"];
                        foreach (JToken jtok in (JArray)info["value"]) {
                            SiteData sa = new SiteData();
                            sa.SiteName = (string)jtok["name"];

                            if (selectedSites.Count > 0) {
                                // List.Contains gives an exact, case-sensitive name match.
                                if (siteMode == "positive") {
                                    if (!selectedSites.Contains(sa.SiteName)) {
                                        continue;
                                    }
                                } else {
                                    if (selectedSites.Contains(sa.SiteName)) {
                                        continue;
                                    }
                                }
                            }

                            sa.URL = (string)jtok["webUrl"];
                            sa.Guid = (string)jtok["id"];

                            Uri uri = new Uri(sa.URL);
                            string URL = ".." + string.Join("", uri.Segments);
                            sa.URL = URL;

                            // Root-level sites (one segment) and sites under /sites/ pass; other
                            // paths are dropped, as are unnamed sites and paths ending in
                            // /appcatalog.
                            if (uri.Segments.Length < 2 || uri.Segments[1] == "sites/") {
                                if (!string.IsNullOrEmpty(sa.SiteName) && !sa.URL.EndsWith("/appcatalog")) {
                                    if (detailedInfos) {
                                        addSiteInfo(sa);
                                        addDriveInfo(sa);
                                    }
                                    siteData.Add(sa);
                                }
                            }
                        }
                    }
                }

                }
            } catch (Exception ex) {
                log4.Debug("Error while generating site list", ex);
            }
            // Sorted by used quota, largest first. Without detailed info every UsedQuota is 0, so
            // the order is then not meaningful.
            siteData.Sort(delegate (SiteData siteA, SiteData siteB) { return siteB.UsedQuota.CompareTo(siteA.UsedQuota); });
            return siteData;
        }

        /// <summary>
        /// Fills LastActivity and Created from the site resource. On failure this is only logged
        /// and both keep their default values.
        /// </summary>
        private void addSiteInfo(SiteData site) {
            JObject siteInfo = null;
            try {
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(API_URL + "/sites/" + site.Guid);
                wr.Method = "GET";
                wr.PreAuthenticate = true;
                wr.Headers.Add("Authorization", "Bearer " + authToken.AccessToken);
                wr.Accept = "application/json";

                using (HttpWebResponse resp = (HttpWebResponse)wr.GetResponse()) {
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
                        siteInfo = JObject.Parse(sr.ReadToEnd());
                        site.LastActivity = (DateTime)siteInfo["lastModifiedDateTime"];
                        site.Created = (DateTime)siteInfo["createdDateTime"];
                    }
                }
            } catch (Exception ex) {
                log4.Debug("Error acquiring site details", ex);
            }
        }

        /// <summary>
        /// Reads the drive quota. Byte counts are divided by 1024^3 and rounded to whole GB, e.g.
        /// 53687091200 bytes becomes 50. If a request or parse error occurs before Status is read,
        /// Status stays null, which the caller treats as a bad site.
        /// </summary>
        private void addDriveInfo(SiteData site) {
            JObject siteInfo = null;
            try {
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(API_URL + "/sites/" + site.Guid + "/drive");
                wr.Method = "GET";
                wr.PreAuthenticate = true;
                wr.Headers.Add("Authorization", "Bearer " + authToken.AccessToken);
                wr.Accept = "application/json";
                using (HttpWebResponse resp = (HttpWebResponse)wr.GetResponse()) {
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
                        siteInfo = JObject.Parse(sr.ReadToEnd());
                        site.RemainingQuota = (double)siteInfo["quota"]["remaining"];
                        site.TotalQuota = (double)siteInfo["quota"]["total"];
                        site.RemainingQuota = Math.Round(site.RemainingQuota / (1024 * 1024 * 1024));
                        site.TotalQuota = Math.Round(site.TotalQuota / (1024 * 1024 * 1024));
                        site.Status = (string)siteInfo["quota"]["state"];
                    }
                }
            } catch (Exception ex) {
                log4.Debug("Error acquiring drive/quota info", ex);
            }
        }
    }

    /// <summary>
    /// Per-site values gathered by getAllSites; the quota fields hold whole GB once addDriveInfo
    /// has run.
    /// </summary>
    public class SiteData {
        public string SiteName { get; set; }
        public string URL { get; set; }
        public string Guid { get; set; }
        public double TotalQuota { get; set; }
        public double RemainingQuota { get; set; }
        /// <summary>
        /// Derived from the rounded GB values, so it is whole GB as well: total 100 minus remaining
        /// 40 gives 60.
        /// </summary>
        public double UsedQuota {
            get {
                return this.TotalQuota - this.RemainingQuota;
            }
        }
        /// <summary>
        /// Rounded to one decimal. With TotalQuota 0 the double division yields NaN or infinity
        /// rather than throwing.
        /// </summary>
        public double RemainingQuotaPerc {
            get {
                return Math.Round((this.RemainingQuota / this.TotalQuota) * 100.0, 1);
            }
        }
        public string Status { get; set; }
        public DateTime LastActivity { get; set; }
        public DateTime Created { get; set; }
    }
}
