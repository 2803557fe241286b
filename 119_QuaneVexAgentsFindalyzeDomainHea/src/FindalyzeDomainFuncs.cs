/*
 * Runs a health check against a remote web API for one customer and turns the answers into a
 * Result, with structured values and a plain-text report in Result.Message. getFindalyeDomainFuncs
 * logs in with an API token, works out which customer ID to query, and then fetches domain,
 * technology, issue and event data through the private wrapper methods before logging off. Every
 * request shares one CookieContainer, so the session cookie set by doLogin carries all later
 * calls. doLogin must therefore run first. generatePayloadSignupUrl reuses the same login to build
 * a sign-up link from the session cookie.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace QuaneVex.Agents.FindalyzeDomainHealthAgent
{
    /// <summary>
    /// Holds one cookie container per instance, so all requests made through the same instance
    /// share one session.
    /// </summary>
    public class FindalyzeDomainFuncs
    {
        /// <summary>
        /// Receives the session cookie from the login response. Every later request attaches this
        /// container, which is how they are authenticated.
        /// </summary>
        private CookieContainer cookie = new CookieContainer();
        /// <summary>
        /// Log entries from this class appear under the FindalyzeDomainHealthAgent logger name, not
        /// under this class's name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FindalyzeDomainHealthAgent));

        /// <summary>
        /// Fills the passed-in result and returns that same object. Login failures and API errors
        /// are not thrown to the caller. They set result.State to CRITICAL, add an error key and
        /// add a line to the report. The overview section runs only if result.State is still OK
        /// after login, so a failed login skips every data request and the logoff.
        /// </summary>
        public Result getFindalyeDomainFuncs(string appToken, string reportLevel, int maxOpenIssues, Result result)
        {
            StringBuilder output = new StringBuilder();

            // Replaces any existing measurement values. The three severity totals are set here
            // later, but only if the overview section is reached.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.QUANTITY);

            #region Test Login...
            output.AppendLine("Findalyze Domain Overview");
            output.AppendLine("-----------------------------------");
            string customerID = string.Empty;
            string userID = string.Empty;
            try
            {
                // Must run before any other API call, because it fills the shared cookie container
                // with the session.
                AuthResult res = doLogin(appToken);
                if (res.IsError)
                {
                    // The exact text "Authentication failed" is what doLogin sets when the server
                    // answers with an HTTP error status. Any other message, such as a network
                    // failure or a login reply without session fields, is reported as apiErr.
                    if (res.ErrMsg == "Authentication failed")
                    {
                        result.State = ResultState.CRITICAL;
                        result.addValue("credErr", new ResultValue(ResultState.CRITICAL));
                        output.AppendLine("---ERROR: The given API token is invalid or does not exist!");
                    }
                    else
                    {
                        result.State = ResultState.CRITICAL;
                        result.addValue("apiErr", new ResultValue(ResultState.CRITICAL));
                        output.AppendLine("---ERROR: An unknown error has occured while logging into the API!");
                    }
                }
                else
                {
                    // Both IDs stay empty when login fails. The overview block is then skipped, so
                    // nothing uses the empty values.
                    customerID = res.CustomerID;
                    userID = res.UserID;
                }
            }
            catch (Exception e)
            {
                // Any exception in the login block is logged at Debug level and reported as
                // unknownInitErr, which also blocks the overview section.
                log4.Debug("Findalyte Domain Health - inititialisation failed", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
                result.State = ResultState.CRITICAL;
                output.AppendLine("--Error: An unknown error has occured during the initialisation of our Findalyze Domain Health check!");
            }
            #endregion

            #region Overview Stats
            // This state check is the only gate for the API calls. Any CRITICAL set above skips
            // everything down to the final message assignment.
            if (result.State == ResultState.OK)
            {
                //Try to find out whether the given API key is an internal key (which doesn`t return any overview data due to its limited sub customers)
                //If so evaluate its ID to access the sub customer ID and access the correct Overview.
                try
                {
                    // Returns an empty string when the token has no sub-customer or when detection
                    // fails for any reason. In that case the logged-in customer's own ID is
                    // queried instead.
                    string subCustomerID = detectSubCustomerID(appToken, customerID, userID);
                    if (string.IsNullOrEmpty(subCustomerID))
                    {
                        subCustomerID = customerID;
                    }

                    // The same ID feeds all four data calls. Any exception from them jumps to the
                    // catch below, so later report sections and result values are left out.
                    DomainOverviewData data = getDomainOverview(subCustomerID);

                    ResultValue dValue = new ResultValue();
                    dValue.addValue("critical", data.Critical);
                    dValue.addValue("attention", data.Warnings);
                    dValue.addValue("information", data.Informational);
                    // LastRun is checked against DateTime.MinValue, so lastRun is added only when
                    // a value other than MinValue was set.
                    if (data.LastRun != DateTime.MinValue)
                    {
                        dValue.addValue("lastRun", data.LastRun.ToString());
                    }

                    // The thresholds are strict "greater than" tests. For example, with
                    // maxOpenIssues 5, 3 critical issues and 4 warnings, "critical" passes because
                    // 3 is not more than 5. "warning" fails because 3 + 4 = 7 > 5, which sets
                    // result.State to CRITICAL.
                    switch (reportLevel)
                    {
                        case "critical":
                            if (data.Critical > maxOpenIssues)
                            {
                                dValue.addValue("critState", ResultState.CRITICAL);
                                output.AppendLine("---ERROR: " + data.Critical + " critical issues found!");
                                result.State = ResultState.CRITICAL;
                            }
                            else
                            {
                                output.AppendLine("---OK: " + data.Critical + " critical issues found!");
                                dValue.addValue("critState", ResultState.OK);
                            }
                            // At the "critical" level the warning count is never tested and is
                            // always reported as OK, however large it is.
                            output.AppendLine("---OK: " + data.Warnings + " attenion needed issues found!");
                            dValue.addValue("warnState", ResultState.OK);
                            break;
                        case "warning":
                            if (data.Critical + data.Warnings > maxOpenIssues)
                            {
                                dValue.addValue("warnState", ResultState.CRITICAL);
                                dValue.addValue("critState", ResultState.CRITICAL);
                                output.AppendLine("---ERROR: " + data.Critical + " critical issues found!");
                                output.AppendLine("---ERROR: " + data.Warnings + " attenion needed issues found!");
                                result.State = ResultState.CRITICAL;
                            }
                            else
                            {
                                dValue.addValue("warnState", ResultState.OK);
                                dValue.addValue("critState", ResultState.OK);
                                output.AppendLine("---OK: " + data.Critical + " critical issues found!");
                                output.AppendLine("---OK: " + data.Warnings + " attenion needed issues found!");
                            }
                            break;
                        // For any other reportLevel, no critState or warnState is added, no
                        // threshold lines are written and the state stays unchanged.
                        default:
                            break;
                    }

                    dValue.addValue("maxIssues", maxOpenIssues);

                    output.AppendLine("---INFO: " + data.Informational + " informational issues found!");


                    // These totals are summed over the in-scope domains only, as returned by
                    // getDomainOverview.
                    result.MeasurementValues.setValue("Total critical", data.Critical);
                    result.MeasurementValues.setValue("Total attention_needed", data.Warnings);
                    result.MeasurementValues.setValue("Total information", data.Informational);



                    // List.Sort reorders the list held by data in place. The order comes from
                    // IssueComparer, and the first ten entries after sorting are reported.
                    List<DomainData> currentDomainsSorted = data.CloselyLinkedDomains;
                    currentDomainsSorted.Sort(new IssueComparer());
                    int counterDomainsSorted = 0;

                    output.AppendLine();
                    output.AppendLine("Top 10 close domains");
                    output.AppendLine("---------------------------------");
                    foreach (DomainData curDomain in currentDomainsSorted)
                    {
                        // The check runs before the increment, so entries 1 to 10 are added and
                        // the eleventh stops the loop. A list with fewer than ten entries is
                        // reported in full.
                        if (counterDomainsSorted >= 10)
                        {
                            break;
                        }
                        counterDomainsSorted++;
                        ResultValue newDomain = new ResultValue(ResultState.INFO);
                        newDomain.addValue("name", curDomain.Name);
                        newDomain.addValue("critical", curDomain.Critical);
                        newDomain.addValue("attention", curDomain.Warnings);
                        // The same key is used for every listed domain.
                        dValue.addValue("topCloseDomains", newDomain);
                        output.AppendLine("-----Domain: " + curDomain.Name + " T: " + curDomain.TotalIssues + " C: " + curDomain.Critical + " W:" + curDomain.Warnings);
                    }

                    result.addValue("domainOV", dValue);

                    output.AppendLine();
                    output.AppendLine("Technology Overview");
                    output.AppendLine("-----------------------------------");

                    // Makes a fresh request for the asset list, separate from the one in
                    // getDomainOverview, this time keeping technology assets.
                    AssetOverviewData techData = getTechnologyOverview(subCustomerID);
                    ResultValue techValue = new ResultValue(ResultState.INFO);
                    output.AppendLine("---INFO: " + techData.Critical + " critical issues found!");
                    output.AppendLine("---INFO: " + techData.Warnings + " attenion needed issues found!");
                    output.AppendLine("---INFO: " + techData.Informational + " informational issues found!");
                    techValue.addValue("critical", techData.Critical);
                    techValue.addValue("attention", techData.Warnings);
                    techValue.addValue("information", techData.Informational);

                    List<TechnologyData> currentTechSorted = techData.CloselyLinkedTech;
                    currentTechSorted.Sort(new IssueTechComparer());
                    // Reuses the domain counter, so it must be reset here. Otherwise the
                    // technology list would start out already at its limit.
                    counterDomainsSorted = 0;

                    output.AppendLine();
                    output.AppendLine("Top 10 close technologies");
                    output.AppendLine("---------------------------------");
                    foreach (TechnologyData curTech in currentTechSorted)
                    {
                        if (counterDomainsSorted >= 10)
                        {
                            break;
                        }
                        counterDomainsSorted++;
                        ResultValue newTech = new ResultValue(ResultState.INFO);
                        newTech.addValue("name", curTech.Name);
                        newTech.addValue("critical", curTech.Critical);
                        newTech.addValue("attention", curTech.Warnings);
                        techValue.addValue("topCloseAssets", newTech);
                        output.AppendLine("-----Technology: " + curTech.Name + " T: " + curTech.TotalIssues + " C: " + curTech.Critical + " W:" + curTech.Warnings);
                    }

                    result.addValue("techOV", techValue);

                    output.AppendLine();
                    output.AppendLine("Issue Overview");
                    output.AppendLine("-----------------------------------");

                    // These counts come from separate severity endpoints filtered to open issues.
                    // They are not summed from the domain or technology figures, so the numbers
                    // can differ.
                    IssueOverviewData issueData = getIssueOverview(subCustomerID);
                    ResultValue issueValue = new ResultValue(ResultState.INFO);
                    output.AppendLine("---INFO: " + issueData.Critical + " critical issues found!");
                    output.AppendLine("---INFO: " + issueData.Warnings + " attenion needed issues found!");
                    output.AppendLine("---INFO: " + issueData.Informational + " informational issues found!");
                    issueValue.addValue("critical", issueData.Critical);
                    issueValue.addValue("attention", issueData.Warnings);
                    issueValue.addValue("information", issueData.Informational);

                    // The categories are sorted by count, highest first, and then copied into a
                    // dictionary. The loop below writes every category, with no limit of ten.
                    Dictionary<string, int> orderedCategories = issueData.Categories.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
                    output.AppendLine();
                    output.AppendLine("Top 10 close categories");
                    output.AppendLine("---------------------------------");
                    foreach (KeyValuePair<string, int> curCat in orderedCategories)
                    {
                        output.AppendLine("-----Category: " + curCat.Key + "  Count: " + curCat.Value);

                        ResultValue newCat = new ResultValue(ResultState.INFO);
                        newCat.addValue("name", curCat.Key);
                        newCat.addValue("total", curCat.Value);
                        issueValue.addValue("topCloseCats", newCat);
                    }


                    result.addValue("issueOV", issueValue);

                    //last 5 events
                    output.AppendLine();
                    output.AppendLine("Last 5 Events");
                    output.AppendLine("---------------------------------");
                    // Returns at most five events in the order the API sends them. Each event
                    // triggers one more request to look up its issue title.
                    List<IssueEvent> lastevents = getLastXIssueEvents(subCustomerID, 5);
                    foreach (IssueEvent curEvent in lastevents)
                    {
                        output.AppendLine("--Event: " + curEvent.IssueTitle + " from " + curEvent.created.ToString());
                        output.AppendLine("-------Type: " + curEvent.Event + " Transition from " + curEvent.OldState + " to " + curEvent.NewState);

                        // Event entries are added directly to result under topEvents, not under
                        // issueValue. They are created without a state.
                        ResultValue newEvent = new ResultValue();
                        newEvent.addValue("title", curEvent.IssueTitle);
                        newEvent.addValue("titleDet", curEvent.IssueTitleInfo);
                        newEvent.addValue("created", curEvent.created);
                        newEvent.addValue("fromState", curEvent.OldState);
                        newEvent.addValue("toState", curEvent.NewState);
                        result.addValue("topEvents", newEvent);
                    }
                }
                catch (Exception e)
                {
                    // Catches failures from any of the data calls, including exceptions rethrown
                    // by the helper methods. Values already added to result before the failure
                    // stay in place.
                    log4.Debug("Findalyte Domain Health - unknown error while accessing API", e);
                    result.addValue("unknownErr", new ResultValue(ResultState.CRITICAL));
                    result.State = ResultState.CRITICAL;
                    output.AppendLine("--Error: An unknown error has occured during the execution of our Findalyze Domain Health check!");
                }

                // Logoff is attempted whether or not the overview succeeded, but only inside this
                // OK branch. Any error from it is silently ignored.
                try
                {
                    doLogoff(customerID);
                }
                catch (Exception){}
            }


            #endregion
            // The report text is assigned on every path, including a failed login.
            result.Message = output.ToString();
            return result;
        }


        //=======================================================================
        //=============API wrapper functions=====================================
        //=======================================================================
        private AuthResult doLogin(string token)
        {
            // Starts with IsError false. Each failure path sets IsError and a message instead of
            // throwing, so callers only need to check IsError.
            AuthResult authRes = new AuthResult();

            try
            {
                // Make the request to Login API endpoint
                string postData = "{\"api_token\":\"" + token + "\"}";
                // The token is placed directly inside a JSON string literal.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://app.findalyze.com/api/auth/login/api");
                request.Method = "POST";
                // Attaching the shared container lets the session cookie in the response be stored
                // there for every later request.
                request.CookieContainer = cookie;

                // ContentLength is taken from this byte array, so it matches the exact number of
                // bytes written. Each character of the body becomes one byte.
                var data = Encoding.ASCII.GetBytes(postData);
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                    stream.Close();
                }

                //Analyse Response
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    JObject jSon = JObject.Parse(json);
                    try
                    {
                        // A successful login reply must contain session.customer_id and
                        // session.user_id. If either is missing, the indexing or cast throws, and
                        // that throw is caught below.
                        authRes.CustomerID = ((JValue)jSon["session"]["customer_id"]).Value.ToString();
                        authRes.UserID = ((JValue)jSon["session"]["user_id"]).Value.ToString();
                    }
                    catch (Exception)
                    {
                        //Error message
                        authRes.IsError = true;
                        // The whole response body becomes the error message. It cannot equal
                        // "Authentication failed" unless the server sends exactly that text, so
                        // the caller treats this case as apiErr.
                        authRes.ErrMsg = jSon.ToString();
                    }
                }
            }
            catch (WebException e)
            {
                // GetResponse throws a WebException with ProtocolError when the server replies
                // with a non-success HTTP status. Every such status is reported as an
                // authentication failure.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    //authentication failed
                    authRes.IsError = true;
                    authRes.ErrMsg = "Authentication failed";
                }
                else
                {
                    authRes.IsError = true;
                    authRes.ErrMsg = e.Message;
                }
            }
            catch (Exception e)
            {
                //Some other error
                authRes.IsError = true;
                authRes.ErrMsg = e.Message;
            }

            return authRes;
        }


        private string detectSubCustomerID(string apiKey, string customerID, string userID)
        {
            string subCustomerID = string.Empty;
            try
            {
                // The token ID is the part of the key before the first "-". A key without "-"
                // makes IndexOf return -1, which makes Substring throw. The catch below then
                // leaves the result empty.
                string tokenID = apiKey.Substring(0, apiKey.IndexOf("-"));
                // Uses the customer and user IDs from login. It relies on the session cookie for
                // access to the token's own record.
                HttpWebRequest subCustomerIDRequest = (HttpWebRequest)WebRequest.Create("https://app.findalyze.com/api/customers/" + customerID + "/users/" + userID + "/api_tokens/self");

                subCustomerIDRequest.CookieContainer = cookie;
                subCustomerIDRequest.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)subCustomerIDRequest.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    JObject jSon = JObject.Parse(json);
                    JObject token = (JObject)jSon["api_token"];
                    // The sub-customer ID is taken only when the returned token ID matches the
                    // prefix of the key in use. Any mismatch leaves the result empty.
                    if (((JValue)token["id"]).Value.ToString() == tokenID)
                    {
                        // An explicit JSON null means the token has no sub-customer. The result
                        // then stays empty and the caller falls back to the customer ID.
                        if (token["sub_customer_id"].Type != JTokenType.Null)
                        {
                            subCustomerID = ((JValue)token["sub_customer_id"]).Value.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure is only logged at Debug level. The caller then queries the main
                // customer ID.
                log4.Debug("Detection subcustomer ID failed", e);
            }

            return subCustomerID;
        }

        private DomainOverviewData getDomainOverview(string customerID)
        {
            // Filled in three steps: the in-scope domain IDs, then their issue stats, then the
            // time of the last processed run.
            DomainOverviewData overview = new DomainOverviewData();

            try
            {
                //First get ID's of all existing domains
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://app.findalyze.com/api/customers/" + customerID + "/run/assets");

                request.CookieContainer = cookie;
                request.Method = "GET";
                // Maps asset ID to title. The second step uses it to name each returned asset.
                Dictionary<string, string> domainIDMap = new Dictionary<string, string>();
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    JObject jSon = JObject.Parse(json);
                    foreach (JToken token in jSon["assets"])
                    {
                        JObject asset = (JObject)token;
                        // Only assets whose type is exactly "Domain" and whose scope is exactly
                        // "Yes" are kept. All other assets are skipped.
                        if (((JValue)asset["type"]).Value.ToString() != "Domain")
                        {
                            continue;
                        }

                        if (((JValue)asset["scope"]).Value.ToString() != "Yes")
                        {
                            continue;
                        }

                        string title = ((JValue)asset["title"]).Value.ToString();
                        string id = ((JValue)asset["id"]).Value.ToString();
                        // Dictionary.Add throws on a duplicate ID, which aborts the whole
                        // overview.
                        domainIDMap.Add(id, title);
                    }
                }

                //Get issue stats
                request = (HttpWebRequest)WebRequest.Create("https://app.findalyze.com/api/customers/" + customerID + "/issues/asset-stats");

                request.CookieContainer = cookie;
                request.Method = "POST";
                request.ContentType = "application/json";
                // Builds a request body of the form {"assets":[{"id":...},...]} with one entry per
                // kept domain.
                List<object> objList = new List<object>();

                foreach (KeyValuePair<string, string> kvp in domainIDMap)
                {
                    objList.Add(new { id = kvp.Key });
                }

                string json2 = JsonConvert.SerializeObject(new { assets = objList });

                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(json2);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    JObject jSon = JObject.Parse(json);
                    foreach (JToken token in jSon["assets"])
                    {
                        JObject asset = (JObject)token;
                        DomainData data = new DomainData();
                        string id = ((JValue)asset["id"]).Value.ToString();
                        // Throws KeyNotFoundException if the response contains an ID that was not
                        // requested. The exception propagates to the caller.
                        string name = domainIDMap[id];
                        data.Name = name;
                        // Missing issues, severity or level keys leave the matching field
                        // unassigned and add nothing to the totals.
                        if (asset.ContainsKey("issues"))
                        {
                            JObject issues = (JObject)asset["issues"];
                            if (issues.ContainsKey("severity"))
                            {

                                JObject severity = (JObject)issues["severity"];
                                if (severity.ContainsKey("informational"))
                                {
                                    // Each count goes to both the domain entry and the running
                                    // overview total. For example, two domains with 2 and 3
                                    // critical issues give a Critical total of 5.
                                    int issueCount = int.Parse(((JValue)severity["informational"]).Value.ToString());
                                    overview.Informational += issueCount;
                                    data.Informational = issueCount;
                                }

                                if (severity.ContainsKey("attention_needed"))
                                {
                                    int issueCount = int.Parse(((JValue)severity["attention_needed"]).Value.ToString());
                                    overview.Warnings += issueCount;
                                    data.Warnings = issueCount;
                                }
                                if (severity.ContainsKey("critical"))
                                {
                                    int issueCount = int.Parse(((JValue)severity["critical"]).Value.ToString());
                                    overview.Critical += issueCount;
                                    data.Critical = issueCount;
                                }
                            }
                        }
                        // Every returned asset is added, even one without issue data.
                        overview.CloselyLinkedDomains.Add(data);
                    }
                }


                //Get Last Runs
                request = (HttpWebRequest)WebRequest.Create("https://app.findalyze.com/api/customers/" + customerID + "/runs");

                request.CookieContainer = cookie;
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    JObject jSon = JObject.Parse(json);
                    foreach (JToken token in jSon["runs"])
                    {
                        JObject run = (JObject)token;
                        string state = ((JValue)run["state"]).Value.ToString();
                        // Only the first run in response order with state "processed" is used, and
                        // the loop then stops. If no run is processed, LastRun is not assigned
                        // here.
                        if (state == "processed")
                        { //last finished scan
                            overview.LastRun = DateTools.UnixTimeStampToDateTime(long.Parse(((JValue)run["created_at"]).Value.ToString()));
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Rethrows, so any failure in these requests reaches the caller's catch, which
                // marks the check CRITICAL.
                throw e;
            }

            return overview;
        }

        private AssetOverviewData getTechnologyOverview(string customerID)
        {
            // Follows the same asset-list and asset-stats steps as getDomainOverview, but for
            // technology assets and without the run lookup.
            AssetOverviewData overview = new AssetOverviewData();

            try
            {
                //First get ID's of all existing technologies
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://app.findalyze.com/api/customers/" + customerID + "/run/assets");

                request.CookieContainer = cookie;
                request.Method = "GET";
                Dictionary<string, string> assetIDMap = new Dictionary<string, string>();
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    JObject jSon = JObject.Parse(json);
                    foreach (JToken token in jSon["assets"])
                    {
                        JObject asset = (JObject)token;
                        // Only the type filter differs from the domain version. Scope must still
                        // be exactly "Yes".
                        if (((JValue)asset["type"]).Value.ToString() != "Technology")
                        {
                            continue;
                        }

                        if (((JValue)asset["scope"]).Value.ToString() != "Yes")
                        {
                            continue;
                        }

                        string title = ((JValue)asset["title"]).Value.ToString();
                        string id = ((JValue)asset["id"]).Value.ToString();
                        // Throws on a duplicate asset ID, as in the domain version.
                        assetIDMap.Add(id, title);
                    }
                }

                //Get issue stats
                request = (HttpWebRequest)WebRequest.Create("https://app.findalyze.com/api/customers/" + customerID + "/issues/asset-stats");

                request.CookieContainer = cookie;
                request.Method = "POST";
                request.ContentType = "application/json";
                List<object> objList = new List<object>();

                foreach (KeyValuePair<string, string> kvp in assetIDMap)
                {
                    objList.Add(new { id = kvp.Key });
                }

                string json2 = JsonConvert.SerializeObject(new { assets = objList });

                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(json2);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    JObject jSon = JObject.Parse(json);
                    foreach (JToken token in jSon["assets"])
                    {
                        JObject asset = (JObject)token;
                        TechnologyData data = new TechnologyData();
                        string id = ((JValue)asset["id"]).Value.ToString();
                        // An ID in the response that was not requested throws KeyNotFoundException
                        // here.
                        string name = assetIDMap[id];
                        data.Name = name;
                        if (asset.ContainsKey("issues"))
                        {
                            JObject issues = (JObject)asset["issues"];
                            if (issues.ContainsKey("severity"))
                            {

                                JObject severity = (JObject)issues["severity"];
                                if (severity.ContainsKey("informational"))
                                {
                                    // Each count is stored on the technology entry and added to
                                    // the matching overview total.
                                    int issueCount = int.Parse(((JValue)severity["informational"]).Value.ToString());
                                    overview.Informational += issueCount;
                                    data.Informational = issueCount;
                                }

                                if (severity.ContainsKey("attention_needed"))
                                {
                                    int issueCount = int.Parse(((JValue)severity["attention_needed"]).Value.ToString());
                                    overview.Warnings += issueCount;
                                    data.Warnings = issueCount;
                                }
                                if (severity.ContainsKey("critical"))
                                {
                                    int issueCount = int.Parse(((JValue)severity["critical"]).Value.ToString());
                                    overview.Critical += issueCount;
                                    data.Critical = issueCount;
                                }
                            }
                        }
                        overview.CloselyLinkedTech.Add(data);
                    }
                }
            }
            catch (Exception e)
            {
                // Rethrows to the caller, which reports unknownErr.
                throw e;
            }

            return overview;
        }

        private IssueOverviewData getIssueOverview(string customerID)
        {
            // Holds severity totals and a category-to-count map, both limited to open issues by
            // the query filter.
            IssueOverviewData overview = new IssueOverviewData();


            try
            {
                // The filter JSON is placed directly in the query string.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://app.findalyze.com/api/customers/" + customerID + "/issues/stats/severity?filter={\"state\":{\"IN\":[\"open\"]}}");

                request.CookieContainer = cookie;
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    JObject jSon = JObject.Parse(json);
                    // The response must contain issues.severity. If it does not, the cast or the
                    // ContainsKey call fails and the exception is rethrown.
                    var issues = jSon["issues"]["severity"];
                    JObject severity = (JObject)issues;
                    if (severity.ContainsKey("informational"))
                    {
                        int issueCount = int.Parse(((JValue)severity["informational"]).Value.ToString());
                        // Each severity level that is present is parsed as an integer. Missing
                        // levels leave the total unchanged.
                        overview.Informational += issueCount;
                    }

                    if (severity.ContainsKey("attention_needed"))
                    {
                        int issueCount = int.Parse(((JValue)severity["attention_needed"]).Value.ToString());
                        overview.Warnings += issueCount;
                    }
                    if (severity.ContainsKey("critical"))
                    {
                        int issueCount = int.Parse(((JValue)severity["critical"]).Value.ToString());
                        overview.Critical += issueCount;
                    }
                }

                //new http request to get different categories
                request = (HttpWebRequest)WebRequest.Create("https://app.findalyze.com/api/customers/" + customerID + "/issues/stats/category?filter={\"state\":{\"IN\":[\"open\"]}}");

                request.CookieContainer = cookie;
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    JObject jSon = JObject.Parse(json);
                    // Each property name under issues.category is a category, and its value is the
                    // count of open issues in it.
                    var issues = (JObject)jSon["issues"]["category"];
                    foreach (var prop in issues.Properties())
                    {
                        // If a category name appears more than once, only its first count is kept.
                        if (!overview.Categories.ContainsKey(prop.Name))
                        {
                            overview.Categories.Add(prop.Name, int.Parse(((JValue)prop.Value).Value.ToString()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Rethrows to the caller.
                throw e;
            }

            return overview;
        }

        private List<IssueEvent> getLastXIssueEvents(string customerID, int numberOfEvents)
        {
            // Holds up to numberOfEvents events, in the same order as the API response.
            List<IssueEvent> output = new List<IssueEvent>();

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://app.findalyze.com/api/customers/" + customerID + "/issues/events");

                request.CookieContainer = cookie;
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    JObject jSon = JObject.Parse(json);
                    JArray events = (JArray)jSon["events"];
                    // Counts processed events. With numberOfEvents = 5, events 1 to 5 are added,
                    // and the sixth stops the loop before any parsing.
                    int count = 0;
                    foreach (JToken evnt in events)
                    {
                        JObject eve = (JObject)evnt;
                        if (count >= numberOfEvents)
                        {
                            break;
                        }
                        count++;
                        IssueEvent curEvent = new IssueEvent();

                        curEvent.Id = ((JValue)eve["id"]).Value.ToString();
                        curEvent.IssueID = ((JValue)eve["issue_id"]).Value.ToString();
                        curEvent.Event = ((JValue)eve["event"]).Value.ToString();
                        // Events other than these three must carry
                        // message.locale_args.new_severity and old_severity. If either is missing,
                        // an exception is thrown and the whole list fails.
                        if ((curEvent.Event != "state_open") && (curEvent.Event != "state_auto_reopen") && (curEvent.Event != "state_auto_resolved"))
                        {
                            curEvent.NewState = ((JValue)eve["message"]["locale_args"]["new_severity"]).Value.ToString();
                            curEvent.OldState = ((JValue)eve["message"]["locale_args"]["old_severity"]).Value.ToString();
                        }
                        else
                        {
                            // Open, reopen and auto-resolve events get the fixed values "Open" and
                            // "None" instead of severities.
                            curEvent.NewState = "Open";
                            curEvent.OldState = "None";
                        }

                        // The numeric created_at value is parsed as a long and converted by
                        // DateTools.UnixTimeStampToDateTime.
                        curEvent.created = DateTools.UnixTimeStampToDateTime(long.Parse(((JValue)eve["created_at"]).Value.ToString()));
                        // Makes one request per event. A failed lookup returns two empty strings
                        // and does not fail the event.
                        string[] titleInfo = getTitleForIssueViaID(customerID, curEvent.IssueID);
                        curEvent.IssueTitle = titleInfo[0];
                        curEvent.IssueTitleInfo = titleInfo[1];
                        output.Add(curEvent);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return output;
        }

        private string[] getTitleForIssueViaID(string customerID, string issueID)
        {
            // Element 0 holds the title's locale ID and element 1 holds its asset or domain
            // argument. Both start empty, so every failure returns two empty strings.
            string[] result = new string[2];
            result[0] = string.Empty;
            result[1] = string.Empty;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://app.findalyze.com/api/customers/" + customerID + "/issues/" + issueID);

                request.CookieContainer = cookie;
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    JObject jSon = JObject.Parse(json);
                    var issue = jSon["issue"];
                    JObject issueD = (JObject)issue;
                    // Takes the title's locale identifier, not a readable title.
                    result[0] = issueD["title"]["locale_id"].ToString();
                    var locale_args = issueD["title"]["locale_args"];
                    JObject locale_args_obj = (JObject)locale_args;
                    if (locale_args_obj.ContainsKey("asset"))
                    { //Issue type asset
                        result[1] = locale_args["asset"].ToString();
                    }
                    // Checked after "asset", so when both keys are present, the domain value
                    // replaces the asset value.
                    if (locale_args_obj.ContainsKey("domain"))
                    { //Issue type domain
                        result[1] = locale_args["domain"].ToString();
                    }
                }
            }
            catch (Exception)
            {

            }

            // The catch swallows every exception, so callers always get a two-element array.
            return result;
        }


        private void doLogoff(string customerID)
        {

            //Logoff
            if (!string.IsNullOrEmpty(customerID))
            {
                // Runs only when customerID is non-empty. Any non-empty value is enough to send
                // the logout request.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://app.findalyze.com/api/auth/logout");
                request.CookieContainer = cookie;
                request.Method = "POST";
                // The response is opened only to complete the request and is disposed unread. An
                // HTTP error status throws here to the caller.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                }
            }

        }

        /// <summary>
        /// Returns an empty string on any failure. Because it logs in through the same cookie
        /// container, it overwrites the session cookie that this instance holds.
        /// </summary>
        public string generatePayloadSignupUrl(string internalApiKey)
        {

            string url = string.Empty;
            try
            {
                AuthResult res = doLogin(internalApiKey);
                if (!res.IsError)
                {
                    // Cookies are looked up for the login URI, because that is where the session
                    // cookie was set.
                    Uri siteUri = new Uri("https://app.findalyze.com/api/auth/login/api");

                    CookieCollection cookies = cookie.GetCookies(siteUri);
                    // FirstOrDefault returns null when no api_session cookie exists. Reading Value
                    // then throws, and the catch below turns that into an empty URL.
                    Cookie session = cookies.Cast<Cookie>().FirstOrDefault(c => c.Name == "api_session");
                    string sessionStringBase64 = session.Value;
                    // The raw cookie value is URL-encoded so it can be passed as the s query
                    // parameter.
                    url = "https://app.findalyze.com/sign-up/?s=" + HttpUtility.UrlEncode(sessionStringBase64);

                    // doLogoff checks only that its argument is non-empty, so this sends the
                    // logout request for the session just created.
                    doLogoff("1234");
                }
            }
            catch (Exception e)
            {
                // All failures are only logged at Debug level, and the empty url set at the start
                // is returned.
                log4.Debug("create signup url failed", e);
            }

            return url;
        }

    }
}
