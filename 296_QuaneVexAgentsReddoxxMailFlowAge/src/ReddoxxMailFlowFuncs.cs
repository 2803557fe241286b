/*
 * Judges the health of a mail appliance's mail flow through its roundtrip diagnose endpoint. Two
 * overloads do the same work: one fills a Result with state values, a text report and a
 * measurement, and the other fills an AgentResult with an error flag and a message. Each overload
 * first pings the host, then resolves its address and asks getStatusForReddoxx for the HTTP status
 * of the root page. The roundtrip endpoint is read only if those steps found no error. Every run
 * stores the newest message ID from the response in lastMessageID, and the next run looks that ID
 * up among the completed roundtrips. Both overloads share that one field, so calls to either one
 * move the same sequence forward.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using log4net;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Threading;
using System.Diagnostics;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.NetworkInfo;

namespace QuaneVex.Agents.ReddoxxMailFlowAgent
{
    public class ReddoxxMailFlowFuncs
    {
        /// <summary>
        /// The logger is keyed on the agent type, so these entries log under the agent's logger
        /// name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ReddoxxMailFlowAgent));
        /// <summary>
        /// Empty means no ID has been recorded yet; the next read of the endpoint then only records
        /// an ID and measures nothing.
        /// </summary>
        private string lastMessageID = string.Empty;      
        /// <summary>
        /// Adds values to the passed Result and overwrites its Message with the text report. It
        /// sets the state only to Critical and never raises it back, so one failed step keeps the
        /// whole result Critical.
        /// </summary>
        public Result getReddoxxMailFlowInformation(string reddoxxName, int interval, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Reddoxx Mailflow Overview");
            sb.AppendLine("------------------------------------");
            try
            {
                // These values go to the shared ping helper. A failed or throwing ping marks the
                // result Critical but does not stop the HTTP probe below.
                int attempts = 2;
                int timeout = 25000;
                if (!QuaneVex.Agents.Helpers.NetworkInfo.Network.pingDevice(reddoxxName, attempts, timeout))
                {
                    result.State = ResultState.Critical;
                    sb.AppendLine("--ERROR: Reddoxx (" + reddoxxName.ToString() + ") is not reachable (Ping failed)!!");
                    result.addValue("pingFail", new ResultValue(ResultState.Critical));
                }
            }
            catch (Exception)
            {
                result.State = ResultState.Critical;
                sb.AppendLine("--ERROR: Reddoxx (" + reddoxxName.ToString() + ") is not reachable (via Ping)!!");
                result.addValue("pingFail", new ResultValue(ResultState.Critical));
            }

            try
            {
                IPAddress ip = null;

                // A host name that is not a literal address is resolved by DNS, and its first
                // address is used. A failed lookup or an empty address list throws, and the catch
                // below reports it as "noHTTP".
                if (!IPAddress.TryParse(reddoxxName, out ip))
                {
                    IPAddress[] addresses = Dns.GetHostAddresses(reddoxxName);
                    ip = addresses[0];
                }

                // The probe uses the resolved address, while the roundtrip request below uses the
                // host name as given.
                HttpStatusCode httpStatus = this.getStatusForReddoxx(ip);

                if (httpStatus != HttpStatusCode.OK)
                {
                    result.State = ResultState.Critical;
                    sb.AppendLine("---ERROR: HTTP status is " + httpStatus.ToString());
                    ResultValue noHTTPval = new ResultValue(ResultState.Critical);
                    // Only the three access-denied codes add the extra "guidelineErr" warning; any
                    // other non-OK code is reported through "httpInfo" alone.
                    switch (httpStatus)
                    {
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.MethodNotAllowed:
                        case HttpStatusCode.Unauthorized:
                            sb.AppendLine("--INFO: The authorization guidelines has denied acces to this functionality. Please add the ip address of this server on the appliance config website");
                            result.addValue("guidelineErr", new ResultValue(ResultState.Warning));
                            break;
                    }

                    noHTTPval.addValue("code", httpStatus.ToString());
                    result.addValue("httpInfo", noHTTPval);
                }
                else
                {
                    sb.AppendLine("---OK: HTTP status is " + httpStatus.ToString());
                    ResultValue okHttp = new ResultValue(ResultState.Ok);
                    okHttp.addValue("code", httpStatus.ToString());
                    result.addValue("httpInfo", okHttp);
                }
            }
            catch (Exception ex)
            {
                log4.Error("Reddoxx Mail HTTP error", ex);
                result.State = ResultState.Critical;
                ResultValue noHTTPval = new ResultValue(ResultState.Critical);
                noHTTPval.addValue("msg", ex.Message);
                result.addValue("noHTTP", noHTTPval);
                sb.AppendLine("---ERROR: HTTP status is not available!");
                sb.AppendLine("-------Message: " + ex.Message);
            }
            // The roundtrip check runs only while the state is still Ok. After a failed ping or
            // HTTP probe, lastMessageID is left unchanged, so the next successful run still looks
            // for the older ID.
            if (result.State == ResultState.Ok)
            {
                HttpWebResponse response = null;
                try
                {

                    // The diagnose endpoint is addressed by host name under the fixed path
                    // /rws/diagnosemanager/diagnose/roundtrip/.
                    WebRequest httprequest = WebRequest.Create("http://" + reddoxxName + "/rws/diagnosemanager/diagnose/roundtrip/");
                    try
                    {
                        response = (HttpWebResponse)httprequest.GetResponse();
                    }
                    catch (WebException)
                    {
                        // A WebException on the first try gets exactly one retry, after a
                        // 10-second pause; a second failure records "apiError".
                        Thread.Sleep(10000);
                        try
                        {
                            httprequest = WebRequest.Create("http://" + reddoxxName + "/rws/diagnosemanager/diagnose/roundtrip/");
                            response = (HttpWebResponse)httprequest.GetResponse();
                        }
                        catch (WebException webEx)
                        {
                            log4.Debug("Reddoxx MailFlow, webEx", webEx);
                            result.State = ResultState.Critical;
                            ResultValue noApi = new ResultValue(ResultState.Critical);
                            noApi.addValue("msg", webEx.Message);
                            result.addValue("apiError", noApi);
                            sb.AppendLine("--ERROR: The Roundtrip api seems to be not accessible.");
                            sb.AppendLine("-------MSG: " + webEx.Message);
                        }
                    }
                    // Reached with an Ok state only when the first request or the retry returned a
                    // response.
                    if (result.State == ResultState.Ok)
                    {
                        string jsonresult = String.Empty;
                        int avgSecs = 0;
                        bool isValue = false;
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            jsonresult = reader.ReadToEnd();
                        }

                        log4.Debug("jsonResult for REDDOX MAIL: " + jsonresult);
                        if (!String.IsNullOrEmpty(jsonresult))
                        {
                            // The first property of the root object is taken as the newest message
                            // ID, and it is stored at the end of this block.
                            JToken token = JObject.Parse(jsonresult);
                            JProperty maintProperty = (JProperty)token.First;
                            // On the first run, or after a run that stored an empty ID, the else
                            // branch below only reports that monitoring has started.
                            if (this.lastMessageID != string.Empty)
                            {
                                foreach (var child in token.Children())
                                {
                                    if (child.Type == JTokenType.Property)
                                    {
                                        JProperty property = (JProperty)child;
                                        if (property.Name.Equals("Completed"))
                                        {
                                            // No loop stops early, so if several completed entries
                                            // carry the stored ID, the last one decides avgSecs.
                                            foreach (JObject entry in (JArray)property.Value)
                                            {
                                                string messageIDvalue = ((JValue)entry.Property("MessageID").Value).Value.ToString();
                                                if (messageIDvalue == this.lastMessageID)
                                                {
                                                    // RoundTripTime is split on ":" into hours, minutes
                                                    // and seconds. Backslashes are stripped from the
                                                    // first and third parts before parsing, and a part
                                                    // that is not a number throws into the outer catch.
                                                    string[] times = ((JValue)((JToken)entry.Property("RoundTripTime")).First).Value.ToString().Split(new string[] { ":" }, StringSplitOptions.None);
                                                    // For example, "00:01:35" gives a TimeSpan of 0 h 1
                                                    // min 35 s, so avgSecs is 95.
                                                    TimeSpan span = new TimeSpan(int.Parse(times[0].Replace("\\", "")), int.Parse(times[1]), int.Parse(times[2].Replace("\\", "")));
                                                    avgSecs = (int)Math.Round(span.TotalSeconds, 0);
                                                    isValue = true;
                                                }
                                            }
                                        }
                                    }
                                }
                                ResultValue msgInfo = null;
                                // The measurement window is interval * 60 seconds, with interval
                                // in minutes; for example, an interval of 5 gives 300.
                                result.MeasurementValues = new MeasurementValues(interval * 60, MeasurementUnit.s);
                                if (isValue)
                                {
                                    result.MeasurementValues.setValue("Roundtrip time in seconds", avgSecs);
                                    msgInfo = new ResultValue(ResultState.Ok);
                                    sb.AppendLine("---OK: Average round trip time is " + avgSecs.ToString() + " seconds!");
                                    msgInfo.addValue("avgSecs", avgSecs);
                                }
                                else
                                {
                                    result.State = ResultState.Critical;
                                    msgInfo = new ResultValue(ResultState.Critical);
                                    sb.AppendLine("---ERROR : Last round trip was not completed within the configured interval!");
                                    sb.AppendLine("-----INFO: Last used message ID was " + this.lastMessageID);
                                    // A missing completion is reported as interval * 60 + 1, one
                                    // second above the window, as a marker value.
                                    result.MeasurementValues.setValue("Roundtrip time in seconds", interval * 60 + 1);
                                }
                                sb.AppendLine("-----INFO: Last used message ID was " + this.lastMessageID);
                                msgInfo.addValue("lastID", this.lastMessageID);
                                result.addValue("msgInfo", msgInfo);
                            }
                            else
                            {
                                sb.AppendLine("---OK: Initalization of the Reddoxx Mailflow check has started!");
                                result.addValue("monStarted", new ResultValue(ResultState.Ok));
                            }
                            // The ID is stored only after the lookup above, so each run checks the
                            // message announced by the run before it, not its own.
                            this.lastMessageID = ((JValue)maintProperty.Value).Value.ToString();
                            // An empty ID marks the result Critical and also resets the cycle, so
                            // the next run counts as a first run again.
                            if (this.lastMessageID == string.Empty)
                            {
                                result.State = ResultState.Critical;
                                sb.AppendLine("--ERROR: No message has been sent! Please check via rxadmin if the mailflow check is working properly!");
                                result.addValue("noMsgSent", new ResultValue(ResultState.Critical));
                            }
                        }
                        else
                        {
                            // An empty body is logged and marked Critical, and lastMessageID is
                            // not updated.
                            log4.Error("Reddoxx Response is null or empty!");
                            result.State = ResultState.Critical;
                            result.addValue("responseNull", new ResultValue(ResultState.Critical));
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Reddoxx MailFlow read RoundTripTest", ex);
                    result.State = ResultState.Critical;
                    sb.AppendLine("An unknown error occured during the execution of our Reddoxx Mailflow check!");
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }
            }
            // The report replaces any message set earlier on the Result.
            result.Message = sb.ToString();
            return result;
        }
        /// <summary>
        /// The same check reported through an AgentResult: failures set IsError and append lines to
        /// Message, and the roundtrip time goes into MValues. It shares lastMessageID with the
        /// other overload.
        /// </summary>
        public AgentResult getReddoxxMailFlowInformation(string reddoxxName, int interval)
        {
            AgentResult agentResult = new AgentResult();
            try
            {
                // Pings with default settings and retries once after 10 seconds; only a second
                // failure sets IsError.
                Ping ping = new Ping();
                PingReply pr = ping.Send(reddoxxName);

                if (pr.Status != IPStatus.Success)
                {
                    Thread.Sleep(10000);
                    pr = ping.Send(reddoxxName);
                    if (pr.Status != IPStatus.Success)
                    {
                        agentResult.IsError = true;
                        agentResult.Message.AppendLine("Reddoxx (" + reddoxxName.ToString() + ") is not reachable (Ping failed)!!");
                        log4.Debug("Reddoxx MailFlow Ping Result : " + pr.Status.ToString());
                    }
                }
                // MValues starts without a window. A successful lookup at 414 replaces it, while
                // the not-completed branch writes its marker value into this one.
                agentResult.MValues = new MeasurementValues(MeasurementUnit.s);
            }
            catch (Exception)
            {
                agentResult.IsError = true;
                agentResult.Message.AppendLine("Reddoxx (" + reddoxxName.ToString() + ") is not reachable (via Ping)!!");
            }
            try
            {
                IPAddress ip = null;

                if (!IPAddress.TryParse(reddoxxName, out ip))
                {
                    IPAddress[] addresses = Dns.GetHostAddresses(reddoxxName);
                    ip = addresses[0];
                }

                HttpStatusCode httpStatus = this.getStatusForReddoxx(ip);

                if (httpStatus != HttpStatusCode.OK)
                {
                    agentResult.IsError = true;
                    // Unlike the other overload, every non-OK code appends a message here; the
                    // access-denied codes get the guidance text, and the rest get the bare status.
                    switch (httpStatus)
                    {
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.MethodNotAllowed:
                        case HttpStatusCode.Unauthorized:
                            agentResult.Message.AppendLine("Reddoxx(" + reddoxxName.ToString() + ") authorization guidelines has denied acces to this functionality. Please add the ip address of this server on the appliance config website");
                            break;
                        default:
                            agentResult.Message.AppendLine("Reddoxx(" + reddoxxName.ToString() + ") WebInterface delivers BAD HTTP status : " + httpStatus.ToString());
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Reddoxx MailFlow http status", ex);
                agentResult.IsError = true;
                agentResult.Message.AppendLine("Reddoxx (" + reddoxxName.ToString() + ") HTTP Status could not be read");
            }
            // The roundtrip endpoint is read only when neither the ping nor the HTTP probe set
            // IsError.
            if (!agentResult.IsError)
            {
                try
                {


                    // Unlike the other overload, there is no retry here, and any failure lands in
                    // the catch at the end.
                    HttpWebResponse response = (HttpWebResponse)WebRequest.Create("http://" + reddoxxName + "/rws/diagnosemanager/diagnose/roundtrip/").GetResponse();
                    string jsonresult = String.Empty;
                    int avgSecs = 0;
                    bool isValue = false;

                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        jsonresult = reader.ReadToEnd();
                    }
                    log4.Debug("jsonResult for REDDOX: " + jsonresult);

                    JToken token = JObject.Parse(jsonresult);
                    JProperty maintProperty = (JProperty)token.First;
                    if (this.lastMessageID != string.Empty)
                    {
                        foreach (var child in token.Children())
                        {
                            if (child.Type == JTokenType.Property)
                            {
                                JProperty property = (JProperty)child;

                                if (property.Name.Equals("Completed"))
                                {
                                    foreach (JObject entry in (JArray)property.Value)
                                    {
                                        string messageIDvalue = ((JValue)entry.Property("MessageID").Value).Value.ToString();
                                        if (messageIDvalue == this.lastMessageID)
                                        {
                                            string[] times = ((JValue)((JToken)entry.Property("RoundTripTime")).First).Value.ToString().Split(new string[] { ":" }, StringSplitOptions.None);

                                            TimeSpan span = new TimeSpan(int.Parse(times[0].Replace("\\", "")), int.Parse(times[1]), int.Parse(times[2].Replace("\\", "")));
                                            avgSecs = (int)Math.Round(span.TotalSeconds, 0);
                                            isValue = true;
                                            // One line for each matching entry, all kept when the
                                            // success message is rebuilt below.
                                            agentResult.Message.AppendLine("Message ID " + messageIDvalue + " needed " + Math.Round(span.TotalSeconds, 0).ToString() + " + seconds");
                                        }
                                    }
                                }
                            }
                        }

                        if (isValue)
                        {
                            agentResult.MValues = new MeasurementValues(interval * 60, MeasurementUnit.s);
                            // The health header and the average go in front of the lines gathered
                            // so far.
                            agentResult.Message = new StringBuilder("REDDOXX MailFlow Health is OK" + System.Environment.NewLine + "Average Roundtrip duration is " + avgSecs.ToString() + " seconds" + System.Environment.NewLine + agentResult.Message.ToString());
                            agentResult.MValues.setValue("Roundtrip time in seconds", avgSecs);
                        }
                        else
                        {
                            agentResult.IsError = true;
                            // The message is replaced outright, so earlier lines such as
                            // matched-entry notes are dropped.
                            agentResult.Message = new StringBuilder("REDDOXX MailFlow Health is ERROR" + System.Environment.NewLine + "Last roundtrip mail was not received in this " + interval.ToString() + " minutes");
                            agentResult.MValues.setValue("Roundtrip time in seconds", interval * 60 + 1);
                        }
                    }
                    else
                    {
                        // First run: nothing to compare yet, so the message only reports the
                        // start.
                        agentResult.Message.AppendLine("REDDOXX MailFlow Health is OK" + System.Environment.NewLine + "Initialized MailFlow check");
                    }
                    // Stored after the comparison, as in the other overload, so the next call from
                    // either overload looks for this ID.
                    this.lastMessageID = ((JValue)maintProperty.Value).Value.ToString();
                    if (this.lastMessageID == string.Empty)
                    {
                        agentResult.IsError = true;
                        agentResult.Message.AppendLine("No message has been sent");
                    }

                }
                catch (Exception ex)
                {
                    log4.Error("Reddoxx MailFlow read RoundTripTest", ex);
                    agentResult.IsError = true;
                    agentResult.Message.AppendLine("Could not read mail roundtrip test result");
                }
            }
            return agentResult;
        }

        /// <summary>
        /// Returns the HTTP status of the root page at the given address. The status comes from the
        /// response on success, or from the response inside a WebException for error codes.
        /// </summary>
        private HttpStatusCode getStatusForReddoxx(IPAddress ip)
        {
            HttpWebResponse response = null;
            try
            {
                // The request goes to the plain address with no path.
                WebRequest httprequest = WebRequest.Create("http://" + ip.ToString());
                response = (HttpWebResponse)httprequest.GetResponse();
            }
            catch (WebException webEx)
            {
                // A WebException without an HTTP response, such as a timeout or refused
                // connection, is rethrown to the caller.
                if (webEx.Response is HttpWebResponse)
                {
                    // For example, a 401 reply comes back as Unauthorized, so the caller can tell
                    // access refusals apart from other codes.
                    return ((HttpWebResponse)webEx.Response).StatusCode;
                }
                throw;
            }
            finally
            {
                // The response, when there is one, is closed on every path, including the early
                // return of an error status.
                if (response != null)
                    response.Close();
            }
            return response.StatusCode;
        }


    }
}
