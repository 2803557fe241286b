/*
 * Checks a network controller over its HTTPS REST API and folds the answers into a Result: an
 * overall state, nested ResultValue entries, a percent measurement and a text report. getUbiHealth
 * chooses the API layout from the configured mode or a HEAD probe, pings, logs in, then runs
 * system info, health, devices, alarms and, outside UnifyOS mode, events, and finally logs out.
 * The steps share instance state: oldMessage gathers the report text, cookie holds the session,
 * controllerVersion from system info selects the alarm API, and devicesOnline from the device list
 * suppresses disconnect alarms. getAllAPs and getAllSites reuse the login and request helpers to
 * list devices and sites.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.ServiceProcess;
using log4net;
using QuaneVex.Agents.Helpers.OCC;

namespace QuaneVex.Agents.UbiquityControllerAgent
{
    /// <summary>
    /// Session and report state live in instance fields, so the next call on the same instance
    /// overwrites what a check left behind. getUbiHealth resets the report, while cookie and
    /// controllerVersion carry over until logout or the next system-info read.
    /// </summary>
    public class UbiquityControllerFuncs
    {
        /// <summary>
        /// Site-scoped URL templates: {0} is the host, {1} the port and {2} the site name, and
        /// callers append an endpoint path such as /stat/device. The UNIOS variants put the same
        /// API behind a /proxy/network prefix, and only UnifyOS mode gets a v2 site URL.
        /// </summary>
        private readonly string REST_API_URL = "https://{0}:{1}/api/s/{2}";
        private readonly string REST_API_UNIOS_URL = "https://{0}:{1}/proxy/network/api/s/{2}";
        private readonly string REST_API_UNIOS_URL_V2 = "https://{0}:{1}/proxy/network/v2/api/site/{2}";
        /// <summary>
        /// Site-list templates used by getAllSites. They take only the host and port and no site
        /// part, because they list the sites themselves.
        /// </summary>
        private readonly string SITE_URL = "https://{0}:{1}/api/self/sites";
        private readonly string SITE_UNIOS_URL = "https://{0}:{1}/proxy/network/api/self/sites";
        /// <summary>
        /// Host-and-port only. BASE_URL feeds ApiUrlSet.ControllerBaseUrl, and UNIFY_URL is the
        /// target of the HEAD probe in checkIfUnifyOs.
        /// </summary>
        private readonly string BASE_URL = "https://{0}:{1}";
        private readonly string UNIFY_URL = "https://{0}:{1}";
        /// <summary>
        /// Writable because the mode-selection code replaces them with the port already inserted,
        /// leaving only {0}, and login and logout then format just the host. They must be replaced
        /// before login, because string.Format with one argument throws on the {1} placeholder in
        /// these initial values.
        /// </summary>
        private string Login_URL = "https://{0}:{1}/api/login";
        private string Logout_URL = "https://{0}:{1}/api/logout";
        /// <summary>
        /// Filled by login from a response header whose name contains csrf and sent by logout. It
        /// keeps the previous login's value or, at first, the empty string.
        /// </summary>
        private string csrfToken = string.Empty;
        /// <summary>
        /// Version string from the last successful getSysInfo. getAlarms compares it against 10.3
        /// to pick the paged system-log alarm API. It is not cleared between runs, and while it is
        /// empty IsVersionAtLeast returns false.
        /// </summary>
        private string controllerVersion = string.Empty;
        /// <summary>
        /// Keys of V3 alarms already reported in the current getAlarms call, cleared at the start
        /// of that call. The comparer ignores case, so ids that differ only in letter case count as
        /// one alarm.
        /// </summary>
        private readonly HashSet<string> alarmDedupCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Text report for the current getUbiHealth call; each step appends its own section, and
        /// the whole text becomes result.Message at the end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Session cookies: login creates a fresh container, every request attaches it, and logout
        /// sets it back to null. getAllAPs and getAllSites log in only while it is null.
        /// </summary>
        private CookieContainer cookie = null;

        /// <summary>
        /// Maps the MAC to the name of each device that is adopted and reports state 1, and each
        /// getDeviceList call rebuilds it. The alarm checks drop disconnect alarms for MACs found
        /// here, so the device list must be read before the alarms.
        /// </summary>
        private Dictionary<string, string> devicesOnline = new Dictionary<string, string>();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(UbiquityControllerAgent));
        /// <summary>
        /// MaxUnixSeconds is the number of seconds from the epoch to DateTime.MaxValue, about
        /// 2.5e11. UnixTimeStampToDateTime reads larger timestamps as milliseconds, because as
        /// seconds they could not be represented.
        /// </summary>
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly double MaxUnixSeconds = (DateTime.MaxValue - UnixEpoch).TotalSeconds;

        /// <summary>
        /// Endpoint roots for one check, built once by buildApiUrls from the detected mode;
        /// NetworkSiteV2ApiUrl is empty in standard mode.
        /// </summary>
        private sealed class ApiUrlSet
        {
            public string NetworkSiteApiUrl { get; set; }
            public string NetworkSiteV2ApiUrl { get; set; }
            public string ControllerBaseUrl { get; set; }
        }

        /// <summary>
        /// Runs one full check and returns the same Result with State, values and Message filled
        /// in. The data steps run only if State is still OK after ping and login, and those two
        /// only set Error, so a result that arrives in another state skips all of them.
        /// </summary>
        public Result getUbiHealth(string host, string site, int port, string username, string password, string detectionMode, int minHealthScore, string ignoredAPRAW, bool ignoreWlan, int minSignalWiFiUplink, bool alertTemp, string ignoreAlertsRaw, bool alertDevUpdate, bool ignoreWWW, bool ignoreAllAlerts, int ignoreDeviceDisconnectInHours, bool ignoreDisabledDevice, string minAlarmSeverity, Result result)
        {
            // parseRemoteList turns the raw settings into lists. ignoredAPs serves both as MACs to
            // skip and as alarm text to drop, and ignoreIPSAlerts holds further alarm text to
            // drop.
            List<string> ignoredAPs = OCCRemoteListParser.parseRemoteList(ignoredAPRAW);
            List<string> ignoreIPSAlerts = OCCRemoteListParser.parseRemoteList(ignoreAlertsRaw);
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Ubiquity Controller Overview");
            oldMessage.AppendLine("-----------------------------------");
            // The percent unit matches the only measurement written on this path, the WiFi
            // Experience score set in getHealthInfo.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);

            try
            {
                bool isUnifyOS = false;
                log4.Debug("DetectionMode: " + detectionMode);

                // Any mode other than auto or dreampro falls to standard. That includes null,
                // because a switch on a null string goes to default without throwing.
                switch (detectionMode)
                {
                    case "auto":
                        isUnifyOS = checkIfUnifyOs(host, port);
                        break;
                    case "dreampro":
                        isUnifyOS = true;
                        break;
                    case "standard":
                    default:
                        isUnifyOS = false;
                        break;
                }

                log4.Debug("Is Unify os " + isUnifyOS);

                ApiUrlSet apiUrls = buildApiUrls(host, port, site, isUnifyOS);

                // When the ping fails, login is skipped and State becomes Error, which also skips
                // every data step and the logout below. The report then holds only the header and
                // the ping message.
                if (!Network.pingDevice(host, 2, 5000))
                {
                    oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                    result.addValue("pingFail", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
                else
                {
                    try
                    {
                        log4.Debug("NetworkSiteApiUrl: " + apiUrls.NetworkSiteApiUrl);

                        // Login and logout paths differ by mode. The port is written into the
                        // template here so that login and logout only supply the host.
                        if (isUnifyOS)
                        {
                            Login_URL = "https://{0}:" + port.ToString() + "/api/auth/login";
                            Logout_URL = "https://{0}:" + port.ToString() + "/api/auth/logout";
                        }
                        else
                        {
                            Login_URL = "https://{0}:" + port.ToString() + "/api/login";
                            Logout_URL = "https://{0}:" + port.ToString() + "/api/logout";
                        }

                        // login throws on network or authentication failure, and the catch turns
                        // that into credErr and an Error state, which again skips the data steps.
                        login(host, username, password);
                    }
                    catch (Exception ex1)
                    {
                        log4.Debug("Login failed " + ex1.Message);

                        oldMessage.AppendLine("Login failed");
                        result.addValue("credErr", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }

                // Order matters here. getSysInfo sets controllerVersion, which getAlarms reads to
                // choose the alarm API. getDevicesInfo rebuilds devicesOnline, which the alarm
                // checks use to drop disconnect alarms for devices that are up. Each step catches
                // its own failures, marks Error and lets the next step run.
                if (result.State == ResultState.OK)
                {
                    result = getSysInfo(apiUrls.NetworkSiteApiUrl, host, result);
                    result = getHealthInfo(apiUrls.NetworkSiteApiUrl, host, minHealthScore, ignoreWlan, ignoreWWW, result);
                    result = getDevicesInfo(apiUrls.NetworkSiteApiUrl, host, ignoredAPs, minSignalWiFiUplink, alertTemp, alertDevUpdate, ignoreDisabledDevice, result);
                    result = getAlarms(apiUrls, ignoredAPs, ignoreIPSAlerts, ignoreAllAlerts, ignoreDeviceDisconnectInHours, minAlarmSeverity, result);
                    
                    // Events are read only in standard mode, through the /stat/event POST that
                    // getAPIResult handles.
                    if (!isUnifyOS)
                    {
                        result = getEvents(apiUrls.NetworkSiteApiUrl, host, result);
                    }
                    
                    // Logout runs only on this path. It also clears cookie, so a later getAllAPs
                    // or getAllSites call on this instance logs in again.
                    logout(host);
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions that no step handles itself; the partial report is still
                // written to Message below.
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                log4.Debug("--ERROR in get UbiquityHealth: " + ex.Message);

            }

            // Runs after the try and the catch alike, so the caller gets the report text on error
            // paths too.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Reads the current status of a Windows service and records it as a 1 or 0 measurement
        /// plus a detailedService entry. Unlike the other steps, it assigns State outright in both
        /// branches, so a running service sets State back to OK.
        /// </summary>
        private Result checkService(Result result)
        {
            string serviceName = "";

            ResultValue rv = null;
            ServiceController sTemp = new ServiceController(serviceName);
            if (sTemp.Status == ServiceControllerStatus.Running)
            {
                result.MeasurementValues.setValue("Service " + serviceName, 1);
                result.State = ResultState.OK;
                rv = new ResultValue(ResultState.OK);
                oldMessage.AppendLine("OK: Service is running");
            }
            else
            {
                result.MeasurementValues.setValue("Service " + serviceName, 0);
                result.State = ResultState.Error;
                rv = new ResultValue(ResultState.Error);
                oldMessage.AppendLine("--ERROR: Service state is " + sTemp.Status.ToString());
            }

            rv.addValue("svcName", sTemp.ServiceName);
            rv.addValue("dispName", sTemp.DisplayName);
            rv.addValue("svcState", sTemp.Status.ToString());
            result.addValue("detailedService", rv);

            return result;
        }

        /// <summary>
        /// Reads /stat/device and maps each JSON object to a Device, filling devicesOnline along
        /// the way. Optional fields fall back to defaults inside their own try blocks. A missing
        /// mac or state, or a downlink signal or temperature that does not parse, throws to the
        /// outer catch, which logs the JSON and returns the devices parsed before the failing one.
        /// A failed request gives an empty string whose parse throws at once, so the result is an
        /// empty list.
        /// </summary>
        private List<Device> getDeviceList(string networkSiteApiUrl, string host)
        {
            List<Device> devices = new List<Device>();
            // Reset before the request, so a failed fetch leaves no online entries from an earlier
            // call.
            devicesOnline = new Dictionary<string, string>();

            string jsonResponseToken = getAPIResult(networkSiteApiUrl, "/stat/device", "GET");

            try
            {
                JArray jsonObject = JArray.Parse(jsonResponseToken);

                foreach (JToken json in jsonObject)
                {
                    JObject member = (JObject)json;
                    Device device = new Device();
                    try
                    {
                        // name is optional; without it, Name keeps its empty default.
                        device.Name = (member["name"]).ToString();
                    }
                    catch (Exception) { }

                    device.Mac = (member["mac"]).ToString();
                    bool upgradable = false;
                    
                    try
                    {
                        // A missing or non-boolean upgradable leaves false, so such devices count
                        // as up to date.
                        upgradable = bool.Parse(member["upgradable"].ToString());
                    }
                    catch (Exception) { }

                    device.Upgradable = upgradable;

                    if (member.ContainsKey("vap_table"))
                    {
                        try
                        {
                            JArray member_vap = JArray.Parse(member["vap_table"].ToString());

                            // Only the essid of the first VAP entry is kept. An empty table, a
                            // first entry without essid, or a malformed table all give N/A.
                            if ((member_vap).Count > 0 && member_vap[0]["essid"] != null)
                            {
                                device.Essid = (member_vap[0]["essid"]).ToString();
                            }
                            else
                            {
                                device.Essid = "N/A";
                            }
                        }
                        catch (Exception)
                        {
                            device.Essid = "N/A";
                        }
                    }
                    else
                    {
                        device.Essid = "N/A";
                    }

                    if (member.ContainsKey("downlink_table"))
                    {
                        JArray downlinks = JArray.Parse(member["downlink_table"].ToString());

                        if ((downlinks).Count > 0)
                        {
                            // Each downlink entry that carries both mac and signal overwrites the
                            // previous one, so the last such entry wins. The signal must parse as
                            // an integer, or the list parse ends at this device.
                            foreach (JToken downlink_tmp in downlinks)
                            {
                                JObject downlink = (JObject)downlink_tmp;
                                if (downlink.ContainsKey("mac") && downlink.ContainsKey("signal"))
                                {
                                    string dlMac = (downlink["mac"]).ToString();
                                    int dlSignal = int.Parse(downlink["signal"].ToString());
                                    device.SignalMac = dlMac;
                                    device.SignalStrength = dlSignal;
                                }
                            }
                        }
                    }

                    // onlineStatus starts true and is cleared by a false adoption flag or by any
                    // state other than 1; it decides membership in devicesOnline.
                    bool onlineStatus = true;
                    try
                    {
                        // adopted is tried first and adopt_status second. If neither parses,
                        // No_adopt is set and AdoptedState is Error, but onlineStatus is left as
                        // it is, so only the state value below decides whether the device counts
                        // as online.
                        device.Adopted = bool.Parse((member["adopted"]).ToString());

                        if (device.Adopted)
                        {
                            device.AdoptedState = ResultState.OK.ToString();
                        }
                        else
                        {
                            device.AdoptedState = ResultState.Error.ToString();
                            onlineStatus = false;
                        }
                    }
                    catch (Exception)
                    {
                        try
                        {
                            device.Adopted = bool.Parse((member["adopt_status"]).ToString());

                            if (device.Adopted)
                            {
                                device.AdoptedState = ResultState.OK.ToString();
                            }
                            else
                            {
                                device.AdoptedState = ResultState.Error.ToString();
                                onlineStatus = false;
                            }
                        }
                        catch (Exception)
                        {
                            device.No_adopt = true;
                            device.AdoptedState = ResultState.Error.ToString();
                        }
                    }

                    // Connection state codes: 1 is OK, 11 is isolated and 0 is offline; any other
                    // code is treated as unknown and as an error. A missing state throws and ends
                    // the list parse here. Example: state 11 gives ConnState Error and keeps the
                    // MAC out of devicesOnline.
                    int state = int.Parse((member["state"]).ToString());
                    switch (state)
                    {
                        case 1:
                            device.ConnStateStr = "OK";
                            device.ConnState = "OK";
                            break;

                        case 11:
                            device.ConnStateStr = "ISOLATED";
                            device.ConnState = "Error";
                            onlineStatus = false;
                            break;

                        case 0:
                            device.ConnStateStr = "OFFLINE";
                            device.ConnState = "Error";
                            onlineStatus = false;
                            break;

                        default:
                            device.ConnStateStr = "UNKNOWN";
                            device.ConnState = "Error";
                            onlineStatus = false;
                            break;
                    }

                    if (onlineStatus)
                    {
                        try
                        {
                            // Dictionary.Add throws on a MAC seen twice. The rethrow reaches the
                            // outer catch and stops the parse, which returns the devices gathered
                            // before this one.
                            devicesOnline.Add(device.Mac, device.Name);
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("devices online " + device.Name);
                            throw ex;
                        }
                    }

                    try
                    {
                        // When license_state is present, License_state stays empty; only the
                        // fallback path sets it to Information.
                        device.License_stateStr = member["license_state"].ToString();
                    }
                    catch (Exception)
                    {
                        device.License_stateStr = "Not available!";
                        device.License_state = ResultState.Information.ToString();
                    }

                    // Temperature data is taken only when both keys exist. Otherwise Temperature 0
                    // marks the device as having no reading, and getDevicesInfo uses that to skip
                    // it in the temperature section.
                    if (member.ContainsKey("general_temperature") && member.ContainsKey("overheating"))
                    {
                        int tempTmp = int.Parse(member["general_temperature"].ToString());
                        bool overheatTmp = bool.Parse(member["overheating"].ToString());
                        device.Temperature = tempTmp;
                        device.Overheat = overheatTmp;
                    }
                    else
                    {
                        device.Temperature = 0;
                        device.Overheat = false;
                    }

                    try
                    {
                        // An absent disabled key leaves the default false, and a present but
                        // non-boolean value is also treated as false.
                        if (member.ContainsKey("disabled"))
                        {
                            bool disabled = bool.Parse((member["disabled"]).ToString());
                            device.Disabled = disabled;
                        }
                    }
                    catch (Exception)
                    {
                        device.Disabled = false;
                    }

                    try
                    {
                        // version and type share one try, so a missing type also resets a version
                        // that was already read to NA.
                        device.Version = (member["version"]).ToString();
                        device.Type = (member["type"]).ToString();
                    }
                    catch (Exception)
                    {
                        device.Version = "NA";
                        device.Type = "NA";
                    }

                    try
                    {
                        devices.Add(device);
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("dev name " + device.Name);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("exception ex ", ex);
                log4.Debug("device json :" + jsonResponseToken);
            }

            return devices;
        }

        /// <summary>
        /// Thin wrapper used by getAllAPs; it passes its arguments through to getDeviceList
        /// unchanged.
        /// </summary>
        private List<Device> getDeviceRemoteList(string networkSiteApiUrl, string host)
        {
            List<Device> devices = new List<Device>();
            devices = getDeviceList(networkSiteApiUrl, host);
            return devices;
        }

        /// <summary>
        /// Classifies each device that is not in ignoredAPs and sorts the entries into three
        /// groups: switches (type usw), other devices, and disabled devices set to be ignored. A
        /// group is OK only if each member counted as connected; otherwise the group and
        /// result.State become Error. Devices with an uplink MAC get a separate signal entry, and a
        /// temperature section follows if a considered device reports a temperature. An empty
        /// device list adds nothing and leaves State unchanged.
        /// </summary>
        private Result getDevicesInfo(string networkSiteApiUrl, string host, List<string> ignoredAPs, int minSignalWiFiUplink, bool alertTemp, bool alertDevUpdate, bool ignoreDisabledDevice, Result result)
        {
            List<Device> devices = new List<Device>();
            bool overheat = false;
            oldMessage.AppendLine("Device Info");
            oldMessage.AppendLine("-----------------------------------");

            try
            {
                devices = getDeviceList(networkSiteApiUrl, host);

                log4.Debug("device list count" + devices.Count);

                if (devices.Count > 0)
                {
                    List<ResultValue> wifiSigRVList = new List<ResultValue>();
                    List<ResultValue> devRVList = new List<ResultValue>();
                    List<ResultValue> uniDevRVList = new List<ResultValue>();
                    List<ResultValue> ignoredDevRVList = new List<ResultValue>();

                    ResultValue devOVVal = null;
                    ResultValue uniOVVal = null;
                    ResultValue ignoredOVVal = null;

                    int uniSuccCnt = 0;
                    int devSuccCnt = 0;
                    int wifiSigSuccCnt = 0;

                    foreach (Device device in devices)
                    {
                        ResultValue rv = null;
                        bool isConnected = false;
                        string isUpgradable = string.Empty;

                        // Matching against ignoredAPs is an exact, case-sensitive comparison with
                        // the MAC. An ignored device gets no entry, no signal check and does not
                        // set the overheat flag, though the temperature section below still walks
                        // the full list.
                        if (!ignoredAPs.Contains(device.Mac))
                        {
                            // A device counts as connected when adoption and connection are both
                            // OK; with alertDevUpdate set, it must also have no pending upgrade.
                            // Example: an adopted device in state 1 that is upgradable, with
                            // alertDevUpdate true, gives isConnected false and an Error entry.
                            if (device.AdoptedState.Equals("OK") && device.ConnState.Equals("OK"))
                            {
                                if (alertDevUpdate)
                                {
                                    if (!device.Upgradable)
                                    {
                                        isConnected = true;
                                    }
                                }
                                else
                                {
                                    isConnected = true;
                                }
                            }

                            // With ignoreDisabledDevice set, a disabled device is reported as
                            // Information and forced to connected. It goes to the ignored group
                            // and adds to no success count.
                            if (device.Disabled & ignoreDisabledDevice)
                            {
                                oldMessage.AppendLine("--INFORMATION: Ignore disabled AP Name: " + device.Name);
                                rv = new ResultValue(ResultState.Information);
                                isUpgradable = device.Upgradable ? "Yes" : "No";
                                rv.addValue("upgradableState", ResultState.Information);
                                isConnected = true;
                            }
                            else
                            {
                                if (isConnected)
                                {
                                    rv = new ResultValue(ResultState.OK);
                                }
                                else
                                {
                                    rv = new ResultValue(ResultState.Error);
                                }

                                // upgradableState is an error only when updates are alerted;
                                // otherwise it is informational whatever the upgrade state.
                                if (device.Upgradable)
                                {
                                    isUpgradable = "Yes";
                                    if (alertDevUpdate)
                                    {
                                        rv.addValue("upgradableState", ResultState.Error);
                                    }
                                    else
                                    {
                                        rv.addValue("upgradableState", ResultState.Information);
                                    }
                                }
                                else
                                {
                                    isUpgradable = "No";
                                    if (alertDevUpdate)
                                    {
                                        rv.addValue("upgradableState", ResultState.OK);
                                    }
                                    else
                                    {
                                        rv.addValue("upgradableState", ResultState.Information);
                                    }
                                }
                            }

                            string isAdopted = "";
                            if (device.Adopted)
                            {
                                isAdopted = "Yes";
                            }
                            else
                            {
                                isAdopted = "No";
                            }

                            rv.addValue("name", device.Name);
                            rv.addValue("mac", device.Mac);
                            rv.addValue("adopted", isAdopted);
                            rv.addValue("adoptedState", device.AdoptedState);
                            rv.addValue("connState", device.ConnState);
                            rv.addValue("connStateStr", device.ConnStateStr);
                            rv.addValue("licenseState", device.License_state);
                            rv.addValue("licenseStateStr", device.License_stateStr);
                            rv.addValue("version", device.Version);
                            rv.addValue("essid", device.Essid);
                            rv.addValue("type", device.Type);
                            rv.addValue("upgradable", isUpgradable);
                            rv.addValue("temperatur", device.Temperature);
                            rv.addValue("overheat", device.Overheat.ToString());

                            // A considered device with a positive temperature turns on the
                            // temperature section after this loop.
                            if (device.Temperature > 0)
                            {
                                overheat = true;
                            }

                            if (rv.State == ResultState.OK)
                            {
                                oldMessage.AppendLine("--OK: Name: " + device.Name + " Mac: " + device.Mac + " Connection State: " + device.ConnStateStr);
                                oldMessage.AppendLine("----Adopted:" + isAdopted);
                            }
                            else
                            {
                                oldMessage.AppendLine("--ERROR: Name: " + device.Name + " Mac: " + device.Mac + " Connection State: " + device.ConnStateStr);
                                oldMessage.AppendLine("----Adopted:" + isAdopted);
                            }

                            // The ignored-disabled check comes before the type check, so a
                            // disabled switch lands in ignoredDevices rather than unifiSwitch.
                            if (device.Disabled & ignoreDisabledDevice)
                            {
                                ignoredDevRVList.Add(rv);
                            }
                            else if (device.Type == "usw")
                            {
                                uniDevRVList.Add(rv);
                                if (isConnected)
                                {
                                    uniSuccCnt++;
                                }
                            }
                            else
                            {
                                devRVList.Add(rv);
                                if (isConnected)
                                {
                                    devSuccCnt++;
                                }
                            }

                            // Only downlink entries in getDeviceList set SignalMac, so this block
                            // covers devices that report an uplink signal.
                            if (!string.IsNullOrEmpty(device.SignalMac))
                            {
                                ResultValue wifiSigRV = null;

                                // A threshold of 999 switches the signal check off: the entry is
                                // informational and counts as a success. Otherwise a signal below
                                // the threshold is an error; with a threshold of -70, a signal of
                                // -75 fails and -65 passes.
                                if (minSignalWiFiUplink == 999)
                                {
                                    wifiSigSuccCnt++;
                                    wifiSigRV = new ResultValue(ResultState.Information);
                                }
                                else
                                {
                                    if (device.SignalStrength < minSignalWiFiUplink)
                                    {
                                        wifiSigRV = new ResultValue(ResultState.Error);
                                    }
                                    else
                                    {
                                        wifiSigRV = new ResultValue(ResultState.OK);
                                        wifiSigSuccCnt++;
                                    }
                                }

                                wifiSigRV.addValue("signalMac", device.SignalMac);
                                wifiSigRV.addValue("devMac", device.Mac);
                                if (!string.IsNullOrEmpty(device.Name))
                                {
                                    wifiSigRV.addValue("name", device.Name);
                                }
                                wifiSigRV.addValue("signalStength", device.SignalStrength);
                                wifiSigRVList.Add(wifiSigRV);
                            }
                        }
                    }

                    // The group verdict compares successes with entries. Three switches with two
                    // connected give succCnt 2 against a count of 3, so the group is Error, and
                    // that also sets result.State.
                    if (uniDevRVList.Count > 0)
                    {
                        if (uniSuccCnt == uniDevRVList.Count)
                        {
                            uniOVVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            uniOVVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                        }
                        uniOVVal.addValue("succCnt", uniSuccCnt);
                        uniDevRVList.ForEach((items) =>
                        {
                            uniOVVal.addValue("items", items);
                        });
                        result.addValue("unifiSwitch", uniOVVal);
                    }

                    if (devRVList.Count > 0)
                    {
                        if (devSuccCnt == devRVList.Count)
                        {
                            devOVVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            devOVVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                        }
                        devOVVal.addValue("succCnt", devSuccCnt);
                        devRVList.ForEach((items) =>
                        {
                            devOVVal.addValue("items", items);
                        });
                        result.addValue("devices", devOVVal);
                    }

                    // Ignored disabled devices are listed for information and do not affect State.
                    if (ignoredDevRVList.Count > 0)
                    {
                        ignoredOVVal = new ResultValue(ResultState.Information);
                        ignoredDevRVList.ForEach((items) =>
                        {
                            ignoredOVVal.addValue("items", items);
                        });
                        result.addValue("ignoredDevices", ignoredOVVal);
                    }

                    // Raised when devices came back but none remained in the switch or device
                    // groups, for example when all of them are ignored or disabled.
                    if (devRVList.Count == 0 && uniDevRVList.Count == 0)
                    {
                        result.addValue("noDevice", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                        oldMessage.AppendLine("--ERROR: No Device found");
                    }

                    if (wifiSigRVList.Count > 0)
                    {
                        ResultValue wifiSigOVVal = null;

                        if (wifiSigSuccCnt == wifiSigRVList.Count)
                        {
                            wifiSigOVVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            wifiSigOVVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                        }

                        wifiSigOVVal.addValue("succCnt", wifiSigSuccCnt);
                        wifiSigRVList.ForEach((items) =>
                        {
                            wifiSigOVVal.addValue("items", items);
                        });
                        result.addValue("wifiSig", wifiSigOVVal);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Device Info failed", ex);

                result.addValue("unknownDeviceErr", new ResultValue(ResultState.Error));
                oldMessage.AppendLine("--ERROR: Device information not available!");
                result.State = ResultState.Error;
            }

            // The temperature section is built only when at least one considered device reported a
            // reading. It walks the full device list and skips devices whose temperature is 0.
            if (overheat)
            {
                oldMessage.AppendLine();
                oldMessage.AppendLine("Temperature");
                oldMessage.AppendLine("-----------------------------------");

                try
                {
                    if (devices.Count > 0)
                    {
                        List<ResultValue> tempRVList = new List<ResultValue>();
                        int tempSuccCnt = 0;
                        foreach (Device device in devices)
                        {
                            ResultValue rv = null;
                            if (device.Temperature == 0)
                            {
                                continue;
                            }

                            oldMessage.AppendLine("----Device: " + device.Name);
                            bool isOverhead = device.Overheat;

                            // With alertTemp off, the reading is informational and counts as a
                            // success. With it on, the overheating flag alone decides, not the
                            // temperature value.
                            if (!alertTemp)
                            {
                                rv = new ResultValue(ResultState.Information);
                                oldMessage.AppendLine("------INFO: The temperature is " + device.Temperature);
                                tempSuccCnt++;
                            }
                            else if (!isOverhead)
                            {
                                rv = new ResultValue(ResultState.OK);
                                oldMessage.AppendLine("------OK: The temperature is " + device.Temperature + " and it is not overheating!");
                                tempSuccCnt++;
                            }
                            else
                            {
                                rv = new ResultValue(ResultState.Error);
                                oldMessage.AppendLine("------ERROR: The temperature is " + device.Temperature + " and it is overheating!");
                            }

                            rv.addValue("name", device.Name);
                            rv.addValue("mac", device.Mac);
                            rv.addValue("temp", device.Temperature);
                            rv.addValue("overheat",  device.Overheat.ToString());
                            tempRVList.Add(rv);
                        }

                        if (tempRVList.Count > 0)
                        {
                            ResultValue tempOVVal = null;

                            // As with the other groups, one overheating device makes the temp
                            // group and result.State Error.
                            if (tempSuccCnt == tempRVList.Count)
                            {
                                tempOVVal = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                tempOVVal = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                            }

                            tempOVVal.addValue("succCnt", tempSuccCnt);
                            tempRVList.ForEach((items) =>
                            {
                                tempOVVal.addValue("items", items);
                            });
                            result.addValue("temp", tempOVVal);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("Temp Info failed", ex);

                    result.addValue("unknownDeviceErr", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine("--ERROR: Temp information not available!");
                    result.State = ResultState.Error;
                }
            }

            return result;
        }

        /// <summary>
        /// Reads two endpoints: /stat/health for the wlan and www subsystem states, and
        /// /stat/widget/health for the client experience score. success tracks whether a checked
        /// part failed, and the combined health entry mirrors it. A parse failure or a missing
        /// field anywhere ends the step with unknownHealthErr, and report lines written before the
        /// failure stay.
        /// </summary>
        private Result getHealthInfo(string url, string host, int minScore, bool ignoreWlan, bool ignoreWWW, Result result)
        {
            try
            {
                oldMessage.AppendLine("Health Overview");
                oldMessage.AppendLine("-----------------------------------");
                bool success = true;
                string jsonResponse = getAPIResult(url, "/stat/health", "GET");
                JArray jObjectArr = JArray.Parse(jsonResponse);
                ResultValue rvWLAN = null;
                ResultValue rvWWW = null;

                foreach (JToken child in jObjectArr)
                {
                    JObject jObj = (JObject)child;
                    string subsystem = (jObj["subsystem"]).ToString();

                    string state = "";
                    switch (subsystem)
                    {
                        // The wlan status is lower-cased and compared with ok. ignoreWlan makes it
                        // informational whatever the status, and the report then says ok.
                        case "wlan":
                            state = (jObj["status"]).ToString();
                            state = state.ToLower();
                            if (ignoreWlan)
                            {
                                rvWLAN = new ResultValue(ResultState.Information);
                                oldMessage.AppendLine("--INFO: Wlan state is ok");
                            }
                            else if (state.Equals("ok"))
                            {
                                rvWLAN = new ResultValue(ResultState.OK);
                                oldMessage.AppendLine("--OK: Wlan state is ok");
                            }
                            else
                            {
                                rvWLAN = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                success = false;
                                oldMessage.AppendLine("--ERROR: Wlan state is error");

                            }

                            rvWLAN.addValue("stateStr", state);
                            break;

                        // A www status of unknown skips the subsystem entirely, so no www entry is
                        // added to the health value.
                        case "www":
                            string speedTest = "N/A";
                            if (jObj.ContainsKey("speedtest_status"))
                            {
                                speedTest = (jObj["speedtest_status"]).ToString();
                            }

                            state = (jObj["status"]).ToString();
                            state = state.ToLower();
                            if (state.Equals("unknown"))
                            {
                                continue;
                            }

                            if (ignoreWWW)
                            {
                                rvWWW = new ResultValue(ResultState.Information);
                                oldMessage.AppendLine("--Info: WWW state is " + state);
                            }
                            else if (state.Equals("ok"))
                            {
                                rvWWW = new ResultValue(ResultState.OK);
                                oldMessage.AppendLine("--OK: WWW state is " + state);
                            }
                            else
                            {
                                rvWWW = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                success = false;
                                oldMessage.AppendLine("--ERROR: WWW state is " + state);
                            }

                            rvWWW.addValue("stateStr", state);

                            string speedTestDate = "N/A";

                            // speedtest_lastrun is optional; if it is missing or not an integer,
                            // lastRun stays N/A.
                            try
                            {
                                long date = long.Parse((jObj["speedtest_lastrun"]).ToString());
                                speedTestDate = DateTools.UnixTimeStampToDateTime(date).ToString();
                            }
                            catch (Exception) { }


                            rvWWW.addValue("speedTestState", speedTest);
                            rvWWW.addValue("lastRun", speedTestDate);
                            oldMessage.AppendLine("----Speedtest: " + speedTest + " time: " + speedTestDate);
                            break;

                        // Subsystems other than wlan and www are ignored.
                        default: continue;
                    }
                }

                string jsonResponse2 = getAPIResult(url, "/stat/widget/health", "GET");
                JArray jObjectArr2 = JArray.Parse(jsonResponse2);
                ResultValue rvHScore = null;

                foreach (JToken child in jObjectArr2)
                {
                    JObject member = (JObject)child;
                    // Both wifi_score fields must exist and parse, or the step fails. A
                    // client_score_avg of -1 is reported as 100.
                    int score = int.Parse(member["wifi_score"]["client_score_avg"].ToString());

                    //Score 100 if empty
                    if (score == -1)
                    {
                        score = 100;
                    }

                    // A minScore of -1 turns the threshold off. Otherwise a score below it fails:
                    // with minScore 80, a score of 75 is an error and a score of 80 passes.
                    if (minScore == -1)
                    {
                        rvHScore = new ResultValue(ResultState.Information);
                        rvHScore.addValue("clientScoreState", ResultState.Information);
                        oldMessage.AppendLine("--INFO: Health score is " + score + "%");
                    }
                    else if (score < minScore)
                    {
                        success = false;
                        oldMessage.AppendLine("--ERROR: Health score is only " + score + "%");
                        rvHScore = new ResultValue(ResultState.Error);
                        rvHScore.addValue("clientScoreState", ResultState.Error);
                        result.State = ResultState.Error;
                    }
                    else
                    {
                        oldMessage.AppendLine("--OK: Health score is " + score + "%");
                        rvHScore = new ResultValue(ResultState.OK);
                        rvHScore.addValue("clientScoreState", ResultState.OK);
                    }
                    // If the widget returns several entries, each one overwrites the measurement
                    // and rvHScore, so the last entry is the one reported.
                    result.MeasurementValues.setValue("WiFi Experience", score);

                    rvHScore.addValue("clientScore", score);
                    int clientsPoorScore = int.Parse(member["wifi_score"]["clients_with_poor_score"].ToString());
                    int clientsCnt = int.Parse(member["wifi_score"]["clients"].ToString());
                    // The good-client count is derived, not read: 20 clients with 3 poor scores
                    // gives 17.
                    int clientsGoodScore = clientsCnt - clientsPoorScore;

                    rvHScore.addValue("clientsCnt", clientsCnt);
                    rvHScore.addValue("poorClients", clientsPoorScore);
                    rvHScore.addValue("goodClients", clientsGoodScore);
                    oldMessage.AppendLine("--Info: " + clientsPoorScore + " of " + clientsCnt + " have a bad score");
                }

                ResultValue rv = null;

                if (success)
                {
                    rv = new ResultValue(ResultState.OK);
                }
                else
                {
                    result.State = ResultState.Error;
                    rv = new ResultValue(ResultState.Error);
                }

                // The wlan slot is added even when no wlan subsystem was returned and rvWLAN is
                // still null; www and score are added only when present.
                rv.addValue("wlan", rvWLAN);
                if (rvWWW != null)
                {
                    rv.addValue("www", rvWWW);
                }

                if (rvHScore != null)
                {
                    rv.addValue("score", rvHScore);
                }

                result.addValue("health", rv);
            }
            catch (Exception ex)
            {
                log4.Debug("Health Info failed", ex);

                result.addValue("unknownHealthErr", new ResultValue(ResultState.Error));
                oldMessage.AppendLine("--ERROR: Health information not available!");
                result.State = ResultState.Error;
            }

            oldMessage.AppendLine();
            return result;
        }


        /// <summary>
        /// Reads /stat/sysinfo and records build, version, the update flag, name and autobackup as
        /// one informational entry. Each of these fields is required, and a missing one or a
        /// non-boolean update_available sends the step to unknownSysErr. When the step fails,
        /// controllerVersion keeps whatever an earlier run stored.
        /// </summary>
        private Result getSysInfo(string url, string host, Result result)
        {
            try
            {
                string jsonResponse = getAPIResult(url, "/stat/sysinfo", "GET");
                JArray jObjectArr = JArray.Parse(jsonResponse);
                ResultValue rv = new ResultValue(ResultState.Information);

                foreach (JToken child in jObjectArr)
                {
                    JObject member = (JObject)child;

                    string build = member["build"].ToString();
                    rv.addValue("build", build);

                    string version = member["version"].ToString();
                    rv.addValue("version", version);

                    // Stored for getAlarms, which must run after this step to see the current
                    // version; with several entries, the version of the last one wins.
                    controllerVersion = version;

                    bool updateAvail = bool.Parse(member["update_available"].ToString());
                    string updateAvailStr;

                    if (updateAvail)
                    {
                        updateAvailStr = "Yes";
                    }
                    else
                    {
                        updateAvailStr = "No";
                    }

                    rv.addValue("update", updateAvailStr);


                    string name = member["name"].ToString();
                    rv.addValue("name", name);

                    string autoBackup = member["autobackup"].ToString();
                    rv.addValue("autoBackup", autoBackup);

                    oldMessage.AppendLine("--INFO: Name: " + name);
                    oldMessage.AppendLine("----Version: " + version);
                    oldMessage.AppendLine("----Update Available: " + updateAvailStr);

                }
                result.addValue("sysInfo", rv);
            }
            catch (Exception ex)
            {
                log4.Debug("System Info failed", ex);

                result.addValue("unknownSysErr", new ResultValue(ResultState.Error));
                oldMessage.AppendLine("--ERROR: System information not available!");
                result.State = ResultState.Error;
            }

            oldMessage.AppendLine();
            return result;
        }


        /// <summary>
        /// Gathers open alarms into a list of Error entries, and a non-empty list turns State into
        /// Error. Controllers at version 10.3 or later use the paged system log with checkAlarmV3.
        /// Older ones try the next-ai-alert endpoint with checkAlarmV2 and fall back to /stat/alarm
        /// with checkAlarmV1. With ignoreAllAlerts set, nothing is fetched and the step reports no
        /// alarms.
        /// </summary>
        private Result getAlarms(ApiUrlSet apiUrls, List<string> ignoredAPs, List<string> ignoreIPSAlerts, bool ignoreAllAlerts, int ignoreDeviceDisconnectInHours, string minAlarmSeverity, Result result)
        {
            try
            {
                bool useAlarmV3 = false;
                List<ResultValue> alarmsToAdd = new List<ResultValue>();
                // Dedup keys last for one call, so alarms reported in an earlier run are reported
                // again.
                alarmDedupCache.Clear();

                oldMessage.AppendLine("Alarm Overview");
                oldMessage.AppendLine("-----------------------------------");


                if (!ignoreAllAlerts)
                {
                    useAlarmV3 = IsVersionAtLeast(controllerVersion, 10, 3);
                    log4.Debug("Use new alarm API: " + useAlarmV3);

                    if (useAlarmV3)
                    {
                            // Fetches pages of 100 entries until the reported page count is
                            // reached, then filters each entry in turn.
                            JArray systemLogEntries = getAllSystemLogPages(apiUrls.NetworkSiteV2ApiUrl, "/system-log/all", 100);
                            foreach (JToken logEntry in systemLogEntries)
                            {
                                JObject jObjAlarm = (JObject)logEntry;
                                alarmsToAdd = checkAlarmV3(jObjAlarm, alarmsToAdd, ignoredAPs, ignoreIPSAlerts, ignoreDeviceDisconnectInHours, minAlarmSeverity);
                            }
                    }
                    else
                    {
                        bool isV2 = true;
                        string jsonResponse = getAPIResult(apiUrls.NetworkSiteV2ApiUrl, "/system-log/next-ai-alert", "GET");

                        // getAPIResult yields an empty string when the request itself fails, and
                        // that empty string is the signal to fall back to the V1 alarm endpoint
                        // with archived=false.
                        if (jsonResponse == "")
                        {
                            jsonResponse = getAPIResult(apiUrls.NetworkSiteApiUrl, "/stat/alarm?archived=false", "GET");
                            isV2 = false;
                        }

                        // If the V1 response is also empty, this parse throws and ends the step
                        // with unknownAlarmErr.
                        JArray alarmHistory = JArray.Parse(jsonResponse);

                        if (isV2)
                        {
                            log4.Debug("alarmV2 Count " + alarmHistory.Count().ToString());
                        }
                        else
                        {
                            log4.Debug("alarmV1 Count " + alarmHistory.Count().ToString());
                        }

                        foreach (JToken child in alarmHistory)
                        {
                            JObject jObjAlarm = (JObject)child;

                            if (isV2)
                            {
                                alarmsToAdd = checkAlarmV2(jObjAlarm, alarmsToAdd, ignoredAPs, ignoreIPSAlerts, ignoreDeviceDisconnectInHours);
                            }
                            else
                            {
                                alarmsToAdd = checkAlarmV1(jObjAlarm, alarmsToAdd, ignoredAPs, ignoreIPSAlerts, ignoreDeviceDisconnectInHours);
                            }
                        }
                    }
                }

                ResultValue rv = null;
                // alarmCnt holds the full count, but at most 10 alarms are attached as items: 14
                // alarms give alarmCnt 14 and 10 items. V3 results are stored under a separate
                // key.
                if (alarmsToAdd.Count > 0)
                {
                    rv = new ResultValue(ResultState.Error);
                    result.State = ResultState.Error;
                    rv.addValue("alarmCnt", alarmsToAdd.Count);
                    int countList = 0;
                    foreach (ResultValue rvAlarm in alarmsToAdd)
                    {
                        if (countList < 10)
                        {
                            rv.addValue("items", rvAlarm);
                            countList++;
                        }
                    }

                    if (useAlarmV3)
                    {
                        result.addValue("alarmsV3", rv);
                    }
                    else
                    {
                        result.addValue("alarms", rv);
                    }
                }
                else
                {
                    // Also reached when ignoreAllAlerts is set, since the list then stays empty.
                    ResultValue rvSuccessAlarm = new ResultValue(ResultState.OK);
                    oldMessage.AppendLine("--OK: No alarms found");
                    result.addValue("noAlarms", rvSuccessAlarm);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Alarm Info failed", ex);

                result.addValue("unknownAlarmErr", new ResultValue(ResultState.Error));
                oldMessage.AppendLine("--ERROR: Alarm information not available!");
                result.State = ResultState.Error;
            }

            oldMessage.AppendLine();
            return result;
        }

        /// <summary>
        /// Requests pages starting at 1 and continues while pageNumber is at most the last
        /// total_page_count seen. With total_page_count 3 it fetches pages 1, 2 and 3; without that
        /// field, totalPages stays 1 and one page is read. A failed page stops the loop and returns
        /// the rows gathered so far, and the rows come from each page's data array.
        /// </summary>
        private JArray getAllSystemLogPages(string controllerBaseUrl, string path, int pageSize)
        {
            JArray all = new JArray();
            int pageNumber = 1;
            int totalPages = 1;

            do
            {
                JObject page = getSystemLogPage(controllerBaseUrl, path, pageNumber, pageSize);
                if (page == null)
                {
                    break;
                }

                JArray data = page["data"] as JArray;
                if (data != null)
                {
                    foreach (JToken row in data)
                    {
                        all.Add(row);
                    }
                }

                JToken totalPageCount = page["total_page_count"];
                if (totalPageCount != null)
                {
                    totalPages = totalPageCount.Value<int>();
                }

                pageNumber++;
            } while (pageNumber <= totalPages);

            return all;
        }

        /// <summary>
        /// POSTs a JSON body with page_number and page_size to the given URL and returns the whole
        /// parsed response object, unlike getAPIResult, which returns only its data member. A
        /// failure is logged and yields null, which ends paging.
        /// </summary>
        private JObject getSystemLogPage(string controllerBaseUrl, string path, int pageNumber, int pageSize)
        {
            HttpWebResponse response = null;

            try
            {
                // ServicePointManager.SecurityProtocol is process-wide; the OR adds TLS 1.0 and
                // 1.2 and keeps flags that are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls12;

                string url = controllerBaseUrl + path;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.CookieContainer = cookie;
                request.ServicePoint.Expect100Continue = false;
                request.Timeout = 60000;
                request.KeepAlive = false;
                request.Method = "POST";
                request.ContentType = "application/json";
                // The callback accepts a server certificate only when the TLS stack reported no
                // policy errors for it.
                request.ServerCertificateValidationCallback += (sender2, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;

                // The header value here comes from the payload of the TOKEN cookie, not from the
                // csrfToken field set at login, which this local hides. Without a value, the
                // request goes out with no header.
                string csrfToken = TryExtractCsrfFromTokenCookie();
                if (!string.IsNullOrEmpty(csrfToken))
                {
                    request.Headers.Add("X-Csrf-Token", csrfToken);
                }

                var requestBody = new Dictionary<string, object>
                {
                    { "page_number", pageNumber },
                    { "page_size", pageSize }
                };

                string jsonBody = JsonConvert.SerializeObject(requestBody);
                byte[] bodyBytes = Encoding.UTF8.GetBytes(jsonBody);
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                }

                using (response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string responseText = reader.ReadToEnd();
                    return JObject.Parse(responseText);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("getSystemLogPage failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Finds the session cookie named TOKEN in any letter case, splits it into dot-separated
        /// parts, and decodes the second part as base64url JSON to read its csrfToken member. A
        /// missing cookie, fewer than two parts, bad base64 or bad JSON all give an empty string.
        /// </summary>
        private string TryExtractCsrfFromTokenCookie()
        {
            try
            {
                Cookie tokenCookie = CookieUtility.GetAllCookies(cookie)
                    .FirstOrDefault(c => c.Name.ToUpper() == "TOKEN");

                if (tokenCookie == null || string.IsNullOrEmpty(tokenCookie.Value))
                {
                    return string.Empty;
                }

                string[] tokenParts = tokenCookie.Value.Split('.');
                if (tokenParts.Length < 2)
                {
                    return string.Empty;
                }

                // base64url uses - and _ and drops padding, so these are mapped back and = is
                // added up to a multiple of four. A 10-character payload gets (4 - 10 % 4) % 4 = 2
                // pad characters; a 12-character one gets (4 - 0) % 4 = 0.
                string payload = tokenParts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                string payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
                JObject payloadObj = JObject.Parse(payloadJson);

                return payloadObj["csrfToken"] != null ? payloadObj["csrfToken"].ToString() : string.Empty;
            }
            catch (Exception ex)
            {
                log4.Debug("TryExtractCsrfFromTokenCookie failed", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Applies the V1 alarm filters and appends an Error entry for alarms from the last 24
        /// hours that pass them. A missing archived, msg, datetime or subsystem, or an archived or
        /// datetime that does not parse, throws out of this method and ends the whole alarm step
        /// with unknownAlarmErr.
        /// </summary>
        private List<ResultValue> checkAlarmV1(JObject jObj, List<ResultValue> alarmObjList, List<string> ignoredAPs, List<string> ignoreIPSAlerts, int ignoreDeviceDisconnectInHours)
        {
            ResultValue rv = new ResultValue(ResultState.Error);

            bool archived = bool.Parse((jObj["archived"]).ToString());
            rv.addValue("archived", archived.ToString());
            string apName = string.Empty;

            // Name fields are tried in the order name, ap_name, sw_name.
            if (jObj.ContainsKey("name"))
            {
                apName = jObj["name"].ToString();
            }
            else if (jObj.ContainsKey("ap_name"))
            {
                apName = jObj["ap_name"].ToString();
            }
            else if (jObj.ContainsKey("sw_name"))
            {
                apName = jObj["sw_name"].ToString();
            }
            else
            {
                apName = "N/A";
            }

            string mac = "N/A";
            bool isDevice = true;
            if (jObj.ContainsKey("ap"))
            {
                mac = (jObj["ap"]).ToString();
            }
            else
            {
                isDevice = false;
            }

            // Filter devices
            if (isDevice)
            {
                if (ignoredAPs.Contains(mac))
                {
                    return alarmObjList;
                }
            }


            string msg = (jObj["msg"]).ToString();
            // Filter Message
            bool msgIgnore = false;
            // ignoredAPs entries are also matched as substrings of the message, so an alarm that
            // mentions an ignored MAC is dropped even without an ap field. An empty entry matches
            // every message, since Contains with an empty string is true.
            foreach (string ignoreIPs in ignoredAPs)
            {
                if (msg.Contains(ignoreIPs))
                {
                    msgIgnore = true;
                }
            }
            if(msgIgnore)
            {
                return alarmObjList;
            }

            rv.addValue("name", apName);
            string datum = (jObj["datetime"]).ToString();
            // V1 works in local time for both the 24-hour cutoff and the parsed alarm date.
            DateTime yesterday = DateTime.Now.AddDays(-1);
            DateTime alarmDate = DateTime.Parse(datum);
            rv.addValue("date", datum);
            rv.addValue("msg", msg);

            bool ignoreAlarmIPS = false;

            if (ignoreIPSAlerts.Count > 0)
            {
                foreach (string ignoreIPs in ignoreIPSAlerts)
                {
                    if (msg.Contains(ignoreIPs))
                    {
                        ignoreAlarmIPS = true;
                    }
                }
            }

            // Disconnect alarms older than ignoreDeviceDisconnectInHours are dropped. With 4
            // hours, an alarm 6 hours old is dropped; one 2 hours old is kept unless the text
            // between the first [ and the first ] is a MAC in devicesOnline, meaning the device is
            // up again. With 0 hours, each disconnect alarm dated up to now is dropped.
            if (msg.Contains("disconnected"))
            {
                if (alarmDate <= DateTime.Now.AddHours(-ignoreDeviceDisconnectInHours))
                {
                    ignoreAlarmIPS = true;
                }
                else
                {
                    int openIdx = msg.IndexOf("[");
                    int closeIdx = msg.IndexOf("]");
                    string targetIp = (openIdx >= 0 && closeIdx > openIdx) ? msg.Substring(openIdx + 1, closeIdx - openIdx - 1) : string.Empty;
                    if (devicesOnline.ContainsKey(targetIp))
                    {
                        ignoreAlarmIPS = true;
                    }
                }
            }

            if (ignoreAlarmIPS)
            {
                return alarmObjList;
            }

            // subsystem is read before the age check, so an old alarm without it still fails the
            // parse.
            string category = (jObj["subsystem"]).ToString();
            rv.addValue("subsystem", category);

            // Only alarms newer than 24 hours are reported; older ones that pass the filters are
            // dropped without a report line.
            if (yesterday < alarmDate)
            {
                alarmObjList.Add(rv);
                oldMessage.AppendLine("--ERROR: Name: " + apName + " Date: " + datum);
                oldMessage.AppendLine("----MSG: " + msg);
            }

            return alarmObjList;
        }

        /// <summary>
        /// Handles next-ai-alert entries and considers only status NEW. It uses
        /// parameters.CONSOLE_NAME.name as the display name and parameters.DEVICE.name as the key
        /// checked against ignoredAPs. The message, IPS and disconnect filters match V1, but times
        /// are in UTC and the timestamp may be in seconds or milliseconds.
        /// </summary>
        private List<ResultValue> checkAlarmV2(JObject jObjAlarm, List<ResultValue> alarmObjList, List<string> ignoredAPs, List<string> ignoreIPSAlerts, int disconnectedTimeIgnore)
        {
            if ((jObjAlarm["status"]).ToString() == "NEW")
            {
                ResultValue rv = new ResultValue(ResultState.Error);
                string apName = string.Empty;
                string mac = string.Empty;
                bool isDevice = false;

                try
                {
                    // A missing path raises a null reference inside the indexer chain, and the
                    // bare catch turns that into N/A.
                    apName = (jObjAlarm["parameters"]["CONSOLE_NAME"]["name"]).ToString();
                }
                catch
                {
                    apName = "N/A";
                }

                try
                {
                    mac = (jObjAlarm["parameters"]["DEVICE"]["name"]).ToString();
                    isDevice = true;
                }
                catch
                {
                    mac = "N/A";
                }

                if (isDevice)
                {
                    if (ignoredAPs.Contains(mac))
                    {
                        return alarmObjList;
                    }
                }

                string msg = (jObjAlarm["message"]).ToString();
                bool msgIgnore = false;

                foreach (string ignoreIPs in ignoredAPs)
                {
                    if (msg.Contains(ignoreIPs))
                    {
                        msgIgnore = true;
                    }
                }


                if (msgIgnore)
                {
                    return alarmObjList;
                }


                rv.addValue("name", apName);
                // The cutoff is in UTC to match the UTC DateTime that UnixTimeStampToDateTime
                // returns.
                DateTime yesterday = DateTime.UtcNow.AddDays(-1);

                double datum = double.Parse((jObjAlarm["timestamp"]).ToString());
                DateTime alarmDate = UnixTimeStampToDateTime(datum);
                rv.addValue("date", alarmDate);
                rv.addValue("msg", msg);

                bool ignoreAlarmIPS = false;

                if (ignoreIPSAlerts.Count > 0)
                {
                    foreach (string ignoreIPs in ignoreIPSAlerts)
                    {
                        if (msg.Contains(ignoreIPs))
                        {
                            ignoreAlarmIPS = true;
                        }
                    }
                }

                if (msg.Contains("disconnected"))
                {
                    log4.Debug("alarmDate <= DateTime.UtcNow.AddHours(-disconnectedTimeIgnore)");
                    log4.Debug(alarmDate + " <= " + DateTime.UtcNow.AddHours(-disconnectedTimeIgnore));
                    if (alarmDate <= DateTime.UtcNow.AddHours(-disconnectedTimeIgnore))
                    {
                        ignoreAlarmIPS = true;
                    }
                    else
                    {
                        int openIdx = msg.IndexOf("[");
                        int closeIdx = msg.IndexOf("]");
                        string targetIp = (openIdx >= 0 && closeIdx > openIdx) ? msg.Substring(openIdx + 1, closeIdx - openIdx - 1) : string.Empty;

                        if (devicesOnline.ContainsKey(targetIp))
                        {
                            ignoreAlarmIPS = true;
                        }
                    }
                }

                if (ignoreAlarmIPS)
                {
                    return alarmObjList;
                }

                if (yesterday < alarmDate)
                {
                    alarmObjList.Add(rv);

                    // The report shows the raw numeric timestamp, while the entry stores the
                    // converted UTC DateTime.
                    oldMessage.AppendLine("--ERROR: Name: " + apName + " Date: " + datum);
                    oldMessage.AppendLine("----MSG: " + msg);
                }
            }
            // A blank report line is added for each entry that reaches this point, including
            // entries that are not NEW.
            oldMessage.AppendLine();
            return alarmObjList;
        }

        /// <summary>
        /// Filters one system-log entry through a fixed sequence: status NEW; not acknowledged,
        /// archived or closed; severity at or above the minimum; newer than 24 hours; shown on the
        /// dashboard; device not ignored; no ignore-text match; the disconnect rules; and not
        /// already reported. An entry that passes becomes an Error entry with UTC dates. An
        /// exception is logged and the entry skipped, leaving the list as it was.
        /// </summary>
        private List<ResultValue> checkAlarmV3(JObject jObjAlarm, List<ResultValue> alarmObjList, List<string> ignoredAPs, List<string> ignoreIPSAlerts, int ignoreDeviceDisconnectInHours, string minAlarmSeverity)
        {
            try
            {
                string status = (jObjAlarm["status"]?.ToString() ?? string.Empty).Trim().ToUpperInvariant();
                if (status != "NEW")
                {
                    return alarmObjList;
                }

                if (jObjAlarm["acknowledged"] != null && jObjAlarm["acknowledged"].Type == JTokenType.Boolean && jObjAlarm["acknowledged"].Value<bool>())
                {
                    return alarmObjList;
                }

                if (jObjAlarm["archived"] != null && jObjAlarm["archived"].Type == JTokenType.Boolean && jObjAlarm["archived"].Value<bool>())
                {
                    return alarmObjList;
                }

                // Any of these keys being present is enough, whatever its value. Even a JSON null
                // counts, because the indexer returns a null-typed token rather than C# null.
                if (jObjAlarm["acknowledged_at"] != null || jObjAlarm["resolved_at"] != null || jObjAlarm["closed_at"] != null)
                {
                    return alarmObjList;
                }

                // A missing severity counts as LOW. Example: MEDIUM against a minimum of HIGH is
                // rank 2 below rank 3, so the entry is dropped.
                string severity = (jObjAlarm["severity"]?.ToString() ?? "LOW").Trim().ToUpperInvariant();
                if (!IsSeverityAtLeast(severity, minAlarmSeverity))
                {
                    return alarmObjList;
                }

                string eventKey = jObjAlarm["event"]?.ToString() ?? "N/A";
                string category = jObjAlarm["category"]?.ToString() ?? "N/A";
                string eventTitle = jObjAlarm["title_raw"]?.ToString() ?? eventKey;
                // Without a timestamp, eventDate stays MinValue and the 24-hour check below drops
                // the entry, so a timestamp is in effect required.
                DateTime eventDate = DateTime.MinValue;

                if (jObjAlarm["timestamp"] != null)
                {
                    double eventTimestamp = double.Parse((jObjAlarm["timestamp"]).ToString());
                    eventDate = UnixTimeStampToDateTime(eventTimestamp);
                }

                DateTime yesterday = DateTime.UtcNow.AddDays(-1);
                if (eventDate < yesterday)
                {
                    return alarmObjList;
                }

                // show_on_dashboard hides the entry only when it is false, either as a boolean or
                // as text that bool.TryParse accepts; a missing or unparsable value keeps it.
                if (jObjAlarm["show_on_dashboard"] != null)
                {
                    bool showOnDashboard = true;
                    if (jObjAlarm["show_on_dashboard"].Type == JTokenType.Boolean)
                    {
                        showOnDashboard = jObjAlarm["show_on_dashboard"].Value<bool>();
                    }
                    else
                    {
                        bool parsedShowOnDashboard;
                        if (bool.TryParse(jObjAlarm["show_on_dashboard"].ToString(), out parsedShowOnDashboard))
                        {
                            showOnDashboard = parsedShowOnDashboard;
                        }
                    }

                    if (!showOnDashboard)
                    {
                        return alarmObjList;
                    }
                }

                string messageRaw = jObjAlarm["message_raw"]?.ToString() ?? string.Empty;
                string message = BuildMessageFromTemplate(jObjAlarm, messageRaw);

                string deviceName = "N/A";
                string deviceMac = "N/A";
                bool isDevice = false;

                // Later parameters override earlier ones: DEVICE replaces the CONSOLE_NAME name,
                // and CLIENT replaces both the DEVICE name and the DEVICE id. An id from DEVICE or
                // CLIENT marks the alarm as tied to a device for the ignore and online checks.
                if (jObjAlarm["parameters"] != null)
                {
                    var parameters = jObjAlarm["parameters"];
                    if (parameters["CONSOLE_NAME"]?["name"] != null)
                    {
                        deviceName = parameters["CONSOLE_NAME"]["name"].ToString();
                    }
                    if (parameters["DEVICE"]?["name"] != null)
                    {
                        deviceName = parameters["DEVICE"]["name"].ToString();
                    }
                    if (parameters["DEVICE"]?["id"] != null)
                    {
                        deviceMac = parameters["DEVICE"]["id"].ToString();
                        isDevice = true;
                    }

                    // Also check CLIENT parameter for client-related alarms
                    if (parameters["CLIENT"]?["name"] != null)
                    {
                        deviceName = parameters["CLIENT"]["name"].ToString();
                    }
                    if (parameters["CLIENT"]?["id"] != null)
                    {
                        deviceMac = parameters["CLIENT"]["id"].ToString();
                        isDevice = true;
                    }
                }

                if (isDevice && ignoredAPs.Contains(deviceMac))
                {
                    return alarmObjList;
                }

                // Check against event key, title and built message - ignore if ANY matches
                foreach (string ignoreIPs in ignoreIPSAlerts)
                {
                    // Matching is a case-sensitive substring search in the event key, the title
                    // and the built message.
                    if (eventKey.Contains(ignoreIPs) || eventTitle.Contains(ignoreIPs) || message.Contains(ignoreIPs))
                    {
                        return alarmObjList;
                    }
                }

                // The test for DISCONNECTED in the event key is case-sensitive. Such events older
                // than the hour window are dropped, as are those whose device id is in
                // devicesOnline, meaning the device is listed as online now.
                if (eventKey.Contains("DISCONNECTED"))
                {
                    if (eventDate <= DateTime.UtcNow.AddHours(-ignoreDeviceDisconnectInHours))
                    {
                        return alarmObjList;
                    }
                    if (isDevice && devicesOnline.ContainsKey(deviceMac))
                    {
                        return alarmObjList;
                    }
                }

                // The first present id field wins. Without one, the key joins the ISO date,
                // severity, event key, title, message and MAC with |, so two identical events at
                // the same instant count as one.
                string alarmId = jObjAlarm["id"]?.ToString() ?? jObjAlarm["_id"]?.ToString() ?? jObjAlarm["aid"]?.ToString() ?? jObjAlarm["event_id"]?.ToString();
                string dedupKey = string.IsNullOrEmpty(alarmId)
                    ? eventDate.ToString("o") + "|" + severity + "|" + eventKey + "|" + eventTitle + "|" + message + "|" + deviceMac
                    : alarmId;

                // HashSet.Add returns false for a key already seen in this call, which drops the
                // repeat.
                if (!alarmDedupCache.Add(dedupKey))
                {
                    return alarmObjList;
                }

                ResultValue rv = new ResultValue(ResultState.Error);
                rv.addValue("name", eventTitle);
                // eventDate has UTC kind, so the formatted date is in UTC.
                rv.addValue("date", eventDate.ToString("yyyy-MM-dd HH:mm:ss"));
                rv.addValue("msg", message);
                rv.addValue("trigger", message);
                rv.addValue("severity", severity);
                rv.addValue("eventType", eventKey);
                rv.addValue("category", category);
                rv.addValue("device", deviceName);
                rv.addValue("mac", deviceMac);
                alarmObjList.Add(rv);

                oldMessage.AppendLine("--ERROR: " + eventTitle + " [" + severity + "]");
                oldMessage.AppendLine("----Device: " + deviceName);
                oldMessage.AppendLine("----Date: " + eventDate.ToString("yyyy-MM-dd HH:mm:ss"));
                oldMessage.AppendLine("----MSG: " + message);
            }
            catch (Exception ex)
            {
                log4.Debug("checkAlarmV3 failed", ex);
            }

            return alarmObjList;
        }

        /// <summary>
        /// Replaces each {NAME} placeholder in message_raw with the name value of the matching
        /// parameter, or with the parameter name when that object has no name. Example: a DEVICE
        /// parameter whose name is Lobby turns {DEVICE} went offline into Lobby went offline. A
        /// parameter whose value is not an object makes the name lookup throw, and the whole
        /// message falls back to the raw template.
        /// </summary>
        private string BuildMessageFromTemplate(JObject jObjAlarm, string messageRaw)
        {
            try
            {
                if (string.IsNullOrEmpty(messageRaw) || jObjAlarm["parameters"] == null)
                {
                    return messageRaw;
                }

                string message = messageRaw;
                var parameters = jObjAlarm["parameters"];

                // Replace parameter placeholders like {DEVICE}, {TIMESTAMP}, etc with actual values
                foreach (var param in parameters.Children<JProperty>())
                {
                    string placeholder = "{" + param.Name + "}";
                    string paramValue = param.Value["name"]?.ToString() ?? param.Name;
                    message = message.Replace(placeholder, paramValue);
                }

                return message;
            }
            catch
            {
                return messageRaw;
            }
        }


        /// <summary>
        /// Reads recent events through the /stat/event POST in getAPIResult and lists wlan events
        /// as informational entries, each added under the same events key. Failures are only logged
        /// and leave State unchanged.
        /// </summary>
        private Result getEvents(string url, string host, Result result)
        {
            try
            {
                oldMessage.AppendLine("Events");
                oldMessage.AppendLine("-----------------------------------");
                string jsonResponse = getAPIResult(url, "/stat/event", "POST");
                JArray jObjectArr = JArray.Parse(jsonResponse);

                foreach (JToken child in jObjectArr)
                {
                    JObject jObj = (JObject)child;

                    string subsystem = (jObj["subsystem"]).ToString();

                    if (subsystem.Equals("wlan"))
                    {
                        ResultValue rv = new ResultValue(ResultState.Information);
                        string date = (jObj["datetime"]).ToString();
                        rv.addValue("date", date);

                        string msg = (jObj["msg"]).ToString();
                        rv.addValue("message", msg);
                        rv.addValue("subsystem", subsystem);
                        oldMessage.AppendLine("--Information: Event Date: " + date);
                        oldMessage.AppendLine("----Message: " + msg);
                        result.addValue("events", rv);
                    }
                    else
                    {
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Event Info failed", ex);
            }
            oldMessage.AppendLine();
            return result;
        }

        private Result getAutoBackup(string url, string host, Result result)
        {
            List<ResultValue> backups = new List<ResultValue>();
            int success = 0;
            oldMessage.AppendLine("Autobackup Overview");
            oldMessage.AppendLine("-----------------------------------");
            // getAPIResult recognises the cmd/backup path and sends the list-backup command body,
            // with the csrf_token cookie as the header.
            string jsonResponse = getAPIResult(url, "/cmd/backup", "POST");
            ResultValue eventOVValue = null;
            JArray jObjectArr = JArray.Parse(jsonResponse);
            ResultValue rv = null;
            foreach (JToken child in jObjectArr)
            {
                JObject jObj = (JObject)child;
                backups.Add(rv);
            }

            if (backups.Count > 0)
            {
                eventOVValue.addValue("succCnt", success);
                backups.ForEach((item) =>
                {
                    eventOVValue.addValue("items", item);
                });

                result.addValue("autobackups", eventOVValue);
            }

            return result;
        }

        /// <summary>
        /// Sends one request to url plus path with the session cookie and returns the data member
        /// of the JSON response as a string. Some paths, chosen by substring match on path, get a
        /// fixed JSON body and a CSRF header. If the request fails the result is empty; if the body
        /// is read but is not a JSON object or has no data member, the raw text read so far is
        /// returned instead.
        /// </summary>
        public string getAPIResult(string url, string path, string method)
        {
            HttpWebResponse response = null;
            string stream = "";
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
                // path may be empty, as in getAllSites, where url already names the endpoint.
                url += path;
                log4.Debug("Urls: " + url);
                HttpWebRequest request = request = (HttpWebRequest)WebRequest.Create(url); ;

                request.CookieContainer = cookie;
                request.ServicePoint.Expect100Continue = false;
                request.Timeout = 60000;
                request.KeepAlive = false;
                request.ServerCertificateValidationCallback += (sender2, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;

                // The path branches are independent substring checks. When none matches, the
                // request goes out with the default GET method and no body, whatever method was
                // passed.
                if (path.Contains("cmd/backup"))
                {
                    request.Method = method;
                    request.ContentType = "application/json";

                    // This branch and the stat/event one take the header from a cookie named
                    // exactly csrf_token; without that cookie, the request is sent with no header.
                    Cookie xCsrfCookie1 = CookieUtility.GetAllCookies(cookie).FirstOrDefault(c => c.Name == "csrf_token");

                    if (xCsrfCookie1 != null)
                    {
                        request.Headers.Add("X-Csrf-Token", xCsrfCookie1.Value);
                    }

                    string json = "{\"cmd\":\"list-backup\"}";
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(json);

                    request.ContentLength = buffer.Length;
                    using (var stream1 = request.GetRequestStream())
                    {
                        stream1.Write(buffer, 0, buffer.Length);
                        stream1.Close();
                    }
                }


                if (path.Contains("stat/event"))
                {
                    // Fixed body for the event list: a sort text, a within window of 24 and a
                    // limit of 10.
                    string data = "{ \"_sort\": \" - time\", \"within\": 24,  \"_limit\": 10}";

                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(data);

                    request.Method = method;
                    request.ContentType = "application/json";

                    Cookie xCsrfCookie1 = CookieUtility.GetAllCookies(cookie).FirstOrDefault(c => c.Name == "csrf_token");

                    if (xCsrfCookie1 != null)
                    {
                        request.Headers.Add("X-Csrf-Token", xCsrfCookie1.Value);
                    }

                    using (var stream1 = request.GetRequestStream())
                    {
                        stream1.Write(buffer, 0, buffer.Length);
                        stream1.Close();
                    }
                }

                // The next-ai-alert body is built from the TOKEN cookie: its payload supplies the
                // CSRF header, and its iat and exp claims supply the time window. Without those
                // claims, the window is the last 24 hours in milliseconds. A payload that fails to
                // decode leaves an empty body object, and a missing TOKEN cookie throws, which
                // abandons the request.
                if (path.Contains("system-log/next-ai-alert"))
                {
                    var data = new Dictionary<string, object>();

                    request.Method = method;
                    request.ContentType = "application/json";

                    string csrfToken = CookieUtility.GetAllCookies(cookie).FirstOrDefault(c => c.Name.ToUpper() == "TOKEN").Value.ToString();

                    string[] arrValuCSRF = csrfToken.Split('.');
                    if (arrValuCSRF.Length >= 2)
                    { 
                        try
                        {
                            string payload = arrValuCSRF[1];
                            payload = payload.Replace('-', '+').Replace('_', '/'); // base64url → base64
                            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='); // padding
                            string payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
                            JObject payloadObj = JObject.Parse(payloadJson);
                            if (payloadObj.ContainsKey("csrfToken"))
                            {
                                string csrfTokenValue = (payloadObj["csrfToken"]).ToString();

                                if (csrfTokenValue != null)
                                {

                                    request.Headers.Add("X-Csrf-Token", csrfTokenValue);

                                }
                            }
                            long timestampFrom1 = 0;
                            long timestampTo1 = 0;

                            if (payloadObj.ContainsKey("iat") && payloadObj.ContainsKey("exp"))
                            {
                                timestampFrom1 = (long)payloadObj["iat"];
                                timestampTo1 = (long)payloadObj["exp"];
                            }
                            else
                            {
                                DateTimeOffset now1 = DateTimeOffset.UtcNow;
                                timestampTo1 = now1.ToUnixTimeMilliseconds();
                                timestampFrom1 = now1.AddDays(-1).ToUnixTimeMilliseconds();
                            }


                            data = new Dictionary<string, object>
                            {
                                    { "pageNumber", 0 },
                                    { "pageSize", 100 },
                                    { "timestampFrom", timestampFrom1 },
                                    { "timestampTo", timestampTo1 },
                                    { "nextAiCategory", new[] { "CLIENT", "DEVICE", "INTERNET", "VPN" } }
                            };
                        }

                        catch (Exception e)
                        {
                            log4.Error("getAPIResult token convert", e);
                        }

                    }

                    // Null values are left out of the JSON; with the empty fallback dictionary,
                    // the body is just {}.
                    string json = JsonConvert.SerializeObject(data, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(json);

                    using (var stream1 = request.GetRequestStream())
                    {
                        stream1.Write(buffer, 0, buffer.Length);
                        stream1.Close();
                    }
                }


                using (response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    // The newline is added before parsing; the parser skips trailing whitespace,
                    // so it does not change the result.
                    stream = reader.ReadToEnd() + Environment.NewLine;
                    JObject o = JObject.Parse(stream);
                    // Only the data member is returned; callers parse it as a JSON array.
                    stream = o["data"].ToString();
                }
            }
            catch (WebException ex)
            {
                // A WebException without a response has a null Response, so the cast throws, and
                // the inner catch logs the message instead.
                try
                {
                    log4.Debug("Status Code " + ((HttpWebResponse)ex.Response).StatusCode.ToString(), ex);
                }
                catch (Exception ex1)
                {
                    log4.Error("getAPIResult in WebEx", ex1);
                    log4.Error(ex.Message.ToString());
                }
            }
            catch (Exception ex)
            {
                log4.Debug("--ERROR: Webrequest failed!", ex);
            }

            return stream;
        }

        /// <summary>
        /// Starts a new session: replaces cookie with an empty container, POSTs the credentials as
        /// JSON to Login_URL, and lets the response fill the container. A null username or password
        /// is sent as an empty string. Failures are not caught here: getUbiHealth turns them into
        /// credErr, while getAllAPs and getAllSites pass them on to their callers.
        /// </summary>
        public void login(string host, string username, string password)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Login_URL must already hold the port, as set by the mode-selection code; only the
            // host is formatted in.
            string requestUri = string.Format(Login_URL, host);
            cookie = new CookieContainer();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);
            request.Method = "POST";
            request.Accept = "application/json, text/plain, */*";
            request.ContentType = "application/json;charset=UTF-8";
            request.ServicePoint.Expect100Continue = false;
            request.CookieContainer = cookie;
            request.Timeout = 60000;
            request.KeepAlive = false;
            request.ServerCertificateValidationCallback += (sender2, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;

            // remember false and strict true are sent as fixed flags along with the credentials.
            string data = JsonConvert.SerializeObject(new { username = username ?? string.Empty, password = password ?? string.Empty, remember = false, strict = true });
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(data);
            request.ContentLength = buffer.Length;

            using (var stream = request.GetRequestStream())
            {
                stream.Write(buffer, 0, buffer.Length);
                stream.Close();
            }

            using (WebResponse webResponse = request.GetResponse())
            using (Stream answer = webResponse.GetResponseStream())
            using (StreamReader stResponse = new StreamReader(answer))
            {
                string strResponse = stResponse.ReadToEnd();
                // A response header whose name contains csrf, in any letter case, is stored; if
                // several match, the last one wins. The body is read but not used.
                foreach (string key in webResponse.Headers.AllKeys)
                {
                    if (key.ToLower().Contains("csrf"))
                    {
                        string tmpKey = webResponse.Headers.GetValues(key).FirstOrDefault();
                        log4.Debug("found key " + key);
                        csrfToken = tmpKey;
                    }
                }
            }
        }

        /// <summary>
        /// POSTs an empty JSON array to Logout_URL with the stored CSRF header, reads and discards
        /// the reply, and logs failures without rethrowing. The finally block clears cookie in all
        /// cases, so the next session-based call must log in again.
        /// </summary>
        public void logout(string host)
        {
            HttpWebResponse response = null;

            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls12;

            string result = string.Empty;

            string requestUri = string.Format(Logout_URL, host);
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);
                request.ServicePoint.Expect100Continue = false;
                request.CookieContainer = cookie;
                request.Timeout = 60000;
                request.KeepAlive = false;
                request.ServerCertificateValidationCallback += (sender2, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;

                string data = "[]";
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(data);

                request.Method = "POST";
                request.ContentType = "application/json";

                // csrfToken starts as an empty string rather than null, so the header is sent even
                // when login found none.
                if (csrfToken != null)
                {
                    request.Headers.Add("X-Csrf-Token", csrfToken);
                }

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Close();
                }

                using (response = (HttpWebResponse)request.GetResponse())
                using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                try
                {
                    log4.Debug("Status Code " + ((HttpWebResponse)ex.Response).StatusCode.ToString(), ex);
                }
                catch (Exception ex1)
                {
                    log4.Error("--ERROR: Logout failed!", ex1);
                    log4.Error(ex.Message.ToString());
                }
            }
            catch (Exception ex)
            {
                log4.Debug("--ERROR: Logout failed!", ex);
            }
            finally
            {
                cookie = null;
            }
        }

        /// <summary>
        /// Compares only the first two dot-separated numbers. Against 10.3, versions 10.3.55 and
        /// 11.0 pass, while 9.5.21 and 10.2 fail. An empty value, a single part such as 10, or
        /// non-numeric parts such as v10 give false, so unknown versions use the older alarm APIs.
        /// </summary>
        private bool IsVersionAtLeast(string version, int majorRequired, int minorRequired)
        {
            try
            {
                if (string.IsNullOrEmpty(version))
                {
                    return false;
                }

                string[] parts = version.Split('.');
                if (parts.Length < 2)
                {
                    return false;
                }

                int major = int.Parse(parts[0]);
                int minor = int.Parse(parts[1]);

                if (major > majorRequired)
                {
                    return true;
                }

                if (major == majorRequired && minor >= minorRequired)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                log4.Debug("Version parsing failed: " + version, ex);
                return false;
            }
        }

        /// <summary>
        /// Compares the ranks from GetSeverityRank. An unrecognised or missing minimum ranks as
        /// LOW, so then only INFO alarms are dropped.
        /// </summary>
        private bool IsSeverityAtLeast(string severity, string minimumSeverity)
        {
            int severityRank = GetSeverityRank(severity);
            int minimumRank = GetSeverityRank(minimumSeverity);
            return severityRank >= minimumRank;
        }

        /// <summary>
        /// Ranks run from INFO or INFORMATION at 0 up to CRITICAL at 4, matched after trimming and
        /// upper-casing. Unrecognised text, null included, ranks as LOW.
        /// </summary>
        private int GetSeverityRank(string severity)
        {
            string normalized = (severity ?? string.Empty).Trim().ToUpperInvariant();

            switch (normalized)
            {
                case "CRITICAL":
                    return 4;
                case "HIGH":
                    return 3;
                case "MEDIUM":
                    return 2;
                case "LOW":
                    return 1;
                case "INFO":
                case "INFORMATION":
                    return 0;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Sends a HEAD request to the bare host and port, following redirects, and reports UnifyOS
        /// only when the final status is 200. Error statuses raise WebException and, like timeouts
        /// or TLS failures, give false, so auto mode then uses the standard layout.
        /// </summary>
        private bool checkIfUnifyOs(string host, int port)
        {
            HttpWebResponse response = null;
            bool usOS = false;

            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls12;

                string requestUri = string.Format(UNIFY_URL, host, port);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);
                request.UserAgent = "Mozilla/5.0 (Windows NT x.y; Win64; x64; rv:10.0) Gecko/20100101 Firefox/10.0";
                request.Method = "HEAD";
                request.Timeout = 60000;
                request.KeepAlive = false;
                request.AllowAutoRedirect = true;
                request.ServerCertificateValidationCallback += (sender2, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;

                using (response = (HttpWebResponse)request.GetResponse())
                {
                    log4.Debug("HTTP Statuscode check " + response.StatusCode.ToString());

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        usOS = true;
                    }
                    else
                    {
                        usOS = false;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Ubquiti, isUnify OS", ex);
                usOS = false;
            }

            return usOS;
        }

        /// <summary>
        /// UnifyOS mode puts the site API behind the /proxy/network prefix and adds the v2 site
        /// URL. Standard mode uses the plain site API and leaves the v2 URL empty. The controller
        /// base URL is the same in both modes.
        /// </summary>
        private ApiUrlSet buildApiUrls(string host, int port, string site, bool isUnifyOS)
        {
            ApiUrlSet urls = new ApiUrlSet();

            if (isUnifyOS)
            {
                urls.NetworkSiteApiUrl = string.Format(REST_API_UNIOS_URL, host, port, site);
                urls.NetworkSiteV2ApiUrl = string.Format(REST_API_UNIOS_URL_V2, host, port, site);
                urls.ControllerBaseUrl = string.Format(BASE_URL, host, port);
            }
            else
            {
                urls.NetworkSiteApiUrl = string.Format(REST_API_URL, host, port, site);
                urls.NetworkSiteV2ApiUrl = string.Empty;
                urls.ControllerBaseUrl = string.Format(BASE_URL, host, port);
            }

            return urls;
        }

        /// <summary>
        /// Lists the devices of one site as MAC mapped to name plus connection state. It logs in
        /// only when no session exists and does not log out, so the session stays for later calls
        /// on this instance. Duplicate MACs keep their first entry, and failures after login are
        /// logged and give an empty or partial dictionary.
        /// </summary>
        public Dictionary<string, string> getAllAPs(string host, int port, string site, string username, string password, string detectionMode)
        {
            Dictionary<string, string> aps = new Dictionary<string, string>();

            bool isUnifyOS = false;

            switch (detectionMode)
            {
                case "auto":
                    isUnifyOS = checkIfUnifyOs(host, port);
                    break;
                case "dreampro":
                    isUnifyOS = true;
                    break;
                case "standard":
                default:
                    isUnifyOS = false;
                    break;
            }

            log4.Debug("Is Unify os " + isUnifyOS);

            // A session from an earlier call is reused. logout sets cookie to null, which forces a
            // new login here.
            if (cookie == null)
            {
                if (isUnifyOS)
                {
                    Login_URL = "https://{0}:" + port.ToString() + "/api/auth/login";
                    Logout_URL = "https://{0}:" + port.ToString() + "/api/auth/logout";
                }
                else
                {
                    Login_URL = "https://{0}:" + port.ToString() + "/api/login";
                    Logout_URL = "https://{0}:" + port.ToString() + "/api/logout";
                }

                login(host, username, password);
            }

            try
            {
                string url = string.Empty;
                string urlV2 = string.Empty;

                if (isUnifyOS)
                {
                    url = String.Format(REST_API_UNIOS_URL, host, port, site);
                    urlV2 = String.Format(REST_API_UNIOS_URL_V2, host, port, site);
                }
                else
                {
                    url = String.Format(REST_API_URL, host, port, site);
                }

                List<Device> lst = getDeviceRemoteList(url, site);
                foreach (Device device in lst)
                {
                    if (!aps.ContainsKey(device.Mac))
                    {
                        // The value joins the name and ConnState with a space, so an online device
                        // ends in OK and any other in Error.
                        aps.Add(device.Mac, device.Name + " " + device.ConnState);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("getAllAPs failed", ex);
            }

            return aps;
        }


        /// <summary>
        /// Lists the controller's sites as name mapped to description, using the name itself when
        /// the description is empty. Login and session handling match getAllAPs. Site names go
        /// first into a separate dictionary whose Add throws on a repeated name, so a response with
        /// a duplicate name yields an empty result.
        /// </summary>
        public Dictionary<string, string> getAllSites(string host, int port, string username, string password, string detectionMode)
        {
            Dictionary<string, string> sites = new Dictionary<string, string>();
            bool isUnifyOS = false;

            switch (detectionMode)
            {
                case "auto":
                    isUnifyOS = checkIfUnifyOs(host, port);
                    break;
                case "dreampro":
                    isUnifyOS = true;
                    break;
                case "standard":
                default:
                    isUnifyOS = false;
                    break;
            }

            log4.Debug("Is Unify os " + isUnifyOS);

            if (cookie == null)
            {
                if (isUnifyOS)
                {
                    Login_URL = "https://{0}:" + port.ToString() + "/api/auth/login";
                    Logout_URL = "https://{0}:" + port.ToString() + "/api/auth/logout";
                }
                else
                {
                    Login_URL = "https://{0}:" + port.ToString() + "/api/login";
                    Logout_URL = "https://{0}:" + port.ToString() + "/api/logout";
                }

                login(host, username, password);
            }

            try
            {
                string url = string.Empty;

                if (isUnifyOS)
                {
                    url = String.Format(SITE_UNIOS_URL, host, port);
                }
                else
                {
                    url = String.Format(SITE_URL, host, port);
                }

                Dictionary<string, string> lst = new Dictionary<string, string>();
                // The site-list URL is already complete, so no path is appended.
                string jsonResponse = getAPIResult(url, "", "GET");

                JArray jObjectArr = JArray.Parse(jsonResponse);

                foreach (JToken child in jObjectArr)
                {
                    JObject jObj = (JObject)child;
                    string name = (jObj["name"]).ToString();
                    string desc = (jObj["desc"]).ToString();

                    if (!string.IsNullOrEmpty(desc))
                    {
                        lst.Add(name, desc);
                    }
                    else
                    {
                        lst.Add(name, name);
                    }
                }

                foreach (KeyValuePair<string, string> item in lst)
                {
                    if (!sites.ContainsKey(item.Key))
                    {
                        sites.Add(item.Key, item.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("getAllAPs failed", ex);
            }

            return sites;
        }

        /// <summary>
        /// Parsed device record. The defaults stand for no data: empty strings, temperature 0, and
        /// AdoptedState Error until the adoption fields say otherwise.
        /// </summary>
        private class Device
        {
            private string name = "";
            private string connState = "";
            private string connStateStr = "";
            private bool adopted = false;
            private string adoptedState = "Error";
            private bool no_adopt = false;
            private String license_state = "";
            private String license_stateStr = "";
            private string version = "";
            private string essid = "";
            private string type = "";
            private string mac = "";
            private bool upgradable = false;
            private string apWifi = "";
            private int signalStrength = 0;
            private string signalMac = "";
            private int temperature = 0;
            private bool overheat = false;
            private bool disabled = false;

            public string ConnState { get => connState; set => connState = value; }
            public bool Adopted { get => adopted; set => adopted = value; }
            public string License_state { get => license_state; set => license_state = value; }
            public string Version { get => version; set => version = value; }
            public string Essid { get => essid; set => essid = value; }
            public string Type { get => type; set => type = value; }
            public bool No_adopt { get => no_adopt; set => no_adopt = value; }
            public string Mac { get => mac; set => mac = value; }
            public string AdoptedState { get => adoptedState; set => adoptedState = value; }
            public string License_stateStr { get => license_stateStr; set => license_stateStr = value; }
            public string Name { get => name; set => name = value; }
            public string ConnStateStr { get => connStateStr; set => connStateStr = value; }
            public bool Upgradable { get => upgradable; set => upgradable = value; }
            public string ApWifi { get => apWifi; set => apWifi = value; }
            public int SignalStrength { get => signalStrength; set => signalStrength = value; }
            public string SignalMac { get => signalMac; set => signalMac = value; }

            public int Temperature { get => temperature; set => temperature = value; }
            public bool Overheat { get => overheat; set => overheat = value; }

            public bool Disabled { get => disabled; set => disabled = value; }
        }

        private class Clients
        {
            private String hostName;
            private bool isOnline;

            public String HostName { get => hostName; set => hostName = value; }
            public bool IsOnline { get => isOnline; set => isOnline = value; }
        }

        /// <summary>
        /// Timestamps above MaxUnixSeconds are read as milliseconds and the rest as seconds: 1.7e9
        /// stays in seconds, while 1.7e12 is over 2.5e11 and is read as milliseconds. The result
        /// carries UTC kind from UnixEpoch.
        /// </summary>
        private static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            return unixTimeStamp > MaxUnixSeconds
                ? UnixEpoch.AddMilliseconds(unixTimeStamp)
                : UnixEpoch.AddSeconds(unixTimeStamp);
        }
    }
}
