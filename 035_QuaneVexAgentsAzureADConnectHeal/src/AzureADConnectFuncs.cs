/*
 * Runs the Azure AD Connect check. It gets a Microsoft Graph token for the given tenant, app and
 * secret, reads the locally installed Azure AD Connect version, fetches the organisation record
 * from Graph and compares its directory and password sync times with a day limit.
 * getAzureADConnectInfo drives the whole flow and writes both a readable message and keyed result
 * values, while getOrganisationInfo makes the HTTP call. The two share the authToken field, which
 * must be set before the fetch. They also share the accessDenied flag, which the fetch raises on a
 * 401 or 403 reply and the caller clears before each fetch.
 */
using System.Collections.Generic;
using System;
using System.Text;
using QuaneVex.DataTypes.Agents;
using Microsoft.Identity.Client;
using QuaneVex.Agents.Helpers.RestAPI.AzureAD;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using log4net;
using QuaneVex.Agents.Helpers.Software;
using QuaneVex.Agents.Helpers.Windows;

namespace QuaneVex.Agents.AzureADConnectHealthAgent
{
    /// <summary>
    /// The agent holds one instance for its lifetime, so the token and the flag below persist from
    /// one check run to the next.
    /// </summary>
    public class AzureADConnectFuncs
    {
        /// <summary>
        /// The logger is named after the agent type, so entries from this class show up under the
        /// agent's logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AzureADConnectHealthAgent));

        /// <summary>
        /// Kept across calls and handed to the token helper, which decides whether a fresh token
        /// must be requested; it is null when login failed.
        /// </summary>
        AuthenticationResult authToken;
        /// <summary>
        /// Set only by getOrganisationInfo on a 401 or 403 reply and cleared before each fetch, so
        /// a denial from an earlier run does not carry over.
        /// </summary>
        bool accessDenied = false;

        /// <summary>
        /// Fills the passed result with a state, a message and keyed values, then returns that same
        /// object. A failing step sets Error and the steps after it are skipped. The day limit is
        /// compared with a strict greater-than against day counts rounded to one decimal.
        /// </summary>
        public Result getAzureADConnectInfo(String tenantID, string appID, string clientSecret, double maxDaysWithoutSync, Boolean ignorePassSync, Result result)
        {
            StringBuilder messageBuilder = new StringBuilder();
            messageBuilder.AppendLine("Azure AD Connect Overview");
            messageBuilder.AppendLine("-----------------------------------------------------");

            // Created before login, so the setValue calls further down have an object to write to.
            result.MeasurementValues = new MeasurementValues(maxDaysWithoutSync, DataTypes.Enums.MeasurementUnit.Days);

            try
            {
                // A token is requested only when the helper reports one is needed; a null reply
                // gets one retry after a 10 second pause.
                if (AZTokenRefresher.aquireNewToken(authToken))
                {
                    authToken = AZTokenRefresher.refreshToken("https://graph.microsoft.com/.default", tenantID, appID, clientSecret);
                    if (authToken == null)
                    {
                        System.Threading.Thread.Sleep(10000);
                        authToken = AZTokenRefresher.refreshToken("https://graph.microsoft.com/.default", tenantID, appID, clientSecret);
                    }
                }
                // Null after the retry, or never obtained: report a credentials error, and the
                // State check below then skips the Graph query.
                if (authToken == null)
                {
                    messageBuilder.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                    result.State = ResultState.Error;
                    result.addValue("credErr", new ResultValue(ResultState.Error));
                }
            }
            catch (Exception e)
            {
                log4.Debug("Azure AD Connect login error", e);
                // The classification below matches on message text, using the inner exception's
                // message when there is one and the outer message otherwise.
                string firstLvL = e.Message;
                if (e.InnerException != null)
                {
                    try
                    {
                        firstLvL = e.InnerException.Message;
                    }
                    catch (Exception ex) { }
                }
                // Only these two message patterns are told apart; every other login failure is
                // reported as a generic credentials error.
                if (firstLvL.Contains("Check to make sure you have the correct tenant ID"))
                {
                    messageBuilder.AppendLine("--ERROR: Login was not possible! The tenant ID seems to be incorrect!");
                    result.State = ResultState.Error;
                    result.addValue("tenantErr", new ResultValue(ResultState.Error));
                }
                else if (firstLvL.Contains("was not found in the directory") && firstLvL.Contains("Application with identifier"))
                {
                    messageBuilder.AppendLine("--ERROR: Login was not possible! The application ID seems to be incorrect!");
                    result.State = ResultState.Error;
                    result.addValue("appIDErr", new ResultValue(ResultState.Error));
                }
                else
                {
                    messageBuilder.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                    result.State = ResultState.Error;
                    result.addValue("credErr", new ResultValue(ResultState.Error));
                }
            }
            // Continues only if login left the state at Ok; after any login error the code goes
            // straight to writing the message.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    AzureOrganisation aOrga;
                    // The version lookup has its own catch, so a failure reading installed
                    // programs leaves out the version but does not stop the sync check.
                    try
                    {
                        Dictionary<string, ProductInfo> programs = InstalledPrograms.GetInstalledPrograms(true);
                        if (programs.ContainsKey("Microsoft Azure AD Connect"))
                        {
                            ResultValue avValue = new ResultValue();
                            avValue.addValue("vers", programs["Microsoft Azure AD Connect"].VersionInfo);
                            result.addValue("versionInfo", avValue);
                            messageBuilder.AppendLine("---Version: " + programs["Microsoft Azure AD Connect"].VersionInfo);
                        }
                    }
                    catch (Exception e) { }
                    // Cleared before the fetch because the field outlives a single call.
                    accessDenied = false;
                    // Other HTTP error statuses return a default organisation, which is then
                    // reported as sync disabled and never synced. Exceptions the fetch does not
                    // handle reach the outer catch and become unknownErr.
                    aOrga = getOrganisationInfo();
                    if (accessDenied)
                    {
                        result.State = ResultState.Error;
                        messageBuilder.AppendLine("--ERROR: Access denied to the Graph api! Please make sure that the given application has the required rights assigned!");
                        result.addValue("rightsErr", new ResultValue(ResultState.Error));
                    }
                    else
                    {

                        // Collects the per-item values stored under orgInfo; each item adds its
                        // own state key next to its data.
                        ResultValue ov = new ResultValue();

                        // Set by any failing item, so summaryState reflects every item and not
                        // only the last one checked.
                        Boolean errorAppeared = false;
                        if (aOrga.SyncEnabled == false)
                        {
                            errorAppeared = true;
                            result.State = ResultState.Error;
                            messageBuilder.AppendLine("---ERROR: Directory sync is disabled!");
                            ov.addValue("syncEnabled", 0);
                            ov.addValue("syncState", ResultState.Error);
                        }
                        else
                        {
                            messageBuilder.AppendLine("---OK: Directory sync is enabled!");
                            ov.addValue("syncEnabled", 1);
                            ov.addValue("syncState", ResultState.Ok);
                        }
                        // MinValue is the AzureOrganisation default and means Graph gave no date;
                        // this case is reported as never synced, and no day count is recorded.
                        if (aOrga.LastDirSync == DateTime.MinValue)
                        {
                            result.State = ResultState.Error;
                            errorAppeared = true;
                            messageBuilder.AppendLine("---ERROR: Last directory sync was done : Never ");
                            ov.addValue("syncNoDate", 1);
                            ov.addValue("syncDateState", ResultState.Error);
                        }
                        else
                        {


                            // Rounded to one decimal before the comparison. With the default limit
                            // of 8, a gap of 8.04 days rounds to 8.0 and passes, while 8.06 rounds
                            // to 8.1 and fails.
                            double daysSinceDirSync = Math.Round((DateTime.Now - aOrga.LastDirSync).TotalDays, 1);
                            result.MeasurementValues.setValue("Last dir sync in days", daysSinceDirSync);
                            if (daysSinceDirSync > maxDaysWithoutSync)
                            {
                                result.State = ResultState.Error;
                                errorAppeared = true;
                                messageBuilder.AppendLine("---ERROR: Last directory sync was done :  " + aOrga.LastDirSync.ToString() + " ( " + daysSinceDirSync.ToString() + " days ago ) ");
                                ov.addValue("syncDateState", ResultState.Error);
                            }
                            else
                            {
                                messageBuilder.AppendLine("---OK: Last directory sync was done :  " + aOrga.LastDirSync.ToString() + " ( " + daysSinceDirSync.ToString() + " days ago ) ");
                                ov.addValue("syncDateState", ResultState.Ok);
                            }
                            ov.addValue("syncDate", aOrga.LastDirSync);
                            ov.addValue("syncDaysAgo", daysSinceDirSync);
                        }
                        // Password sync is judged against the same day limit as directory sync.
                        if (!ignorePassSync)
                        {
                            if (aOrga.LastPWSync == DateTime.MinValue)
                            {
                                result.State = ResultState.Error;
                                errorAppeared = true;
                                messageBuilder.AppendLine("---ERROR: Last password sync was done : Never ");
                                ov.addValue("syncPWNoDate", 1);
                                ov.addValue("syncPWDateState", ResultState.Error);
                            }
                            else
                            {

                                double daysSincePWSync = Math.Round((DateTime.Now - aOrga.LastPWSync).TotalDays, 1);
                                result.MeasurementValues.setValue("Last PW sync in days", daysSincePWSync);
                                if (daysSincePWSync > maxDaysWithoutSync)
                                {
                                    result.State = ResultState.Error;
                                    errorAppeared = true;
                                    messageBuilder.AppendLine("---ERROR: Last password sync was done :  " + aOrga.LastPWSync.ToString() + " ( " + daysSincePWSync.ToString() + " days ago ) ");
                                    ov.addValue("syncPWDateState", ResultState.Error);
                                }
                                else
                                {
                                    messageBuilder.AppendLine("---OK: Last password sync was done :  " + aOrga.LastPWSync.ToString() + " ( " + daysSincePWSync.ToString() + " days ago ) ");
                                    ov.addValue("syncPWDateState", ResultState.Ok);
                                }
                                ov.addValue("syncPWDate", aOrga.LastPWSync);
                                ov.addValue("syncPWDaysAgo", daysSincePWSync);
                            }
                        }
                        else
                        {
                            // When password sync is ignored, its dates are still recorded but the
                            // state is Ignored and errorAppeared is never set, so it cannot fail
                            // the check.
                            if (aOrga.LastPWSync == DateTime.MinValue)
                            {
                                ov.addValue("syncPWNoDate", 1);
                            }
                            else
                            {
                                double daysSincePWSync = Math.Round((DateTime.Now - aOrga.LastPWSync).TotalDays, 1);
                                ov.addValue("syncPWDate", aOrga.LastPWSync);
                                ov.addValue("syncPWDaysAgo", daysSincePWSync);
                            }
                            ov.addValue("syncPWDateState", ResultState.Ignored);
                        }
                        // summaryState only covers the sync items above; login and access-denied
                        // errors never reach this point.
                        if (errorAppeared)
                        {
                            ov.addValue("summaryState", ResultState.Error);
                            result.State = ResultState.Error;
                        }
                        else
                        {
                            ov.addValue("summaryState", ResultState.Ok);
                        }

                        result.addValue("orgInfo", ov);
                    }
                }
                catch (Exception e)
                {
                    // Any other failure while reading or evaluating the organisation, such as a
                    // response without a value array or displayName, ends the check with
                    // unknownErr and a logged stack trace.
                    result.State = ResultState.Error;
                    log4.Error("Azure AD Connect failure", e);
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    messageBuilder.AppendLine("--An unknown error occured during the execution of our Azure AD Connect check");
                }
            }
            result.Message = messageBuilder.ToString();

            return result;
        }

        /// <summary>
        /// Queries the beta organization endpoint with the current bearer token and maps the first
        /// entry of its value array. authToken must be non-null, which the caller ensures by
        /// calling this only after a successful login.
        /// </summary>
        private AzureOrganisation getOrganisationInfo()
        {
            // Starting from defaults means a field that is absent or null in the JSON keeps its
            // default: sync disabled and dates at MinValue.
            AzureOrganisation aOrga = new AzureOrganisation();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@"https://graph.microsoft.com/beta/organization");
                request.Method = "GET";
                request.PreAuthenticate = true;
                request.Headers.Add("Authorization", "Bearer " + authToken.AccessToken);
                request.Accept = "application/json";

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        string jsonResponse = sr.ReadToEnd();
                        JObject jsonObj = JObject.Parse(jsonResponse);
                        // Only the first organisation is read; an empty array makes First null,
                        // and the displayName lookup then throws to the caller.
                        JObject valueObj = (JObject)jsonObj["value"].First;

                        aOrga.Name = ((JValue)valueObj["displayName"]).Value.ToString();
                        // Each property is copied only when it is present and non-null, so a JSON
                        // null leaves the default in place.
                        if (valueObj.ContainsKey("onPremisesSyncEnabled"))
                        {
                            if (((JValue)valueObj["onPremisesSyncEnabled"]).Value != null)
                            {
                                aOrga.SyncEnabled = (bool)((JValue)valueObj["onPremisesSyncEnabled"]).Value;
                            }
                        }
                        if (valueObj.ContainsKey("onPremisesLastSyncDateTime"))
                        {
                            if (((JValue)valueObj["onPremisesLastSyncDateTime"]).Value != null)
                            {
                                aOrga.LastDirSync = DateTime.Parse(((JValue)valueObj["onPremisesLastSyncDateTime"]).Value.ToString());
                            }
                        }
                        if (valueObj.ContainsKey("onPremisesLastPasswordSyncDateTime"))
                        {
                            if (((JValue)valueObj["onPremisesLastPasswordSyncDateTime"]).Value != null)
                            {
                                aOrga.LastPWSync = DateTime.Parse(((JValue)valueObj["onPremisesLastPasswordSyncDateTime"]).Value.ToString());
                            }
                        }
                    }
                }
            }
            catch (WebException webEx) when (webEx.Response is HttpWebResponse response)
            {
                log4.Debug("Azure AD connect webEx", webEx);
                // Only 401 and 403 are flagged; other statuses are just logged at Debug level and
                // the default organisation is returned.
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    accessDenied = true;
                }
            }
            return aOrga;
        }

    }

}
