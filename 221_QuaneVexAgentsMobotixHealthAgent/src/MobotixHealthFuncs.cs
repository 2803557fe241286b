/*
 * Queries a Mobotix camera over HTTP for reachability, general info, the system log and the
 * temperature, and turns the findings into either a Result (getMobotixHealth) or an AgentResult
 * (getMobobixHealth). Both start with getStatusForMobotix, which probes a fixed page and may
 * switch the shared urlStart field to https for the rest of the run. The system log is parsed line
 * by line into LineObject instances, and setCategoryObjects keeps only the latest line per
 * category in four struct fields, which are then checked against the minimum log level. Page
 * downloads go through getDataFromURl, which falls back to getWebData with a hand-built Basic
 * header when WebClient fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using log4net;

namespace QuaneVex.Agents.MobotixHealthAgent
{
    public class MobotixHealthFuncs
    {
		/// <summary>
		/// Each template takes the camera ip as {0}; the scheme is written into the template
		/// itself.
		/// </summary>
		private const string SYSTEM_LOG = "http://{0}/admin/transferresults?text";
        private const string TEMP_INFO = "http://{0}/admin/temperatures";
        private const string CAM_STAT = "http://{0}/control/camerainfo?text";
        /// <summary>
        /// Pairs the latest parsed line of one category with its status; a default value has a null
        /// lineInfo and status System.
        /// </summary>
        internal struct LogObject
        {
            public LineObject lineInfo;
            public LogStatus status;
        }
        /// <summary>
        /// One slot per known category; because LogObject is a struct, setCategoryObjects changes
        /// these fields in place and categoryInfos receives copies of them.
        /// </summary>
        private LogObject storageCat;
        private LogObject statusCat;
        private LogObject bootCat;
        private LogObject eventCat;
        /// <summary>
        /// Placeholders are category, status, date and message of the stored line.
        /// </summary>
        const string LOG_ERROR_FORMAT = "--ERROR: {0} category is in a {1} state! Message from {2} is {3}";
        /// <summary>
        /// Scheme used for the status probe and for credential registration; getStatusForMobotix
        /// may switch it to https and later requests reuse that until a run resets it.
        /// </summary>
        private string urlStart = "http://";
        /// <summary>
        /// Rebuilt on each run and filled with exactly four category copies after the log is read.
        /// </summary>
        List<LogObject> categoryInfos = new List<LogObject>();

        /// <summary>
        /// The logger is registered under the agent type, so these entries appear under the agent's
        /// name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MobotixHealthAgent));

        /// <summary>
        /// Builds a text report in sections (HTTP, general info, system log, temperature) and
        /// records values on the caller's result. The state is only ever moved to Critical here,
        /// never back to OK, and each section runs even if an earlier one failed, because every
        /// section swallows its own errors or yields an empty response.
        /// </summary>
        public Result getMobotixHealth(string ip, LogStatus minLogLevel, string username, string password, bool isAlarmActiveCheck, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("Mobotix Health Overview");
            message.AppendLine("------------------------------------------------");
            // Reset so every run first tries plain http, even if an earlier run switched this
            // instance to https.
            urlStart = "http://";
            try
            {
				// The return value is ignored; the call is repeated before every status probe.
				SetAllowUnsafeHeaderParsing20();
                WebResult wr = getStatusForMobotix(username, password, ip);
                // NoCode stays true only when no probe obtained any status code, because WebResult
                // starts with NoCode set.
                if (wr.NoCode)
                {
                    result.State = ResultState.Critical;
                    result.addValue("noHTTP", new ResultValue(ResultState.Critical));
                    message.AppendLine("--ERROR: Http status is not available!");
                }
                else if (wr.Code != HttpStatusCode.OK)
                {
                    result.State = ResultState.Critical;
                    message.AppendLine("--ERROR: HTTP status is " + wr.Code.ToString());
                    ResultValue tempRV = new ResultValue(ResultState.Critical);
                    tempRV.addValue("code", wr.Code.ToString());
                    result.addValue("httpInfo", tempRV);
                }
                else
                {
                    message.AppendLine("--OK: HTTP status is " + wr.Code.ToString());
                    ResultValue tempRV = new ResultValue(ResultState.OK);
                    tempRV.addValue("code", wr.Code.ToString());
                    result.addValue("httpInfo", tempRV);
                }
            }
            catch (Exception ex)
            {
                log4.Error("Mobotix HTTP error", ex);
                result.State = ResultState.Critical;
                ResultValue tempRV = new ResultValue(ResultState.Critical);
                tempRV.addValue("msg", ex.Message);
                result.addValue("noHTTP",tempRV);
                message.AppendLine("--ERROR: Http status is not available!");
            }
            // Cleared before the log section so earlier runs cannot add entries to this one.
            categoryInfos = new List<LogObject>();
            string response = string.Empty;


            // getDataFromURl never throws for HTTP errors; it returns an empty string when both
            // download attempts fail.
            response = getDataFromURl(CAM_STAT, username, password, ip);

            // An empty response passes this check, so sysInfo is then added with no values because
            // the reader yields no lines.
            if (!response.ToLower().Contains("page not found"))
            {
                using (StringReader reader = new StringReader(response))
                {
                    string line = string.Empty;
                    message.AppendLine();
                    message.AppendLine("General Info");
                    message.AppendLine("-------------------------------");
                    ResultValue tempRValue = new ResultValue(ResultState.Unknown);
                    while ((line = reader.ReadLine()) != null)
                    {
                        // German and English labels are both accepted; the value is the second
                        // non-empty token, e.g. "Model ABC" gives "ABC".
                        if (line.Contains("Modell") || line.Contains("Model"))
                        {
                            string[] splitted = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            string modell = splitted[1];
                            tempRValue.addValue("modell", modell);
                        }
                        // The English label puts the time at index 2 and the German at index 3; if
                        // that token does not parse as a time, index 3 is stored as a day count,
                        // or "N/A" when the line is too short.
                        if (line.Contains("Laufzeit") || line.Contains("Uptime"))
                        {
                            string[] splitted = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            DateTime dt = new DateTime();
                            string daysStr = string.Empty;
                            try
                            {
                                if (line.Contains("Uptime"))
                                { dt = DateTime.Parse(splitted[2]); }
                                else
                                { dt = DateTime.Parse(splitted[3]); }
                                tempRValue.addValue("laufzeit", dt.ToString());
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    daysStr = splitted[3];
                                }
                                catch (Exception) { daysStr = "N/A"; }

                                tempRValue.addValue("laufzeit", daysStr + " days");
                            }
                        }
                        // The English label is two words, so its status sits at index 2, while the
                        // one-word German label leaves it at index 1.
                        if (line.Contains("Scharfschaltung") || line.Contains("Arm Recording"))
                        {
                            log4.Debug("line is :" + line);
                            string[] splitted = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            string status = splitted[1];
                            if (line.Contains("Arm Recording"))
                                status = splitted[2];
                            // Only "Aktiviert" or "Enabled" count as armed; with checkAlarmActive
                            // off both outcomes are Unknown, with it on armed gives OK and
                            // anything else Critical.
                            if (status.Equals("Aktiviert") || status.Equals("Enabled"))
                            {
                                if (isAlarmActiveCheck)
                                    tempRValue.addValue("alarmActiveState", ResultState.OK);
                                else
                                    tempRValue.addValue("alarmActiveState", ResultState.Unknown);
                            }
                            else
                            {
                                if (isAlarmActiveCheck)
                                    tempRValue.addValue("alarmActiveState", ResultState.Critical);
                                else
                                    tempRValue.addValue("alarmActiveState", ResultState.Unknown);
                            }
                            tempRValue.addValue("alarmActiveStr", status);
                        }
                    }
                    // Added once after the whole page is read, whether or not any of the three
                    // labels were found.
                    result.addValue("sysInfo", tempRValue);
                }
            }
            try
            {
                message.AppendLine();
                message.AppendLine("System Log Overview");
                message.AppendLine("--------------------------------");

                // Read with the same credentials; an empty response simply yields no lines and no
                // log findings.
                response = getDataFromURl(SYSTEM_LOG, username, password, ip);
                using (StringReader reader = new StringReader(response))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        LineObject lineObj = new LineObject(line);
                        try
                        {

                            // Lines starting with "#" are skipped before parsing; any other line
                            // that fails to parse is rethrown, which abandons the whole log
                            // section and ends in the unknownErr branch below.
                            if (line.StartsWith("#"))
                            {
                                // comment lines are skipped
                                continue;
                            }
                            else
                            {
                                lineObj.Parse();
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("Could not parse line: " + line);
                            throw ex;
                        }
                        // Later lines overwrite earlier ones in the same category, so only the
                        // last line of each category is judged.
                        setCategoryObjects(lineObj);
                    }
                }
                // Always four entries in this order; a category with no line is a default struct
                // with status System and null lineInfo.
                categoryInfos.Add(storageCat);
                categoryInfos.Add(statusCat);
                categoryInfos.Add(bootCat);
                categoryInfos.Add(eventCat);

                foreach (LogObject lo in categoryInfos)
                {
                    // Error lines are always reported and Warning lines only when minLogLevel is
                    // Warning; e.g. a STORAGE Warning is skipped at level Error but reported at
                    // level Warning. An empty slot has status System, so it never matches and its
                    // null lineInfo is never read.
                    if ((minLogLevel == LogStatus.Warning && lo.status == LogStatus.Warning) || (lo.status == LogStatus.Error) || (minLogLevel==LogStatus.Error && lo.status==LogStatus.Error))
                    {
                        message.AppendLine(String.Format(LOG_ERROR_FORMAT, lo.lineInfo.Category, lo.lineInfo.LogStatus, lo.lineInfo.Date, lo.lineInfo.Message));
                        ResultValue logInfo = new ResultValue(ResultState.Critical);
                        logInfo.addValue("cat", lo.lineInfo.Category);
                        logInfo.addValue("logState", lo.lineInfo.LogStatus.ToString());
                        logInfo.addValue("date", lo.lineInfo.Date.ToString());
                        logInfo.addValue("msg", lo.lineInfo.Message);
                        result.addValue("logInfo", logInfo);
                        result.State = ResultState.Critical;
                    }
                }
                // The OK note appears only if the state is still OK here; any Critical set
                // earlier, for instance by the HTTP probe, suppresses it.
                if (result.State == ResultState.OK)
                {
                    message.AppendLine("--OK: No bad events occured");
                    result.addValue("noBadLog", new ResultValue(ResultState.OK));
                }
            }
            catch (Exception ex)
            {
                log4.Error("Mobotix log error", ex);
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                message.AppendLine("An unknown error occured while executing our Mobotix Health check!");
            }
            // The temperature section runs regardless of how the log section ended.
            response = getDataFromURl(TEMP_INFO, username, password, ip);
            if (!response.ToLower().Contains("page not found"))
            {
                using (StringReader reader = new StringReader(response))
                {
                    string line = string.Empty;

                    while ((line = reader.ReadLine()) != null)
                    {
                        // Matches the degree sign written literally or as an HTML entity and skips
                        // lines mentioning "Offset"; the first token is taken as the reading.
                        if (line.Contains("°C") || line.Contains("&deg;C"))
                        {
                            if (!line.Contains("Offset"))
                            {
                                log4.Debug("line is :" + line);
                                string[] splitted = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                // Double.Parse("0,12") tests the current culture: with a comma
                                // decimal separator it is 0.12, so "23.5" becomes "23,5" before
                                // parsing; where comma is a group separator it is 12 and the text
                                // is left as is.
                                if ((Double.Parse("0,12") != 12) && splitted[0].Contains("."))
                                    splitted[0] = splitted[0].Replace(".", ",");
                                double temp = Double.Parse(splitted[0]);
                                // A fresh MeasurementValues is created per match, and the break
                                // below keeps only the first qualifying line.
                                result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Percentage);
                                result.MeasurementValues.setValue("Temperature", temp);
                                message.AppendLine();
                                message.AppendLine("Temperature Info");
                                message.AppendLine("-------------------------------");
                                message.AppendLine("--INFO: Current Temperature is " + temp.ToString() + " C");
                                ResultValue tempRV = new ResultValue(ResultState.Unknown);
                                tempRV.addValue("temp", temp);
                                result.addValue("tempInfo", tempRV);
                                break;
                            }
                        }
                    }
                }
            }
            // The report text is assigned only at the end, so every section above lands in one
            // message.
            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// Fallback download that builds the Basic header by hand with a 60 second timeout. A
        /// WebException is swallowed and an empty string returned, so callers cannot tell a failed
        /// download from an empty page; other exceptions propagate.
        /// </summary>
        private string getWebData(string url, string username, string password)
        {
            HttpWebResponse response = null;
            String responseText = "";

            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.ServicePoint.Expect100Continue = false;
            request.Timeout = 60000;
            request.KeepAlive = false;
            // Sending the header directly puts the credentials on the first request instead of
            // waiting for a 401 challenge.
            string enc = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(username + ":" + password));
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + enc;

            try
            {
                using (response = (HttpWebResponse)request.GetResponse())
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        responseText = reader.ReadToEnd();
                    }
                }
            }
            catch (System.Net.WebException)
            {
                //expected exception
            }
            return responseText;
        }

        /// <summary>
        /// Variant used by action that reports through an AgentResult. It resets the four category
        /// slots, skips the log and temperature steps entirely when the HTTP probe fails, and
        /// finally prefixes the message with an OK or BAD headline that depends only on IsError.
        /// </summary>
        public AgentResult getMobobixHealth(string ip, LogStatus minLogLevel, string username, string password)
        {
            AgentResult returnMaterial = new AgentResult();

            storageCat = new LogObject();
            statusCat = new LogObject();
            bootCat = new LogObject();
            eventCat = new LogObject();
            try
            {
                SetAllowUnsafeHeaderParsing20();
                WebResult wr = getStatusForMobotix(username, password, ip);
                // NoCode is not checked here; a camera that yields no code keeps the default
                // SeeOther, which is not OK and so is treated as an error.
                if (wr.Code != HttpStatusCode.OK)
                {
                    returnMaterial.IsError = true;
                    returnMaterial.Message.AppendLine("Mobotix CAM (" + ip.ToString() + ") delivers BAD HTTP status : " + wr.Code.ToString());
                }
                else
                {
                    returnMaterial.Message.AppendLine("Mobotix CAM (" + ip.ToString() + ") delivers GOOD HTTP status : OK");
                }
            }
            catch (Exception ex)
            {
                log4.Error("MobitixHealthFuncs http status", ex);
                returnMaterial.IsError = true;
                returnMaterial.Message.AppendLine("Mobotix CAM (" + ip.ToString() + ") HTTP Status could not be read");
            }
            // Everything below depends on a successful HTTP probe; a failed probe leaves only the
            // headline and the status line.
            if (!returnMaterial.IsError)
            {
                categoryInfos = new List<LogObject>();
                string response = string.Empty;
                CredentialCache mycache = new CredentialCache();

                try
                {
                    WebClient wc = new WebClient();
                    mycache = new CredentialCache();
                    // Credentials are registered for urlStart plus ip, so they follow any switch
                    // to https made by the probe.
                    mycache.Add(new Uri(urlStart + ip.ToString()), "Basic", new NetworkCredential(username, password));
                    wc.Credentials = mycache;
                    response = wc.DownloadString(String.Format(SYSTEM_LOG, ip.ToString()));

                    using (StringReader reader = new StringReader(response))
                    {
                        string line = string.Empty;

                        while ((line = reader.ReadLine()) != null)
                        {
                            LineObject lineObj = new LineObject(line);
                            try
                            {
                                // Unlike getMobotixHealth, "#" lines are not skipped: the first
                                // unparsable line records its error and stops reading, but the
                                // categories filled so far are still judged below.
                                lineObj.Parse();
                                setCategoryObjects(lineObj);
                            }
                            catch (Exception ex)
                            {
                                log4.Error("MobitixHealthFuncs parsing objects", ex);
                                returnMaterial.IsError = true;
                                returnMaterial.Message.AppendLine(ex.Message.ToString());
                                break;
                            }
                        }
                    }
                    categoryInfos.Add(storageCat);
                    categoryInfos.Add(statusCat);
                    categoryInfos.Add(bootCat);
                    categoryInfos.Add(eventCat);

                    foreach (LogObject lo in categoryInfos)
                    {
                        // Same rule as in getMobotixHealth: Error always, Warning only at level
                        // Warning.
                        if ((minLogLevel == LogStatus.Warning && lo.status == LogStatus.Warning) || (lo.status == LogStatus.Error) || (minLogLevel == LogStatus.Error && lo.status == LogStatus.Error))
                        {
                            returnMaterial.IsError = true;
                            returnMaterial.Message.AppendLine(String.Format(LOG_ERROR_FORMAT, lo.lineInfo.Category, lo.lineInfo.LogStatus, lo.lineInfo.Date, lo.lineInfo.Message));
                        }
                    }
                    // IsError is also set by parse failures, so the OK line appears only when the
                    // log was read and judged without any problem.
                    if (!returnMaterial.IsError)
                    {
                        returnMaterial.Message.AppendLine("System Health is OK, no bad events occured");
                    }
                }
                catch (WebException ex)
                {
                    log4.Error("Mobotix Health try reading log", ex);
                    // A TrustFailure status gets the credentials wording; every other web failure
                    // gets the generic message.
                    if (ex.Status == WebExceptionStatus.TrustFailure)
                    {
                        returnMaterial.IsError = true;
                        returnMaterial.Message.AppendLine("Could not read System Health (from log). Your credentials for accessing the Mobotix Webpage has been wrong.");
                    }
                    else
                    {
                        returnMaterial.IsError = true;
                        returnMaterial.Message.AppendLine("Could not read System Health (from log)");
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Mobotix Health try reading log", ex);
                    returnMaterial.IsError = true;
                    returnMaterial.Message.AppendLine("Could not read System Health (from log)");
                }


                // Runs even when the log step set IsError; only the HTTP probe result gates it.
                try
                {
                    WebClient wc = new WebClient();
                    mycache = new CredentialCache();
                    mycache.Add(new Uri(urlStart + ip.ToString()), "Basic", new NetworkCredential(username, password));
                    wc.Credentials = mycache;
                    response = wc.DownloadString(String.Format(TEMP_INFO, ip.ToString()));

                    if (!response.ToLower().Contains("page not found"))
                    {
                        using (StringReader reader = new StringReader(response))
                        {
                            string line = string.Empty;

                            while ((line = reader.ReadLine()) != null)
                            {
                                if (line.Contains("°C") || line.Contains("&deg;C"))
                                {
                                    if (!line.Contains("Offset"))
                                    {
                                        string[] splitted = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                        double temp = NumberTools.convert(splitted[0]);

                                        returnMaterial.MValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Percentage);
                                        returnMaterial.MValues.setValue("Temperature", temp);
                                        returnMaterial.Message.AppendLine("Current Temperature is " + temp.ToString() + " C");
                                        break;
                                    }
                                }
                            }
                        }
                    }

                }
                catch (WebException ex)
                {
                    // Only WebException is caught here; other exceptions leave this method and end
                    // in the catch of action.
                    log4.Error("MobotixHealthFuncs readTemperature", ex);
                }


            }

            // The headline is put first by replacing the builder with a new one holding headline
            // plus existing text.
            if (returnMaterial.IsError)
            {
                returnMaterial.Message = new StringBuilder("Mobotix Health is BAD" + Environment.NewLine + returnMaterial.Message.ToString());
            }
            else
            {
                returnMaterial.Message = new StringBuilder("Mobotix Health is OK" + Environment.NewLine + returnMaterial.Message.ToString());
            }
            return returnMaterial;
        }





        /// <summary>
        /// Uses reflection to reach the internal System.Net settings instance and set its private
        /// useUnsafeHeaderParsing field to true. It returns true only when the assembly, the
        /// internal type, the static Section instance and the field are all found; otherwise it
        /// returns false and changes nothing. Because the instance is static, the setting applies
        /// to the whole process.
        /// </summary>
        public static bool SetAllowUnsafeHeaderParsing20()
        {
            //Get the assembly that contains the internal class
            Assembly aNetAssembly = Assembly.GetAssembly(typeof(System.Net.Configuration.SettingsSection));
            if (aNetAssembly != null)
            {
                //Use the assembly in order to get the internal type for the internal class
                Type aSettingsType = aNetAssembly.GetType("System.Net.Configuration.SettingsSectionInternal");
                if (aSettingsType != null)
                {
                    //Use the internal static property to get an instance of the internal settings class.
                    //If the static instance isn't created allready the property will create it for us.
                    object anInstance = aSettingsType.InvokeMember("Section", BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null, new object[] { });
                    if (anInstance != null)
                    {
                        //Locate the private bool field that tells the framework is unsafe header parsing should be allowed or not
                        FieldInfo aUseUnsafeHeaderParsing = aSettingsType.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (aUseUnsafeHeaderParsing != null)
                        {
                            aUseUnsafeHeaderParsing.SetValue(anInstance, true);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Probes /control/userimage.html and returns its status code. A first attempt uses
        /// WebRequest with a credential cache; any failure triggers a retry with HttpWebRequest and
        /// a hand-built Basic header. If the retry throws a WebException, the code is read from the
        /// error response when one exists, and when the scheme was still http the shared urlStart
        /// is switched to https and the probe runs again, its result replacing the current one.
        /// </summary>
        private WebResult getStatusForMobotix(string username, string password, string ip)
        {
            WebResult wr = new WebResult();
            HttpWebResponse response = null;
            log4.Debug("my url starts with " + urlStart);
            try
            {


                WebRequest request = WebRequest.Create((urlStart + ip.ToString() + "/control/userimage.html"));
                CredentialCache mycache = new CredentialCache();
                mycache.Add(new Uri("http://" + ip.ToString()), "Basic", new NetworkCredential(username, password));
                if (urlStart.Equals("https://"))
                {
                    // The |= adds these protocols to the process-wide ServicePointManager setting
                    // while keeping any already enabled.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
                }
                request.Credentials = mycache;
                response = (HttpWebResponse)request.GetResponse();
                wr.Code = response.StatusCode;
                wr.NoCode = false;
            }
            catch
            {
                log4.Debug("retry getStatusForMobotix");
                HttpWebResponse dResponse = null;
                String responseText = "";

                // The retry builds its own request from urlStart, so it uses whatever scheme is
                // current at this point.
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(new Uri(urlStart + ip.ToString() + "/control/userimage.html"));
                request.ServicePoint.Expect100Continue = false;
                request.Timeout = 60000;
                request.KeepAlive = false;
                request.AllowAutoRedirect = true;
                string enc = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(username + ":" + password));
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + enc;
                if (urlStart.Equals("https://"))
                {
                    request.ServerCertificateValidationCallback += delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {


                        return true;
                    };
                }
                try
                {
                    using (dResponse = (HttpWebResponse)request.GetResponse())
                    {
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(dResponse.GetResponseStream()))
                        {
                            responseText = reader.ReadToEnd();
                            response = (HttpWebResponse)request.GetResponse();
                            // The code recorded comes from the response held in response, which
                            // the finally block closes; dResponse is closed by its using block.
                            wr.Code = response.StatusCode;
                            wr.NoCode = false;
                            log4.Debug("retry code is " + wr.Code.ToString());
                        }
                    }
                }
                catch (System.Net.WebException ex)
                {
                    log4.Error("retry failed");
                    //expected exception

                     

                    if (wr.Code != HttpStatusCode.OK)
                    {
                        try
                        {
                            if (ex.Response is HttpWebResponse)
                            {
                                wr.Code = ((HttpWebResponse)ex.Response).StatusCode;
                                wr.NoCode = false;
                            }

                            else
                            {
                                log4.Debug("Exception in getStatusForMobotix, Response not HttpWebResponse: " + ex.Message);
                                log4.Debug("Detailled: ", ex);
                            }
                        }

                        catch (Exception exi)
                        {
                            log4.Error("Mobotix getStatusForMobotic", ex);
                            // Rethrowing here leaves the method through the finally block and ends
                            // in the caller's catch.
                            throw exi;
                        }

                    }
                    

                    
                    // Only an http attempt switches schemes, and the recursive https attempt
                    // cannot switch again, so at most one extra probe chain runs; the https scheme
                    // then stays in urlStart for the later downloads of the run.
                    if (urlStart.Equals("http://") )
                    {
                        //http wont work from a point do it in https
                        log4.Debug("http wont work doing now https");
                        urlStart = "https://";
                        wr = getStatusForMobotix(username, password, ip);
                    }
                }
            }
            finally
            {
                // Closes the response taken by the first attempt or by the retry, whichever
                // succeeded.
                if (response != null)
                    response.Close();
            }
            return wr;
        }



        /// <summary>
        /// Stores the line in the slot named by its category, replacing any earlier line there; any
        /// category other than the four listed also goes into the EVENT slot.
        /// </summary>
        private void setCategoryObjects(LineObject obj)
        {
            switch (obj.Category)
            {

                case "BOOT": bootCat.status = obj.LogStatus;
                    bootCat.lineInfo = obj;
                    break;
                case "STORAGE": storageCat.status = obj.LogStatus;
                    storageCat.lineInfo = obj;
                    break;
                case "EVENT": eventCat.status = obj.LogStatus;
                    eventCat.lineInfo = obj;
                    break;
                case "STATUS": statusCat.status = obj.LogStatus;
                    statusCat.lineInfo = obj;
                    break;
                default: eventCat.status = obj.LogStatus;
                    eventCat.lineInfo = obj;
                    break;
            }
        }




        /// <summary>
        /// Downloads one page built from a template and the ip. Any exception from WebClient falls
        /// back to getWebData, which returns an empty string on a WebException, so for HTTP
        /// failures callers see "" rather than an exception.
        /// </summary>
        private string getDataFromURl(string destinationURL,string username,string password,string ip)
        {
            string result = string.Empty;
            CredentialCache mycache = new CredentialCache();
            try
            {
                WebClient wc = new WebClient();
                mycache = new CredentialCache();
                mycache.Add(new System.Uri(urlStart + ip.ToString()), "Basic", new NetworkCredential(username, password));
                wc.Credentials = mycache;
                result = wc.DownloadString(String.Format(destinationURL, ip.ToString()));
            }
            catch (Exception)
            {
                result=getWebData(String.Format(destinationURL, ip.ToString()), username, password);
            }

            return result;
        }

    }

    /// <summary>
    /// Outcome of the status probe; it starts with NoCode true and Code SeeOther, so a probe that
    /// never sets them reports no code and a value that is not OK.
    /// </summary>
    public class WebResult
    {
        private bool noCode = true;

        public bool NoCode
        {
            get { return noCode; }
            set { noCode = value; }
        }
        private HttpStatusCode code = HttpStatusCode.SeeOther;

        public HttpStatusCode Code
        {
            get { return code; }
            set { code = value; }
        }


    }
}
