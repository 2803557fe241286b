/*
 * Checks an Enginsight monitoring agent and its host through the Enginsight REST API and writes
 * the findings into a Result, installing the agent first when no matching Windows service exists.
 * getEngineHealth drives the whole run: it loads all hosts page by page, finds the selected host,
 * compares its status and version, can switch on its shield setting, and then ranks the host's
 * CVEs against a severity threshold. getAPIResult and getAPIResultWithPages do the HTTP calls, and
 * both return text rather than throwing. Alongside the structured values, the run builds a
 * plain-text summary in oldMessage. The instance keeps apiRes, oldMessage and installDate between
 * calls, so one instance should not run two checks at once.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
namespace QuaneVex.Agents.EnginsightAgentHealthAgent
{
    /// <summary>
    /// Holds state across calls: apiRes is reused for each successive API response within a run,
    /// and installDate remembers the last install done by this instance.
    /// </summary>
    public class EnginsightAgentHealthFuncs
    {
        /// <summary>
        /// Holds the latest raw response text; getEngineHealth overwrites it in turn with the host
        /// list, the latest version and the CVE list.
        /// </summary>
        private string apiRes = string.Empty;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(EnginsightAgentHealthAgent));

        /// <summary>
        /// The page number is appended directly after "page=" by getAPIResultWithPages, so this
        /// template must keep ending with that parameter.
        /// </summary>
        private readonly string HOSTS_LIST_URL = "https://{0}/v1/hosts?page=";

        private readonly string HOST_ENDPOINT_SETTINGS = "https://{0}/v1/hosts/{1}";

        private readonly string LATEST_VERSION_LIST_URL = "https://{0}/v1/hosts/latest/version";

        /// <summary>
        /// limit=-1 with page=1 asks for the whole CVE list in one request, filtered by the host id
        /// placed in {1}.
        /// </summary>
        private readonly string CVE_LIST_URL = "https://{0}/v1/cves?gate=and&limit=-1&page=1&reference={1}&sortBy=-cves.id,-cves.severity";

        private readonly string DOWNLOAD_URL = "https://{0}/v1/_/pulsar/latest/ngs-pulsar-setup.exe";

        private readonly string HOST_URL_WITH_PORT = "{0}:{1}";

        /// <summary>
        /// Stays at DateTime's default (MinValue) until an install succeeds, so before that the
        /// elapsed-time check in getEngineHealth is always far above one hour.
        /// </summary>
        private DateTime installDate;

        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Returns the same Result it was given, with State, values and Message filled in; every
        /// failure inside is caught, so callers get an Error state rather than an exception.
        /// </summary>
        public Result getEngineHealth(string host, string clientID, string clientSecret, string selectedHostName, string alertSeverity, int port,
            bool alertVersion, string alertHostStateRaw, bool activateShield, bool ignoreCve, Result result)
        {
            // Both raw settings go through the same list parser; errorStates holds host status
            // texts that should raise an error.
            List<string> errorStates = OCCRemoteListParser.parseRemoteList(alertHostStateRaw);
            List<string> selectedHosts = OCCRemoteListParser.parseRemoteList(selectedHostName);
            string lastUpdate = string.Empty;
            // init stringbuilder for old messagetext (do not remove!)
            oldMessage = new StringBuilder();
            // The plain-text summary starts fresh on each call, so a message never carries lines
            // from an earlier run.
            oldMessage.AppendLine("Enginsight Host Health Agent Overview");
            oldMessage.AppendLine("-----------------------------------");
            try
            {
                if (host.Contains("https://"))
                {
                    host = host.Replace("https://", "");
                }
                if (port != 80)
                {
                    host = string.Format(HOST_URL_WITH_PORT, host, port);
                }
                // Failures come back as text, not exceptions: an empty string means the request or
                // parsing failed, and "Status Code Unauthorized" is what a 401 response produces,
                // which the lowercase check below catches.
                apiRes = getAPIResultWithPages(string.Format(HOSTS_LIST_URL, host), clientID, clientSecret, "GET");
                if (string.IsNullOrEmpty(apiRes))
                {
                    result.State = ResultState.Error;
                    ResultValue app = new ResultValue(ResultState.Error);
                    result.addValue("noApi", app);
                }
                else
                {
                    // An authorisation error does not stop the install check below, but the Error
                    // state it sets makes the alerting block further down skip.
                    if (apiRes.ToLower().Contains("unauthorized"))
                    {
                        result.State = ResultState.Error;
                        ResultValue cre = new ResultValue(ResultState.Error);
                        result.addValue("credErr", cre);
                    }
                    // The agent is looked for and, if missing, installed only when the host list
                    // request returned something.
                    if (!isInstalled())
                    {
                        try
                        {
                            downloadAndInstallEnginsight(host, clientID, clientSecret);

                            // Blocks the calling thread for 100 seconds before installDate is set;
                            // the CVE section later treats the first hour after that moment as
                            // "scan not started yet".
                            Thread.Sleep(100000);
                            installDate = DateTime.Now;
                            log4.Debug("set install date to " + installDate.ToString());
                        }
                        catch (Exception installEx)
                        {
                            ResultValue install = new ResultValue(ResultState.Error);
                            result.addValue("installErr", install);
                            result.State = ResultState.Error;
                            log4.Error("---ERROR: Installing Enginsight failed", installEx);
                        }
                    }
                }
                // if no previous info has occured, agent can start to gather alerting informations
                if (result.State == ResultState.OK)
                {
                    if (result.MeasurementValues == null)
                    {
                        result.MeasurementValues = new MeasurementValues(MeasurementUnit.Number);
                    }
                    // An empty selection or "localhost" adds this machine's DNS name; "localhost"
                    // stays in the list, so a host registered under that literal name would still
                    // match.
                    if (selectedHosts.Contains("localhost") || selectedHosts.Count == 0)
                    {
                        string localhostname = Dns.GetHostName();
                        selectedHosts.Add(localhostname);
                    }
                    List<EnginsightHost> hosts = new List<EnginsightHost>();
                    List<CVEInstance> cveInst = new List<CVEInstance>();
                    List<ResultValue> cveSpoolRes = new List<ResultValue>();
                    // LOW is the fallback threshold: an unknown or null alertSeverity makes the
                    // parse or ToUpper throw, and the empty catch keeps LOW.
                    Severity alertingSev = Severity.LOW;
                    try
                    {
                        alertingSev = (Severity)Enum.Parse(typeof(Severity), alertSeverity.ToUpper());
                    }
                    catch
                    {

                    }

                    // use the api that is already loaded
                    hosts = initializeAllHosts(apiRes);
                    // Stays null when no host matches, which the noHosts check at the end of this
                    // block reports as an error.
                    EnginsightHost myHost = null;

                    apiRes = getAPIResult(string.Format(LATEST_VERSION_LIST_URL, host), clientID, clientSecret, "GET", "");
                    // Takes the value of the first property of the latest-version response, for
                    // example "1.2.3" from an object whose first property holds that string, and
                    // compares it with each host's agent version below.
                    string endngineVersion = JToken.Parse(apiRes).First.First.ToString();

                    if (hosts.Count > 0)
                    {
                        dynamic responseSettings = null;
                        object responseCve = null;
                        bool error = false;
                        // Only the first host in API order whose name is in the selection is
                        // checked; further selected hosts are ignored.
                        foreach (EnginsightHost tmpHost in hosts)
                        {
                            if (selectedHosts.Contains(tmpHost.HostName))
                            {
                                myHost = tmpHost;
                                break;
                            }
                        }
                        if (myHost != null)
                        {
                            ResultValue val = null;
                            // get json objects for further data
                            responseSettings = JsonConvert.DeserializeObject(apiRes);
                            val = new ResultValue(ResultState.Info);
                            //get installation status
                            val.addValue("name", myHost.HostName);
                            val.addValue("hostStateStr", myHost.Status);
                            oldMessage.AppendLine("----Check Host: " + myHost.HostName);
                            // With no error states configured, the status is only reported as Info
                            // and can never fail the check.
                            if (errorStates.Count > 0)
                            {
                                if (errorStates.Contains(myHost.Status))
                                {
                                    oldMessage.AppendLine("------ERROR: State is " + myHost.Status);
                                    val.addValue("hostState", ResultState.Error);
                                    error = true;
                                }
                                else
                                {
                                    val.addValue("hostState", ResultState.OK);
                                    oldMessage.AppendLine("------OK: State is " + myHost.Status);
                                }
                            }
                            else
                            {
                                val.addValue("hostState", ResultState.Info);
                                oldMessage.AppendLine("------INFO: State is " + myHost.Status);
                            }
                            //get installed Version
                            val.addValue("version", myHost.Version);
                            if (alertVersion)
                            {
                                // Exact string comparison: any difference from the latest version,
                                // including format, counts as outdated when version alerting is
                                // on.
                                if (myHost.Version.Equals(endngineVersion))
                                {
                                    oldMessage.AppendLine("------OK: Version is " + myHost.Version);
                                    val.addValue("versionState", ResultState.OK);
                                }
                                else
                                {
                                    oldMessage.AppendLine("------ERROR: Version is " + myHost.Version);
                                    val.addValue("versionState", ResultState.Error);
                                    error = true;
                                }
                            }
                            else
                            {
                                oldMessage.AppendLine("------INFO: Version is " + myHost.Version);
                                val.addValue("versionState", ResultState.Info);
                            }
                            //get last contact time
                            val.addValue("lastContact", myHost.LastLoginTime);
                            //fix: physical time is ok, but not the UTC => thus not comparable with the actual time of client
                            val.addValue("lastContactState", ResultState.Info);
                            // The host summary fails if the status check or the version check set
                            // error; the last-contact time never affects it.
                            if (!error)
                            {
                                val.addValue("summaryState", ResultState.OK);
                            }
                            else
                            {
                                val.addValue("summaryState", ResultState.Error);
                                result.State = ResultState.Error;
                            }
                            result.addValue("host", val);
                            //Shield activation
                            responseSettings = JsonConvert.DeserializeObject<dynamic>(getAPIResult(string.Format(HOST_ENDPOINT_SETTINGS, host, myHost.Id), clientID, clientSecret, "GET", ""));
                            if (activateShield)
                            {
                                // Only a disabled shield leads to a write: the whole settings
                                // document is sent back by PUT with enabled set to true, then read
                                // again so the reported value reflects what the server now holds.
                                if (responseSettings.host.settings.shield.enabled == false)
                                {
                                    responseSettings.host.settings.shield.enabled = true;
                                    string jsonSetting = JsonConvert.SerializeObject(responseSettings);
                                    getAPIResult(string.Format(HOST_ENDPOINT_SETTINGS, host, myHost.Id), clientID, clientSecret, "PUT", jsonSetting);
                                    responseSettings = JsonConvert.DeserializeObject<dynamic>(getAPIResult(string.Format(HOST_ENDPOINT_SETTINGS, host, myHost.Id), clientID, clientSecret, "GET", ""));
                                }
                            }
                            //get shield result for result value
                            ResultValue settings = new ResultValue(ResultState.Info);
                            // The dynamic JSON value is converted to text, so the shield flag goes
                            // into the result as a string such as "True" or "False".
                            string shld = responseSettings.host.settings.shield.enabled;
                            settings.addValue("shield", shld);
                            result.addValue("settings", settings);
                            //CVE get status
                            apiRes = getAPIResult(string.Format(CVE_LIST_URL, host, myHost.Id), clientID, clientSecret, "GET", "");
                            if (!string.IsNullOrEmpty(apiRes))
                            {
                                //get json objects for further data
                                responseCve = JsonConvert.DeserializeObject(apiRes);
                                // meta.updatedAt is kept as the time of the last CVE update and
                                // reported with the CVE summary or the noScan value.
                                lastUpdate = ((dynamic)responseCve).meta.updatedAt;
                                JArray cves;
                                cves = ((dynamic)responseCve).cves;
                                log4.Debug("counted cves" + cves.Count);
                                if (cves.Count > 0)
                                {
                                    foreach (JToken list in cves)
                                    {
                                        // Each CVE token is read twice: once as a typed
                                        // CVEInstance and once as dynamic JSON, from which id,
                                        // severity and description are set explicitly.
                                        object item = JsonConvert.DeserializeObject(list.ToString());
                                        CVEInstance entry = JsonConvert.DeserializeObject<CVEInstance>(item.ToString());
                                        entry.CveId = ((dynamic)item).id;
                                        // Severity text is upper-cased before parsing, so "high"
                                        // maps to HIGH; an unknown value throws, and the outer
                                        // catch turns that into unknownErr.
                                        Severity sev = (Severity)Enum.Parse(typeof(Severity), ((string)((dynamic)item).severity).ToUpper());
                                        entry.Description = ((dynamic)item).description;
                                        // An empty or missing description is replaced by "No
                                        // description", so later trimming and output never see
                                        // null here.
                                        if (string.IsNullOrEmpty(entry.Description))
                                        {
                                            entry.Description = "No description";
                                        }
                                        else
                                        {
                                            entry.Description = ((dynamic)item).description;
                                        }
                                        entry.SevEnum = sev;

                                        //software info -> collect the values with foreach (there is only 1 value in each case)
                                        foreach (JToken szn in ((dynamic)item).softwares)
                                        {
                                            if (szn["vendor"] != null)
                                            {
                                                entry.Vendor = szn["vendor"].ToString();
                                            }
                                            else
                                            {
                                                entry.Vendor = "N/A";
                                            }
                                            if (szn["product"] != null)
                                            {
                                                entry.Product = szn["product"].ToString();
                                            }
                                            else
                                            {
                                                entry.Product = "N/A";
                                            }
                                            break;
                                        }
                                        //Determine State of result key - default state is based on alert setting
                                        if (ignoreCve)
                                        {
                                            entry.ResultState = ResultState.Info;
                                        }
                                        else
                                        {

                                            // Compares the Severity values themselves, so the
                                            // threshold works through the enum's declared order.
                                            if (entry.SevEnum < alertingSev)
                                            {
                                                entry.ResultState = ResultState.Info;
                                            }
                                            else
                                            {
                                                if (entry.Appeased)
                                                {
                                                    entry.ResultState = ResultState.OK;
                                                }
                                                else
                                                {
                                                    entry.ResultState = ResultState.Error;
                                                }
                                            }
                                        }
                                        cveInst.Add(entry);
                                    }
                                    // Reporting order is ResultState descending, then unappeased
                                    // before appeased (false sorts first), then highest severity
                                    // first; only the first 20 are added as items and written to
                                    // the message.
                                    foreach (CVEInstance inst in cveInst.OrderByDescending(x => x.ResultState).ThenBy(x => x.Appeased).ThenByDescending(x => x.SevEnum).Take(20))
                                    {
                                        ResultValue singleCVEVal = new ResultValue(inst.ResultState);
                                        singleCVEVal.addValue("ID", inst.CveId);
                                        singleCVEVal.addValue("severity", inst.SevEnum.ToString());
                                        // Description, vendor and product are cut to at most about
                                        // 93 characters before they are stored and logged.
                                        singleCVEVal.addValue("description", TrimDescription(inst.Description));
                                        singleCVEVal.addValue("vendor", TrimDescription(inst.Vendor));
                                        singleCVEVal.addValue("product", TrimDescription(inst.Product));
                                        singleCVEVal.addValue("appeased", (inst.Appeased) ? "1" : "0");
                                        oldMessage.AppendLine("------INFO: CVE was found !");
                                        oldMessage.AppendLine("--------State: " + inst.ResultState.ToString());
                                        oldMessage.AppendLine("--------ID: " + inst.CveId);
                                        oldMessage.AppendLine("--------Severity: " + inst.SevEnum.ToString());
                                        oldMessage.AppendLine("--------Appeased: " + inst.Appeased.ToString());
                                        oldMessage.AppendLine("--------Description: " + TrimDescription(inst.Description));
                                        oldMessage.AppendLine("--------Vendor: " + TrimDescription(inst.Vendor));
                                        oldMessage.AppendLine("--------Product: " + TrimDescription(inst.Product));
                                        //add
                                        cveSpoolRes.Add(singleCVEVal);
                                    }
                                }
                            }
                            ///end cve part
                            if (cveSpoolRes.Count > 0)
                            {
                                ResultValue cveOOVal = null;
                                // The Error decision looks at all parsed CVEs, not only the 20
                                // reported, so a failing CVE beyond the cut still fails the
                                // result.
                                if (cveInst.Any(x => x.ResultState == ResultState.Error))
                                {
                                    cveOOVal = new ResultValue(ResultState.Error);
                                    result.State = ResultState.Error;
                                    error = true;
                                }
                                else
                                {
                                    cveOOVal = new ResultValue(ResultState.Info);
                                }

                                // Each of the reported entries is added under the same "items" key
                                // of the CVE summary.
                                cveSpoolRes.ForEach(i => cveOOVal.addValue("items", i));

                                // add flag for trimmed informations, if there are more than 20 instances
                                if (cveInst.Count > 20)
                                {
                                    cveOOVal.addValue("trimmed", "1");
                                }
                                //Add some summary infos to the summary of CVE element
                                int counterErrPrio = cveInst.Count(x => x.ResultState == ResultState.Error);
                                int counterMaxPrio = cveInst.Count(x => x.SevEnum >= alertingSev);
                                int counterErr = cveInst.Count(x => x.Appeased == false);
                                int counterMax = cveInst.Count;
                                cveOOVal.addValue("ErrPrioCnt", counterErrPrio);
                                cveOOVal.addValue("MaxPrioCnt", counterMaxPrio);
                                cveOOVal.addValue("ErrCnt", counterErr);
                                cveOOVal.addValue("MaxCnt", counterMax);
                                cveOOVal.addValue("prio", alertingSev.ToString());
                                cveOOVal.addValue("lastUpdate", lastUpdate);
                                result.addValue("cve", cveOOVal);
                                result.MeasurementValues.setValue("Appeased CVE", (counterMax - counterErr));
                                result.MeasurementValues.setValue("Not Appeased CVE", counterErr);
                            }
                            else
                            {
                                ResultValue noDataVal = null;
                                // Within one hour of an install by this instance the missing scan
                                // is reported as not started; otherwise it is reported as absent,
                                // with the last update time or "not available". Both cases are OK.
                                if (DateTime.Now.Subtract(installDate).TotalHours < 1.0)
                                {
                                    noDataVal = new ResultValue(ResultState.OK);
                                    oldMessage.AppendLine("------OK: CVE Scan was not started yet!");
                                }
                                else
                                {
                                    noDataVal = new ResultValue(ResultState.OK);
                                    oldMessage.AppendLine("------OK:No CVE Scan found!");
                                    if (!string.IsNullOrEmpty(lastUpdate))
                                    {
                                        noDataVal.addValue("lastUpdate", lastUpdate);
                                    }
                                    else
                                    {
                                        noDataVal.addValue("lastUpdate", "not available");
                                    }
                                }
                                noDataVal.addValue("noScan", "1");
                                result.addValue("noScan", noDataVal);
                            }
                        }
                    }
                    // Runs whether or not the host section ran, so an empty host list and a
                    // selection that matched nothing both end in the noHosts error.
                    if (hosts.Count == 0 || myHost == null)
                    {
                        ResultValue noHostsVal = new ResultValue(ResultState.Error);
                        result.addValue("noHosts", noHostsVal);
                        result.State = ResultState.Error;
                    }
                }
            }
            catch (Exception generalEx)
            {
                // Any exception in the steps above, such as unparseable JSON or a missing dynamic
                // property, ends as a single unknownErr value; the cause is only logged at Debug
                // level.
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                log4.Debug("--ERROR in get Enginsight agent health agent: ", generalEx);
            }
            //old message returned for alarm option & syslog entry
            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Sends one request and returns the body as text: the raw body on success, "Status Code X"
        /// for an HTTP error response, and an empty string for any other failure.
        /// </summary>
        public string getAPIResult(string url, string clientID, string clientSecret, string method, string inputJson)
        {
            string strJson = "";
            try
            {

                // get json object for all hosts
                HttpWebRequest httpWebRequest;
                httpWebRequest = (HttpWebRequest)WebRequest.Create((url));
                httpWebRequest.KeepAlive = false;
                // The callback accepts the server certificate only when no SSL policy error was
                // reported.
                httpWebRequest.ServerCertificateValidationCallback += delegate (object sender2, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
                httpWebRequest.Method = method;
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // Authentication goes in two custom headers holding the access key id and the
                // secret; no other credentials are sent.
                httpWebRequest.Headers.Add("x-ngs-access-key-id", clientID);
                httpWebRequest.Headers.Add("x-ngs-access-key-secret", clientSecret);
                //allow only put & post with json body
                if (!string.IsNullOrEmpty(inputJson))
                {
                    httpWebRequest.ContentType = "application/json";
                    byte[] data = Encoding.UTF8.GetBytes(inputJson);
                    httpWebRequest.ContentLength = data.Length;
                    using (Stream stream = httpWebRequest.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                using (WebResponse response = httpWebRequest.GetResponse())
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        strJson = reader.ReadToEnd();
                    }
                }
            }
            catch (WebException ex)
            {
                // A WebException without a response, such as a DNS or connection failure, makes
                // the cast or the StatusCode access throw; the inner catch only logs, leaving the
                // result empty.
                try
                {
                    log4.Debug("Status Code " + ((HttpWebResponse)ex.Response).StatusCode.ToString(), ex);
                    strJson = "Status Code " + ((HttpWebResponse)ex.Response).StatusCode.ToString();
                }
                catch (Exception ex2)
                {
                    log4.Error("getAPIResult in WebEx", ex2);
                    log4.Error(ex.Message.ToString());
                }
            }
            catch (Exception ex3)
            {
                log4.Debug("--ERROR: Webrequest failed!", ex3);
            }
            return strJson;
        }

        /// <summary>
        /// Fetches page 1, 2, 3 and so on by appending the number to baseUrl, and stops at the
        /// first page whose hosts array is empty; the pages are merged into one JSON object.
        /// </summary>
        public string getAPIResultWithPages(string baseUrl, string clientID, string clientSecret, string method)
        {
            int page = 1;
            string strJson = "";
            bool pagesAvailable = true;
            JObject result = null;
            try
            {
                do
                {
                    // get json object for all hosts
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create((baseUrl + page.ToString()));
                    httpWebRequest.KeepAlive = false;
                    httpWebRequest.ServerCertificateValidationCallback += delegate (object sender2, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };
                    httpWebRequest.Method = method;
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                    httpWebRequest.Headers.Add("x-ngs-access-key-id", clientID);
                    httpWebRequest.Headers.Add("x-ngs-access-key-secret", clientSecret);
                    string tmpJson = string.Empty;
                    using (WebResponse response = httpWebRequest.GetResponse())
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            tmpJson = reader.ReadToEnd();
                        }
                    }
                    // Each page must be a JSON object with a hosts array; otherwise the dynamic
                    // access throws and the method returns an empty string.
                    dynamic jsonObj = JObject.Parse(tmpJson);
                    if (jsonObj.hosts.Count > 0)
                    {
                        //first search
                        if (result == null)
                        {
                            result = JObject.Parse(tmpJson);
                        }
                        //second search
                        else
                        {
                            JObject token2 = JObject.Parse(tmpJson);
                            // JObject.Merge by default appends array items, so the hosts arrays of
                            // all pages add up, while other properties take the later page's
                            // values.
                            result.Merge(token2);
                        }
                        page++;
                    }
                    else
                    {
                        pagesAvailable = false;
                    }
                }
                while (pagesAvailable);
                // When page 1 already has no hosts, result is still null, so this call throws,
                // which the last catch logs, and the method returns an empty string.
                strJson = result.ToString();
            }
            catch (WebException ex)
            {
                try
                {
                    log4.Debug("Status Code " + ((HttpWebResponse)ex.Response).StatusCode.ToString(), ex);
                    strJson = "Status Code " + ((HttpWebResponse)ex.Response).StatusCode.ToString();
                }
                catch (Exception ex2)
                {
                    log4.Error("getAPIResult in WebEx", ex2);
                    log4.Error(ex.Message.ToString());
                }
            }
            catch (Exception ex3)
            {
                log4.Debug("--ERROR: Webrequest failed!", ex3);
            }
            return strJson;
        }

        /// <summary>
        /// Builds one EnginsightHost per entry of the "hosts" array; Id comes from the "_id" field
        /// and Version from "agent.version", both read through dynamic JSON.
        /// </summary>
        private List<EnginsightHost> initializeAllHosts(string apiResult)
        {
            List<EnginsightHost> hostList = new List<EnginsightHost>();
            // Parsing throws on non-JSON input such as "Status Code Unauthorized"; callers rely on
            // their own exception handling for that.
            JObject parsedApi = JObject.Parse(apiResult);
            foreach (JToken lists in parsedApi["hosts"])
            {
                dynamic item = lists;
                //get id
                var it = JsonConvert.DeserializeObject(item.ToString());
                EnginsightHost host = JsonConvert.DeserializeObject<EnginsightHost>(item.ToString());
                host.Id = it._id;
                host.Version = it.agent.version;
                hostList.Add(host);
            }
            return hostList;
        }

        /// <summary>
        /// Returns host name mapped to "id status", for example "web01" to "abc123 online", using
        /// the same address rules as getEngineHealth.
        /// </summary>
        public Dictionary<string, string> getAllHosts(string host, int port, string clientID, string clientSecret)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            List<EnginsightHost> hosts = new List<EnginsightHost>();
            if (host.Contains("https://"))
            {
                host = host.Replace("https://", "");
            }
            if (port != 80)
            {
                host = string.Format(HOST_URL_WITH_PORT, host, port);
            }
            string apiRes = getAPIResultWithPages(string.Format(HOSTS_LIST_URL, host), clientID, clientSecret, "GET");
            hosts = initializeAllHosts(apiRes);
            foreach (EnginsightHost singleHost in hosts)
            {
                // Dictionary.Add throws when two hosts share a name, and that exception is not
                // caught here.
                dict.Add(singleHost.HostName, singleHost.Id + " " + singleHost.Status);
            }
            return dict;
        }

        /// <summary>
        /// Treats the agent as installed when any Windows service has "Enginsight" in its display
        /// name or service name; the match is case-sensitive.
        /// </summary>
        private bool isInstalled()
        {
            int i = 0;
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (service.DisplayName.Contains("Enginsight") || service.ServiceName.Contains("Enginsight"))
                {
                    i++;
                }
            }
            if (i > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Downloads the setup program into the temp folder, picks a "server" or "client" license
        /// through Active Directory, and runs the installer silently; a non-zero exit code is
        /// thrown to the caller.
        /// </summary>
        private void downloadAndInstallEnginsight(string host, string clientID, string clientSecret)
        {
            var url = string.Format(DOWNLOAD_URL, host);
            // The file name is the URL's last path segment, so the installer is saved as
            // ngs-pulsar-setup.exe in the temp folder.
            var file = Path.GetFileName(url);
            log4.Debug("url is " + url);
            log4.Debug("file is " + file);

            var filePath = Path.Combine(Path.GetTempPath(), file);
            log4.Debug("full path is " + filePath);

            downloadEng(url, filePath);

            var adsi = ActiveDirectory.Instance;

            string hostname = System.Environment.MachineName;
            log4.Debug("my sys name is " + hostname);

            var is_server = adsi.isComputerServerViaAD(hostname);
            log4.Debug("am i a server? The answer is " + is_server.ToString());
            string lic = string.Empty;
            if (is_server)
            {
                lic = "server";
            }
            else
            {
                lic = "client";
            }
            Thread.Sleep(3000);
            //install process
            if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = filePath;
                startInfo.Verb = "runas";
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = false;
                startInfo.WorkingDirectory = Path.GetDirectoryName(filePath);
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                string quotedSecret = QuoteArgument(clientSecret);
                // Every value that comes from settings is quoted with QuoteArgument, so spaces or
                // quotes in the key id, secret or address stay inside one argument.
                startInfo.Arguments = "-acceptEula=true -interactive=false -license " + lic + " -accessKeyId " + QuoteArgument(clientID) +
                    " -accessKeySecret " + quotedSecret + " -api " + QuoteArgument("https://" + host);
                // The debug line replaces the quoted secret with "***", so the secret does not
                // reach the log.
                log4.Debug("psi arguments" + startInfo.Arguments.Replace(" -accessKeySecret " + quotedSecret, " -accessKeySecret ***"));

                Process enginsight = Process.Start(startInfo);
                enginsight.PriorityClass = ProcessPriorityClass.High;
                // Both output streams are read at the same time, started before the wait, so the
                // installer cannot block on a full output pipe.
                var errorTask = enginsight.StandardError.ReadToEndAsync();
                var outputTask = enginsight.StandardOutput.ReadToEndAsync();
                // Waits up to 60 seconds; the .Result calls below then wait until the process
                // closes both streams.
                enginsight.WaitForExit(60000);

                string standardError = errorTask.Result;
                string standardOutput = outputTask.Result;
                log4.Debug("stadardOutput " + standardOutput);
                int exitCode = enginsight.ExitCode;
                if (exitCode != 0)
                {
                    throw new Exception("exit code: " + exitCode.ToString() + standardError + standardOutput);
                }
            }
        }

        /// <summary>
        /// Quotes one value as a single Windows command-line argument: backslashes just before a
        /// quote are doubled and the quote is escaped, and trailing backslashes are doubled.
        /// Example: a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes not followed by a quote are written as they are; before a quote they
                // become 2n+1, so the quote remains a literal character.
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                quoted.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they cannot escape the closing quote.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Streams the file at url into filename. Only an exception gives false; a non-OK status
        /// that does not throw is logged and still returns true.
        /// </summary>
        private bool downloadEng(string url, string filename)
        {
            Uri uri = new Uri(url);
            log4.Debug("file is " + filename);

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var content = response.GetResponseStream())
                        {
                            if (content == null)
                                throw new Exception("Content stream is null.");
                            // File.Create replaces any earlier download at the same path.
                            using (FileStream fileStream = File.Create(filename))
                            {
                                content.CopyTo(fileStream);
                            }
                        }
                        var fileinfo = new FileInfo(filename);
                    }
                    else
                    {
                        log4.Error("Exception while downloading: " + response.StatusCode.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Exception while downloading ", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shortens text longer than 100 characters to its part before the last space at or before
        /// index 90, plus "...". Example: 150 characters with a space at index 85 gives 85
        /// characters plus "..."; with no space the cut is at 90. Null and short text come back
        /// unchanged.
        /// </summary>
        public static string TrimDescription(string input)
        {
            // Max size is 100, lets find last space before 90 and return it, + use dots
            if (input == null || input.Length <= 100)
            {
                return input;
            }
            // LastIndexOf with start index 90 searches backwards from index 90, so the cut never
            // goes past the first 90 characters.
            int cut = input.LastIndexOf(" ", 90);
            if (cut < 0)
            {
                cut = 90;
            }
            return input.Substring(0, cut) + "...";
        }
    }
}
