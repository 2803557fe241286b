/*
 * Checks the overall health of a Reddoxx appliance and reports it as a Result with a readable text
 * summary. The agent class reads the host and report level from its parameters and hands its own
 * Result to ReddoxxOverallFuncs.getReddoxOverallStatus. That method pings the host and resolves
 * it, and only if the result still reads ok does it call the appliance's diagnose endpoint through
 * getReddoxxTestData. getReddoxxTestData tries plain HTTP first and falls back to HTTPS, returning
 * an empty string when both fail. The JSON reply is parsed into an overall status plus one entry
 * per test line, and the accumulated text becomes result.Message.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.ReddoxxOverallHealthAgent
{
    public class ReddoxxOverallFuncs
    {
        /// <summary>
        /// Logger shared by all instances; errors from every stage are logged here before they are
        /// turned into result values.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ReddoxxOverallFuncs));

        /// <summary>
        /// Builds the health report on the passed Result and returns that same object. Steps run in
        /// order: ping, name resolution, then the diagnose run, which is skipped once an earlier
        /// step has moved the state away from ok. reportLevel decides how an appliance warning is
        /// rated: the exact, case-sensitive value "warning" rates warnings as critical, and any
        /// other value rates them as common issues. interval sizes the timeout sent to the
        /// appliance.
        /// </summary>
        public Result getReddoxOverallStatus(string reddoxxName, string reportLevel, int interval, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Reddoxx Health Overview");
            sb.AppendLine("--------------------------------------");

            try
            {
                // Ping failure is handled here so it never reaches the outer catch. The method
                // still goes on to name resolution, so one host can collect both pingFail and
                // noHTTP entries.
                try
                {
                    int numOfPings = 2;
                    // 25 * 1000 gives a timeout value of 25000, passed with a count of two pings
                    // to Network.pingDevice.
                    int timeout = 25 * 1000;
                    bool pingSuccess = Network.pingDevice(reddoxxName, numOfPings, timeout);

                    if (!pingSuccess)
                    {
                        result.State = ResultState.criticalError;
                        sb.AppendLine("--ERROR: Reddoxx (" + reddoxxName.ToString() + ") is not reachable (Ping failed)!!");
                        result.addValue("pingFail", new ResultValue(ResultState.criticalError));
                    }
                }
                catch (Exception)
                {
                    // An exception from the ping helper is treated like a failed ping, only with
                    // different wording.
                    result.State = ResultState.criticalError;
                    sb.AppendLine("--ERROR: Reddoxx (" + reddoxxName.ToString() + ") is not reachable (via Ping)!!");
                    result.addValue("pingFail", new ResultValue(ResultState.criticalError));
                }

                // A literal IP address is used as it is. A host name is resolved and the first
                // returned address is taken; an unresolvable name throws and lands in the outer
                // catch.
                IPAddress ip = null;
                if (!IPAddress.TryParse(reddoxxName, out ip))
                {
                    IPAddress[] ips = Dns.GetHostAddresses(reddoxxName);
                    ip = ips[0];
                }
            }
            catch (Exception e)
            {
                // Reached mainly when name resolution fails; the exception message is stored under
                // noHTTP and N/A is printed as the message line.
                log4.Error("Reddoxx HTTP error", e);
                result.State = ResultState.criticalError;

                ResultValue noHTTPVal = new ResultValue(ResultState.criticalError);
                noHTTPVal.addValue("msg", e.Message);
                result.addValue("noHTTP", noHTTPVal);

                sb.AppendLine("---ERROR: HTTP status is not available!");

                string htmlTitle = "N/A";
                sb.AppendLine("-------Message: " + htmlTitle);
            }


            // The diagnose run is attempted only while the state is still ok, so any earlier
            // critical error skips it and leaves only the text gathered so far.
            if (result.State == ResultState.ok)
            {
                string testRunResult = string.Empty;
                try
                {
                    sb.AppendLine();
                    // Host and path are joined without a scheme, which getReddoxxTestData adds.
                    // The test name is URL-encoded, and the timeout segment is interval * 55, so
                    // an interval of 5 gives 275.
                    string completeURI = reddoxxName + "/rws/diagnosemanager/diagnose/run/name/%2BHealth%20Status/timeout/" + (interval * 55).ToString();
                    // Sorted by test name, so the test overview below prints alphabetically rather
                    // than in the appliance's order.
                    SortedDictionary<string, string> finalDict = new SortedDictionary<string, string>();

                    testRunResult = getReddoxxTestData(completeURI, interval);

                    // An empty reply means both HTTP and HTTPS failed; one retry follows after a
                    // 10 second pause.
                    if (string.IsNullOrEmpty(testRunResult))
                    {
                        log4.Debug("Could not get any data in first try, taking a nap...");
                        Thread.Sleep(10 * 1000);

                        testRunResult = getReddoxxTestData(completeURI, interval);
                    }

                    if (!string.IsNullOrEmpty(testRunResult))
                    {
                        // The appliance can put this marker in front of the reply; removing it
                        // leaves only the JSON text for the parser.
                        if (testRunResult.Contains("Already running..."))
                        {
                            testRunResult = testRunResult.Replace("Already running...", "");
                        }

                        log4.Debug("JsonResult Health Test: " + testRunResult);

                        JObject jsonresultObj = JObject.Parse(testRunResult);

                        // Status and Message are read as the values of top-level properties; if
                        // either is missing, the dereference throws and the general catch records
                        // unknownErr.
                        JProperty stateToken = jsonresultObj.Property("Status");
                        String messageStr = ((JValue)((JToken)jsonresultObj.Property("Message")).First).Value.ToString();
                        String stateStr = ((JValue)((JToken)stateToken).First).Value.ToString();

                        String dateOfCheck = string.Empty;

                        // Walks the Message text line by line to pick up the check date and the
                        // individual test results.
                        using (StringReader reader = new StringReader(messageStr))
                        {
                            string line = string.Empty;
                            do
                            {
                                line = reader.ReadLine();

                                if (line != null)
                                {
                                    if (line.Contains("Date of result"))
                                        dateOfCheck = line.Trim();

                                    // A test line holds a name and a result separated by three
                                    // dots. For example, "Mail queue ... [OK]" becomes key "Mail
                                    // queue" and value "OK" once the brackets are stripped. Dash
                                    // separator lines and empty lines are skipped. Only the first
                                    // two pieces are kept, and a repeated name makes Add throw,
                                    // which ends in unknownErr.
                                    if (!line.Contains("------") && !line.Equals(string.Empty) && line.Contains("..."))
                                    {
                                        string[] parts = line.Split(new[] { "..." }, StringSplitOptions.None);
                                        finalDict.Add(parts[0].Trim(), parts[1].Replace("[", "").Replace("]", "").Trim());
                                    }
                                }
                            } while (line != null);
                        }

                        ResultValue resVal = null;
                        // Status is compared case-insensitively. Anything other than ok makes the
                        // overall value commonIssue or criticalError, and only the critical branch
                        // changes result.State.
                        if (!stateStr.ToLower().Equals("ok"))
                        {
                            sb.AppendLine("--Overall status is " + stateStr);

                            if (stateStr.ToLower().Equals("warning") && !reportLevel.Equals("warning"))
                                resVal = new ResultValue(ResultState.commonIssue);
                            else
                            {
                                resVal = new ResultValue(ResultState.criticalError);
                                result.State = ResultState.criticalError;
                            }

                            // A timeout reported inside the message adds a timeout entry; the
                            // seconds printed are interval * 60, for example 300 for an interval
                            // of 5.
                            if (messageStr.ToLower().Contains("timeout!"))
                            {
                                sb.AppendLine("Timeout! – This diagnostic utility run could not be finished within " + (interval * 60).ToString() + " seconds. Please check the report below to determine the last single diagnostic step and run this diagnostic utility again on the REDDOXX appliance within the admin GUI to get more detailed information about the problem.");
                                result.addValue("timeout", new ResultValue(ResultState.criticalError));
                            }
                        }
                        else
                        {
                            sb.AppendLine("--Overall status is OK");
                            resVal = new ResultValue(ResultState.ok);
                        }

                        if (!string.IsNullOrEmpty(dateOfCheck))
                        {
                            sb.AppendLine("--Time of check: " + dateOfCheck);
                            resVal.addValue("time", dateOfCheck);
                        }

                        // overallInfo always carries the raw status text, plus the check date when
                        // one was found.
                        resVal.addValue("stateStr", stateStr);
                        result.addValue("overallInfo", resVal);

                        // When no test lines were parsed, no testInfo entry is added and the
                        // overall state depends only on the status above.
                        if (finalDict.Count > 0)
                        {
                            sb.AppendLine("");
                            sb.AppendLine("Test Overview");
                            sb.AppendLine("-------------------------");

                            int c = 1;
                            List<ResultValue> testsList = new List<ResultValue>();
                            // succCnt counts passing tests: OK or n/a results, plus non-OK results
                            // that are downgraded because the overall status is a warning and
                            // reportLevel is not "warning".
                            int succCnt = 0;

                            foreach (KeyValuePair<string, string> pairs in finalDict)
                            {
                                // Each test entry starts as commonIssue; its actual rating is
                                // stored separately under resultState.
                                ResultValue singleTestVal = new ResultValue(ResultState.commonIssue);
                                singleTestVal.addValue("name", pairs.Key);
                                singleTestVal.addValue("result", pairs.Value);

                                // Result text is compared exactly, so "ok" or "N/A" in a different
                                // case counts as a failure.
                                if (pairs.Value != "OK"
                                    && pairs.Value != "n/a")
                                {
                                    if (stateStr.ToLower().Equals("warning")
                                        && !reportLevel.Equals("warning"))
                                    {
                                        singleTestVal.addValue("resultState", ResultState.commonIssue);
                                        succCnt++;
                                    }
                                    else
                                        singleTestVal.addValue("resultState", ResultState.criticalError);
                                }
                                else
                                {
                                    singleTestVal.addValue("resultState", ResultState.ok);
                                    succCnt++;
                                }

                                sb.AppendLine("--Test " + c.ToString() + " " + pairs.Key + " Result: " + pairs.Value);
                                c++;

                                testsList.Add(singleTestVal);
                            }

                            ResultValue testOVVal = null;
                            // Any test not counted as passing makes the whole result critical.
                            // Example: three tests, one FAILED, overall status warning. With
                            // reportLevel "error", succCnt is 3 and testInfo is ok; with
                            // reportLevel "warning", succCnt is 2 and the result becomes critical.
                            if (succCnt != testsList.Count)
                            {
                                result.State = ResultState.criticalError;
                                testOVVal = new ResultValue(ResultState.criticalError);
                            }
                            else
                            {
                                testOVVal = new ResultValue(ResultState.ok);
                            }

                            testOVVal.addValue("succCnt", succCnt);
                            testsList.ForEach(item => testOVVal.addValue("items", item));
                            
                            result.addValue("testInfo", testOVVal);
                        }
                    }
                    else
                    {
                        result.State = ResultState.criticalError;

                        sb.AppendLine("--ERROR: No test data available");
                        result.addValue("noTestData", new ResultValue(ResultState.criticalError));
                    }
                }
                catch (TimeoutException tex)
                {
                    // A TimeoutException is reported as a timeout entry, kept apart from the
                    // general unknownErr case below.
                    log4.Error("Reddoxx OverallHealth initOverallHealthTest", tex);

                    result.State = ResultState.criticalError;
                    sb.AppendLine("---ERROR: Test execution has exceeded in a timeout (request took more than 90% of the sensor interval)");
                    result.addValue("timeout", new ResultValue(ResultState.criticalError));
                }
                catch (Exception eTest)
                {
                    log4.Error("Reddoxx OverallHealth initOverallHealthTest", eTest);

                    result.State = ResultState.criticalError;
                    sb.AppendLine("An unknown error occured during the execution of our Reddoxx Overall Health check!");
                    result.addValue("unknownErr", new ResultValue(ResultState.criticalError));
                }
            }

            // The text gathered in every branch becomes the message, whether or not the check
            // succeeded.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Requests the appliance's root page over HTTPS by IP address and returns the HTTP status
        /// code. When the server answers with an error status, the WebException carries that
        /// response; its body is logged and its status code returned.
        /// </summary>
        private HttpStatusCode getStatusForReddoxx(IPAddress ip)
        {
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create("https://" + ip.ToString());
                // ServicePointManager settings apply to the whole process, so setting them here
                // also affects requests made later elsewhere.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                req.ServerCertificateValidationCallback = delegate (object obj, System.Security.Cryptography.X509Certificates.X509Certificate X509certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
                {
                    return true;
                };

                response = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse)
                {
                    try
                    {
                        using (Stream s = ex.Response.GetResponseStream())
                        using (StreamReader sr = new StreamReader(s))
                        {
                            log4.Debug("Reddox answer: " + sr.ReadToEnd());
                        }
                    }
                    catch (Exception) { }

                    return ((HttpWebResponse)ex.Response).StatusCode;
                }
            }
            finally
            {
                // The response is closed on every path; afterwards only its status code is read.
                if (response != null)
                    response.Close();
            }

            return response.StatusCode;
        }

        public string getReddoxxTestData(string url, int interval)
        {
            string protocol = "http://";
            string testRequestResult = string.Empty;

            HttpWebResponse testResult = null;
            try
            {
                string fullURL = protocol + url;
                log4.Debug("Calling " + fullURL);
                testResult = (HttpWebResponse)HttpWebRequest.Create(fullURL).GetResponse();

                using (StreamReader sr = new StreamReader(testResult.GetResponseStream()))
                {
                    testRequestResult = sr.ReadToEnd();
                }
                testResult.Close();
            }
            catch (Exception ex)
            {
                log4.Error("Could not get testdata from reddox (http), URL " + url, ex);
                testRequestResult = string.Empty;
            }
            finally
            {
                if (testResult != null)
                    testResult.Close();
            }

            // An empty HTTP body counts the same as an error and triggers the HTTPS attempt.
            if (string.IsNullOrEmpty(testRequestResult))
            {
                protocol = "https://";
                try
                {
                    string fullURL = protocol + url;
                    log4.Debug("Calling " + fullURL);
                    HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(fullURL);

                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    request.ServerCertificateValidationCallback = delegate (object obj, System.Security.Cryptography.X509Certificates.X509Certificate X509certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
                    {
                        return true;
                    };

                    testResult = (HttpWebResponse)request.GetResponse();

                    using (StreamReader sr = new StreamReader(testResult.GetResponseStream()))
                    {
                        testRequestResult = sr.ReadToEnd();
                    }
                    testResult.Close();
                }
                catch (Exception ex)
                {
                    log4.Error("Could not get testdata from reddox (https), URL " + url, ex);
                    testRequestResult = string.Empty;
                }
                finally
                {
                    if (testResult != null)
                        testResult.Close();
                }
            }

            return testRequestResult;
        }
    }

    /// <summary>
    /// Agent entry point that checks its two parameters and delegates the health check to
    /// ReddoxxOverallFuncs.
    /// </summary>
    [AgentAttribute("ReddoxxOverallHealthAgent", "533D83D3-010F-4bd1-9297-6186B36EF2BD", true, Author = "Alex Example", Version = "1.0.511.0", CreateDate = "19.06.2012", Category = "Network")]
    public class ReddoxxOverallHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ReddoxxOverallFuncs));
        private ReddoxxOverallFuncs funcs = new ReddoxxOverallFuncs();

        public override Result execute()
        {
            // The result is created here and passed down, so values added by the check and the
            // summary added below end up on the same object.
            Result result = new Result("main", 100, Guid);

            // A missing parameter returns argMissing at once, without a summary entry.
            if (no_arguments())
            {
                result.State = ResultState.argMissing;
                return result;
            }

            try
            {
                string host = Parameter["reddoxxHost"];
                string reportLevel = Parameter["reportLevel"];

                // Interval comes from the base agent and is passed on to size the appliance
                // timeout.
                result = funcs.getReddoxOverallStatus(host, reportLevel, Interval, result);
            }
            catch (Exception ex)
            {

                // Exceptions that escape the parameter reads or the check are reported with a
                // fixed message and an unknownInitErr entry.
                log4.Error("Reddoxx OverallHealth action", ex);
                result.Message = "An unknown error occured during the initialisation of our Reddox Health check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.criticalError));
                result.State = ResultState.criticalError;
            }

            // summary mirrors the final state, whichever path set it.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// True when either reddoxxHost or reportLevel is empty according to the base class check.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("reddoxxHost")
                || isParameterEmpty("reportLevel"))
            {
                return true;
            }
            return false;
        }

        public override string getList(string information)
        {
            // This agent offers no listing; any call throws.
            throw new NotSupportedException();
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> toReturn = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                // Each discovery result is keyed by host, and one whose data contains the
                // lowercase text reddoxx gets a configuration.
                foreach (var element in Helpers.SNMPDiscover.SNMPDiscover.getDiscoverResults())
                {
                    if (element.Value.Data.Contains("reddoxx"))
                    {
                        string shortHeader = element.Key;
                        // Host names longer than 15 characters are cut to their first 15 for the
                        // display name.
                        if (shortHeader.Length > 15)
                            shortHeader = shortHeader.Substring(0, 15);

                        QuaneVex.Agent.AgentConfiguration c = new QuaneVex.Agent.AgentConfiguration(AgentType, "Reddoxx Health (" + shortHeader + ")", 30);
                        c.addSetting("reddoxxHost", element.Key);
                        // New configurations default to reportLevel warning, which rates appliance
                        // warnings as critical.
                        c.addSetting("reportLevel", "warning");
                        toReturn.Add(c);
                    }
                }
            }
            catch (Exception e1)
            {
                // A discovery failure is logged, and the configurations built so far are still
                // returned.
                log4.Error("Reddoxx OverallHealth isInstallable", e1);
            }

            return toReturn;
        }
    }
}
