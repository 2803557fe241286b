/*
 * Runs a monitoring check that sends an HTTP request to a configured website and compares the
 * returned status code with an expected code, producing an OK or CRITICAL Result.
 * HTTPStatusAgent.execute reads and converts the agent parameters, then hands everything to
 * HTTPStatusFuncs.getHTTPStatusResult. That method optionally validates proxy credentials,
 * normalises the URL and calls getStatus repeatedly until the expected code appears or the retry
 * budget runs out. getStatus times the request and, on a proxy error page, strips the HTML into
 * plain text for the message. The final Result carries a text summary, per-check sub-values and a
 * ResponseTime measurement.
 */
using System;
using System.Net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using log4net;
using QuaneVex.Agents.Helpers.Windows;
using System.Collections.Generic;
using QuaneVex.Agent;

namespace QuaneVex.Agents.HTTPStatusAgent
{
    [AgentAttribute("HTTPStatusAgent",
                          "FE6B30E8-63DE-42b9-9E66-CEF320E5E69C",
                          true,
                          Author = "John Example",
                          Version = "1.0",
                          CreateDate = "07.08.2008",
                          Category = "Network")]
    public class HTTPStatusAgent : Agent.Generics.GenericAgent
    {
        /// <summary>
        /// Logger shared by all agent instances; the init failure branch in execute writes here.
        /// </summary>
        static readonly ILog log4 = LogManager.GetLogger(typeof(HTTPStatusAgent));
        /// <summary>
        /// One helper per agent instance; its Stopwatch is reused across every request this agent
        /// makes.
        /// </summary>
        HTTPStatusFuncs funcs = new HTTPStatusFuncs();

        /// <summary>
        /// Returns UNKNOWN without contacting anything when website or status is missing. Any
        /// exception thrown while reading parameters or running the check turns the result
        /// CRITICAL. A "summary" value mirroring the final state is always added last.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            if (no_arguments())
            {
                result.State = ResultState.UNKNOWN;
                return result;
            }
            try
            {
                string proxy = String.Empty, username = String.Empty, password = String.Empty, domain = String.Empty;
                int proxyPort = 0;
                // One attempt by default; errorRate is the total number of requests
                // getHTTPStatusResult may make before giving up.
                int errorCount = 1;
                bool reverse = false;
                // Milliseconds, passed straight to HttpWebRequest.Timeout.
                int timeout = 30000; //30 sec

                // A non-numeric status throws here and ends in the outer catch as CRITICAL, unlike
                // timeout further down.
                int status = Int32.Parse(base.Parameter["status"]);
                string website = base.Parameter["website"];
                // errorRate and ProxyPort are parsed outside any inner try, so a bad value makes
                // the whole check CRITICAL.
                if (!base.isParameterEmpty("errorRate"))
                {
                    errorCount = Int32.Parse(base.Parameter["errorRate"]);
                }
                else
                    errorCount = 1;
                if (!base.isParameterEmpty("Proxy"))
                {
                    proxy = base.Parameter["Proxy"];
                }
                if (!base.isParameterEmpty("ProxyPort"))
                {
                    proxyPort = Int32.Parse(base.Parameter["ProxyPort"]);
                }
                if (!base.isParameterEmpty("Username"))
                {
                    username = base.Parameter["Username"];
                }
                if (!base.isParameterEmpty("Password"))
                {
                    password = base.Parameter["Password"];
                }
                try
                {
                    if (!base.isParameterEmpty("reverse"))
                    {
                        // TryParse leaves reverse false when the text is not a valid boolean.
                        Boolean.TryParse(base.Parameter["reverse"], out reverse);
                    }
                }
                catch (Exception) { }
                try
                {
                    if (!base.isParameterEmpty("Domain"))
                    {
                        domain = base.Parameter["Domain"];
                    }
                    // The helper's two array entries replace username and domain; if it throws,
                    // the values given in the parameters are kept.
                    string[] solver = OSTools.getUserInfoFromUserandDomainSetting(username, domain);
                    username = solver[0];
                    domain = solver[1];
                }
                catch (Exception) { }
                Boolean ignoreCertValidation = false;
                try
                {
                    if (!base.isParameterEmpty("ignoreCertValidation"))
                    {
                        Boolean.TryParse(base.Parameter["ignoreCertValidation"], out ignoreCertValidation);
                    }
                }
                catch (Exception) { }
                try
                {
                    if (!base.isParameterEmpty("timeout"))
                    {
                        // An unparsable timeout is swallowed by the catch below, so the 30000 ms
                        // default stays.
                        timeout = Int32.Parse(base.Parameter["timeout"]);
                    }
                }
                catch (Exception) { }
                // The returned Result replaces the local one; getHTTPStatusResult also writes into
                // the instance passed in.
                result = funcs.getHTTPStatusResult(website, status, errorCount, ignoreCertValidation, proxy, proxyPort, username, password, domain, timeout, reverse, result);
            }
            catch (Exception ex)
            {
                log4.Error("HTTP Status funcs , init", ex);
                result.Message = "Unknown error occured while initializing our HTTP Status check!";
                result.State = ResultState.CRITICAL;
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
            }
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// Not supported by this agent; any caller gets an exception.
        /// </summary>
        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// True when either required parameter is empty; execute then reports UNKNOWN.
        /// </summary>
        public bool no_arguments()
        {
            return base.isParameterEmpty("website") || base.isParameterEmpty("status");
        }

        /// <summary>
        /// Not supported by this agent; any caller gets an exception.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
    /// <summary>
    /// Performs the actual HTTP check and builds the result text; holds a Stopwatch that getStatus
    /// resets for each request.
    /// </summary>
    public class HTTPStatusFuncs
    {
        static readonly ILog log4 = LogManager.GetLogger(typeof(HTTPStatusAgent));
        System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Convenience overload that fills in the 30000 ms default timeout.
        /// </summary>
        public Result getHTTPStatusResult(String website, int statusCode, int errorRate, Boolean ignoreCertValidation, String proxy, int proxyport, String username, String password, String domain, bool reverse, Result result)
        {
            return getHTTPStatusResult(website, statusCode, errorRate, ignoreCertValidation, proxy, proxyport, username, password, domain, 30000, reverse, result);
        }

        /// <summary>
        /// Works in two phases: setup (proxy and credential checks, URL prefixing), then the
        /// request loop, which runs only if the result state is still OK. The reverse flag inverts
        /// the verdict: with reverse true, a code that differs from statusCode is OK and an equal
        /// one is CRITICAL. The caller's Result is changed in place and returned.
        /// </summary>
        public Result getHTTPStatusResult(String website, int statusCode, int errorRate, Boolean ignoreCertValidation, String proxy, int proxyport, String username, String password, String domain, int timeout, bool reverse, Result result)
        {
            System.Text.StringBuilder message = new System.Text.StringBuilder();
            message.AppendLine("HTTP Status Overview");
            Boolean useProxy = false;
            try
            {
                // ResponseTime is stored in this time-based measurement set both on success and in
                // the execution error branch.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.TimeDelta);
                //userAuth
                if (!proxy.Equals(String.Empty) && proxyport > 0)
                {
                    useProxy = true;
                }
                // Credentials are checked only for a proxy and only when user, password and domain
                // are all non-empty; a failed check sets CRITICAL, which skips the request phase.
                if (useProxy && !username.Equals(String.Empty) && !password.Equals(String.Empty) && !domain.Equals(String.Empty))
                {
                    try
                    {
                        if (!SecurityTools.validateCredentials(domain, username, password))
                        {
                            message.AppendLine("The credentials you have entered are false! Please re-check your settings!");
                            result.State = ResultState.CRITICAL;
                            result.addValue("credErr", new ResultValue(ResultState.CRITICAL));
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error("HTTP Status userAuth", ex);
                    }
                }
                if (!website.Contains("http://") && !website.Contains("https://"))
                {
                    website = "http://" + website;
                }
            }
            catch (Exception ex)
            {
                log4.Error("HTTP Status funcs , main error", ex);
                message.AppendLine("Unknown error occured while initializing our HTTP Status check!");
                result.State = ResultState.CRITICAL;
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
            }
            // Requests are made only if setup left the state OK, so credential or setup failures
            // send no request.
            if (result.State == ResultState.OK)
            {
                try
                {
                    WebResult wr = new WebResult();
                    // Retries until the code equals statusCode, whatever reverse is set to. A
                    // do-while always makes at least one request, even for errorRate 0. Example:
                    // errorRate 3 with a mismatch every time makes three requests and sleeps 5 s
                    // after each, about 15 s of waiting.
                    do
                    {
                        wr = getStatus(website, useProxy, proxy, proxyport, username, password, domain, ignoreCertValidation, timeout);
                        if (((int)wr.Status != statusCode) || wr.NoCode)
                        {
                            errorRate--;
                            System.Threading.Thread.Sleep(5000);
                        }
                        else
                        {
                            // A match ends the loop at once.
                            errorRate = 0;
                        }
                    } while (errorRate > 0);
                    // NoCode here means the last attempt got no HTTP response at all, so no code
                    // comparison is possible.
                    if (wr.NoCode)
                    {
                        result.State = ResultState.CRITICAL;
                        ResultValue rvSub = new ResultValue(ResultState.CRITICAL);
                        message.AppendLine("--ERROR: No status code could be received!");
                        if (!String.IsNullOrEmpty(wr.Message))
                        {
                            rvSub.addValue("msg", wr.Message);
                            message.AppendLine("---MSG: " + wr.Message);
                        }
                        result.addValue("noCode", rvSub);
                    }
                    else
                    {
                        ResultValue rvSub = null;
                        // First of four cases covering match/mismatch against reverse; the
                        // wr.NoCode test is already false in this branch.
                        if ((((int)wr.Status != statusCode) || wr.NoCode) && !reverse)
                        {
                            message.AppendLine("--ERROR: HTTP Status code is " + wr.Status.ToString() + "( Your compare status is " + ((HttpStatusCode)statusCode).ToString());
                            result.State = ResultState.CRITICAL;
                            rvSub = new ResultValue(ResultState.CRITICAL);
                        }
                        else if (((int)wr.Status != statusCode) && reverse)
                        {
                            message.AppendLine("--OK: HTTP Status code is " + wr.Status.ToString() + "( Your compare status is " + ((HttpStatusCode)statusCode).ToString());
                            rvSub = new ResultValue(ResultState.OK);
                        }
                        else if (((int)wr.Status == statusCode) && !reverse)
                        {
                            message.AppendLine("--OK: HTTP Status code is " + wr.Status.ToString());
                            rvSub = new ResultValue(ResultState.OK);
                        }
                        else // error, because statuscode is equal to the checkstatus code but it should be different
                        {
                            message.AppendLine("--ERROR: HTTP Status code is " + wr.Status.ToString());
                            rvSub = new ResultValue(ResultState.CRITICAL);
                            result.State = ResultState.CRITICAL;
                        }
                        // Both codes are rendered as HttpStatusCode names, e.g. 404 becomes
                        // "NotFound".
                        rvSub.addValue("selCode", ((HttpStatusCode)statusCode).ToString());
                        rvSub.addValue("foundCode", wr.Status.ToString());
                        if (!String.IsNullOrEmpty(wr.Message))
                        {
                            rvSub.addValue("msg", wr.Message);
                            message.AppendLine("---MSG: " + wr.Message);
                        }
                        // -1 is WebResult's "not measured" marker; only a real timing is reported.
                        if (!wr.TotalMilliSeconds.Equals(-1d))
                        {
                            result.MeasurementValues.setValue("ResponseTime", wr.TotalMilliSeconds);
                            message.AppendLine("---Response time: " + Math.Round(wr.TotalMilliSeconds, 1).ToString() + " ms");
                            rvSub.addValue("rspTime", wr.TotalMilliSeconds);
                        }
                        result.addValue("httpInfo", rvSub);
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("HTTP Status funcs , main exec", ex);
                    message.AppendLine("Unknown error occured while executing our HTTP Status check!");
                    result.State = ResultState.CRITICAL;
                    // Unexpected failures record a fixed 5000 ms response time, so the measurement
                    // still gets a value.
                    result.MeasurementValues.setValue("ResponseTime", 5000d);
                    result.addValue("unknownErr", new ResultValue(ResultState.CRITICAL));
                }
            }
            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// Makes one request and returns its status, message and elapsed time. Defaults are
        /// SeeOther with NoCode true. Only WebException is handled here; other exceptions reach the
        /// caller's catch. When a WebException carries no response, reading StatusCode fails,
        /// NoCode stays true and the exception text becomes the message.
        /// </summary>
        private WebResult getStatus(String website, Boolean useProxy, String proxy, int port, String username, String password, String domain, Boolean ignoreCertValidation, int timeout)
        {
            System.Net.HttpWebResponse response = null;
            WebResult webResult = new WebResult();
            webResult.Message = String.Empty;
            webResult.Status = HttpStatusCode.SeeOther;
            webResult.TotalMilliSeconds = -1d;
            try
            {
                // Adds TLS 1.2 to the process-wide protocol set; the OR keeps any protocols
                // already enabled.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; //enable TLS 1.2
                System.Net.HttpWebRequest webreq = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(website);

                webreq.UserAgent = "Mozilla/5.0 (Linux; U; Android 2.2; en-us; Nexus One Build/FRF91) AppleWebKit/533.1 (KHTML, like Gecko) Version/4.0 Mobile Safari/533.1";
                if (ignoreCertValidation == true)
                {
                    // Accepting every certificate lets sites with invalid certificates still
                    // return a status code.
                    webreq.ServerCertificateValidationCallback = (sender, cert, chain, error) => true;
                }
                if (useProxy)
                {
                    if (!proxy.Contains("http://"))
                    {
                        proxy = "http://" + proxy;
                    }
                    proxy = proxy + ":" + port.ToString() + "/";
                    System.Net.WebProxy prox = new System.Net.WebProxy(proxy, false);
                    if (!String.IsNullOrEmpty(username))
                    {
                        prox.Credentials = new System.Net.NetworkCredential(username, password, domain);
                    }
                    webreq.Proxy = prox;
                }
                webreq.Timeout = timeout;
                timer.Reset();
                timer.Start();
                // The timed span covers the whole GetResponse call, including name resolution and
                // network latency.
                response = (System.Net.HttpWebResponse)webreq.GetResponse(); //inklusive DNSResolving und Netzwerzklatenz
                timer.Stop();
                webResult.Status = response.StatusCode;
                webResult.NoCode = false;
            }
            catch (System.Net.WebException ex)
            {
                try
                {
                    // HTTP error codes such as 404 or 500 arrive as WebException; their response
                    // still holds the code, so it counts as received.
                    response = (HttpWebResponse)ex.Response;
                    webResult.Status = response.StatusCode;
                    webResult.NoCode = false;
                    log4.Debug("Status Code " + webResult.Status.ToString());
                    // With a proxy, the error body may be a proxy page, so its visible text is
                    // added to the message.
                    if (useProxy)
                    {
                        System.IO.Stream webStream = ex.Response.GetResponseStream();
                        System.Text.StringBuilder proxyMessage = readWebsite(webStream);
                        webResult.Message = Environment.NewLine + "ProxyContent : " + getTextFromHTML(proxyMessage.ToString());
                    }
                }
                catch (Exception errex)
                {
                    log4.Error("HTTPStatus getStatus in WebEx", errex);
                    webResult.Message = ex.Message.ToString();
                }
            }
            finally
            {
                try
                {
                    if (timer.IsRunning) { timer.Stop(); }
                    // Runs on success and on caught errors alike, so the elapsed time is recorded
                    // even for failed requests, including time spent before a timeout.
                    webResult.TotalMilliSeconds = Math.Round(timer.Elapsed.TotalMilliseconds, 2);
                    if (response != null)
                    {
                        response.Close();
                    }
                }
                catch (Exception) { }
            }
            return webResult;
        }

        /// <summary>
        /// Reads the stream in 1024-byte chunks until Read returns 0. ASCII decoding turns any byte
        /// above 127 into '?'.
        /// </summary>
        private System.Text.StringBuilder readWebsite(System.IO.Stream webStream)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            String readLine = null;
            int count = 0;
            byte[] buf = new byte[1024];
            do
            {
                count = webStream.Read(buf, 0, buf.Length);
                if (count != 0)
                {
                    readLine = System.Text.Encoding.ASCII.GetString(buf, 0, count);
                    sb.Append(readLine);
                }
            } while (count > 0);
            return sb;
        }

        /// <summary>
        /// Strips CSS comments first, then the first style block, then all tags. Runs of blank
        /// lines are then collapsed; the loops repeat because one Replace pass turns three line
        /// breaks into two, not one.
        /// </summary>
        private string getTextFromHTML(String inputString)
        {
            String myresult = StripHTML(StripCSS(StripComments(inputString)));
            while (myresult.Contains("\r\n\r\n"))
            {
                myresult = myresult.Replace("\r\n\r\n", "\r\n");
            }
            while (myresult.Contains("\n\n"))
            {
                myresult = myresult.Replace("\n\n", "\n");
            }
            return myresult;
        }

        private String StripHTML(String inputString)
        {
            // Lazy match removes each tag separately, including tags that span lines.
            return System.Text.RegularExpressions.Regex.Replace(inputString, "<(.|\\n)*?>", String.Empty);
        }

        /// <summary>
        /// Removes only the first style block, from "&lt;style" up to but not including
        /// "&lt;/style&gt;". The remaining closing tag is removed later by StripHTML. Input is
        /// returned unchanged when either marker is missing or the end comes before the start.
        /// </summary>
        private String StripCSS(String inputString)
        {
            int styleStart = inputString.IndexOf("<style", 0);
            int styleEnd = inputString.IndexOf("</style>");
            if (styleStart < 0 || styleEnd < styleStart)
            {
                return inputString;
            }
            return inputString.Remove(styleStart, (styleEnd - styleStart));
        }

        private String StripComments(String inputString)
        {
            while (inputString.Contains("/*"))
            {
                inputString = inputString.Remove(inputString.IndexOf("/*", 0), (inputString.IndexOf("*/", 0) + 2 - inputString.IndexOf("/*", 0)));
            }
            return (inputString);
        }

        /// <summary>
        /// Returns the text between a title tag and "&lt;/title&gt;"; the greedy pattern extends to
        /// the last "&lt;/title&gt;" in the input, and an empty string comes back when nothing
        /// matches.
        /// </summary>
        public string getTitle(String inputString)
        {
            return System.Text.RegularExpressions.Regex.Match(inputString, @"(?<=<title.*>)([\s\S]*)(?=</title>)").ToString();
        }

        /// <summary>
        /// Carries one request's outcome from getStatus to getHTTPStatusResult.
        /// </summary>
        private class WebResult
        {
            /// <summary>
            /// Stays true until a status code has actually been read from a response.
            /// </summary>
            private Boolean noCode = true;

            public Boolean NoCode
            {
                get { return noCode; }
                set { noCode = value; }
            }

            private System.Net.HttpStatusCode status;

            public System.Net.HttpStatusCode Status
            {
                get { return status; }
                set { status = value; }
            }

            private String message = String.Empty;

            public String Message
            {
                get { return message; }
                set { message = value; }
            }

            /// <summary>
            /// -1 means no timing was recorded; getHTTPStatusResult skips the measurement for it.
            /// </summary>
            private double totalMilliSeconds = -1d;

            public double TotalMilliSeconds
            {
                get { return totalMilliSeconds; }
                set { totalMilliSeconds = value; }
            }
        }

    }
}
