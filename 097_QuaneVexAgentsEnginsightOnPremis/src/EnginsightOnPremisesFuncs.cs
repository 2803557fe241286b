/*
 * Queries a server's service-pulse REST endpoint and turns the answer into a Result with a
 * per-service health breakdown and a plain-text report. getEngineHealth builds the URL, calls
 * getAPIResult, and screens the raw string for an empty reply or an unauthorized status. It then
 * parses the JSON "services" object and grades each service on liveness and, optionally, on how
 * recent its last contact was. The report is built up in the oldMessage field and copied into
 * result.Message at the end, whether or not an error occurred.
 */
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.EnginsightOnPremisesvcStatusAgent {

    public class EnginsightOnPremisesFuncs {

        /// <summary>
        /// Typed with the agent class, so entries from this helper appear under the agent's logger
        /// name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(EnginsightOnPremisesvcStatusAgent));

        /// <summary>
        /// {0} takes the bare host; the variant below also takes {1} for the port, and
        /// getEngineHealth picks between them.
        /// </summary>
        private readonly string REST_API_URL = "https://{0}/v1/miscs/versions/pulses";
        private readonly string REST_API_URL_WITH_PORT = "https://{0}:{1}/v1/miscs/versions/pulses";

        /// <summary>
        /// Instance state holding the text report; getEngineHealth replaces it at the start of each
        /// call so lines from earlier runs are not carried over.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// alertLastContactInDays of -1 switches off the last-contact age check. The passed-in
        /// result is filled in and the same object is returned.
        /// </summary>
        public Result getEngineHealth(string host, string clientID, string clientSecret, int alertLastContactInDays, int port, Result result) {

            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Enginsight On Premises SVC Status Overview");
            oldMessage.AppendLine("-----------------------------------");

            result.MeasurementValues = new MeasurementValues(MeasurementUnit.seconds);

            try {
                string url = string.Empty;

                if (host.Contains("https://")) {
                    host = host.Replace("https://", "");
                }

                if (port != 80) {
                    url = string.Format(REST_API_URL_WITH_PORT, host, port);
                } else {
                    url = string.Format(REST_API_URL, host);
                }

                var res = getAPIResult(url, clientID, clientSecret, "GET");
                // getAPIResult returns an empty string when the request failed without any HTTP
                // status to report.
                if (string.IsNullOrEmpty(res)) {
                    result.State = ResultState.Error;
                    ResultValue parent = new ResultValue(ResultState.Error);
                    result.addValue("noApi", parent);
                }

                // A 401 reply comes back from getAPIResult as "Status Code Unauthorized", which
                // this lowercase match catches.
                if (res.ToLower().Contains("unauthorized")) {
                    result.State = ResultState.Error;
                    ResultValue parent = new ResultValue(ResultState.Error);
                    result.addValue("credErr", parent);
                }

                // Parsing only happens when neither check above has marked the result as an error.
                if (result.State == ResultState.OK) {
                    List<ResultValue> items = new List<ResultValue>();
                    int succCnt = 0;
                    var json = JObject.Parse(res);
                    // Each child is a property whose value is an object carrying "lastContact" and
                    // "alive". A missing field or a non-object value throws, and the catch below
                    // handles it.
                    foreach (JToken token in json["services"].Children()) {
                        bool isOk = true;
                        ResultValue opt = new ResultValue(ResultState.INFO);
                        // Path is the full path from the JSON root, so the entry reads like
                        // "services.<name>".
                        oldMessage.AppendLine("----" + token.Path);
                        opt.addValue("name", token.Path);
                        JObject obj = (JObject)token.First;
                        var lastContact = obj["lastContact"].ToString();
                        opt.addValue("lastContact", lastContact);
                        // With the default 3 days, the cutoff is now minus 3 days. A contact 2
                        // days ago is newer than the cutoff and counts as OK, while one 4 days ago
                        // counts as Error.
                        if (alertLastContactInDays != -1) {
                            DateTime date = DateTime.Parse(lastContact);
                            DateTime dateNow = DateTime.Now;
                            dateNow = dateNow.AddDays((-1 * alertLastContactInDays));

                            if (dateNow < date) {
                                opt.addValue("lastContactState", ResultState.OK);
                                oldMessage.AppendLine("----OK: Last contact date is ok");
                            } else {
                                opt.addValue("lastContactState", ResultState.Error);
                                oldMessage.AppendLine("----Error: Last contact date is not ok");
                                isOk = false;
                            }
                        } else {
                            opt.addValue("lastContactState", ResultState.INFO);
                            oldMessage.AppendLine("----INFO: Last contact date is not ok");
                        }

                        // A JSON boolean's ToString gives "True" or "False", which Boolean.Parse
                        // accepts.
                        var alive = Boolean.Parse(obj["alive"].ToString());
                        string aliveStr = string.Empty;
                        if (alive) {
                            aliveStr = "Yes";
                            oldMessage.AppendLine("----OK: Service is alive");
                            opt.addValue("aliveState", ResultState.OK);
                        } else {
                            aliveStr = "No";
                            isOk = false;
                            oldMessage.AppendLine("----Error: Service is not alive");
                            opt.addValue("aliveState", ResultState.Error);
                        }
                        opt.addValue("aliveStr", aliveStr);

                        // A service counts as successful only if neither check failed. The INFO
                        // age state used when the check is disabled does not count against it.
                        if (isOk) {
                            opt.addValue("summState", ResultState.OK);
                            succCnt++;
                        } else {
                            opt.addValue("summState", ResultState.Error);
                        }
                        items.Add(opt);
                    }

                    if (items.Count > 0) {

                        ResultValue servOOVal = null;
                        // The group is OK only when every service passed; for example, 3 items
                        // with succCnt 2 gives Error and also fails the whole result.
                        if (items.Count == succCnt) {
                            servOOVal = new ResultValue(ResultState.OK);
                        } else {
                            servOOVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                        }

                        items.ForEach(item => {
                            servOOVal.addValue("items", item);
                        });
                        servOOVal.addValue("succCnt", succCnt);

                        result.addValue("services", servOOVal);
                    } else {
                        // A "services" object with no entries is treated as an error rather than
                        // as healthy.
                        result.addValue("unknownErr", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                        log4.Debug("--ERROR in get Enginsight on premises health ");
                    }
                }
            } catch (Exception ex) {
                // Any exception lands here, including JSON, date or boolean parse failures.
                // result.Message still receives the report lines written before the failure.
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                log4.Debug("--ERROR in get Enginsight on premises health: " + ex.Message);
            }

            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Returns the response body on success, "Status Code &lt;status&gt;" when the server
        /// answered with an HTTP error, and "" when the request failed in any other way.
        /// </summary>
        public string getAPIResult(string url, string clientID, string clientSecret, string method) {

            string result = "";

            try {

                log4.Debug("Urls: " + url);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.KeepAlive = false;
                req.Method = method;
                req.ContentType = "application/json";
                req.ContentType = "application/x-www-form-urlencoded";
                // The credentials travel as request headers, not in the body or the URL.
                req.Headers.Add("x-ngs-access-key-id", clientID);
                req.Headers.Add("x-ngs-access-key-secret", clientSecret);

                // Both the response and the reader are disposed once the body has been read.
                using (var response = req.GetResponse()) {
                    using (var streamReader = new StreamReader(response.GetResponseStream())) {
                        result = streamReader.ReadToEnd();
                    }
                }
            } catch (WebException we) {
                // We.Response is null when no response arrived, such as on a connection failure.
                // Reading StatusCode then throws, the inner catch logs it, and the result stays
                // "".
                try {
                    log4.Debug("Status Code " + ((HttpWebResponse)we.Response).StatusCode.ToString(), we);
                    result = "Status Code " + ((HttpWebResponse)we.Response).StatusCode.ToString();
                } catch (Exception ex) {
                    log4.Error("getAPIResult in WebEx", ex);
                    log4.Error(we.Message.ToString());
                }
            } catch (Exception ex) {
                log4.Debug("--ERROR: Webrequest failed!", ex);
            }


            return result;
        }
    }
}
