using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.MailStoreHealthAgent
{
    /// <summary>Why a call to the MailStore Administration API failed.</summary>
    public enum MailStoreError { Unknown, CredentialError, UsernameInvalid }

    public class MailStoreInstance
    {
        public string instanceID = String.Empty;
        public string status = String.Empty;
    }

    /// <summary>Result of the SPE's GetServiceStatus: its version and each server role.</summary>
    public class ServiceStatus
    {
        public string Version { get; set; } = String.Empty;
        public List<ServerInfo> ServerInfos { get; set; } = new List<ServerInfo>();
    }

    public class ServerInfo
    {
        /// <summary>managementServer, clientAccessServer or instanceHost.</summary>
        public string Type { get; set; } = String.Empty;
        public string Name { get; set; } = String.Empty;
        public bool IsActive { get; set; }
    }

    public class SimpleUserInfo
    {
        public string userName = String.Empty;
        public string fullName = String.Empty;
    }

    public class MailStoreLicense
    {
        public string validTo = String.Empty;
        public string supportExpiryDate = String.Empty;
        /// <summary>-1 when the licence has no named-user limit.</summary>
        public int maxNamedUsers = -1;
    }

    public class StoreStatistics
    {
        public long size;
        public long count;
    }

    public class StoreInfo
    {
        public int id;
        public string name = String.Empty;
        public string requestedState = String.Empty;
        public bool needsUpgrade;
        public StoreStatistics statistics = new StoreStatistics();
    }

    /// <summary>One search index of a store (per archive folder).</summary>
    public class StoreItem
    {
        public string folder = String.Empty;
        public bool rebuildRecommended;
        public bool rebuildRequired;
        public StoreStatistics statistics = new StoreStatistics();
    }

    /// <summary>
    /// Calls the MailStore Server Administration API of this machine (port 8463, the SPE's management API on
    /// 8474): HTTPS POST of form fields to /api/invoke/&lt;function&gt; with basic authentication. The answer
    /// is a JSON status (statusVersion, statusCode, token, error, result); a long call answers "running"
    /// and is followed with /api/get-status until it succeeds or fails. On the SPE, instance functions
    /// carry the instanceID. A refused login throws MailStoreException (CredentialError).
    /// </summary>
    public class MailStoreHelper
    {
        private const string HOST = "localhost";
        private const int TIMEOUT = 60000;
        private const string SERVICE = "MailStoreServer";
        private const string SERVICE_SPE = "MailStoreManagementServer";
        private readonly string username;
        private readonly string password;
        private readonly string instanceID;
        private readonly int port;
        private readonly bool isSPE;

        /// <summary>For the installation checks only.</summary>
        public MailStoreHelper() : this(string.Empty, string.Empty, string.Empty, 8463, false) { }

        public MailStoreHelper(string username, string password, string instanceID, int port, bool isSPE)
        {
            this.username = username;
            this.password = password;
            this.instanceID = instanceID;
            this.port = port;
            this.isSPE = isSPE;
        }

        /// <summary>The folder of the MailStore Server service's program; empty when it is not installed.</summary>
        public string InstallPathLocal => serviceFolder(SERVICE);

        /// <summary>The server's version as the API reports it; 0.0 when unknown.</summary>
        public Version Version
        {
            get
            {
                string text = isSPE ? getMailStoreSPEServiceStatus().Version : (string)invoke("GetServerInfo", false)?["version"];
                System.Version version;
                string numbers = new string((text ?? string.Empty).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
                return System.Version.TryParse(numbers.Contains(".") ? numbers : numbers + ".0", out version) ? version : new Version(0, 0);
            }
        }

        public bool isLocalMailStoreInstalled()
        {
            return InstallPathLocal != string.Empty;
        }

        public bool isMailStoreSPEInstalled()
        {
            return serviceFolder(SERVICE_SPE) != string.Empty;
        }

        /// <summary>True when the Administration API accepts connections on its port.</summary>
        public bool isLocalMailStoreAPIEnabled()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    return client.ConnectAsync(HOST, port).Wait(5000) && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public ServiceStatus getMailStoreSPEServiceStatus()
        {
            JToken result = invoke("GetServiceStatus", false);
            ServiceStatus status = new ServiceStatus { Version = (string)result?["version"] ?? string.Empty };
            foreach (JToken server in result?["serverInfos"] ?? new JArray())
            {
                status.ServerInfos.Add(new ServerInfo { Type = (string)server["type"] ?? string.Empty, Name = (string)server["name"] ?? string.Empty, IsActive = (bool?)server["isActive"] ?? false });
            }
            return status;
        }

        public List<MailStoreInstance> getMailStoreSPEInstances()
        {
            return list<MailStoreInstance>(invoke("GetInstances", false, "instanceFilter", "*"));
        }

        /// <summary>Expiry dates of the certificates of the credentials (e.g. Microsoft 365 app registrations).</summary>
        public List<MailStoreCertificate> GetCertificates()
        {
            return list<MailStoreCertificateRootObject>(invoke("GetCredentials", true))
                .Where(c => c.Settings != null && c.Settings.CertificateExpirationDate != default(DateTime))
                .Select(c => new MailStoreCertificate { Description = c.Description, CertificateExpirationDate = c.Settings.CertificateExpirationDate }).ToList();
        }

        public MailStoreLicense getMailStoreLicense()
        {
            JToken result = invoke("GetLicenseInformation", false);
            return result == null || result.Type == JTokenType.Null ? null : result.ToObject<MailStoreLicense>();
        }

        public List<SimpleUserInfo> getMailStoreUsers()
        {
            return list<SimpleUserInfo>(invoke("GetUsers", true));
        }

        /// <summary>Archiving runs (worker results) of the last hours.</summary>
        public List<ArchiveJob> getMailStoreArchiveJobs(int hours)
        {
            return list<ArchiveJob>(invoke("GetWorkerResults", true, "fromIncluding", since(hours), "toExcluding", since(-24), "timeZoneID", "$Local"));
        }

        /// <summary>Server jobs (maintenance, backup, verification ...) of the last hours.</summary>
        public List<InternalJob> getMailStoreInternalJobs(int hours)
        {
            return list<InternalJob>(invoke("GetJobResults", true, "fromIncluding", since(hours), "toExcluding", since(-24), "timeZoneID", "$Local"));
        }

        /// <summary>
        /// Profile name → when its last archiving run completed (DateTime.MinValue when it never ran), for the
        /// profiles that run on the server by schedule, with includeManual also those started by hand.
        /// </summary>
        public Dictionary<string, DateTime> getMailStoreProfilesWithLastJob(bool includeManual)
        {
            Dictionary<string, DateTime> profiles = new Dictionary<string, DateTime>();
            JToken results = invoke("GetWorkerResults", true, "fromIncluding", since(24 * 365), "toExcluding", since(-24), "timeZoneID", "$Local");
            foreach (JToken profile in invoke("GetProfiles", true, "raw", "false") ?? new JArray())
            {
                bool automatic = (bool?)profile.SelectToken("serverSideExecution.automatic") ?? false;
                if (!automatic && !includeManual) continue;
                string id = (string)profile["id"];
                DateTime last = (results ?? new JArray()).Where(r => (string)r["profileID"] == id && r["completeTime"] != null && r["completeTime"].Type != JTokenType.Null)
                    .Select(r => (DateTime)r["completeTime"]).DefaultIfEmpty(DateTime.MinValue).Max();
                profiles[(string)profile["name"] ?? id] = last;
            }
            return profiles;
        }

        public List<StoreInfo> getMailStoreStores()
        {
            return list<StoreInfo>(invoke("GetStores", true, "includeSize", "true"));
        }

        public List<StoreItem> getMailStoreStoreItems(string storeId)
        {
            return list<StoreItem>(invoke("GetStoreIndexes", true, "id", storeId));
        }

        private static string since(int hours)
        {
            return DateTime.Now.AddHours(-hours).ToString("yyyy-MM-ddTHH:mm:ss");
        }

        private static List<T> list<T>(JToken result)
        {
            return result == null || result.Type != JTokenType.Array ? new List<T>() : result.ToObject<List<T>>();
        }

        private static string serviceFolder(string service)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service))
            {
                string imagePath = key?.GetValue("ImagePath") as string;
                if (string.IsNullOrEmpty(imagePath)) return string.Empty;
                imagePath = imagePath.StartsWith("\"") ? imagePath.Substring(1, imagePath.IndexOf('"', 1) - 1) : imagePath.Split(' ')[0];
                return Path.GetDirectoryName(imagePath) ?? string.Empty;
            }
        }

        /// <summary>
        /// Runs one API function with its parameters (name, value, ...) and returns its result; instance
        /// functions on the SPE get the instanceID. Throws MailStoreException for refused logins and API errors.
        /// </summary>
        private JToken invoke(string function, bool instanceFunction, params string[] parameters)
        {
            List<string> fields = new List<string>();
            for (int i = 0; i + 1 < parameters.Length; i += 2) fields.Add(parameters[i] + "=" + HttpUtility.UrlEncode(parameters[i + 1]));
            if (isSPE && instanceFunction && !string.IsNullOrEmpty(instanceID)) fields.Add("instanceID=" + HttpUtility.UrlEncode(instanceID));
            JObject status = post("/api/invoke/" + function, string.Join("&", fields));
            // A long call answers "running" with a token: its status is asked for until it has ended.
            while ((string)status["statusCode"] == "running")
            {
                status = post("/api/get-status", "token=" + HttpUtility.UrlEncode((string)status["token"]) + "&lastKnownStatusVersion=" + (int?)status["statusVersion"] + "&millisecondsTimeout=5000");
            }
            JToken error = status["error"];
            if ((string)status["statusCode"] == "failed" || error != null && error.Type != JTokenType.Null)
            {
                string message = (string)error?["message"] ?? "MailStore API call " + function + " failed";
                throw new MailStoreException(message, message.IndexOf("user", StringComparison.OrdinalIgnoreCase) >= 0 ? MailStoreError.UsernameInvalid : MailStoreError.Unknown);
            }
            return status["result"];
        }

        private JObject post(string path, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://" + HOST + ":" + port + path);
            request.Method = "POST";
            request.Timeout = TIMEOUT;
            request.ContentType = "application/x-www-form-urlencoded";
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            // The API of the local server answers with MailStore's own (self-signed) certificate.
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return JObject.Parse(reader.ReadToEnd());
                }
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new MailStoreException("The MailStore API refused the login of " + username, MailStoreError.CredentialError);
            }
        }
    }
}
