/*
 * Checks a ThinPrint device's health over its HTTPS web API and fills a Result with states and a
 * text report. getThinHealth pings the host and reads the frontend version from a status route
 * that needs no token. It then gets a bearer token through getLoginToken, trying the v1 route
 * first and the legacy route next. That version and token feed getAPIResult calls for the system
 * status and the connection configuration, whose values are compared with the given thresholds.
 * The fields useV1Api and oldMessage are reset at the start of each getThinHealth call and shared
 * by its steps, so one instance should not run two checks at once.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.DataTypes.Agents;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;

namespace QuaneVex.Agents.ThinPrintStatusAgent {

    public class ThinPrintFuncs {

        /// <summary>
        /// The logger is keyed to the agent type, so these messages appear under the agent's
        /// logging category.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ThinPrintStatusAgent));

        /// <summary>
        /// In these templates {0} is the host and {1} is the frontend version read from the status
        /// call. Each v1 route differs from its legacy counterpart only by the v1 path segment.
        /// </summary>
        private readonly string API_CONF_V1 = "https://{0}/UI/{1}/api/v1/ThinPrint/GetConConfig";
        private readonly string API_SYS_STATE_V1 = "https://{0}/UI/{1}/api/v1/App/GetSystemStatus";

        private readonly string API_CONF_LEGACY = "https://{0}/UI/{1}/api/ThinPrint/GetConConfig";
        private readonly string API_SYS_STATE_LEGACY = "https://{0}/UI/{1}/api/App/GetSystemStatus";

        /// <summary>
        /// This template has only the host placeholder, because it is called before any version or
        /// token is known. Its Frontend field supplies {1} for every other route.
        /// </summary>
        private readonly string API_FRONTEND = "https://{0}/api/App/GetSystemStatus";

        private readonly string Login_URL_V1 = "https://{0}/UI/{1}/api/v1/Security/Token";
        private readonly string Login_URL_LEGACY = "https://{0}/UI/{1}/api/Security/Token";

        /// <summary>
        /// Chooses between the v1 and legacy routes for the status and configuration queries.
        /// getThinHealth sets it to true on each run and clears it when the v1 login yields no
        /// token.
        /// </summary>
        private bool useV1Api = true;

        /// <summary>
        /// Collects the readable report that becomes result.Message; it is replaced at the start of
        /// each check.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Runs the full check and returns the same Result it was given, with State, named values
        /// and Message set. A threshold of -1 skips that comparison; otherwise the device value
        /// must equal it exactly. A failed ping or login sets Error and skips the queries. Any
        /// exception from the queries is recorded as unknownErr, and the report gathered so far is
        /// still kept in Message.
        /// </summary>
        public Result getThinHealth(string host, string password, int conIntThreshhold, int csPreForkThreshold, Result result) {

            // Resetting here makes a reused instance start each report empty and try the v1 routes
            // first again.
            oldMessage = new StringBuilder();
            useV1Api = true;
            oldMessage.AppendLine("Thin Print Status Overview");
            oldMessage.AppendLine("-----------------------------------");

            // An empty version and token make the first getAPIResult call format only the host and
            // send no Authorization header.
            string tokenStr = string.Empty;
            string vers = string.Empty;

            try {

                if (!Network.pingDevice(host, 2, 5000)) {
                    oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                    result.addValue("pingFail", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
                else {
                    try {
                        // getAPIResult returns an empty string on failure, so the parse below then
                        // throws and the inner catch reports a login error.
                        string jsonFrontend = getAPIResult(API_FRONTEND, host, vers, "GET", tokenStr);
                        log4.Debug("Json frontend " + jsonFrontend);
                        vers = ((JValue)JObject.Parse(jsonFrontend)["Frontend"]).Value.ToString();

                        tokenStr = getLoginToken(host, password, vers);

                        // Supposed to try legacy if v1 fails
                        if (string.IsNullOrEmpty(tokenStr)) {
                            // Stays false for the rest of this call, so its status and config
                            // queries use legacy.
                            useV1Api = false;
                            tokenStr = getLoginToken(host, password, vers, false);
                        }

                        // Try one last time after 1 second
                        if (string.IsNullOrEmpty(tokenStr)) {
                            // Because the previous block always clears useV1Api when the v1 login
                            // fails, this retry always repeats the legacy login.
                            Thread.Sleep(1000);
                            tokenStr = getLoginToken(host, password, vers, useV1Api);

                            if(string.IsNullOrEmpty(tokenStr)) {
                                result.State = ResultState.Error;
                                result.addValue("credErr", new ResultValue(ResultState.Error));
                                log4.Debug("Login error occured");
                                oldMessage.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                            }

                        } else {
                            // Reached only when the first or second attempt produced a token;
                            // useV1Api tells which route succeeded.
                            log4.Debug("Login successful using " + (useV1Api ? "v1" : "legacy") + " API");
                        }
                    }
                    catch (Exception e) {
                        // This also catches a missing Frontend field: the indexer returns null, so
                        // the .Value access throws.
                        log4.Debug("Login failed " + e.Message.ToString());
                        oldMessage.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                        result.addValue("credErr", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }

                // Continues only while no earlier step has changed State away from Ok, so the
                // caller's Result must start as Ok for the queries to run.
                if (result.State == ResultState.Ok) {
                    // Get System Status
                    string systemStatusUrl = useV1Api ? API_SYS_STATE_V1 : API_SYS_STATE_LEGACY;
                    // Reuses the version and token from the login, on the route that useV1Api
                    // selects.
                    string jsonFirmware = getAPIResult(systemStatusUrl, host, vers, "GET", tokenStr);
                    log4.Debug("Json firmware " + jsonFirmware);
                    JObject jsonFirm = JObject.Parse(jsonFirmware);
                    string firmware = ((JValue)jsonFirm["Firmware"]).Value.ToString();
                    string thnuClnt = "N/A";
                    try {
                        thnuClnt = ((JValue)jsonFirm["ThnuClnt"]).Value.ToString();
                    } catch(Exception) { /* ThnuClnt is only available on newer firmwares, ignore it if it's not available */}

                    oldMessage.AppendLine("--Firmware: " + firmware);
                    oldMessage.AppendLine("--Frontend: " + vers);
                    oldMessage.AppendLine("--ClientVersion: " + thnuClnt);

                    // The Info state marks these as descriptive values that do not feed into the
                    // summary.
                    ResultValue devInfo = new ResultValue(ResultState.Info);
                    devInfo.addValue("firmware", firmware);
                    devInfo.addValue("frontend", vers);
                    devInfo.addValue("clientVers", thnuClnt);
                    result.addValue("deviceInfo", devInfo);

                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Connection Overview");
                    oldMessage.AppendLine("-----------------------------------");
                    // Get Print Server Configuration
                    string conConfigApiUrl = useV1Api ? API_CONF_V1 : API_CONF_LEGACY;
                    string jsonStr = getAPIResult(conConfigApiUrl, host, vers, "GET", tokenStr);
                    log4.Debug("Json conConf " + jsonStr);
                    // The configuration arrives as a JSON array. Only its first element is read,
                    // so any further entries are ignored.
                    JObject jsonConConfig = (JObject)JArray.Parse(jsonStr).First;
                    int conState = int.Parse(((JValue)jsonConConfig["ConnectionStatus"]).Value.ToString());
                    // A value of -1 marks the interval as unavailable and selects the N/A branches
                    // below.
                    int conInterval = -1;
                    try {
                        conInterval = int.Parse(((JValue)jsonConConfig["ConnectInterval"]).Value.ToString());
                    }
                    catch (Exception) { 
                        /* ConnectInterval is missing in older Thin Firmware versions, ignore int!*/
                    }
                    // Unlike ConnectInterval, both CsPreFork and ConnectionStatus are required
                    // here. If either is missing, the exception reaches the outer catch and is
                    // reported as unknownErr.
                    int csPrFk = int.Parse(((JValue)jsonConConfig["CsPreFork"]).Value.ToString());

                    // Cleared by any failed check. It decides summaryState and whether
                    // result.State becomes Error.
                    bool allok = true;

                    ResultValue connectionValue = new ResultValue(ResultState.Info);

                    //Check Connection State
                    if (conState == 2) {
                        allok = false;
                        connectionValue.addValue("conState", ResultState.Error);
                        oldMessage.AppendLine("--Error: Connection has a bad state");
                    }
                    else {
                        connectionValue.addValue("conState", ResultState.Ok);
                        oldMessage.AppendLine("--OK: Connection has a good state");
                    }

                    //Check conInterval
                    if (conIntThreshhold != -1) {
                        // A missing interval fails the overall check, but its own entry is
                        // recorded with the Info state rather than Error.
                        if (conInterval == -1) {
                            allok = false;
                            oldMessage.AppendLine("--Error: Interval is empty");
                            connectionValue.addValue("conIntervalStateStr", "N/A");
                            connectionValue.addValue("conIntervalState", ResultState.Info);
                        }
                        else if (conInterval == conIntThreshhold) {
                            oldMessage.AppendLine("--OK: Interval is " + conInterval.ToString());
                            connectionValue.addValue("conIntervalStateStr", conInterval);
                            connectionValue.addValue("conIntervalState", ResultState.Ok);
                        }
                        else {
                            oldMessage.AppendLine("--Error: Interval is different " + conInterval.ToString());
                            connectionValue.addValue("conIntervalStateStr", conInterval);
                            connectionValue.addValue("conIntervalState", ResultState.Error);
                            allok = false;
                        }
                        connectionValue.addValue("conIntervalThresh", conIntThreshhold);
                    }
                    else {
                        if (conInterval == -1) {
                            oldMessage.AppendLine("--Info: Interval is N/A");
                            connectionValue.addValue("conIntervalStateStr", "N/A");
                        }
                        else {
                            oldMessage.AppendLine("--Info: Interval is " + conInterval.ToString());
                            connectionValue.addValue("conIntervalStateStr", conInterval);
                        }
                        connectionValue.addValue("conIntervalThresh", "N/A");
                        connectionValue.addValue("conIntervalState", ResultState.Info);
                    }

                    // The raw value is stored even when it is -1, so consumers see the marker
                    // itself.
                    connectionValue.addValue("conInterval", conInterval);

                    //Check csPreFork
                    if (csPreForkThreshold != -1) {
                        if (csPrFk == csPreForkThreshold) {
                            oldMessage.AppendLine("--OK: csPrFk is " + csPrFk.ToString());
                            connectionValue.addValue("csprfkStateStr", csPrFk);
                            connectionValue.addValue("csprfkState", ResultState.Ok);
                        }
                        else {
                            oldMessage.AppendLine("--Error: csPrFk is different " + csPrFk.ToString());
                            connectionValue.addValue("csprfkStateStr", csPrFk);
                            connectionValue.addValue("csprfkState", ResultState.Error);

                            allok = false;
                        }
                    }

                    // Only a failure changes the overall result, setting it to Error; success
                    // leaves the existing state in place.
                    if (allok)
                        connectionValue.addValue("summaryState", ResultState.Ok);
                    else {
                        connectionValue.addValue("summaryState", ResultState.Error);
                        result.State = ResultState.Error;
                    }

                    result.addValue("connection", connectionValue);
                } 
            }
            catch (Exception e) {
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                log4.Debug("--ERROR in get Thin Print: " + e.Message);
            }
            // Message is set on every path, so the partial report is returned even after an
            // exception.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Formats the URL, sends the request with an optional bearer token, and returns the
        /// response body. Any failure is logged and turned into an empty string, including an error
        /// HTTP status, which makes GetResponse throw a WebException. Callers therefore notice
        /// errors only when they parse the result.
        /// </summary>
        public string getAPIResult(string url, string host, string vers, string method, string token) {
            HttpWebResponse response = null;
            string resultStr = "";
            string tmpUrl = string.Empty;

            try {
                // The frontend template has only {0}, so with an empty version only the host is
                // supplied. string.Format ignores extra arguments, so the second branch would also
                // work for one-placeholder templates.
                if (string.IsNullOrEmpty(vers)) {
                    tmpUrl = string.Format(url, host);
                }
                else {
                    tmpUrl = string.Format(url, host, vers);
                }

                log4.Debug("Urls: " + tmpUrl);

                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(tmpUrl);
                if (!string.IsNullOrEmpty(token)) {
                    httpRequest.Headers.Add("Authorization", "Bearer " + token);
                }
                httpRequest.Method = method;
                // The JSON content type is set even though the GET calls in this file send no
                // body.
                httpRequest.ContentType = "application/json";

                using (response = (HttpWebResponse)httpRequest.GetResponse()) {
                    using (var streamReader = new StreamReader(response.GetResponseStream())) {
                        resultStr = streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception e) {
                log4.Debug("--ERROR: Webrequest failed!", e);
            }
            return resultStr;
        }


        /// <summary>
        /// Posts the password as JSON to the selected token route and returns the Token field. On
        /// any failure it returns an empty string, which getThinHealth treats as the signal to
        /// retry.
        /// </summary>
        public string getLoginToken(string host, string password, string vers, bool tryV1 = true) {
            string token = string.Empty;
            string loginUrl = string.Format(tryV1 ? Login_URL_V1 : Login_URL_LEGACY, host, vers);
            try {

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(loginUrl);
                log4.Debug("Login URL: " + loginUrl);
                httpWebRequest.Method = "POST";
                httpWebRequest.Accept = "application/json";
                httpWebRequest.ContentType = "application/json;charset=UTF-8";

                // The body is built by string concatenation, with the password URL-encoded before
                // insertion.
                string credentialsStr = "{\"Password\":\"" + HttpUtility.UrlEncode(password) + "\"}";
                byte[] byteArray = Encoding.UTF8.GetBytes(credentialsStr);
                // ContentLength must be set before GetRequestStream is called, and it counts UTF-8
                // bytes, not characters.
                httpWebRequest.ContentLength = byteArray.Length;
                using (var stream = httpWebRequest.GetRequestStream()) {
                    stream.Write(byteArray, 0, byteArray.Length);
                    stream.Close();
                }

                using (var response = httpWebRequest.GetResponse()) {
                    using (var responseStream = response.GetResponseStream()) {
                        using (var streamReader2 = new StreamReader(responseStream)) {
                            string loginJsonStr = streamReader2.ReadToEnd();
                            // Only the length is logged, which keeps the token out of the log.
                            log4.Debug("LOGIN JSON received (" + loginJsonStr.Length + " chars)");
                            token = ((JValue)JObject.Parse(loginJsonStr)["Token"]).Value.ToString();
                        }
                    }
                }
            }
            catch (Exception e) {
                log4.Debug("getLoginToken failed: " + e.Message);
                return string.Empty;
            }
            return token;
        }
    }
}
