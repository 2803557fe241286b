/*
 * Runs one health check against the mail server's JSON-RPC admin API. It logs in, reads the queue
 * size and summed hourly chart values for received and spam messages, compares each to its
 * threshold, and then logs out. The instance holds shared state: doLogin sets the auth token and
 * cookie container, and every later request reuses them. Each step also appends its lines to
 * oldMessage, which becomes the result's Message at the end. Login must run first, and data is
 * read only while the state is still Okay. Logout is attempted whatever happened before it. Any
 * exceeded threshold sets the state to Error, and nothing here sets it back to Okay.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using Newtonsoft.Json;
using log4net;
using Newtonsoft.Json.Linq;
using System.IO;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using System.ServiceProcess;

namespace QuaneVex.Agents.KerioConnectMessageAgent
{
    internal class KerioConnectMessageFuncs
    {
        /// <summary>
        /// Logger instance
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(KerioConnectMessageAgent));
        /// <summary>
        /// This is the Windows service name the agent queries in getConfigurations to decide
        /// whether to offer a configuration.
        /// </summary>
        public static readonly string SERVICE = "KerioMailServer";

        /// <summary>
        /// Kerio Connect API cookies
        /// </summary>
        private CookieContainer cookie = new CookieContainer();

        /// <summary>
        /// Kerio Connect API auth Token
        /// </summary>
        private string authToken = string.Empty;

        /// <summary>
        /// string builder
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Constructor for Kerio Connect Message agent. 
        /// </summary>
        public KerioConnectMessageFuncs()
        {
        }

        /// <summary>
        /// get Kerio Connect information
        /// </summary>
        /// <returns>Result</returns>
        public Result getKerioConnectMsgInfo(string host, int port, string username, string password, int maxQueueSize, int maxReceive, int maxSpam,
            Result result)
        {
            // A fresh buffer per run, so lines from an earlier run on the same instance don't leak
            // into this one.
            this.oldMessage = new StringBuilder();
            this.oldMessage.AppendLine("Kerio Connect Health Overview");
            this.oldMessage.AppendLine("--------------------------------------------------------");

            //
            //try to connect!
            //
            try
            {
                // doLogin only ever sets Error. So for the data branch to run, the state passed in
                // by the caller must already be Okay.
                result = this.doLogin(host, port, username, password, result);
                // This must exist before getQueueSize and the statistics code call setValue. If
                // login throws, this line is skipped, but the data branch is then skipped too
                // because the state is Error.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Number);
            }
            catch (System.Exception ex)
            {
                log4.Error("Kerio Message, init", ex);
                result.Message = "Unknown error occured while initalising our Kerio Connect Message check!";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            //
            //get data
            //
            if (result.State == ResultState.Okay)
            {
                try
                {
                    // A queue over its limit sets Error but does not stop the statistics below
                    // from being read.
                    result = this.getQueueSize(host, port, maxQueueSize, result);

                    this.oldMessage.AppendLine();
                    this.oldMessage.AppendLine("Mail Staticstics (24 Hours)");
                    this.oldMessage.AppendLine("----------------------------------------");
                    //get stats
                    double msgReceived = this.getStatisticFromChart(host, port, "Messages", "Received");
                    double msgSpam = this.getStatisticFromChart(host, port, "Messages", "Spam");

                    // The container starts Unknown. Per-check states go into its children rcvState
                    // and spamState.
                    ResultValue baseStat = new ResultValue(ResultState.Unknown);
                    // The comparison is strict. With maxReceive 5000, a count of 5000 is OK and
                    // 5001 sets rcvState and the overall state to Error.
                    if (msgReceived > maxReceive)
                    {
                        this.oldMessage.AppendLine("--ERROR, Messages received: " + msgReceived.ToString()); result.State = ResultState.Error;
                        baseStat.addValue("rcvState", ResultState.Error);
                    }
                    else
                    {
                        this.oldMessage.AppendLine("--OK, Messages received: " + msgReceived.ToString());
                        baseStat.addValue("rcvState", ResultState.Okay);
                    }

                    baseStat.addValue("rcvStateStr", msgReceived);

                    // The spam check follows the same rule: with maxSpam 100, a count of 101 is an
                    // error and 100 is not.
                    if (msgSpam > maxSpam)
                    {
                        this.oldMessage.AppendLine("--ERROR, Messages detected as spam: " + msgSpam.ToString()); result.State = ResultState.Error;
                        baseStat.addValue("spamState", ResultState.Error);
                    }
                    else
                    {
                        this.oldMessage.AppendLine("--OK, Messages detected as spam: " + msgSpam.ToString());
                        baseStat.addValue("spamState", ResultState.Okay);
                    }

                    baseStat.addValue("spamStateStr", msgSpam);

                    result.addValue("baseStat", baseStat);
                    result.MeasurementValues.setValue("Messages received (24 hours)", msgReceived);
                    result.MeasurementValues.setValue("Messages spam (24 hours)", msgSpam);
                }   //throws exception if items missing
                catch (System.Exception ex)
                {
                    log4.Error("Kerio Message, exec", ex);
                    result.Message = "Unknown error occured while executing our Kerio Connect Message check!";
                    result.State = ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }

            //
            //clean logoff
            //
            try
            {
                // Logout is attempted even after errors, and its failures are swallowed, so the
                // outcome of the check never depends on it.
                this.doLogout(host, port);
            }
            catch (System.Exception) { }


            // The buffer replaces any Message set earlier in this method. The exception details
            // remain only in the log.
            result.Message = this.oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// get chart statistics
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="classname"></param>
        /// <param name="statValue"></param>
        private double getStatisticFromChart(string host, int port, string classname, string statValue)
        {
            // Uses the token and cookies from doLogin. Without a successful login, the server gets
            // no X-Token.
            HttpWebRequest httpWebRequest = KerioHelper.createBasicWebRequest(host, port, this.authToken, this.cookie);

            JObject jResult = KerioHelper.buildBaseObj("Statistics.getChartData", this.authToken);
            JObject jParam = new JObject();
            jParam["classname"] = classname;
            jParam["name"] = statValue;
            // Requests the chart at the scale given by Scale.hours. The sum below covers whatever
            // points the server returns at that scale.
            jParam["scaleId"] = (int)Scale.hours;
            jParam["application"] = KerioHelper.getApplicationObj();
            jResult.Add("params", jParam);

            string data = jResult.ToString();

            var buf = Encoding.ASCII.GetBytes(data);

            // ContentLength is set before the request stream is opened, since HttpWebRequest
            // requires this for a body of declared length.
            httpWebRequest.ContentLength = buf.Length;

            using (StreamWriter swJson = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                swJson.Write(jResult.ToString());
            }

            // A non-success HTTP status makes GetResponse throw WebException, which reaches the
            // caller's catch.
            HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

            // Get to answer
            string json = string.Empty;
            using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
            {
                json = sr.ReadToEnd();
            }

            JObject jsonResult = JObject.Parse(json);

            // Only rowValues[0] is used. A missing key or an empty rowValues throws, and the
            // caller turns that into Error. For example, a row of [10, 0, 3] returns 13.
            return KerioHelper.getSumFromChartValues((JArray)jsonResult["result"]["chartData"]["rowValues"][0]);
        }

        /// <summary>
        /// get queue size
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        private Result getQueueSize(string ip, int port, int maxQueue, Result result)
        {
            // Sends a request carrying the session token and cookies from doLogin, like every
            // other data call.
            HttpWebRequest httpWebRequest = KerioHelper.createBasicWebRequest(ip, port, this.authToken, this.cookie);

            JObject jResult = KerioHelper.buildBaseObj("Queue.get", this.authToken);
            JObject jParam = new JObject();
            // Sorted by folderName ascending, starting at 0 with a limit of 50. The item count is
            // taken from the response's totalItems, not from the listed rows.
            jParam["query"] = KerioHelper.buildQuery("folderName", 0, 50);
            jParam["application"] = KerioHelper.getApplicationObj();
            jResult.Add("params", jParam);

            string data = jResult.ToString();

            var buf = Encoding.ASCII.GetBytes(data);

            httpWebRequest.ContentLength = buf.Length;

            using (StreamWriter swJson = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                swJson.Write(jResult.ToString());
            }

            HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

            // Get to answer
            string json = string.Empty;
            using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
            {
                json = sr.ReadToEnd();
            }

            JObject jsonResult = JObject.Parse(json);
            JObject queueResult = (JObject)jsonResult["result"];

            // Parsed through the value's string form. A missing key or a non-integer value throws
            // to the caller.
            int totalItems = int.Parse(((JValue)queueResult["totalItems"]).Value.ToString());
            // Joins value and units with a space. For example, value 12 and units "MB" give "12
            // MB", which is used only for display.
            string size = ((JValue)queueResult["volume"]["value"]).Value.ToString() + " " + ((JValue)queueResult["volume"]["units"]).Value.ToString();

            ResultValue baseStat = null;
            // The comparison is strict: with maxQueue 10, ten queued items are OK and eleven set
            // the overall state to Error.
            if (totalItems > maxQueue)
            {
                oldMessage.AppendLine("--ERROR: " + totalItems.ToString() + " items in queue ( size of " + size + " )");
                baseStat = new ResultValue(ResultState.Error);
                result.State = ResultState.Error;
            }
            else
            {
                oldMessage.AppendLine("--OK: " + totalItems.ToString() + " items in queue ( size of " + size + " )");
                baseStat = new ResultValue(ResultState.Okay);
            }

            // The count is stored both on this value and as a measurement below, so it appears in
            // the structured result and in the metrics.
            baseStat.addValue("count", totalItems);
            baseStat.addValue("size", size);


            result.addValue("queueInfo", baseStat);
            result.MeasurementValues.setValue("Items in queue", totalItems);
            return result;
        }

        /// <summary>
        /// get login stats
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        private Result getStatistics(string ip, int port, int maxReceive, int maxSend, int maxRcvMB, int maxSendMB, int maxFailures, Result result)
        {
            HttpWebRequest httpWebRequest = KerioHelper.createBasicWebRequest(ip, port, this.authToken, this.cookie);

            JObject jResult = KerioHelper.buildBaseObj("Statistics.get", this.authToken);
            JObject jParam = new JObject();
            jParam["application"] = KerioHelper.getApplicationObj();
            jResult.Add("params", jParam);

            string data = jResult.ToString();

            var buf = Encoding.ASCII.GetBytes(data);

            httpWebRequest.ContentLength = buf.Length;

            using (StreamWriter swJson = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                swJson.Write(jResult.ToString());
            }

            HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

            // Get to answer
            string json = string.Empty;
            using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
            {
                json = sr.ReadToEnd();
            }

            JObject jsonResult = JObject.Parse(json);

            double received = double.Parse(((JValue)jsonResult["received"]["count"]).Value.ToString());
            // The raw volume is divided by 1024 three times and rounded to one decimal. For
            // example, 5368709120 becomes 5.0.
            double receivedMB = (Math.Round(double.Parse(((JValue)jsonResult["received"]["volume"]["value"]).Value.ToString()) / 1024 / 1024 / 1024, 1));
            string receivedPrefix = ((JValue)jsonResult["received"]["volume"]["units"]).Value.ToString();

            double transmitted = double.Parse(((JValue)jsonResult["transmitted"]["count"]).Value.ToString());
            double transmittedMB = (Math.Round(double.Parse(((JValue)jsonResult["transmitted"]["volume"]["value"]).Value.ToString()) / 1024 / 1024 / 1024, 1));
            string transmittedPrefix = ((JValue)jsonResult["transmitted"]["volume"]["units"]).Value.ToString();

            int transient_failures = 0;
            int perm_failures = 0;

            // Transient and permanent failure counts are both checked against the single
            // maxFailures threshold.
            transient_failures = int.Parse(((JValue)jsonResult["failures"]["transientFailures"]).Value.ToString());
            perm_failures = int.Parse(((JValue)jsonResult["failures"]["permanentFailures"]).Value.ToString());

            // The container starts in Error. The per-check child states carry the actual outcomes.
            ResultValue baseStat = new ResultValue(ResultState.Error);

            // Each check is strict greater-than. Any exceeded limit sets the overall state to
            // Error, and passing checks leave the state unchanged.
            if (transmitted > maxSend) { this.oldMessage.AppendLine("--ERROR, Messages sent: " + transmitted.ToString()); result.State = ResultState.Error; baseStat.addValue("sendState", ResultState.Error); }
            else { this.oldMessage.AppendLine("--OK, Messages sent: " + transmitted.ToString()); baseStat.addValue("sendState", ResultState.Okay); }
            baseStat.addValue("sendStateStr", transmitted);

            if (received > maxReceive) { this.oldMessage.AppendLine("--ERROR, Messages received: " + received.ToString()); result.State = ResultState.Error; baseStat.addValue("rcvState", ResultState.Error); }
            else { this.oldMessage.AppendLine("--OK, Messages received: " + received.ToString()); baseStat.addValue("rcvState", ResultState.Okay); }
            baseStat.addValue("rcvStateStr", transmitted);

            if (transient_failures > maxFailures) { this.oldMessage.AppendLine("--ERROR, transient failures: " + transient_failures.ToString() + " ( messages dealyed )"); result.State = ResultState.Error; baseStat.addValue("delState", ResultState.Error); }
            else { this.oldMessage.AppendLine("--OK, transient failures: " + transient_failures.ToString() + " ( messages dealyed )"); baseStat.addValue("delState", ResultState.Okay); }
            baseStat.addValue("delStateStr", transient_failures);

            if (perm_failures > maxFailures) { this.oldMessage.AppendLine("--ERROR, permanent failures: " + perm_failures.ToString() + " ( messages undeliverable )"); result.State = ResultState.Error; baseStat.addValue("undState", ResultState.Error); }
            else { this.oldMessage.AppendLine("--OK, transient failures: " + perm_failures.ToString() + " ( messages undeliverable )"); baseStat.addValue("undState", ResultState.Okay); }
            baseStat.addValue("undStateStr", transient_failures);

            result.MeasurementValues.setValue("Messages Received", received);
            result.MeasurementValues.setValue("Messages Sent", transmitted);
            result.MeasurementValues.setValue("Messages Delayed", transient_failures);
            result.MeasurementValues.setValue("Messages Failures", perm_failures);
            result.addValue("baseStats", baseStat);

            // A threshold of -1 disables the traffic section. If either maxRcvMB or maxSendMB is
            // -1, both volume checks and their measurements are skipped.
            if (maxRcvMB != -1 && maxSendMB != -1)
            {
                this.oldMessage.AppendLine();
                this.oldMessage.AppendLine("Email Traffic Information");
                this.oldMessage.AppendLine("------------------------------------------------------------");

                ResultValue rv = new ResultValue(ResultState.Unknown);
                if (receivedMB > maxRcvMB)
                {
                    result.State = ResultState.Error;
                    this.oldMessage.AppendLine("ERROR, Received data is " + receivedMB.ToString() + " MB");
                    rv.addValue("recDataState", ResultState.Error);
                }
                else
                {
                    this.oldMessage.AppendLine("OK, Received data is " + receivedMB.ToString() + " MB");
                    rv.addValue("recDataState", ResultState.Okay);
                }
                rv.addValue("recDateStateStr", receivedMB);

                if (transmittedMB > maxSendMB)
                {
                    result.State = ResultState.Error;
                    this.oldMessage.AppendLine("ERROR, Sent data is " + transmittedMB.ToString() + " MB");
                    rv.addValue("sentDataState", ResultState.Error);
                }
                else
                {
                    this.oldMessage.AppendLine("OK, Sent data is " + transmittedMB.ToString() + " MB");
                    rv.addValue("sentDataState", ResultState.Okay);
                }
                rv.addValue("sentDataStateStr", transmittedMB);

                result.addValue("trafficInfo", rv);

                result.MeasurementValues.setValue("Sent data MB", transmittedMB);
                result.MeasurementValues.setValue("Received data MB", receivedMB);
            }
            return result;
        }

        /// <summary>
        /// login
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private Result doLogin(string ip, int port, string username, string password, Result result)
        {
            // On the first run no token exists yet, so the login request carries only the cookie
            // container.
            HttpWebRequest httpWebRequest = KerioHelper.createBasicWebRequest(ip, port, this.authToken, this.cookie);

            // Built by hand. It has the same envelope and application fields that
            // KerioHelper.buildBaseObj and getApplicationObj produce, minus the token.
            JObject jResult = new JObject();
            jResult["jsonrpc"] = "2.0";
            jResult["id"] = "1";
            jResult["method"] = "Session.login";
            JObject jParams = new JObject();
            jParams["userName"] = username;
            jParams["password"] = password;
            JObject jApp = new JObject();
            jApp["name"] = "Kerio Health Sensor";
            jApp["vendor"] = "QuaneVex";
            jApp["version"] = "2.0";
            jParams["application"] = jApp;
            jResult.Add("params", jParams);

            string data = jResult.ToString();

            // The body is measured as UTF-8, and the StreamWriter below also writes UTF-8 by
            // default.
            var buf = Encoding.UTF8.GetBytes(data);

            httpWebRequest.ContentLength = buf.Length;

            using (StreamWriter swJson = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                string json = "" + jResult;
                swJson.Write(json);
            }

            HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

            //get answer
            string json2 = string.Empty;
            using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
            {
                json2 = sr.ReadToEnd();
            }

            //check if error
            string err = KerioHelper.getError(json2);

            if (string.IsNullOrEmpty(err))
            {
                JObject jsonResult = JObject.Parse(json2);
                // The session token is kept for the X-Token header and "token" field of every
                // later request in this run.
                this.authToken = ((JValue)jsonResult["result"]["token"]).Value.ToString();
                // This is the same container passed in, now holding any cookies the login response
                // set.
                this.cookie = httpWebRequest.CookieContainer;
            }
            else
            {
                // A login error becomes a visible message line, an Error state and a "logInErr"
                // value carrying the server's text. That state stops the data calls.
                this.oldMessage.AppendLine("--Error: " + err);
                ResultValue rv = new ResultValue(ResultState.Error);
                result.State = ResultState.Error;
                rv.addValue("msg", err);
                result.addValue("logInErr", rv);
            }
            return result;
        }

        /// <summary>
        /// logout
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        private void doLogout(string ip, int port)
        {
            // The stored token and cookies identify the session to close.
            HttpWebRequest httpWebRequest = KerioHelper.createBasicWebRequest(ip, port, this.authToken, this.cookie);
            JObject jResult = new JObject();
            jResult["jsonrpc"] = "2.0";
            jResult["id"] = "1";
            jResult["method"] = "Session.logout";

            string data = jResult.ToString();

            var buf = Encoding.ASCII.GetBytes(data);

            httpWebRequest.ContentLength = buf.Length;

            using (StreamWriter swJson = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                swJson.Write(jResult.ToString());
            }

            HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

            // Get to answer
            string json = string.Empty;
            // The response body is read and discarded. Only a thrown exception would signal
            // failure, and the caller ignores it.
            using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
            {
                json = sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature. It accepts a certificate only
        /// when there are no SSL policy errors at all.
        /// </summary>
        public bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
    }
}
