/*
 * Runs a backup-health check against a server's JSON-RPC web endpoint and turns it into a Result
 * with a readable text report. getAcronisVmProtectResult logs in, reads task status, reads active
 * alerts and then logs off. Each step appends lines to the shared oldMessage builder, adds keyed
 * ResultValue entries, and may lower result.State to Error. getAcronisJobs reuses the same login
 * and task request to return a map from task name to last finish time instead. Login must come
 * first in both flows, because later requests send the session cookies that doLogin's response
 * stores in the shared loginCookie container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using log4net;

using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes;
using System.Threading;
using QuaneVex.Agents.Helpers.OCC;


namespace QuaneVex.Agents.AcronisVmProtectAgent
{
    /// <summary>
    /// Holds per-instance state (cookies, report text, ignore list), so one instance should run one
    /// check at a time; concurrent calls would mix their reports and sessions.
    /// </summary>
    class AcronisVmProtectFuncs
    {
        /// <summary>
        /// Shared by every request so the session cookies set by the login response are sent with
        /// the task, alert and logout calls. Any request method creates it lazily when null, and
        /// nothing resets it, so a later call on the same instance starts with the earlier cookies.
        /// </summary>
        private CookieContainer loginCookie = null;

        /// <summary>
        /// Report text built up across all steps; reset at the start of getAcronisVmProtectResult
        /// and copied into result.Message at its end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Task names to skip, matched exactly and case-sensitively; it stays null until
        /// getAcronisVmProtectResult assigns it, and the task parser reads it without a null check.
        /// </summary>
        private System.Collections.Generic.List<string> ignoredJobsList;
       

        private static readonly ILog log4 = LogManager.GetLogger(typeof(AcronisVmProtectFuncs));

         /// <summary>
         /// Tasks and alerts are only read while result.State is still OK after login, so the State
         /// the caller passes in decides whether anything past the login runs. result.Message is
         /// set on every path, including login failure.
         /// </summary>
         public Result getAcronisVmProtectResult(string ip, string version, string username, string password,double maxDaysWithoutABackup, string ignoredJobs, bool ignoreWarnings, Result result)
        {

            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Acronis VmProtect Status");
            oldMessage.AppendLine("------------------------------------");           
            try
            {
                try
                {

                    if (ip.StartsWith("https://"))
                    {
                        ip = ip.Replace("https://","");
                    }
                }
                catch (Exception ex)
                {
                }
               

                // This is a process-wide static setting, so it also applies to any other
                // HttpWebRequest in the same process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                         


                if (!String.IsNullOrEmpty(ignoredJobs))
                {
                    log4.Debug("ignoreJobs: " + ignoredJobs);

                    // The parsed names are later compared with task names by exact string equality
                    // in both the alert and the task parsers.
                    ignoredJobsList = OCCRemoteListParser.parseRemoteList(ignoredJobs);

                }
                else
                {
                    log4.Debug("ignoreJobs is empty, all jobs will be monitored! ");
                    // An empty list keeps the later Contains and foreach checks working without
                    // null checks.
                    ignoredJobsList = new List<string>();
                }

                string loginErr = String.Empty;
                // A first login that throws gets one retry after a 20-second pause; if the retry
                // throws too, the exception reaches the outer catch and is reported with the
                // generic reason.
                try
                {
                    loginErr = doLogin(ip, version, username, password);
                }
                catch (Exception ex)
                {
                    Thread.Sleep(20000); //if this is the first call, to perform a init of a session (may be available in newer releases)
                    loginErr = doLogin(ip, version, username, password);
                }
      
                // doLogin returns an empty string on success and a user-facing reason otherwise; a
                // non-empty reason stops the flow at the State check below.
                if (loginErr != String.Empty)
                {
                    result.State = ResultState.Error;
                    oldMessage.AppendLine(loginErr);

                    ResultValue logInErrRV = new ResultValue(ResultState.Error);
                    logInErrRV.addValue("reason",loginErr);
                    result.addValue("logInErr", logInErrRV);
                }
              
            }
            catch (Exception ex2)
            {
                result.State = ResultState.Error;
                oldMessage.AppendLine("Login Error, please check if all your settings are correct");
                log4.Error("AcronisVMProtect doLogin()", ex2);

                ResultValue logInErrRV = new ResultValue(ResultState.Error);
                logInErrRV.addValue("reason","Unkwown");
                result.addValue("logInErr", logInErrRV);
            }


            // With State already Error from login, tasks, alerts and logoff are all skipped.
            if (result.State == ResultState.OK) //user was logged in, continue with the other parts;
            {
                try
                {                    
                    // readTaskStatusV2 catches its own request errors and parseTaskResult catches
                    // parse errors, so this catch only sees exceptions that escape both.
                    result = readTaskStatusV2(ip, version, ignoreWarnings, maxDaysWithoutABackup,result);
                  
                }
                catch (Exception ex3)
                {                   
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("Error occured while analyzing tasks of VmProtect");
                    log4.Error("AcronisVMProtect check tasks()",ex3);
                    result.addValue("taskErr", new ResultValue(ResultState.Error));
                }


                // An alert failure only adds an "alertErr" Warning and does not change
                // result.State; getEventsV2 itself still sets Error for each active, non-ignored
                // alert.
                try
                {                    
                    oldMessage.AppendLine("");
                    oldMessage.AppendLine("Alert Information");
                    oldMessage.AppendLine("------------------------------------");

                   result = getEventsV2(ip, version, result);                    
                }
                catch (Exception ex3)
                {                   
                    oldMessage.AppendLine("Error occured while analyzing alerts of VmProtect");
                    log4.Error("AcronisVMProtect check alert()", ex3);
                    result.addValue("alertErr", new ResultValue(ResultState.Warning));
                }
                
                try
                {
                    // Logoff failures never affect the result; doLogOff also swallows its own
                    // exceptions.
                    doLogOff(ip, username, password, version);
                }
                catch (Exception ex)
                {
                }
              
            }

            result.Message = oldMessage.ToString();
            return result;

        }


         /// <summary>
         /// Returns task name mapped to last finish time text. Any exception inside the try,
         /// including the login message thrown there, is caught and replaced by the single generic
         /// "No data available" exception.
         /// </summary>
         public Dictionary<string,string> getAcronisJobs(string ip, string version, string username, string password)
         {
             Dictionary<string, string> jobList = new Dictionary<string, string>();
             try
             {
                 if (doLogin(ip, version, username, password) != String.Empty)
                 {
                     throw new Exception("Error: Login failed. Please check your settings");
                 }
                 else
                 {
                     // readTasksForList logs its errors and returns an empty or partial map rather
                     // than throwing, so a failed task request still yields a normal return here.
                     jobList = readTasksForList(ip, version);
                 }
             }
             catch (Exception ex)
             {
                 log4.Error("Acronis VM get Jobs", ex);
                 throw new Exception("Error: No data available. Please check your settings");
             }
             try
             {
                 // Reached only after a successful read, since the catch above rethrows.
                 doLogOff(ip, username, password, version);
             }
             catch (Exception ex)
             {
             }
             return jobList;

         }


         /// <summary>
         /// Milliseconds are divided by 1000 and rounded to whole seconds, e.g. 1000 gives one
         /// second past the epoch. Math.Round rounds halves to even, so 2500 ms gives 2 s.
         /// ToLocalTime treats the unspecified-kind value as UTC.
         /// </summary>
         public static DateTime JavaTimeStampToDateTime(double javaTimeStamp)
         {
             // Java timestamp is milliseconds past epoch
             DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
             dtDateTime = dtDateTime.AddSeconds(Math.Round(javaTimeStamp / 1000d)).ToLocalTime();
             return dtDateTime;
         }

         /// <summary>
         /// Seconds past the epoch in UTC, converted to local time; e.g. 86400 is midnight UTC on
         /// the second day of 1970, shown in the machine's time zone. Fractional seconds are kept.
         /// </summary>
         public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
         {
             // Unix timestamp is seconds past epoch
             System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
             dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
             return dtDateTime;
         }

        /// <summary>
        /// Posts get_alerts and reads the first element's "result" array. Alerts with state
        /// "active" and a type other than "unknown" count: non-ignored ones set result.State to
        /// Error and are grouped under "alerts", while ignored ones are added one by one under
        /// "ignAlerts" as Warnings. An empty array adds a "noAlerts" Warning without changing
        /// State.
        /// </summary>
        private Result getEventsV2(string host, string productVersion, Result result)
        {
            HttpWebRequest request = null;
            try
            {

                if (loginCookie == null)
                {
                    loginCookie = new CookieContainer();
                }
            
                    request = (HttpWebRequest)WebRequest.Create("https://" + host + "/wcs/?command=request&browser_tab_id=C9A27CB6-29A3-446B-9E68-3CE0921177F8&product_version=" + productVersion);
              
                   
                    // productVersion is placed into the JSON text without escaping, so it has to
                    // be a plain version string.
                    string json = "{\"action\":\"wcs\",\"method\":\"get_alerts\",\"data\":null,\"type\":\"rpc\",\"tid\":49,\"client\":{\"vsphere\":false,\"version\":\"" + productVersion + "\"}}";

                    Byte[] postBytes = Encoding.UTF8.GetBytes(json);
                    // Returning false for any SSL policy error makes the request fail, which shows
                    // up as an exception caught below as "alertErr".
                    request.ServerCertificateValidationCallback = delegate(object s, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                    {
                        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                    };
                    request.ContentType = "application/json;";
                   
                    request.Method = "POST";
                    // Sends the body immediately instead of waiting for an HTTP 100-Continue reply
                    // first.
                    request.ServicePoint.Expect100Continue = false;
                    // The 20-second limit applies to getting the request stream and the response;
                    // a timeout throws and lands in the catch below.
                    request.Timeout = 20000;
               
                    // Carries the session cookie from doLogin; without it the server receives this
                    // call without that login session.
                    request.CookieContainer =  loginCookie;
                    request.ContentLength = postBytes.Length;


                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(postBytes, 0, postBytes.Length);

                    }

                    // GetResponse throws a WebException for error status codes, so only successful
                    // responses reach the parsing below.
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    StreamReader reader = null;

                    using (reader = new StreamReader(response.GetResponseStream()))
                    {

                        string line = String.Empty;
                        line = reader.ReadToEnd();
                        line = line.Trim();
                        log4.Debug("Alert output json: "+line);

                        List<ResultValue> items = new List<ResultValue>();

                        // Expects a body shaped like [{"result":[...]}]; if "result" is missing or
                        // not an array, the cast or indexer throws and the whole alert step
                        // becomes an "alertErr" Warning.
                        JArray mainArray = (JArray)JArray.Parse(line).First["result"];

                        if (mainArray.Count == 0)
                        {
                            oldMessage.AppendLine("No alerts found");
                            result.addValue("noAlerts", new ResultValue(ResultState.Warning));

                        }
                        else
                        {


                            for (JToken childToken = mainArray.First; childToken != null; childToken = childToken.Next)
                            {

                                // Alerts without a task_name are reported as "Generic", so an
                                // ignore-list entry "Generic" hides every unnamed alert.
                                string taskname = "Generic";
                                try
                                {
                                    taskname = ((JValue)childToken["task_name"]).Value.ToString();
                                }
                                catch (Exception ex)
                                {
                                    //no task name, generic 
                                }
                                // state and type are required; if either is missing the loop
                                // aborts into the catch. Any "ignAlerts" entries and the Error
                                // state set before that remain, but the collected "alerts" items
                                // are not added.
                                string state = ((JValue)childToken["state"]).Value.ToString();
                                string type = ((JValue)childToken["type"]).Value.ToString();
                                bool ignoredJob = false;

                                // Exact, case-sensitive comparison, matching the rule the task
                                // parser uses.
                                foreach (var j in ignoredJobsList)
                                {
                                    if (j.Equals(taskname))
                                    {
                                        ignoredJob = true;
                                        break;
                                    }
                                }

                                // Inactive alerts and alerts of type "unknown" are skipped without
                                // any entry or report line.
                                if (state == "active" && type != "unknown")
                                {
                                    if (!ignoredJob)
                                    {
                                        ResultValue item = new ResultValue(ResultState.Error);
                                        result.State = ResultState.Error;
                                        item.addValue("alName",taskname);
                                        item.addValue("reason",type);
                                        items.Add(item);

                                        oldMessage.AppendLine("Alert (" + taskname + ") is active. Reason: " + type);

                                    }else{

                                        ResultValue item = new ResultValue(ResultState.Warning);
                                        item.addValue("alName",taskname);
                                        item.addValue("reason",type);
                                        result.addValue("ignAlerts", item);

                                        oldMessage.AppendLine("Alert (" + taskname + ") is active. Reason: " + type + ", will be ignored");
                                    }

                                }
                            }

                        }


                        // All active alerts go into one Error container; addValue is called once
                        // per alert under the same "items" key.
                        if (items.Count > 0)
                        {
                            ResultValue alertOOVal = new ResultValue(ResultState.Error);
                            items.ForEach(delegate(ResultValue entry)
                            {
                                alertOOVal.addValue("items", entry);
                            });

                            result.addValue("alerts", alertOOVal);
                        }


                        
                    }

                
            }
            catch (Exception ex)
            {
                log4.Error("Acronis VmProtect, alert", ex);
                oldMessage.AppendLine("No alert information available!");
                result.addValue("alertErr", new ResultValue(ResultState.Warning));
            }

            return result;
        }

        /// <summary>
        /// Returns an empty string on success or a readable failure reason. It has no catch, so
        /// network and JSON errors propagate to the caller. Cookies from the response are stored in
        /// loginCookie for the later requests.
        /// </summary>
        private string doLogin(string host, string productVersion, string username, string pw)
        {
            HttpWebRequest request = null;

            string ret = String.Empty;
         
            if (loginCookie == null)
            {
                loginCookie = new CookieContainer();
            }

            AgentResult resultHelper = new AgentResult();      

        
            if (username.Contains("\\")) //when we have a domain user, we need to escape it else we will get an internal server error
            {
                username = username.Replace("\\","\\\\");
            }

            // Backslashes are doubled before quotes are escaped; in the other order the backslash
            // added before a quote would be doubled too. Example: ab"c becomes ab\"c, which
            // decodes back to ab"c.
            pw = pw.Replace("\\", "\\\\").Replace("\"", "\\\"");

                request = (HttpWebRequest)WebRequest.Create("https://" + host + "/wcs/?command=login&product_version="+productVersion);
                string json = "{\"action\":\"service\",\"method\":\"login\",\"data\":[\""+username+"\",\""+pw+"\"],\"type\":\"rpc\",\"tid\":4,\"client\":{\"vsphere\":false,\"version\":\""+productVersion+"\"}}";

                Byte[] postBytes = Encoding.UTF8.GetBytes(json);
                request.ServerCertificateValidationCallback = delegate(object s, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                };

                request.ContentType = "application/json;";
                request.Method = "POST";
                request.ServicePoint.Expect100Continue = false;
                request.Timeout = 20000;
                request.CookieContainer = loginCookie;
                request.ContentLength = postBytes.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);                   
                }

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                StreamReader reader = null;

                using (reader = new StreamReader(response.GetResponseStream()))
                {
                    string line = String.Empty;
                    line = reader.ReadToEnd();
                    line = line.Trim();
                    log4.Error("JSON_RESPONSE: " + line);


                        // Only the first property is checked for error_id here. An empty object
                        // gives a null First, and the Name access then throws to the caller.
                        JProperty loginObj =(JProperty)JObject.Parse(line).First;
                        if (loginObj.Name == "error_id")
                        {
                            string ident = ((JValue)loginObj.Value).Value.ToString();

                            // Known error codes map to specific messages; any other code is
                            // returned as "Login failed: " plus the raw code.
                            if (ident == "not_actual_client_version") //wrong product version 
                            {
                                ret = "Login failed: Wrong product number entered. Please check again at your vm protect console";
                            }
                            else if (ident == "unknown")
                            {
                                ret = "Login failed: Wrong product version format. Please make sure your version number looks like this x.y.zzzz";
                            }else
                            {
                                ret = "Login failed: " + ((JValue)loginObj.Value).Value.ToString();
                            }
                        }else
                        {


                            // When the first property is not an error, the second one may carry a
                            // credential error. If there is no second property, Next is null and
                            // the Name access throws; if it exists and is not error_id, ret stays
                            // empty and the login counts as successful.
                            JProperty secondObj = (JProperty)loginObj.Next;

                            if (secondObj.Name == "error_id")
                            {
                                if (((JValue)secondObj.Value).Value.ToString() == "access_denied_credentials") //wrong credentails
                                {
                                    ret = "Login failed: Your username or password was wrong!";
                                }
                                else
                                {
                                    ret = "Login failed: " + ((JValue)secondObj.Value).Value.ToString();
                                }
                            }
                            
                        }
                }
            return ret;
        }

        /// <summary>
        /// Posts a logout with the same credential format as the login and only logs whether the
        /// first response property is error_id. Every exception is swallowed, so logoff can never
        /// fail a check.
        /// </summary>
        private void doLogOff(string host, string username, string pw, string productVersion)
        {
            HttpWebRequest request = null;     
            try
            {
              

                if (loginCookie == null)
                {
                    loginCookie = new CookieContainer();
                }
                
                request = (HttpWebRequest)WebRequest.Create("https://" + host + "/wcs/?command=logout&product_version=" + productVersion);

                // Same password escaping as doLogin, so the logout body has the same format as the
                // login body.
                pw = pw.Replace("\\", "\\\\").Replace("\"", "\\\"");

                string json = "{\"action\":\"service\",\"method\":\"logout\",\"data\":[\"" + username + "\",\"" + pw + "\"],\"type\":\"rpc\",\"tid\":4,\"client\":{\"vsphere\":false,\"version\":\"" + productVersion + "\"}}";

                Byte[] postBytes = Encoding.UTF8.GetBytes(json);
                request.ServerCertificateValidationCallback = delegate(object s, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                };

                request.ContentType = "application/json;";
                request.Method = "POST";
                request.ServicePoint.Expect100Continue = false;
                request.Timeout = 20000;
                request.CookieContainer = loginCookie;
                request.ContentLength = postBytes.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                }

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                StreamReader reader = null;

                using (reader = new StreamReader(response.GetResponseStream()))
                {
                        String line = String.Empty;
                        line = reader.ReadToEnd();
                        line = line.Trim();

                        JProperty loginObj = (JProperty)JObject.Parse(line).First;
                        if (loginObj.Name == "error_id")
                            {
                                log4.Debug("Log off failed from AcronisVmProtect");
                            }
                            else
                            {
                                log4.Debug("Log off was OK from AcronisVmProtect");
                            }

                   
                }
            
      
            }catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Posts get_tasks_common_info with an empty task_type and passes the trimmed body to
        /// parseTaskResult. Request or response failures set Error, add "taskErr" and append a
        /// report line, so the caller's own catch is rarely reached.
        /// </summary>
        private Result readTaskStatusV2(string host, string productVersion, bool ignoreWarnings, double maxDaysWithoutABackup, Result result)
        {
            HttpWebRequest request = null;         

            try
            {
              if (loginCookie == null)
                {
                    loginCookie = new CookieContainer();
                }

                request = (HttpWebRequest)WebRequest.Create("https://" + host + "/wcs/?command=request&browser_tab_id=9D782B7A-E5D1-4622-99E4-EFE2A37A1696&product_version="+productVersion);

                string json = "{\"action\":\"wcs\",\"method\":\"get_tasks_common_info\",\"data\":[{\"task_type\":\"\"}],\"type\":\"rpc\",\"tid\":4,\"client\":{\"vsphere\":false,\"version\":\"" + productVersion + "\"}}";

                Byte[] postBytes = Encoding.UTF8.GetBytes(json);
                request.ServerCertificateValidationCallback = delegate(object s, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                };

                request.ContentType = "application/json;";
                request.Method = "POST";
                request.ServicePoint.Expect100Continue = false;
                request.Timeout = 20000;
                request.CookieContainer = loginCookie;

                request.ContentLength = postBytes.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                }

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                StreamReader reader = null;

                using (reader = new StreamReader(response.GetResponseStream()))
                {
                        string line = String.Empty;
                        line = reader.ReadToEnd();
                        line = line.Trim();
                        // Parsing runs while the response stream is still open; result is replaced
                        // by whatever parseTaskResult returns.
                        result = parseTaskResult(line,ignoreWarnings,maxDaysWithoutABackup,result);

                   
                }
              
            }
            catch (Exception ex)
            {
                log4.Error("Acronis VmProtect, webaccess tasks", ex);
                result.State = ResultState.Error;
                oldMessage.AppendLine("Could not access task information over the web interface!");
                result.addValue("taskErr", new ResultValue(ResultState.Error));
                   
            }
            return result;
        }

        /// <summary>
        /// Sends the same request as readTaskStatusV2 but builds the name-to-finish-time map used
        /// by getAcronisJobs. Errors are only logged, and an empty map is returned.
        /// </summary>
        private Dictionary<string, string> readTasksForList(string host, string productVersion)
        {
            HttpWebRequest request = null;
            Dictionary<string, string> list = new Dictionary<string,string>();

            try
            {

                if (loginCookie == null)
                {
                    loginCookie = new CookieContainer();
                }

                request = (HttpWebRequest)WebRequest.Create("https://" + host + "/wcs/?command=request&browser_tab_id=9D782B7A-E5D1-4622-99E4-EFE2A37A1696&product_version=" + productVersion);

                string json = "{\"action\":\"wcs\",\"method\":\"get_tasks_common_info\",\"data\":[{\"task_type\":\"\"}],\"type\":\"rpc\",\"tid\":4,\"client\":{\"vsphere\":false,\"version\":\"" + productVersion + "\"}}";

                Byte[] postBytes = Encoding.UTF8.GetBytes(json);
                request.ServerCertificateValidationCallback = delegate(object s, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                };

                request.ContentType = "application/json;";
                request.Method = "POST";
                request.ServicePoint.Expect100Continue = false;
                request.Timeout = 20000;
                request.CookieContainer = loginCookie;

                request.ContentLength = postBytes.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                }

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                StreamReader reader = null;

                using (reader = new StreamReader(response.GetResponseStream()))
                {
                    string line = String.Empty;
                    line = reader.ReadToEnd();
                    line = line.Trim();
                    list = parseTaskJsonToList(line);


                }

            }
            catch (Exception ex)
            {
                log4.Error("Acronis VmProtect, webaccess tasks, list", ex);
            }
            return list;
        }

        /// <summary>
        /// Builds task name to last finish time text from the same JSON shape as parseTaskResult. A
        /// task whose name or last_result is missing ends the loop through the outer catch, and the
        /// entries added so far are returned.
        /// </summary>
        private Dictionary<string,string> parseTaskJsonToList(string json)
        {
            Dictionary<string, string> list = new Dictionary<string, string>();
            try
            {
               

                JArray mainArray = (JArray)JArray.Parse(json).First["result"];

                if (mainArray.Count != 0)
                {
               

                for (JToken childToken = mainArray.First; childToken != null; childToken = childToken.Next)
                {
                    string taskname = ((JValue)childToken["name"]).Value.ToString();
                    string taskStatus = ((JValue)childToken["last_result"]).Value.ToString();

                    //tracker date
                    try
                    {
                        DateTime lastFinish = DateTime.MinValue;
                        string lastFinishDateString = ((JValue)childToken["last_finish_time"]).Value.ToString();
                        log4.Debug("Date raw:" + lastFinishDateString);
                        // The string "0" is treated as having no finish time, so the task maps to
                        // DateTime.MinValue's text.
                        if (lastFinishDateString != "0")
                        {

                            lastFinish = UnixTimeStampToDateTime(Double.Parse(lastFinishDateString));
                        }

                        
                        // Dictionary.Add throws on a repeated task name; the inner catch skips
                        // that task, so the first entry with a given name is kept. The value is
                        // local time formatted by the current culture.
                        list.Add(taskname, lastFinish.ToString());
                    }catch(Exception ex){

                       

                    }
                }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Acronis VmProtect, webaccess tasks, list, parsing err", ex);
            }

            return list;

        }

        /// <summary>
        /// Walks the task array and records each non-ignored task's status and finish-time age. It
        /// sets result.State to Error for any bad task, an empty array, or when every task was
        /// ignored. All parse errors are caught and reported as "taskErr".
        /// </summary>
        private Result parseTaskResult(string json, bool ignoreWarnings, double maxDaysWithoutABackup, Result result)
        {
            try
            {
                JArray mainArray = (JArray)JArray.Parse(json).First["result"];
                // Becomes true once any task passes the ignore check; an empty array also leaves
                // it false, so that case gets both "noTasks" and "noTaskCheck".
                bool taskCheckDone = false;

                if (mainArray.Count == 0)
                {
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("No tasks found");
                    result.addValue("noTasks", new ResultValue(ResultState.Error));

                }else
                {
                    JToken childToken = mainArray.First;

                    List<ResultValue> items = new List<ResultValue>();


                    // Counts tasks whose status passed and whose finish time, when present, is
                    // within the allowed age; it decides the container state below.
                    int jobSuccCnt = 0;

                    while (childToken != null)
                    {

                        string taskname = ((JValue)childToken["name"]).Value.ToString();
                        string taskStatus = ((JValue)childToken["last_result"]).Value.ToString();
                        log4.Debug("jobname:" + taskname);

                        // Needs ignoredJobsList to be non-null, which only
                        // getAcronisVmProtectResult guarantees before this runs.
                        if (ignoredJobsList.Count > 0 && ignoredJobsList.Contains(taskname))
                        {
                            log4.Debug("ignoring jobname:" + taskname);
                            // The pointer must advance before continue, or the same ignored task
                            // would be checked forever.
                            childToken = childToken.Next;       
                            continue;
                        }
                        taskCheckDone = true;
                        //status check
                        ResultValue item = null;
                        bool statusOK = true;

                       
                        // Both spellings count as success and are compared case-sensitively, while
                        // the warning status below is compared after lower-casing.
                        if (taskStatus != "succeeded" && taskStatus != "successfull")
                        {

                            // With ignoreWarnings, a task that succeeded with warnings gets a
                            // Warning item, but statusOK stays true, so it still counts toward
                            // jobSuccCnt.
                            if (taskStatus.ToLower() == "succeeded_with_warnings" && ignoreWarnings == true)
                            {

                                item = new ResultValue(ResultState.Warning);
                                oldMessage.AppendLine("INFO: Name: " + taskname + " ,last status was ignored: " + taskStatus);
                            }
                            else
                            {
                                item = new ResultValue(ResultState.Error);
                                statusOK = false;
                                result.State = ResultState.Error;
                                oldMessage.AppendLine("ERROR: Name: " + taskname + " ,last status was bad: " + taskStatus);
                            }
                        }
                        else
                        {
                            item = new ResultValue(ResultState.OK);
                            oldMessage.AppendLine("OK: Name: " + taskname + " ,last status was successfull");

                        }


                        item.addValue("name", taskname);
                        
                        item.addValue("taskStatus", taskStatus);

                        //tracker date
                        try
                        {
                            // A missing or unparsable last_finish_time throws into the empty catch
                            // below and is treated like "0": no age check and no lastFinish value.
                            // The status result still stands.
                            DateTime lastFinish = DateTime.MinValue;
                            string lastFinishDateString = ((JValue)childToken["last_finish_time"]).Value.ToString();
                            log4.Debug("Date raw:" + lastFinishDateString);
                            if (lastFinishDateString != "0")
                            {

                                lastFinish = UnixTimeStampToDateTime(Double.Parse(lastFinishDateString));

                                // Age in days is rounded to one decimal before comparing. With a
                                // limit of 1.0, a finish 1.04 days ago rounds to 1.0 and passes,
                                // while 1.06 days rounds to 1.1 and is an Error.
                                if (Math.Round((DateTime.Now - lastFinish).TotalDays, 1) > maxDaysWithoutABackup) //older than the allowed number of days == critical
                                {
                                    oldMessage.AppendLine("--ERROR: Last finish Time was: " + lastFinish.ToString());
                                    result.State = ResultState.Error;
                                    item.addValue("lastFinishStat",ResultState.Error);
                                    statusOK = false;
                                }
                                else
                                {
                                    oldMessage.AppendLine("--OK: Last finish Time was: " + lastFinish.ToString());
                                    item.addValue("lastFinishStat", ResultState.OK);
                                }

                                item.addValue("lastFinish",lastFinish.ToString());
                            }


                        }catch(Exception ex){

                        }

                        // A task counts as successful only if neither the status check nor the age
                        // check cleared statusOK.
                        if (statusOK)
                        {
                            jobSuccCnt++;
                        }

                        items.Add(item);
                        childToken = childToken.Next;
                        
                    }

                    if (items.Count > 0)
                    {

                        ResultValue jobOOVal = null;

                        // The container is OK only when every reported task counted as successful;
                        // ignored tasks are in neither count.
                        if (items.Count == jobSuccCnt)
                        {
                            jobOOVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            jobOOVal = new ResultValue(ResultState.Error);
                        }
                        items.ForEach(delegate(ResultValue entry)
                        {
                            jobOOVal.addValue("items", entry);
                        });

                        // succCnt lets the consumer compare successful tasks against the number of
                        // "items" entries.
                        jobOOVal.addValue("succCnt", jobSuccCnt);
                        result.addValue("taskInfo", jobOOVal);
                    }

                }


                // An ignore list that matches every task would otherwise leave the check empty and
                // still OK.
                if (taskCheckDone == false)
                {
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("Error: No tasks were checked (please check your ignore list )");
                    result.addValue("noTaskCheck", new ResultValue(ResultState.Error));
                }


            }
            catch (Exception ex)
            {
                // Items collected before the exception are discarded, but any Error state already
                // set on result remains.
                log4.Error("Acronis task ex", ex);
                result.State = ResultState.Error;
                oldMessage.AppendLine("Could not access task information over the web interface!");
                result.addValue("taskErr", new ResultValue(ResultState.Error));
            }
            return result;
        }

        
    }
}
