/*
 * Checks a TP-Link Omada controller through its OpenAPI over HTTPS and turns the state of its
 * devices into a monitoring Result. One OmadaControllerFuncs instance holds a single access token
 * and a single cookie container, and every request reuses them. Each public entry point first
 * calls refreshToken, which fetches a new client-credentials token only when none is held or the
 * held one has passed its expiry. Data requests go through executeGETRequest, which returns an
 * empty string instead of throwing, and getDevices pages through a site's devices and can also
 * fetch each device's firmware info. getOmadaControllerStatus grades those devices into the
 * Result, while getAvailableSites and getAvailableDevices return plain lists.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.TPLinkOmadaControllerAgent
{
    public class OmadaControllerFuncs
    {
        /// <summary>
        /// Shared between calls, and null means there is no usable login. refreshToken replaces it
        /// when it is null or expired, and executeGETRequest reads AccessToken from it.
        /// </summary>
        private LoginToken token = null;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(TPLinkOmadaControllerAgent));

        /// <summary>
        /// The token request and all data requests use this one container, so cookies the
        /// controller sets are sent back on later calls from the same instance.
        /// </summary>
        private CookieContainer cookies = new CookieContainer();

        /// <summary>
        /// Builds a text report and structured values in the passed Result. A failed login, or an
        /// exception during login, sets Critical with "credErr" and skips the device checks. The
        /// device checks run only if result.State is still Ok afterwards, so the state the caller
        /// passes in also decides whether they run. ignoredDevicesRAW is parsed into MAC strings
        /// that getDevices leaves out.
        /// </summary>
        public Result getOmadaControllerStatus(string ip, string port, string clientID, string clientSecret, string omadaID, string site, string ignoredDevicesRAW, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("TP-Link Omada Controller Overview");
            message.AppendLine("------------------------------------------------------");

            List<string> ignoredDevices = OCCRemoteListParser.parseRemoteList(ignoredDevicesRAW);
            try
            {
                this.refreshToken(ip, port, clientID, clientSecret, omadaID);
                if (this.token == null)
                {
                    result.State = ResultState.Critical;
                    result.addValue("credErr", new ResultValue(ResultState.Critical));
                    log4.Debug("Login error occured");
                    message.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                }
            }
            catch (Exception x)
            {
                log4.Debug("Login error occured", x);
                message.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                result.State = ResultState.Critical;
                result.addValue("credErr", new ResultValue(ResultState.Critical));
            }

            if (result.State == ResultState.Ok)//correct login
            {
                try
                {
                    // skipFirmware is false here, so firmware info is requested for each device,
                    // which the firmware comparison below needs.
                    List<Device> devices = this.getDevices(ip, port, omadaID, site, ignoredDevices, false);
                    List<ResultValue> deviceValues = new List<ResultValue>();
                    int foundDevicesCount = 0;
                    foreach (Device device in devices)
                    {
                        ResultValue deviceValue = new ResultValue();
                        // Marks this device as not fully healthy. Only devices that end with error
                        // still false are counted in foundDevicesCount.
                        bool error = false;

                        message.AppendLine("---Check on device " + device.Name + ", MAC: " + device.Mac);

                        //Check Online ist
                        if (device.Status != DeviceConnectionStatus.Connected)
                        {
                            //Problem
                            message.AppendLine("--Error: Status is  " + device.Status.ToString());
                            deviceValue.addValue("devState", (ResultState.Critical));
                            error = true;
                            result.State = ResultState.Critical;
                        }
                        else
                        {
                            //alles ok
                            message.AppendLine("--OK: Status is  " + device.Status.ToString());
                            deviceValue.addValue("devState", (ResultState.Ok));
                        }

                        deviceValue.addValue("devStateStr", device.Status.ToString());

                        //Firmware Prüfung
                        if (!string.IsNullOrEmpty(device.FirmwareInfo.LastVers))//Eine bestimmte version muss eingehalten werden
                        {
                            if (device.FirmwareInfo.CurVers != device.FirmwareInfo.LastVers)//Update notwendig
                            {
                                error = true;
                                deviceValue.addValue("firmState", (ResultState.Critical));
                                message.AppendLine("--Error: Update available from  " + device.FirmwareInfo.CurVers + " to " + device.FirmwareInfo.LastVers);
                                result.State = ResultState.Critical;
                            }
                            else
                            {
                                deviceValue.addValue("firmState", (ResultState.Ok));
                                message.AppendLine("--OK: No update available");
                            }
                            deviceValue.addValue("curVers", device.FirmwareInfo.CurVers);

                            deviceValue.addValue("lastVers", device.FirmwareInfo.LastVers);
                        }
                        else
                        {
                            //keine upgradeversion wird verglichen, daher nur info
                            deviceValue.addValue("firmState", ResultState.Info);
                            message.AppendLine("--INFO: No update available");

                            if (!string.IsNullOrEmpty(device.FirmwareInfo.CurVers))
                            {
                                deviceValue.addValue("curVers", device.FirmwareInfo.CurVers);
                            }
                        }

                        deviceValue.addValue("name", device.Name);
                        deviceValue.addValue("mac", device.Mac);

                        if (error == false)
                        {
                            foundDevicesCount++;
                        }

                        deviceValues.Add(deviceValue);
                    }

                    // Example: with three devices and one of them offline, succCnt is 2, which is
                    // not 3, so "devices" is Critical but still holds all three items. Zero
                    // devices, including the case where getDevices caught an error and returned an
                    // empty list, leads to "noDev" Critical.
                    if (deviceValues.Count > 0)
                    {
                        ResultValue devOVVal = null;
                        if (foundDevicesCount != deviceValues.Count)//wenn nicht alle gefundenen Devices eine Ok meldung haben
                        {
                            result.State = ResultState.Critical;
                            devOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            devOVVal = new ResultValue(ResultState.Ok);
                        }
                        devOVVal.addValue("succCnt", foundDevicesCount);
                        deviceValues.ForEach(delegate (ResultValue item)
                         {
                             devOVVal.addValue("items", item);
                         });
                        result.addValue("devices", devOVVal);
                    }
                    else
                    {
                        result.State = ResultState.Critical;
                        message.AppendLine("---ERROR: No devices found!!");
                        result.addValue("noDev", new ResultValue(ResultState.Critical));
                    }
                }
                catch (Exception x)
                {
                    log4.Debug("TP-Link Omada, exec", x);
                    message.AppendLine("An unknown error occured during the execution of our TP-Link Omada controller check!");
                    result.State = ResultState.Critical;
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }
            }
            // The message is set on every path, including a failed login, so the result always
            // carries the lines gathered above.
            result.Message = message.ToString();

            return result;
        }

        /// <summary>
        /// Posts the client credentials and the controller id as JSON to the authorize endpoint,
        /// then builds a LoginToken from result.accessToken and result.expiresIn. It returns null
        /// when the response is empty, when it contains -44106 (logged as a wrong client id or
        /// secret), or when anything throws, including a missing JSON field. Note the parameter
        /// order, with omadaID before port, which differs from the other methods.
        /// </summary>
        private LoginToken getLoginToken(string ip, string username, string password, string omadaID, string port)
        {
            LoginToken token = null;
            try
            {
                var requestUrl = string.Format("https://{0}:{1}/openapi/authorize/token?grant_type=client_credentials", ip, port);

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUrl);
                httpWebRequest.CookieContainer = cookies;
                httpWebRequest.Accept = "application/json";

                var postData = new
                {
                    omadacId = omadaID,
                    client_id = username,
                    client_secret = password
                };

                var json = JsonConvert.SerializeObject(postData);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                // The callback accepts the server certificate only when the TLS stack reports no
                // policy errors.
                httpWebRequest.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                // The body has to be written and the stream closed before GetResponse sends the
                // request and reads the reply.
                using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                string responseText = string.Empty;
                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        responseText = streamReader.ReadToEnd();
                    }
                }
                if (!string.IsNullOrEmpty(responseText))
                {
                    if (!responseText.Contains("-44106"))
                    {
                        JObject loginResponse = JObject.Parse(responseText);

                        string token_token = ((JValue)loginResponse["result"]["accessToken"]).Value.ToString();
                        int expiresIn = int.Parse(((JValue)loginResponse["result"]["expiresIn"]).Value.ToString());

                        token = new LoginToken();
                        token.AccessToken = token_token;
                        // The expiry is measured from the local clock at the moment of receipt.
                        // refreshToken later compares DateTime.Now against it.
                        token.ExpiryDate = DateTime.Now.AddMilliseconds(expiresIn);
                    }
                    else
                    {
                        log4.Debug("Client ID or Secret are false, detected -44106");
                    }
                }
            }
            catch (Exception x)
            {
                log4.Debug("Omada, openapi login ", x);
            }

            return token;
        }

        /// <summary>
        /// Returns sites as name and id pairs. The list is empty if there is no token, if the
        /// response lacks "Success.", or if any exception occurs (it is logged).
        /// </summary>
        public List<Site> getAvailableSites(string ip, string port, string clientID, string clientSecret, string omadaID)
        {
            List<Site> items = new List<Site>();
            try
            {
                this.refreshToken(ip, port, clientID, clientSecret, omadaID);
                if (this.token != null)
                {
                    // Only page 1 with a page size of 10 is requested, so at most ten sites come
                    // back.
                    string responseText = this.executeGETRequest(ip, port, omadaID, "sites?pageSize=10&page=1");
                    JObject loginResponse = JObject.Parse(responseText);

                    if (responseText.Contains("Success."))
                    {
                        foreach (JObject singleDevice in (JArray)loginResponse["result"]["data"])
                        {
                            Site device = new Site();
                            device.Name = ((JValue)singleDevice["name"]).Value.ToString();
                            device.Id = ((JValue)singleDevice["siteId"]).Value.ToString();
                            items.Add(device);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                log4.Debug("Omada Controller, getSites", x);
            }

            return items;
        }

        /// <summary>
        /// Collects the devices of one site 100 per page, leaving out ignored MACs. Each device
        /// added has its name, status and type set, and optionally its firmware info. On any
        /// exception it logs and returns the devices collected so far.
        /// </summary>
        private List<Device> getDevices(string ip, string port, string omadaID, string siteID, List<string> ignoredDevices, bool skipFirmware)
        {
            List<Device> items = new List<Device>();
            try
            {
                int page = 1;
                bool morePages = true;
                while (morePages)
                {
                    // The loop goes on only when a page succeeds with exactly 100 entries.
                    // Example: 230 devices gives pages 1, 2 and 3 with 100, 100 and 30 entries,
                    // then it stops. With exactly 100 devices, page 2 returns 0 entries and the
                    // loop ends. A page without "Success." also ends the loop.
                    morePages = false;
                    string responseText = this.executeGETRequest(ip, port, omadaID, "sites/" + siteID + "/devices?pageSize=100&page=" + page);
                    try
                    {
                        log4.Debug("device json" + responseText);
                        // executeGETRequest returns an empty string on failure, so a reply shorter
                        // than 10 characters triggers one repeat of the same page. If the repeat
                        // also fails, JObject.Parse rejects the text and the outer catch returns
                        // what has been collected.
                        if (responseText.Length < 10)//not only something
                        {
                            responseText = this.executeGETRequest(ip, port, omadaID, "sites/" + siteID + "/devices?pageSize=100&page=" + page);
                        }
                    }
                    catch (Exception)
                    {
                        responseText = this.executeGETRequest(ip, port, omadaID, "sites/" + siteID + "/devices?pageSize=100&page=" + page);
                    }
                    JObject loginResponse = JObject.Parse(responseText);

                    if (responseText.Contains("Success."))
                    {
                        JArray data = (JArray)loginResponse["result"]["data"];
                        foreach (JObject singleDevice in data)
                        {
                            Device device = new Device();

                            device.Mac = ((JValue)singleDevice["mac"]).Value.ToString();
                            // The ignore list is matched against the exact MAC string the
                            // controller returns. Ignored devices cause no further requests.
                            if (!ignoredDevices.Contains(device.Mac))
                            {
                                device.Name = ((JValue)singleDevice["name"]).Value.ToString();
                                // The numeric status is cast straight into DeviceConnectionStatus.
                                device.Status = (DeviceConnectionStatus)int.Parse(((JValue)singleDevice["status"]).Value.ToString());
                                device.Type = ((JValue)singleDevice["type"]).Value.ToString();
                                if (!skipFirmware)
                                {
                                    string responseFwText = this.executeGETRequest(ip, port, omadaID, "sites/" + siteID + "/devices/" + device.Mac + "/latest-firmware-info");
                                    // Firmware errors are caught per device, so the device is
                                    // still added, just without the firmware info set here.
                                    try
                                    {
                                        JObject loginFwResponse = JObject.Parse(responseFwText);
                                        if (responseFwText.Contains("Success."))
                                        {
                                            DeviceFirmwareInfo fwInfo = new DeviceFirmwareInfo();
                                            fwInfo.CurVers = ((JValue)loginFwResponse["result"]["curFwVer"]).Value.ToString();
                                            fwInfo.LastVers = ((JValue)loginFwResponse["result"]["lastFwVer"]).Value.ToString();
                                            device.FirmwareInfo = fwInfo;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        log4.Debug("Firmware status for device " + device.Name + "not available");
                                    }
                                }
                                items.Add(device);
                            }
                        }
                        morePages = data.Count == 100;
                        page++;
                    }
                }
            }
            catch (Exception x)
            {
                log4.Debug("OmadaController, getDevices", x);
            }
            return items;
        }

        /// <summary>
        /// Lists every device of a site with an empty ignore list and skipFirmware set to true, so
        /// only one request per page is made. The list is empty when no token could be obtained.
        /// </summary>
        public List<Device> getAvailableDevices(string ip, string port, string clientID, string clientSecret, string omadaID, string siteID)
        {
            List<Device> items = new List<Device>();
            try
            {
                this.refreshToken(ip, port, clientID, clientSecret, omadaID);
                if (this.token != null)
                {
                    items = this.getDevices(ip, port, omadaID, siteID, new List<string>(), true);
                }
            }
            catch (Exception x)
            {
                log4.Debug("Omada Controller, getSites", x);
            }

            return items;
        }

        /// <summary>
        /// Builds the URL /openapi/v1/{omadaID}/{subURL} and sends the token as an
        /// "AccessToken=..." Authorization header. Any failure, including a null token or an HTTP
        /// error status that GetResponse throws for, is logged and gives an empty string. Callers
        /// must therefore treat an empty string as a failure.
        /// </summary>
        private string executeGETRequest(string ip, string port, string omadaID, string subURL)
        {
            string responseText = string.Empty;
            try
            {
                var url = string.Format("https://{0}:{1}/openapi/v1/{2}/{3}", ip, port, omadaID, subURL);

                var httpWebRequestDevice = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequestDevice.CookieContainer = cookies;

                httpWebRequestDevice.ContentType = "application/json";
                httpWebRequestDevice.Headers.Add("Authorization", "AccessToken=" + token.AccessToken);
                httpWebRequestDevice.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                using (var httpResponse = (HttpWebResponse)httpWebRequestDevice.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        responseText = streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception x)
            {
                log4.Debug("OmadaController, ececute " + subURL + " failed", x);
            }
            return responseText;
        }

        /// <summary>
        /// Keeps the current token while DateTime.Now has not passed its ExpiryDate, and requests a
        /// new one otherwise or when none is held. A failed renewal stores null, which the callers
        /// check before making data requests.
        /// </summary>
        private void refreshToken(string ip, string port, string clientID, string clientSecret, string omadaID)
        {
            bool renewToken = false;
            if (this.token != null)
            {
                if (DateTime.Now.CompareTo(this.token.ExpiryDate) > 0)
                {
                    log4.Debug("request new token");
                    renewToken = true;
                }
            }
            else
            {
                renewToken = true;
            }

            if (renewToken)
            {
                this.token = this.getLoginToken(ip, clientID, clientSecret, omadaID, port);
            }
        }

        /// <summary>
        /// Checks if the controller is installed on the endpoint
        /// </summary>
        public bool isLocallyInstalled()
        {
            // Any exception while reading the registry, for example a denied access, leaves the
            // result false.
            bool installed = false;

            try
            {
                //x86
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey subKey = key.OpenSubKey(@"SOFTWARE\WOW6432Node\TP-Link Corporation Limited\Omada Controller", false))
                    {
                        // The controller counts as installed only if the key exists and has at
                        // least one subkey. An empty key counts as not installed.
                        if (subKey != null && subKey.GetSubKeyNames().Length > 0)
                        {
                            installed = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return installed;
        }
    }
}
