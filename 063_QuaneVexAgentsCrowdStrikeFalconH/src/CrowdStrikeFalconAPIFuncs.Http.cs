using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.CrowdStrikeFalconHealthAgent
{
    /// <summary>
    /// The HTTP half of the Falcon API calls: OAuth2 client-credentials login (/oauth2/token), hosts
    /// (/devices/queries/devices/v1 then /devices/entities/devices/v2) and unhandled detections
    /// (/detects/queries/detects/v1 then /detects/entities/summaries/GET/v1).
    /// </summary>
    public partial class CrowdStrikeFalconAPIFuncs
    {
        private static readonly HttpClient http = new HttpClient();

        /// <summary>Logs in again when there is no token or it expires within a minute; a refused login leaves token null.</summary>
        private void refreshToken(string apiURL, string clientID, string clientSecret)
        {
            if (token != null && token.ExpiryDate > DateTime.Now.AddMinutes(1))
                return;
            token = null;
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "client_id", clientID }, { "client_secret", clientSecret } });
            HttpResponseMessage res = http.PostAsync(apiURL.TrimEnd('/') + "/oauth2/token", form).Result;
            if (!res.IsSuccessStatusCode)
            {
                log4.Debug("CrowdStrike login: " + (int)res.StatusCode);
                return;
            }
            JObject j = JObject.Parse(res.Content.ReadAsStringAsync().Result);
            token = new LoginToken { AccessToken = (string)j["access_token"], ExpiryDate = DateTime.Now.AddSeconds((int?)j["expires_in"] ?? 1799) };
        }

        private JObject call(HttpMethod method, string url, JObject body = null)
        {
            var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
            if (body != null)
                req.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            HttpResponseMessage res = http.SendAsync(req).Result;
            res.EnsureSuccessStatusCode();
            return JObject.Parse(res.Content.ReadAsStringAsync().Result);
        }

        private static DateTime date(JToken t)
        {
            return t == null || t.Type == JTokenType.Null ? DateTime.MinValue : (DateTime)t;
        }

        private List<Device> getDevices(string apiURL)
        {
            string baseUrl = apiURL.TrimEnd('/');
            List<Device> devices = new List<Device>();
            List<string> ids = call(HttpMethod.Get, baseUrl + "/devices/queries/devices/v1?limit=5000")["resources"].Select(t => (string)t).ToList();
            for (int i = 0; i < ids.Count; i += 100)
            {
                string query = string.Join("&", ids.Skip(i).Take(100).Select(id => "ids=" + Uri.EscapeDataString(id)));
                foreach (JToken d in call(HttpMethod.Get, baseUrl + "/devices/entities/devices/v2?" + query)["resources"])
                {
                    int productType;
                    int.TryParse((string)d["product_type"], out productType);
                    devices.Add(new Device
                    {
                        Name = (string)d["hostname"] ?? string.Empty,
                        LastSeen = date(d["last_seen"]),
                        LastSensorUpdate = date(d.SelectToken("device_policies.sensor_update.applied_date")),
                        OS = (string)d["os_version"] ?? string.Empty,
                        ProductType = d["product_type"] == null ? -1 : productType,
                        AppliedUpdate = (bool?)d.SelectToken("device_policies.sensor_update.applied") ?? false,
                        Status = (string)d["status"] ?? string.Empty
                    });
                }
            }
            return devices;
        }

        /// <summary>
        /// New (unhandled) detections at or above reportLevel; automated leads are left out when
        /// asked, and with delayedAlarm (minutes) only detections older than that are reported.
        /// </summary>
        private List<Detection> getDetections(string apiURL, string reportLevel, bool ignoreAutomatedLead, int delayedAlarm)
        {
            string baseUrl = apiURL.TrimEnd('/');
            List<Detection> detections = new List<Detection>();
            JArray ids = (JArray)call(HttpMethod.Get, baseUrl + "/detects/queries/detects/v1?limit=500&filter=" + Uri.EscapeDataString("status:'new'"))["resources"];
            if (ids.Count == 0)
                return detections;
            foreach (JToken d in call(HttpMethod.Post, baseUrl + "/detects/entities/summaries/GET/v1", new JObject { { "ids", ids } })["resources"])
            {
                JToken behavior = d["behaviors"] != null && d["behaviors"].HasValues ? d["behaviors"][0] : new JObject();
                Detection detection = new Detection
                {
                    Name = (string)d.SelectToken("device.hostname") ?? string.Empty,
                    Status = (string)d["status"] ?? string.Empty,
                    UpdatedTimestamp = date(d["date_updated"]),
                    Description = (string)behavior["description"] ?? string.Empty,
                    Severity = (int?)d["max_severity"] ?? -1,
                    FileName = (string)behavior["filename"] ?? string.Empty,
                    Username = (string)behavior["user_name"] ?? string.Empty,
                    Type = (string)behavior["scenario"] ?? string.Empty
                };
                detection.IsAIdetection = detection.Type == "automated_lead";
                detection.MaxSeverityName = convertSeverityToName(detection.Severity);
                if (ignoreDueToReportLevel(reportLevel, detection.MaxSeverityName)
                    || (ignoreAutomatedLead && detection.IsAIdetection)
                    || (delayedAlarm > 0 && detection.UpdatedTimestamp.ToLocalTime() > DateTime.Now.AddMinutes(-delayedAlarm)))
                    continue;
                detections.Add(detection);
            }
            return detections;
        }
    }
}
