using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.KerioConnectHealthAgent
{
    /// <summary>
    /// Kerio Connect health over its admin JSON-RPC API (https://host:port/admin/api/jsonrpc/): CPU load
    /// (SystemHealth.get), SSL certificate expiry (Certificates.get), services (Services.get) and recent
    /// error/warning log lines (Logs.get). An instance holds the session (token and cookie) from doLogin.
    /// </summary>
    public class KerioConnectFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(KerioConnectHealthAgent));

        /// <summary>Windows service name that getConfigurations probes.</summary>
        public static readonly string SERVICE = "KerioMailServer";

        private const string SPLIT_STRING = "|,|";
        private CookieContainer cookie = new CookieContainer();
        private string authToken = string.Empty;
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Average CPU load of the last 5 samples above maxLoad, an active certificate expiring within
        /// expSSL days, a selected service (|,| separated) not running, or at least minAlertsTillErr lines
        /// in the error log (and the warning log when reportLevel names warnings) within the last
        /// maxAlertTimeHours hours are errors.
        /// </summary>
        public Result getKerioConnectInfo(string host, int port, string username, string password, int expSSL, int maxLoad, string reportLevel,
            string services, int minAlertsTillErr, int maxAlertTimeHours, Result result)
        {
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Kerio Connect Health Overview");
            oldMessage.AppendLine("--------------------------------------------------------");
            try
            {
                result = doLogin(host, port, username, password, result);
                if (result.State == ResultState.Okay)
                {
                    result.MeasurementValues = new MeasurementValues(maxLoad, MeasurementUnit.Percent);
                    checkLoad(host, port, maxLoad, result);
                    checkCertificates(host, port, expSSL, result);
                    checkServices(host, port, services, result);
                    checkLogs(host, port, reportLevel, minAlertsTillErr, maxAlertTimeHours, result);
                }
            }
            catch (Exception ex)
            {
                log4.Error("Kerio Connect Health, exec", ex);
                oldMessage.AppendLine("--ERROR: " + ex.Message);
                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }
            try
            {
                doLogout(host, port);
            }
            catch (Exception) { }
            result.Message = oldMessage.ToString();
            return result;
        }

        private void checkLoad(string host, int port, int maxLoad, Result result)
        {
            JObject p = new JObject();
            p["type"] = "HistogramTwoHours";
            JObject data = (JObject)call(host, port, "SystemHealth.get", p)["data"];
            double cpu = KerioHelper.getAveragePerfFromPerfValues((JArray)data["cpu"], 5);
            bool tooHigh = cpu > maxLoad;
            if (tooHigh)
                result.State = ResultState.Error;
            result.addValue("loadInfo", new ResultValue(tooHigh ? ResultState.Error : ResultState.Okay).addValue("cpu", cpu));
            result.MeasurementValues.setValue("CPU load", cpu);
            oldMessage.AppendLine((tooHigh ? "--ERROR" : "--OK") + ", CPU load: " + cpu + " %");
        }

        private void checkCertificates(string host, int port, int expSSL, Result result)
        {
            JObject p = new JObject();
            p["query"] = KerioHelper.buildQuery("name", 0, -1);
            JObject r = call(host, port, "Certificates.get", p);
            foreach (JObject cert in (JArray)(r["certificates"] ?? r["list"]))
            {
                string type = (string)cert["type"];
                JToken to = cert["validPeriod"]?["validToDate"];
                if (to == null || (type != null && type != "ActiveCertificate"))
                    continue;
                // Kerio dates count months from 0.
                DateTime expires = new DateTime((int)to["year"], (int)to["month"] + 1, (int)to["day"]);
                double days = Math.Floor((expires - DateTime.Now.Date).TotalDays);
                bool expiring = days < expSSL;
                if (expiring)
                    result.State = ResultState.Error;
                string name = (string)cert["name"];
                result.addValue("sslInfo", new ResultValue(expiring ? ResultState.Error : ResultState.Okay).addValue("name", name)
                    .addValue("expires", expires.ToString("yyyy-MM-dd")).addValue("days", days));
                oldMessage.AppendLine((expiring ? "--ERROR" : "--OK") + ", certificate " + name + " expires on " + expires.ToShortDateString() + " (" + days + " days)");
            }
        }

        private void checkServices(string host, int port, string services, Result result)
        {
            List<string> selected = new List<string>((services ?? string.Empty).Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries));
            if (selected.Count == 0)
                return;
            Dictionary<string, KerioService> found = getServices(host, port, selected);
            foreach (string name in selected)
            {
                KerioService service;
                bool running = found.TryGetValue(name, out service) && service.IsRunning;
                if (!running)
                    result.State = ResultState.Error;
                result.addValue("serviceInfo", new ResultValue(running ? ResultState.Okay : ResultState.Error).addValue("name", name).addValue("running", running));
                oldMessage.AppendLine((running ? "--OK" : "--ERROR") + ", service " + name + (running ? " is running" : service == null ? " not found" : " is not running"));
            }
        }

        private void checkLogs(string host, int port, string reportLevel, int minAlertsTillErr, int maxAlertTimeHours, Result result)
        {
            List<string> logs = new List<string> { "error" };
            if ((reportLevel ?? string.Empty).ToLower().Contains("warn"))
                logs.Add("warning");
            DateTime since = DateTime.Now.AddHours(-maxAlertTimeHours);
            int count = 0;
            foreach (string log in logs)
            {
                JObject p = new JObject();
                p["logName"] = log;
                p["fromLine"] = 0;
                p["countLines"] = 1;
                int total = (int)call(host, port, "Logs.get", p)["totalRowsNumber"];
                p["fromLine"] = Math.Max(0, total - 500);
                p["countLines"] = 500;
                foreach (JToken row in (JArray)call(host, port, "Logs.get", p)["viewport"])
                {
                    // Lines start with their time: [21/Jun/2015 10:22:33] text
                    string content = (string)row["content"] ?? string.Empty;
                    DateTime time;
                    int end = content.IndexOf(']');
                    if (content.StartsWith("[") && end > 0 && DateTime.TryParseExact(content.Substring(1, end - 1), "dd/MMM/yyyy HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out time) && time >= since)
                    {
                        count++;
                        result.addValue("alertList", new ResultValue(ResultState.Info).addValue("log", log).addValue("date", time).addValue("msg", content.Substring(end + 1).Trim()));
                    }
                }
            }
            bool tooMany = count >= minAlertsTillErr && count > 0;
            if (tooMany)
                result.State = ResultState.Error;
            result.addValue("alertCnt", new ResultValue(tooMany ? ResultState.Error : ResultState.Okay).addValue("count", count));
            oldMessage.AppendLine((tooMany ? "--ERROR, " : "--OK, ") + count + " " + string.Join("/", logs) + " log entries in the last " + maxAlertTimeHours + " hours");
        }

        /// <summary>Services by name; all of them, or only those in filter when it names any.</summary>
        public Dictionary<string, KerioService> getServices(string host, int port, List<string> filter)
        {
            Dictionary<string, KerioService> services = new Dictionary<string, KerioService>();
            JObject r = call(host, port, "Services.get", new JObject());
            foreach (JObject s in (JArray)(r["services"] ?? r["list"]))
            {
                string name = (string)s["name"];
                if (filter.Count == 0 || filter.Contains(name))
                    services[name] = new KerioService { Name = name, IsRunning = (bool?)s["isRunning"] ?? false, StartType = (string)s["startType"] };
            }
            return services;
        }

        /// <summary>Session.login; stores the token for the later calls, or sets Error and logInErr.</summary>
        public Result doLogin(string host, int port, string username, string password, Result result)
        {
            authToken = string.Empty;
            JObject p = new JObject();
            p["userName"] = username;
            p["password"] = password;
            string json = post(host, port, "Session.login", p);
            string err = KerioHelper.getError(json);
            if (string.IsNullOrEmpty(err))
            {
                authToken = (string)JObject.Parse(json)["result"]["token"];
            }
            else
            {
                oldMessage.AppendLine("--Error: " + err);
                result.State = ResultState.Error;
                result.addValue("logInErr", new ResultValue(ResultState.Error).addValue("msg", err));
            }
            return result;
        }

        public void doLogout(string host, int port)
        {
            post(host, port, "Session.logout", null);
        }

        /// <summary>One call's result object; an API error is thrown.</summary>
        private JObject call(string host, int port, string method, JObject p)
        {
            string json = post(host, port, method, p);
            string err = KerioHelper.getError(json);
            if (!string.IsNullOrEmpty(err))
                throw new Exception(method + ": " + err);
            return (JObject)JObject.Parse(json)["result"];
        }

        private string post(string host, int port, string method, JObject p)
        {
            HttpWebRequest request = KerioHelper.createBasicWebRequest(host, port, authToken, cookie);
            JObject body = KerioHelper.buildBaseObj(method, authToken);
            if (p != null)
            {
                p["application"] = KerioHelper.getApplicationObj();
                body.Add("params", p);
            }
            byte[] buf = Encoding.UTF8.GetBytes(body.ToString());
            request.ContentLength = buf.Length;
            using (Stream s = request.GetRequestStream())
                s.Write(buf, 0, buf.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                return sr.ReadToEnd();
        }
    }
}
