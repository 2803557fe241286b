/*
 * Loads health, VPN, license, reachability and service-metric data for one network box from a JSON
 * web API and stores the results in public fields for the agent to read. Two API layouts are
 * supported. Layout 1 reads every section from one URL under boxdetail.data.boxdetail. Layout 2
 * reads from separate asset, detail and gsm URLs under dataset, and signs in with a bearer token
 * or a login cookie. initialize drives the load: it calls getAPIResult once per section, which
 * calls getAPIResultText for the raw HTTP text and then cuts out that section's JSON. initialize
 * and the three query methods catch their own errors, record a short code in lastError and log the
 * exception, while getAPIResultText rethrows after its second failed attempt.
 */
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace QuaneVex.Agents.NetworkBoxHealthAgent
{
    public class NetworkBoxData
    {

        #region Reference

        /// <summary>
        /// In layout 1 this is the single URL whose response holds every section. In layout 2 it is
        /// the asset URL, whose dataset array supplies the host health and box info.
        /// getAllNetworkBoxes reads the box list from this URL in both layouts.
        /// </summary>
        string API_URL = string.Empty;
        string loginAPI_URL = string.Empty;
        string detailAPI_URL = string.Empty;
        string gsmAPI_URL = string.Empty;
        /// <summary>
        /// Despite the URL suffix, this holds a box id. getAPIResult uses it as a key under
        /// dataset[section] when usingBox is true, so that one box's entry is picked out of a
        /// per-box map.
        /// </summary>
        string boxIdAPI_URL = string.Empty;
        /// <summary>
        /// An empty token selects cookie authentication. In that case getAPIResultText first calls
        /// the login URL to fill cookieJar, and createDataRequest attaches that jar instead of a
        /// Bearer header.
        /// </summary>
        string auth_Token = string.Empty;

        /// <summary>
        /// This switch selects the URL set, the JSON paths and the field names throughout the
        /// class. The first constructor sets it to 1 and the second to 2. The third constructor
        /// leaves the initializer value of 1.
        /// </summary>
        int versionAPI = 1;

        /// <summary>
        /// initialize adds to these lists and never clears them, so a second initialize call on the
        /// same instance adds a second copy of every VPN, reachability group and service.
        /// </summary>
        public List<VPNData> vpnsList = new List<VPNData>();
        public List<ServiceInfo> svcsList = new List<ServiceInfo>();
        public LicData licenseData = new LicData();
        public List<Reachability> allReachDataLists = new List<Reachability>();
        /// <summary>
        /// These are service names, compared exactly with gms_service_nice. It stays empty unless
        /// the layout-2 constructor ran with isRemoteData false.
        /// </summary>
        List<string> svcIgnoredList = new List<string>();

        /// <summary>
        /// The codes written here are "InitErr", "boxDataErr", "Access Denied", "UnknownErr", or
        /// "StatusError " followed by the HTTP status name. Nothing in this class resets it, so a
        /// code stays in place after later calls succeed.
        /// </summary>
        public string lastError = string.Empty;
        public string lastJSON = string.Empty;

        //New vars
        public HealthData healthData = new HealthData();
        public HealthMetric healthMetric = new HealthMetric();
        public InfoData infoData = new InfoData();
        #endregion

        #region NetworkBoxData Parameter
        /// <summary>
        /// In layout 2 without a token, a non-empty jar means the login already happened, so
        /// getAPIResultText skips the login request. initialize replaces the jar on each run, which
        /// forces a fresh login per load.
        /// </summary>
        CookieContainer cookieJar = new CookieContainer();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(NetworkBoxHealthAgent));

        #region Constructors

        /// <summary>
        /// Layout 1 takes one complete URL. With isRemoteData true the object is only configured,
        /// and no request is made until a method such as initialize is called.
        /// </summary>
        public NetworkBoxData(string apiUrlComplete, bool isRemoteData)
        {

            versionAPI = 1;

            //API URL
            this.API_URL = apiUrlComplete;

            if (!isRemoteData)
            {
                initialize();
            }

        }
        /// <summary>
        /// Layout 2. authToken may be empty, which switches to cookie login through apiUrlLogin.
        /// With isRemoteData true, both the ignore-list parsing and the load are skipped.
        /// </summary>
        public NetworkBoxData(string apiUrlLogin,string assetURL, string detailURL, string gsmURL,string boxID, string authToken, string ignoredServices, bool isRemoteData)
        {

            versionAPI = 2;

            //API URL
            this.loginAPI_URL = apiUrlLogin;
            this.API_URL = assetURL;
            this.detailAPI_URL = detailURL;
            this.gsmAPI_URL = gsmURL;
            this.boxIdAPI_URL = boxID;
            this.auth_Token = authToken;

            if (!isRemoteData)
            {
                // This must run before initialize, because the metric loop in initialize reads
                // svcIgnoredList both to skip services and to decide whether to recompute the
                // service status.
                svcIgnoredList = OCCRemoteListParser.parseRemoteList(ignoredServices);
                initialize();
            }

        }

        /// <summary>
        /// Wraps data that was already fetched elsewhere. No URLs or token are set and versionAPI
        /// stays 1, so calling the network methods on such an instance would use empty URLs.
        /// </summary>
        public NetworkBoxData(List<VPNData> vpnsList, LicData licenseData, List<Reachability> allReachDataLists, HealthData healthData, HealthMetric healthMetric, InfoData infoData)
        {
            this.vpnsList = vpnsList;
            this.licenseData = licenseData;
            this.allReachDataLists = allReachDataLists;

            this.healthData = healthData;
            this.healthMetric = healthMetric;
            this.infoData = infoData;
        }

        #endregion

        #endregion

        #region method initialize
        /// <summary>
        /// Runs the full load in a fixed order: host health, box info, VPNs, license, reachability
        /// and, in layout 2 only, service metrics. Each step either parses a section or throws. Any
        /// missing key or failed parse jumps to the outer catch, and the fields filled up to that
        /// point keep their values.
        /// </summary>
        public void initialize()
        {


            try
            {
                // A new jar forces getAPIResultText to log in again on this load, rather than
                // reusing cookies left by an earlier call.
                cookieJar = new CookieContainer();

                JObject jsonContent = new JObject();
                JObject jsonBoxInfo = new JObject();
                JArray jsonVPNs = new JArray();
                JObject jsonLicenseInfo = new JObject();
                JObject jsonReachabilityInfo = new JObject();
                JArray jsonHealthMetricsData = new JArray();

                if (versionAPI == 2)
                {
                    // In layout 2 the asset dataset is an array, and only its first element is
                    // used as this box's record.
                    jsonContent = JArray.Parse(getAPIResult(API_URL, string.Empty, false, false))[0] as JObject;
                }
                else
                {
                    // In layout 1 each section call fetches API_URL again and extracts a different
                    // child of boxdetail, so a full load makes several requests to the same URL.
                    jsonContent = JObject.Parse(getAPIResult(API_URL, "health", true, false));
                }

                healthData.Health_host_message = jsonContent["health_host_message"].ToString();

                // The numeric status is cast straight to HealthStatusCode. A number that the enum
                // does not define still casts without error, while an empty or non-numeric value
                // makes int.Parse throw and ends the load.
                healthData.Health_host_status = (HealthStatusCode)int.Parse(jsonContent["health_host_status"].ToString());
                healthData.Health_service_message = jsonContent["health_service_message"].ToString();
                healthData.Health_service_status = (HealthStatusCode)int.Parse(jsonContent["health_service_status"].ToString());
                healthData.Health_status = (HealthStatusCode)int.Parse(jsonContent["health_status"].ToString());
                if (versionAPI == 2)
                {
                    healthData.Rec_lastchanged = jsonContent["gms_status_rec_lastchanged"].ToString();
                }
                else
                {
                    healthData.Rec_lastchanged = jsonContent["rec_lastchanged"].ToString();
                }

                if (versionAPI == 2)
                {
                    // In layout 2 the asset record already holds the box info fields, so no extra
                    // request is made for them.
                    jsonBoxInfo = jsonContent;
                }
                else
                {
                    jsonBoxInfo = JObject.Parse(getAPIResult(API_URL, "boxinfo", true, false));
                }
                if (versionAPI == 2)
                {
                    infoData.Ownername = jsonBoxInfo["finaluser_company"].ToString();
                    infoData.Health = jsonBoxInfo["nice_box_health"].ToString();
                }
                else
                {
                    infoData.Ownername = jsonBoxInfo["ownername"].ToString();
                    infoData.Health = jsonBoxInfo["health"].ToString();
                }
                infoData.Boxtype = jsonBoxInfo["boxtype"].ToString();
                infoData.Serialnumber = jsonBoxInfo["serialnumber"].ToString();

                if (versionAPI == 2)
                {
                    // For layout 2 the VPN array sits under dataset.vpn[boxId] on the gsm URL,
                    // which is why usingBox is true here.
                    jsonVPNs = JArray.Parse(getAPIResult(gsmAPI_URL, "vpn", false, true));
                }
                else
                {
                    jsonVPNs = JArray.Parse(getAPIResult(API_URL, "vpns", false, false));
                }
                //fill vpnlist
                foreach (JObject item in jsonVPNs)
                {
                    VPNData vpnD = new VPNData();

                    vpnD.Gms_vpnlink_id = item["gms_vpnlink_id"].ToString();
                    vpnD.Gms_vpnlink_master_boxid = item["gms_vpnlink_master_boxid"].ToString();
                    vpnD.Health_vpn_link = item["health_vpn_link"].ToString();
                    vpnD.Health_vpn_message = item["health_vpn_message"].ToString();
                    vpnD.Health_vpn_status = item["health_vpn_status"].ToString();
                    vpnD.Rec_lastchanged = item["rec_lastchanged"].ToString();
                    // status_image is the only optional VPN field. Every other key is read without
                    // a check, so a missing key aborts initialize.
                    if (item.ContainsKey("status_image"))
                    {
                        vpnD.Status_image = item["status_image"].ToString();
                    }
                    vpnD.Title = item["title"].ToString();

                    vpnsList.Add(vpnD);
                }

                

                if (versionAPI == 2)
                {
                    // The layout-2 license fields are read from the health object on the detail
                    // URL, not from a separate contracts list.
                    jsonLicenseInfo = JObject.Parse(getAPIResult(detailAPI_URL, "health", true, false));
                }
                else
                {
                    jsonLicenseInfo = JArray.Parse(getAPIResult(API_URL, "contracts", false, false))[0] as JObject;
                }

                //create licenseData
                LicData lic = new LicData();
                if (versionAPI == 2)
                {
                    lic.LicType = jsonLicenseInfo["contract_servicetype"].ToString();
                    lic.Date = jsonLicenseInfo["complete"].ToString();
                }
                else
                {
                    lic.LicType = jsonLicenseInfo["fullservicetype"].ToString();
                    lic.Date = jsonLicenseInfo["completedate"].ToString();
                }


                CultureInfo provider = new CultureInfo("de-DE");
                log4.Debug("licDate: " + lic.Date);
                DateTime convDate;
                // The return value is ignored. If the date is not exactly yyyy-MM-dd, convDate
                // stays DateTime.MinValue and DaysLeft becomes a very large negative number.
                DateTime.TryParseExact(lic.Date, "yyyy-MM-dd", provider, System.Globalization.DateTimeStyles.None, out convDate);
                log4.Debug("Datetime parse: " + convDate.ToString());

                DateTime now = DateTime.Now;

                TimeSpan easterTimeSpan = convDate.Subtract(now);


                // The cast truncates toward zero. For example, an expiry 10.7 days ahead gives 10
                // and one 0.4 days past gives 0, so the result turns negative only after a full
                // day has passed.
                lic.DaysLeft = (int)easterTimeSpan.TotalDays;

                licenseData = lic;
               

                if (versionAPI == 2)
                {
                    // Reachability is a JSON object whose keys are connection names and whose
                    // values are arrays of test points. Each key becomes one Reachability holding
                    // one ReachabilityData per test point.
                    jsonReachabilityInfo = JObject.Parse(getAPIResult(gsmAPI_URL, "reachability", true, true));
                }
                else
                {
                    jsonReachabilityInfo = JObject.Parse(getAPIResult(API_URL, "reachability", true, true));
                }
                foreach (KeyValuePair<string, JToken> item in jsonReachabilityInfo)
                {

                    // If a value is not an array, jarray is null and the inner foreach throws,
                    // which aborts initialize.
                    JArray jarray = item.Value as JArray;

                    Reachability r = new Reachability();
                    r.ConnName = item.Key;
                    foreach (JObject jobject in jarray)
                    {
                        ReachabilityData rD = new ReachabilityData();
                        if (versionAPI == 2)
                        {
                            rD.CountryName = jobject["gms_reachability_testpoint"].ToString();
                        }
                        else
                        {
                            rD.CountryName = jobject["countryname"].ToString();
                        }
                        rD.HealthState = jobject["health_reachability_status"].ToString();
                        r.ReachabilityDatas.Add(rD);
                    }
                    allReachDataLists.Add(r);
                }
                if (versionAPI == 2)
                {
                    // cnt_ignored counts skipped services. highestSvcStatus starts at ok and
                    // tracks the worst status among the services that are kept.
                    int cnt_ignored = 0;
                    HealthStatusCode highestSvcStatus = HealthStatusCode.ok;
                    jsonHealthMetricsData = JArray.Parse(getAPIResult(detailAPI_URL, "health_metric", false, true));
                    foreach (JObject item in jsonHealthMetricsData)
                    {
                        

                        string healthServiceMessage = item["health_service_message"].ToString();

                        // This inner catch keeps one malformed metric message from stopping the
                        // loop. Any fields already set for that metric keep their values, and the
                        // service is still classified below.
                        try
                        {
                        switch (item["gms_service_nice"].ToString())
                        {
                            case "CPU":
                                    // For a message shaped like "CPU usage is 12.5% ..., 8.0%
                                    // ...", the prefix is removed and the text up to the first %
                                    // gives "12,5". The text after the first comma then yields
                                    // "8,0". Dots become commas in both values.
                                    healthServiceMessage = healthServiceMessage.Replace("CPU usage is ", "");
                                    healthMetric.Cpu_usage_lastMin = healthServiceMessage.Substring(0, healthServiceMessage.IndexOf("%")).Trim().Replace(".", ",");
                                    healthServiceMessage = healthServiceMessage.Substring(healthServiceMessage.IndexOf(",") + 1);
                                    healthMetric.Cpu_usage_lastTenMin = healthServiceMessage.Substring(0, healthServiceMessage.IndexOf("%")).Trim().Replace(".", ",");
                                    break;
                            case "DISKSPACE":                                    
                                    string dskp = healthServiceMessage.Split(new string[] { "\n" }, StringSplitOptions.None)[1];
                                    // The text before "GB" on lines 1 to 5 of the message,
                                    // starting at the first space, is summed. NumberTools.convert
                                    // reads these values with a dot or a comma under any culture.
                                    double dskpData = NumberTools.convert(dskp.Substring(dskp.IndexOf(" "), dskp.IndexOf("GB") - dskp.IndexOf(" ")));

                                    dskp = healthServiceMessage.Split(new string[] { "\n" }, StringSplitOptions.None)[2];
                                    dskpData += NumberTools.convert(dskp.Substring(dskp.IndexOf(" "), dskp.IndexOf("GB") - dskp.IndexOf(" ")));

                                    dskp = healthServiceMessage.Split(new string[] { "\n" }, StringSplitOptions.None)[3];
                                    dskpData += NumberTools.convert(dskp.Substring(dskp.IndexOf(" "), dskp.IndexOf("GB") - dskp.IndexOf(" ")));

                                    dskp = healthServiceMessage.Split(new string[] { "\n" }, StringSplitOptions.None)[4];
                                    dskpData += NumberTools.convert(dskp.Substring(dskp.IndexOf(" "), dskp.IndexOf("GB") - dskp.IndexOf(" ")));

                                    dskp = healthServiceMessage.Split(new string[] { "\n" }, StringSplitOptions.None)[5];
                                    dskpData += NumberTools.convert(dskp.Substring(dskp.IndexOf(" "), dskp.IndexOf("GB") - dskp.IndexOf(" ")));

                                    // The seventh line, at index 7, holds the total. Its text up
                                    // to "GB" is trimmed and then reduced below to its last
                                    // whitespace-separated token.
                                    healthMetric.Disk_space_gb = healthServiceMessage.Split(new string[] { "\n" }, StringSplitOptions.None)[7];
                                    healthMetric.Disk_space_gb = healthMetric.Disk_space_gb.Substring(0, healthMetric.Disk_space_gb.IndexOf("GB")).Trim();

                                    // The lambda writes each whitespace-separated part into
                                    // Disk_space_gb in turn, so the part written last is what
                                    // remains.
                                    healthMetric.Disk_space_gb.Split().ForEach(part => healthMetric.Disk_space_gb = part);
                                    
                                    // The used space is the total minus the summed values, rounded
                                    // to two places. For example, a total of "40" with lines
                                    // summing to 12.345 gives 27.66.
                                    healthMetric.Disk_space_usage_gb = Math.Round(NumberTools.convert(healthMetric.Disk_space_gb) - dskpData, 2).ToString();

                                    break;
                            case "MEMORY":
                                // The parser expects "Mem:", then a kilobyte total ending in "k",
                                // then "total" and one more character before a percentage. The
                                // swap section repeats the same pattern after "Swap:".
                                healthServiceMessage = healthServiceMessage.Substring(healthServiceMessage.IndexOf("Mem:") + 4).Trim();
                                healthMetric.Memory_gb = healthServiceMessage.Substring(0, healthServiceMessage.IndexOf("k")).Trim();
                                healthServiceMessage = healthServiceMessage.Substring(healthServiceMessage.IndexOf("total") + 6).Trim();
                                healthMetric.Memory_usage_gb = healthServiceMessage.Substring(0, healthServiceMessage.IndexOf("%")).Trim();

                                healthServiceMessage = healthServiceMessage.Substring(healthServiceMessage.IndexOf("Swap:") + 5);
                                healthMetric.Memory_swap_gb = healthServiceMessage.Substring(0, healthServiceMessage.IndexOf("k")).Trim();
                                healthServiceMessage = healthServiceMessage.Substring(healthServiceMessage.IndexOf("total") + 6).Trim();
                                healthMetric.Memory_swap_usage_gb = healthServiceMessage.Substring(0, healthServiceMessage.IndexOf("%")).Trim();

                                // The kilobyte value is converted to GB by dividing by 1024 twice.
                                // For example, 8388608 gives 8. The usage figure is then GB times
                                // percent over 100, so 25 percent of 8 gives 2.
                                double mem_gb = (Math.Round(double.Parse(healthMetric.Memory_gb) / 1024 / 1024, 2));

                                healthMetric.Memory_gb = mem_gb.ToString();
                                // Only the percentages go through NumberTools.convert. The
                                // kilobyte totals are parsed as they stand.
                                healthMetric.Memory_usage_gb = Math.Round(mem_gb / 100 * NumberTools.convert(healthMetric.Memory_usage_gb), 2).ToString();                               

                                // mem_gb is reused for swap so that the swap usage is computed
                                // against the swap total, which is rounded to two places before
                                // the percentage is applied.
                                mem_gb = (Math.Round(double.Parse(healthMetric.Memory_swap_gb) / 1024 / 1024, 2));
                                healthMetric.Memory_swap_gb = Math.Round(double.Parse(healthMetric.Memory_swap_gb) / 1024 / 1024, 2).ToString();
                                healthMetric.Memory_swap_usage_gb = Math.Round(mem_gb / 100 * NumberTools.convert(healthMetric.Memory_swap_usage_gb), 2).ToString();

                                break;
                            case "SYSINFO":
                                // The uptime is taken from the message's fifth line, at index 4,
                                // with the "Uptime:" label removed.
                                healthMetric.SysInfo_uptime = healthServiceMessage.Split(new string[] { "\n" }, StringSplitOptions.None)[4].Replace("Uptime:","").Trim();
                                break;
                            case "UPDATED":
                                healthMetric.Update_info = healthServiceMessage;                                    
                                break;
                        }
                        }
                        catch(Exception exc)
                        {
                            log4.Debug("Error while parsing NetworkBoxServices", exc);
                        }

                        // An ignored service is still parsed for metrics above, but it is not
                        // added to either service list and does not affect highestSvcStatus.
                        if (svcIgnoredList.Contains(item["gms_service_nice"].ToString()))
                        {
                            cnt_ignored++;
                        }
                        else
                        {
                            ServiceInfo si = new ServiceInfo();

                            si.Health_service_message = item["health_service_message"].ToString();
                            si.Gms_service_nice = item["gms_service_nice"].ToString();
                            si.Health_service_status = (HealthStatusCode)int.Parse(item["health_service_status"].ToString());

                            // Critical always wins, and warning replaces only ok. For example,
                            // kept services with ok, warning and ok give warning, and any critical
                            // gives critical regardless of order.
                            if(si.Health_service_status == HealthStatusCode.critical)
                            {
                                highestSvcStatus = HealthStatusCode.critical;
                            }
                            else
                            if(si.Health_service_status == HealthStatusCode.warning && highestSvcStatus != HealthStatusCode.critical)
                            {
                                highestSvcStatus = HealthStatusCode.warning;
                            }

                            healthMetric.ServiceInfoLists.Add(si);
                            this.svcsList.Add(si);
                        }
                    }
                    // The box-reported service status is replaced only when an ignore list exists,
                    // so that a problem in an ignored service no longer raises the overall status.
                    // Without an ignore list the API value stays.
                    if (svcIgnoredList.Count > 0)
                    {
                        healthData.Health_service_status = highestSvcStatus;
                    }

                    healthMetric.CntIgnored_Services = cnt_ignored;

                    // Only the metric list is sorted by service name. svcsList keeps the order in
                    // which the API returned the services.
                    healthMetric.ServiceInfoLists = healthMetric.ServiceInfoLists.OrderBy(ServiceInfo => ServiceInfo.Gms_service_nice).ToList();
                }
            }
            catch (Exception e)
            {
                // lastJSON holds the text returned by the most recent getAPIResult call, which
                // helps identify the section that failed.
                log4.Debug("Error while initializing NetworkBoxData", e);
                log4.Debug("Last initializing JSON for NetworkBoxData: " + lastJSON);

                lastError = "InitErr";
            }

        }
        #endregion

        /// <summary>
        /// Fetches path and returns only the JSON text of one section. jsonObject names the
        /// section, and an empty name means the whole dataset. usingJObject says whether that
        /// section is an object or an array, and usingBox adds the box-id level in layout 2. On
        /// failure it returns the raw response text or an empty string, and it sets lastError.
        /// </summary>
        public string getAPIResult(string path, string jsonObject, bool usingJObject, bool usingBox)
        {

            string retVal = string.Empty;
            JObject jsonCont = new JObject();
            JArray jsonArr = new JArray();

            try
            {
                // getAPIResultText already retries once after 30 seconds. It throws only when both
                // of its attempts fail, and that exception is caught below.
                retVal = getAPIResultText(path);

                // A denial is detected by plain text in the body, before any JSON parsing. In that
                // case retVal is returned as the raw body.
                if (!retVal.Contains("Access Denied"))
                {
                    JObject jsonContent = JObject.Parse(retVal);
                    if (versionAPI == 2)
                    {
                        if (usingJObject)
                        {
                            // jsonObject "" selects the whole dataset node. The asset call in
                            // initialize uses it to get the array of box records.
                            if (jsonObject == "")
                            {
                                jsonCont = jsonContent["dataset"] as JObject;
                            }
                            else if(usingBox)
                            {
                                jsonCont = jsonContent["dataset"][jsonObject][boxIdAPI_URL] as JObject;
                            }
                            else
                            {
                                jsonCont = jsonContent["dataset"][jsonObject] as JObject;
                            }
                        }
                        else
                        {
                            if (jsonObject == "")
                            {
                                jsonArr = jsonContent["dataset"] as JArray;
                            }
                            else if (usingBox)
                            {
                                jsonArr = jsonContent["dataset"][jsonObject][boxIdAPI_URL] as JArray;
                            }
                            else
                            {
                                jsonArr = jsonContent["dataset"][jsonObject] as JArray;
                            }
                        }
                    }
                    else
                    {
                        // In layout 1 every section is a child of boxdetail.data.boxdetail, and
                        // usingBox is not used.
                        if (usingJObject)
                        {
                            jsonCont = jsonContent["boxdetail"]["data"]["boxdetail"][jsonObject] as JObject;
                        }
                        else
                        {
                            jsonArr = jsonContent["boxdetail"]["data"]["boxdetail"][jsonObject] as JArray;
                        }
                    }
                    // Only one of the two variables is reassigned in any one pass, and the other
                    // keeps its non-null initial value. This test therefore catches only a missing
                    // node or a node of the wrong type for the requested section. retVal then
                    // stays as the full raw response.
                    if (jsonCont == null || jsonArr == null)
                    {
                        lastError = "boxDataErr";
                    }
                    else if (usingJObject)
                    {
                        retVal = jsonCont.ToString();
                    }
                    else
                    {
                        retVal = jsonArr.ToString();
                    }
                }
                else
                {
                    lastError = "Access Denied";
                }
            }
            catch (WebException webEx)
            {
                try
                {
                    // When the failure produced no HTTP response, webEx.Response is null and the
                    // cast or the property access throws, so the inner catch records the code
                    // without a status.
                    lastError = "StatusError " + ((HttpWebResponse)webEx.Response).StatusCode.ToString();
                }
                catch(Exception)
                {
                    lastError = "StatusError ";
                }
            }
            catch(Exception e)
            {
                lastError = "UnknownErr";
                log4.Debug("Webrequest failed!", e);
            }
            //Retry on empty Result
            if (String.IsNullOrEmpty(retVal))
            {
                // The single retry runs only when nothing was read. A body that was read but could
                // not be parsed is non-empty and is not retried. The steps below repeat the
                // extraction above unchanged.
                System.Threading.Thread.Sleep(1000);
                try
                {
                    retVal = getAPIResultText(path);

                    if (!retVal.Contains("Access Denied"))
                    {
                        JObject jsonContent = JObject.Parse(retVal);
                        if (versionAPI == 2)
                        {
                            if (usingJObject)
                            {
                                if (jsonObject == "")
                                {
                                    jsonCont = jsonContent["dataset"] as JObject;
                                }
                                else if (usingBox)
                                {
                                    jsonCont = jsonContent["dataset"][jsonObject][boxIdAPI_URL] as JObject;
                                }
                                else
                                {
                                    jsonCont = jsonContent["dataset"][jsonObject] as JObject;
                                }
                            }
                            else
                            {
                                if(jsonObject == "")
                                { 
                                jsonArr = jsonContent["dataset"] as JArray;
                                }
                                else if (usingBox)
                                {
                                    jsonArr = jsonContent["dataset"][jsonObject][boxIdAPI_URL] as JArray;
                                }
                                else
                                {
                                    jsonArr = jsonContent["dataset"][jsonObject] as JArray;
                                }
                            }
                        }
                        else
                        {
                            if (usingJObject)
                            {
                                jsonCont = jsonContent["boxdetail"]["data"]["boxdetail"][jsonObject] as JObject;
                            }
                            else
                            {
                                jsonArr = jsonContent["boxdetail"]["data"]["boxdetail"][jsonObject] as JArray;
                            }
                        }
                        if (jsonCont == null || jsonArr == null)
                        {
                            lastError = "boxDataErr";
                        }
                        else if (usingJObject)
                        {
                            retVal = jsonCont.ToString();
                        }
                        else
                        {
                            retVal = jsonArr.ToString();
                        }
                    }
                    else
                    {
                        lastError = "Access Denied";
                    }
                }
                catch (WebException webEx)
                {
                    try
                    {
                        lastError = "StatusError " + ((HttpWebResponse)webEx.Response).StatusCode.ToString();
                    }
                    catch (Exception)
                    {
                        lastError = "StatusError ";
                    }
                }
                catch (Exception e)
                {
                    lastError = "UnknownErr";
                    log4.Debug("Webrequest failed!", e);
                }
            }
            // The empty string after two failed attempts, or a raw body that was not extracted, is
            // stored and returned as is. Callers then fail when they parse it.
            lastJSON = retVal;
            return retVal;
        }

        /// <summary>
        /// A GET request for dataUrl with the box's authentication.
        /// </summary>
        private HttpWebRequest createDataRequest(string dataUrl)
        {
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(dataUrl);

            req.Method = "GET";
            // Layout 1 sends no credentials. Layout 2 sends either the shared cookie jar or a
            // Bearer header, never both, depending on whether auth_Token is empty.
            if (versionAPI == 2)
            {
                if (auth_Token == string.Empty)
                {
                    req.CookieContainer = cookieJar;
                }
                else
                {
                    req.Headers["Authorization"] = "Bearer " + auth_Token;
                }
            }
            return req;
        }

        /// <summary>
        /// Returns the raw response body of a GET to dataUrl. In layout 2 with cookie auth it logs
        /// in first if the jar is empty. Each request is tried twice with a 30-second pause, and
        /// the second failure is rethrown to the caller.
        /// </summary>
        public string getAPIResultText(string dataUrl)
        {
            string result = string.Empty;

            log4.Debug("getAPIResultText START (" +  dataUrl + ")");

            string cookie = string.Empty;

            HttpWebResponse response = null;

            // ServicePointManager is process-wide, so this adds TLS 1.0, 1.1 and 1.2 and removes
            // SSL 3 for every later HTTPS request in the process, not only for this class.
            ServicePointManager.SecurityProtocol = (ServicePointManager.SecurityProtocol
                       | SecurityProtocolType.Tls
                       | SecurityProtocolType.Tls11
                       | SecurityProtocolType.Tls12) & ~SecurityProtocolType.Ssl3;

            // Login runs only once per jar. After a successful call the jar holds the session
            // cookies and this block is skipped until initialize replaces the jar.
            if (versionAPI == 2 && auth_Token == string.Empty && cookieJar.Count == 0)
            {
                log4.Debug("getAPIResultText TOKEN");

                HttpWebRequest cookieRequest = (HttpWebRequest)HttpWebRequest.Create(loginAPI_URL);
                cookieRequest.Method = "GET";
                // Attaching cookieJar lets the HTTP stack store the session cookies from the login
                // response. Later data requests made through createDataRequest send those cookies
                // back.
                cookieRequest.CookieContainer = cookieJar;
                try
                {
                    using (response = (HttpWebResponse)cookieRequest.GetResponse())
                    {
                        using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                        {

                            JObject jsonContent = JObject.Parse(sr.ReadToEnd());
                            cookie = jsonContent["cookie"].ToString();
                        }
                    }
                }
                catch (Exception e)
                {
                    //Retry
                    log4.Debug("getAPIResultText - Try cookieRequest again after 30 sec because of exception", e);
                    // The caller's thread blocks for 30 seconds here. Together with the
                    // data-request retry and the retry in getAPIResult, one section can take over
                    // a minute to fail.
                    Thread.Sleep(30 * 1000);
                    // With version 2 and no bearer token this is the same cookie GET request as
                    // the first attempt.
                    cookieRequest = createDataRequest(loginAPI_URL);
                    try
                    {
                        using (response = (HttpWebResponse)cookieRequest.GetResponse())
                        {
                            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                            {

                                JObject jsonContent = JObject.Parse(sr.ReadToEnd());
                                cookie = jsonContent["cookie"].ToString();
                            }
                        }
                    }
                    catch (WebException webEx)
                    {
                        log4.Debug("getAPIResultText", webEx);
                        throw webEx;
                    }
                    catch (Exception exc)
                    {
                        log4.Debug("getAPIResultText", exc);
                        throw exc;
                    }
                }
            }


            log4.Debug("getAPIResultText WEBREQ");

            HttpWebRequest req = createDataRequest(dataUrl);

            try
            {
                using (response = (HttpWebResponse)req.GetResponse())
                {

                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {



                        result = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("getAPIResultText - Try webRequest again after 30 sec because of exception", e);
                //Retry
                Thread.Sleep(30 * 1000);
                // A new request object is built for the retry with the same URL and
                // authentication.
                req = createDataRequest(dataUrl);
                try
                {
                    using (response = (HttpWebResponse)req.GetResponse())
                    {

                        using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                        {



                            result = sr.ReadToEnd();
                        }
                    }
                }
                catch (WebException webEx)
                {
                    log4.Debug("getAPIResultText", webEx);
                    // The rethrown exception reaches getAPIResult or getAllNetworkBoxes, which
                    // turn it into a lastError code.
                    throw webEx;
                }
                catch (Exception exc)
                {
                    log4.Debug("getAPIResultText", exc);
                    throw exc;
                }
            }
            log4.Debug("getAPIResultText ENDE");
            return result;
        }

        /// <summary>
        /// A list of all boxes where a login would be possible for the NetworkBox-Api-User
        /// </summary>
        /// <param name="useMasterBoxId">true will save the master-boxId in the dictionary, false will use the real box id</param>
        /// <param name="masterBoxId">if not "null", only boxes belonging to this master-boxId are listed</param>
        public Dictionary<string, string> getAllNetworkBoxes(bool useMasterBoxId, string masterBoxId = "null")
        {
            // Returns a map from box id to "hostStatus / serviceStatus", for example "ok /
            // warning". When a key appears more than once, the first box with that key wins and
            // later ones are skipped. An exception part-way through returns the entries added so
            // far.
            string JSON = string.Empty;
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            JObject jsonCont = new JObject();
            JArray jsonArr = new JArray();

            try
            {

                JSON = getAPIResultText(API_URL);

                log4.Debug("JSON: " + JSON);

                //Check if valid response
                if (!JSON.Contains("Access Denied"))
                {
                    JObject jsonContent = JObject.Parse(JSON);
                    if (versionAPI == 2)
                    {
                        // Layout 2 lists boxes as a flat dataset array. Layout 1 nests them as
                        // arrays under the keys of a boxlist object, and the loops below walk that
                        // extra level.
                        jsonArr = jsonContent["dataset"] as JArray;
                    }
                    else
                    {
                        jsonCont = jsonContent["boxlist"]["data"]["boxlist"] as JObject;
                    }
                    //Get all data
                    #region gettingData
                    if (versionAPI == 2)
                    {
                        foreach (JObject item in jsonArr)
                        {

                            string boxHealth = string.Empty;
                            string serviceHealth = string.Empty;
                            // Only layout 2 maps an empty status to "Unknown". In layout 1 an
                            // empty status makes int.Parse throw and ends the listing.
                            if (item["health_host_status"].ToString() == "")
                            {
                                boxHealth = "Unknown";
                            }
                            else
                            {
                                boxHealth = ((HealthStatusCode)int.Parse(item["health_host_status"].ToString())).ToString();
                            }
                            if (item["health_service_status"].ToString() == "")
                            {
                                serviceHealth = "Unknown";
                            }
                            else
                            {
                                serviceHealth = ((HealthStatusCode)int.Parse(item["health_service_status"].ToString())).ToString();
                            }

                            if (useMasterBoxId)
                            {
                                // In master mode, layout 2 skips boxes with an empty master id,
                                // while layout 1 accepts them. For example, two boxes under master
                                // "M1" produce one "M1" entry carrying the first box's status.
                                if (!retVal.ContainsKey(item["gms_master_boxid"].ToString()) && item["gms_master_boxid"].ToString() != "")
                                {
                                    retVal.Add(item["gms_master_boxid"].ToString(), boxHealth.ToString() + " / " + serviceHealth.ToString());
                                }
                            }
                            else
                            {
                                // The string "null" means no filter. Any other value keeps only
                                // boxes whose master id matches it exactly, and those are keyed by
                                // their own box id.
                                if (!masterBoxId.Equals("null"))
                                {
                                    if (item["gms_master_boxid"].ToString().Equals(masterBoxId.ToString()) && !retVal.ContainsKey(item["gms_boxid"].ToString()))
                                    {
                                        retVal.Add(item["gms_boxid"].ToString(), boxHealth.ToString() + " / " + serviceHealth.ToString());
                                    }
                                }
                                else
                                {
                                    if (!retVal.ContainsKey(item["gms_boxid"].ToString()))
                                    {
                                        retVal.Add(item["gms_boxid"].ToString(), boxHealth.ToString() + " / " + serviceHealth.ToString());
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (KeyValuePair<string, JToken> item in jsonCont)
                        {

                            foreach (var entry in item.Value)
                            {

                                    // Layout 1 casts both statuses directly, so a missing or empty
                                    // value throws and leaves only the entries already added.
                                    HealthStatusCode boxHealth = (HealthStatusCode)int.Parse(entry["health_host_status"].ToString());
                                    HealthStatusCode serviceHealth = (HealthStatusCode)int.Parse(entry["health_service_status"].ToString());

                                    if (useMasterBoxId)
                                    {
                                        if (!retVal.ContainsKey(entry["gms_master_boxid"].ToString()))
                                        {

                                        retVal.Add(entry["gms_master_boxid"].ToString(), boxHealth.ToString() + " / " + serviceHealth.ToString());
                                    }
                                    }
                                    else
                                    {
                                        if (!masterBoxId.Equals("null"))
                                        {
                                            if (entry["gms_master_boxid"].ToString().Equals(masterBoxId.ToString()) && !retVal.ContainsKey(entry["gms_boxid"].ToString()))
                                            {

                                            retVal.Add(entry["gms_boxid"].ToString(), boxHealth.ToString() + " / " + serviceHealth.ToString());
                                        }
                                        }
                                        else
                                        {
                                            if (!retVal.ContainsKey(entry["gms_boxid"].ToString()))
                                            {

                                            retVal.Add(entry["gms_boxid"].ToString(), boxHealth.ToString() + " / " + serviceHealth.ToString());
                                        }
                                    }
                                    }
                                

                            }
                        }
                    }
                    #endregion
                }
            }
            catch (WebException webEx)
            {
                // As in getAPIResult, a WebException without an HTTP response falls back to the
                // code without a status.
                try
                {
                    lastError = "StatusError " + ((HttpWebResponse)webEx.Response).StatusCode.ToString();
                }
                catch (Exception)
                {
                    lastError = "StatusError ";
                }
                log4.Debug("Exception on webEx", webEx);
                
            }
            catch (Exception e)
            {
                lastError = "UnknownErr";
                log4.Debug("Unknown error in getAllNetworkBoxes!", e);
            }

            // An access-denied body yields an empty map, but unlike in getAPIResult, lastError is
            // not set for it here.
            return retVal;
        }

        /// <summary>
        /// A list of all VPNs which belong to the box
        /// </summary>
        public Dictionary<string, string> getVPNStats()
        {
            // Reads the same VPN section as initialize and maps each gms_vpnlink_id to
            // "status/link", with no spaces around the slash. A duplicate id makes Add throw, and
            // the caught error returns the map as filled so far.
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            try
            {
                JArray countries = new JArray();
                if (versionAPI == 2)
                {
                    countries = JArray.Parse(getAPIResult(gsmAPI_URL, "vpn", false, true));
                }
                else
                {
                    countries = JArray.Parse(getAPIResult(API_URL, "vpns", false, false));
                }


                foreach (JObject item in countries)
                {

                    HealthStatusCode monHealthStat = (HealthStatusCode)int.Parse(item["health_vpn_status"].ToString());
                    HealthStatusCode monServiceStat = (HealthStatusCode)int.Parse(item["health_vpn_link"].ToString());
                    // health_vpn_link is parsed as a status code in the same way as
                    // health_vpn_status, so both parts are shown as HealthStatusCode names.
                    string resultStat = monHealthStat.ToString() + "/" + monServiceStat.ToString();

                    retVal.Add(item["gms_vpnlink_id"].ToString(), resultStat);
                }

            }
            catch (Exception e)
            {
                log4.Debug("Unknown error in getVPNStats!", e);
            }

            return retVal;
        }

        /// <summary>
        /// A list of all services which belong to the box
        /// </summary>
        public Dictionary<string, string> getServiceStats()
        {
            // Only layout 2 has a service metric source, so in layout 1 this returns an empty map.
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            try
            {

                if (versionAPI == 2)
                {
                    JArray countries = JArray.Parse(getAPIResult(detailAPI_URL, "health_metric", false, true));
                    foreach (JObject item in countries)
                    {

                        HealthStatusCode monHealthStat = (HealthStatusCode)int.Parse(item["health_service_status"].ToString());
                        string resultStat = monHealthStat.ToString();

                        // Every service is listed here, including ones on the ignore list. A
                        // repeated service name makes Add throw and ends the loop, and the map
                        // keeps the entries added before it.
                        retVal.Add(item["gms_service_nice"].ToString(), resultStat);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Unknown error in getServiceStats!", e);
            }

            return retVal;
        }
    }
}
