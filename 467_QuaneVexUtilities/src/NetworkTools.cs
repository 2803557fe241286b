/*
 * Groups network helpers: host and public IP lookup, TCP port probing, domain and workgroup
 * queries over WMI, simple GET requests, proxy construction, SSL thumbprint checks and
 * query-string building. The proxy chosen through setWebProxy or SelectedProxy is kept in one
 * static field and also becomes WebRequest.DefaultWebProxy, so later requests that set no proxy of
 * their own use it, and getHttpStatusCode reads it back. The port search runs through getFirstIPv4
 * and isPortInUse. Most methods log and return null, false or an empty value instead of throwing.
 * sendGetRequest and getHttpStatusCode are exceptions: their errors reach the caller.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Bson;
using System.IO;
using System.Threading;

namespace QuaneVex.Utilities {
    public static class NetworkTools {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetworkTools));

        /// <summary>
        /// This field is shared by all callers and is written only through setWebProxy.
        /// </summary>
        private static IWebProxy selectedProxy;

        /// <summary>
        /// Returns the first resolved address that is IPv4 and whose first byte is not 127,
        /// skipping IPv6 and loopback entries. Returns null when resolution fails or no address
        /// qualifies; a host that resolves only to loopback addresses gives null.
        /// </summary>
        public static IPAddress getFirstIPv4(string host) {
            log4.Debug("getFirstIPv4");

            IPAddress[] addressList;
            try {
                addressList = Dns.GetHostAddresses(host);
            } catch(Exception e) {
                log4.Error("cannot get host addresses", e);
                return null;
            }

            foreach(IPAddress ipAddress in addressList) {
                if((ipAddress.GetAddressBytes()[0] != 127) && (ipAddress.AddressFamily == AddressFamily.InterNetwork)) {
                    log4.DebugFormat("{0} accepted", ipAddress.ToString());// IPv4 
                    return ipAddress;
                }

                log4.DebugFormat("{0} dismissed", ipAddress.ToString());
            }

            return null;
        }


        /// <summary>
        /// Resolves the machine name and joins every address, IPv4 and IPv6 alike, with commas and
        /// no spaces. On failure it logs the error and returns an empty string.
        /// </summary>
        public static string getAllLocalIpsAsString() {
            string ips = string.Empty;

            IPAddress[] addressList;
            try {
                addressList = Dns.GetHostAddresses(Environment.MachineName);
                if(addressList != null) {
                    string[] addressListString = addressList.Select(ip => ip.ToString()).ToArray();
                    ips = string.Join(",", addressListString);
                }
            } catch(Exception e) {
                log4.Error("Could not get or convert IPs", e);
            }

            return ips;
        }

        /// <summary>
        /// Starts an asynchronous download and polls the shared IpResult every 250 ms. After 17
        /// polls, about 4.25 seconds, it marks the result done and cancels. A timeout leaves ip
        /// empty, so IPAddress.Parse throws; that error and any other failure end in
        /// IPAddress.None.
        /// </summary>
        public static IPAddress getPublicIp() {
            IPAddress publicIp = IPAddress.None;
            try {
                var ipResult = new IpResult();
                int waitForDownloadTries = 0;
                WebClient client = new WebClient();
                client.DownloadStringCompleted += getPublicIp_Completed;
                // The IpResult goes in as user state, so the completion handler fills the same
                // object that the loop below polls.
                client.DownloadStringAsync(new Uri("https://api.ipify.org"), ipResult);

                while(!ipResult.done) {
                    Thread.Sleep(250);
                    waitForDownloadTries++;
                    if(waitForDownloadTries > 16) {
                        ipResult.done = true;
                        client.CancelAsync();
                    }
                }
                publicIp = IPAddress.Parse(ipResult.ip);
            } catch(Exception) {
                //timeout or no connection or parsing error
            }
            return publicIp;
        }

        /// <summary>
        /// Reading e.Result throws when the download failed or was cancelled. The empty catch then
        /// leaves done unchanged, so after an error the caller waits out its timeout.
        /// </summary>
        static void getPublicIp_Completed(object sender, DownloadStringCompletedEventArgs e) {
            try {
                var ipResult = (IpResult)e.UserState;
                ipResult.ip = e.Result;
                ipResult.done = true;
            } catch(Exception) {
            }
        }


        public static bool hasIPv4(string host) {
            return NetworkTools.getFirstIPv4(host) != null;
        }

        /// <summary>
        /// A host without a usable IPv4 address passes null on, and the overload reports null as
        /// not in use.
        /// </summary>
        public static bool isPortInUse(int port, string host) {
            IPAddress IPA = NetworkTools.getFirstIPv4(host);

            return isPortInUse(port, IPA);
        }

        /// <summary>
        /// A port counts as in use only when a TCP connect succeeds. Every SocketException, refused
        /// (10061) or otherwise, returns false, while exceptions of other types propagate.
        /// </summary>
        public static bool isPortInUse(int port, IPAddress ipa) {
            try {
                if(ipa == null) {
                    return false;
                }

                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                s.Connect(ipa, port);
                if(s.Connected) {
                    return true;
                }

                s.Close();
            } catch(SocketException ec) {
                if(ec.ErrorCode == 10061) {
                    return false;
                }
            }
            return false;
        }

        public static int findOpenPort(int portStart, int portEnd, string host) {
            IPAddress IPA = getFirstIPv4(host);

            return findOpenPort(portStart, portEnd, IPA);
        }

        public static int findOpenLocalPort(int portStart, int portEnd, string host) {
            return findOpenPort(portStart, portEnd, IPAddress.Parse("127.0.0.1"));
        }

        /// <summary>
        /// Scans from portStart through portEnd inclusive and returns the first port that
        /// isPortInUse reports as free. The result 0 means no port was free or the range was empty.
        /// A null address is never in use, so an unresolved host returns portStart.
        /// </summary>
        public static int findOpenPort(int portStart, int portEnd, IPAddress ipa) {
            int rp = 0;
            int maxPort = portEnd;
            int p = portStart;
            for(; p <= maxPort; p++) {
                if(!isPortInUse(p, ipa)) {
                    return p;
                }
            }

            return rp;
        }

        /// <summary>
        /// Reads PartOfDomain from the WMI Win32_ComputerSystem entry, and a null value counts as
        /// not joined. If WMI fails, a non-empty DNS domain name from the IP configuration counts
        /// as joined. Only when that also fails does the method log the first WMI error and return
        /// false.
        /// </summary>
        public static bool isActiveDirectory() {
            try {
                var actDir = new ManagementObject($"Win32_ComputerSystem.Name='{Environment.MachineName}'");
                object temp = actDir["PartOfDomain"];
                if(temp == null) {
                    return false;
                } else {
                    return (bool)temp;
                }
            } catch(Exception e) {
                try {
                    string ipDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    if(string.IsNullOrEmpty(ipDomain))
                        return false;

                    return true;
                } catch(Exception) {
                    log4.Error("can not detect if system is in ad", e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Tries the WMI Domain value first, then the Workgroup value, and finally falls back to
        /// "domain-" plus the machine name. A null WMI value makes ToString throw, which moves on
        /// to the next step.
        /// </summary>
        public static string getDomainName() {
            try {
                return getAdName();
            } catch(Exception e) {
                log4.Error("can not request AD name", e);
            }

            try {
                return getWorkgroupName();
            } catch(Exception e) {
                log4.Error("can not request workgroup name", e);
            }
            return "domain-" + Environment.MachineName;
        }

        private static string getWorkgroupName() {
            ManagementObject theComputerSystem = new ManagementObject($"Win32_ComputerSystem.Name='{Environment.MachineName}'");
            object domain = theComputerSystem["Workgroup"]; //Local workgroup / domain name

            return domain.ToString();
        }

        private static string getAdName() {
            ManagementObject theComputerSystem = new ManagementObject($"Win32_ComputerSystem.Name='{Environment.MachineName}'");
            object domain = theComputerSystem["Domain"]; //AD name

            return domain.ToString();
        }

        public static string sendGetRequest(string url) {
            return sendGetRequest(url, null);
        }

        /// <summary>
        /// The timeout is 10 seconds. Every exception reaches the caller, including HTTP error
        /// statuses that GetResponse raises.
        /// </summary>
        public static string sendGetRequest(string url, ICredentials credentials) {
            HttpWebRequest request = null;
            byte[] buffer = null;
            string output = "";

            try {
                request = (HttpWebRequest)WebRequest.Create(url);
                request.KeepAlive = false;
                request.Timeout = 10000; //10sec
                request.Method = "GET";
                request.ContentType = "text/plain";
                if(credentials != null) {
                    request.Credentials = credentials;
                }
                var response = request.GetResponse();
                var st = response.GetResponseStream();
                buffer = new byte[1024];
                // One Decoder serves all reads and keeps state between calls, so a multi-byte
                // UTF-8 character split across two 1024-byte blocks still decodes correctly.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                // Sized for the most characters one full buffer can decode into, so GetChars never
                // runs past the array.
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                int n = 0;
                do {
                    n = st.Read(buffer, 0, buffer.Length);
                    if(n != 0) {
                        int c = decoder.GetChars(buffer, 0, n, chars, 0, false);
                        output += new string(chars, 0, c);
                    }
                } while (n > 0);
                // The final call with flush set to true emits any bytes still held by the decoder.
                output += new string(chars, 0, decoder.GetChars(buffer, 0, 0, chars, 0, true));
                try {
                    st.Close();
                    response.Close();
                } catch(Exception ex) {
                    throw ex;
                }
            } catch(Exception e) {
                throw e;
            }

            return output;
        }


        /// <summary>
        /// none yields null. manuel builds a WebProxy for url and port that bypasses local
        /// addresses. Any other value returns the system default proxy. Credentials are attached
        /// only when both user and password are non-empty, so user "u" with an empty password gets
        /// none; the domain is added only when it is given as well.
        /// </summary>
        public static IWebProxy getWebProxy(ProxyType proxyType, string url, int port, string domain, string user, string password) {
            switch(proxyType) {
                case ProxyType.none:
                    log4.Debug("returning empty web proxy");
                    return null;
                case ProxyType.manuel:
                    WebProxy proxy = new WebProxy(url, port) {
                        BypassProxyOnLocal = true
                    };
                    if(!(String.IsNullOrEmpty(user) || String.IsNullOrEmpty(password))) {
                        if(!string.IsNullOrEmpty(domain)) {
                            log4.Debug("adding proxy credentials with domain");
                            proxy.Credentials = new NetworkCredential(user, password, domain);
                        } else {
                            log4.Debug("adding proxy credentials");
                            proxy.Credentials = new NetworkCredential(user, password);
                        }

                    }
                    log4.Debug("returning web proxy");
                    return proxy;
                default:
                    log4.Debug("returning default web proxy");
                    return WebRequest.DefaultWebProxy;
            }
        }

        public static IWebProxy getWebProxy(QuaneVex.DataTypes.ProxyConfig config) {
            return getWebProxy(config.Type, config.Host, config.Port, config.Domain, config.Username, config.Password);
        }

        /// <summary>
        /// Status code of a GET to url; an answer with an error status gives its code, no answer throws.
        /// </summary>
        public static HttpStatusCode getHttpStatusCode(string url, ICredentials credentials, bool allowRedirect) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Credentials = credentials;
            // With allowRedirect false, a redirect status is returned rather than followed.
            request.AllowAutoRedirect = allowRedirect;
            // Uses the selected proxy when one is set and otherwise keeps the request's default.
            request.Proxy = SelectedProxy ?? request.Proxy;
            try {
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    return response.StatusCode;
                }
            } catch (WebException e) when (e.Response is HttpWebResponse errorResponse) {
                return errorResponse.StatusCode;
            }
        }

        /// <summary>
        /// Setting both the field and the process-wide default makes plain WebRequest calls
        /// elsewhere pick up this proxy too. Passing null leaves both null, so later requests go
        /// without a proxy.
        /// </summary>
        public static void setWebProxy(IWebProxy proxy) {
            selectedProxy = proxy;
            WebRequest.DefaultWebProxy = proxy;
        }

        public static IWebProxy SelectedProxy {
            get { return selectedProxy; }
            set { setWebProxy(value); }
        }

        /// <summary>
        /// Any certificate without policy errors is accepted. Otherwise it is accepted only when a
        /// thumbprint is given, matches GetCertHashString exactly, and the error flag is exactly
        /// RemoteCertificateChainErrors or exactly RemoteCertificateNotAvailable. Combined flags
        /// are rejected, as is a name mismatch. The comparison is case-sensitive and
        /// GetCertHashString returns uppercase hex, so a lowercase thumbprint never matches.
        /// </summary>
        public static bool validateSsl(X509Certificate certificate, SslPolicyErrors sslPolicyErrors, string sslThumbprint) {
            if(sslPolicyErrors == SslPolicyErrors.None)
                return true;

            if(!string.IsNullOrEmpty(sslThumbprint)) {
                if(certificate.GetCertHashString() == sslThumbprint) {
                    if(sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors ||
                        sslPolicyErrors == SslPolicyErrors.RemoteCertificateNotAvailable)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes one trailing slash from the server part and one leading slash from the path,
        /// then joins them with a single slash. For example, "base/" and "/api" give "base/api";
        /// doubled slashes lose only one.
        /// </summary>
        public static string combineUrl(string serverUrl, string url) {
            if(serverUrl.EndsWith("/")) {
                serverUrl = serverUrl.Substring(0, serverUrl.Length - 1);
            }

            if(url.StartsWith("/")) {
                url = url.Substring(1);
            }

            return $"{serverUrl}/{url}";
        }

        public static string dictionaryToQuery(Dictionary<string, object> data) {
            // Values pass through string interpolation without URL encoding, so {a=1, b="x y"}
            // gives "?a=1&b=x y". An empty dictionary gives "?".
            return "?" + String.Join("&", data.Select(kvp => $"{kvp.Key}={kvp.Value}"));
        }

        /// <summary>
        /// Uses reflection to turn the public properties of each object into name=value pairs, in
        /// the order GetProperties returns them. The first pair starts with '?' and later ones with
        /// '&amp;', so new { a = 1 } and new { b = 2 } give "?a=1&amp;b=2". With no properties at
        /// all the result is an empty string.
        /// </summary>
        public static string dynamicToQuery(params dynamic[] values) {
            StringBuilder qsb = new StringBuilder();
            char separator = '?';
            foreach(var v in values) {
                foreach(var p in v.GetType().GetProperties()) {
                    var name = p.Name;
                    var val = p.GetValue(v);

                    qsb.Append(separator);
                    qsb.AppendFormat("{0}={1}", name, val);
                    separator = '&';
                }
            }

            return qsb.ToString();
        }
    }

    /// <summary>
    /// Shared between getPublicIp's polling loop and its completion handler; done is the signal the
    /// loop waits for.
    /// </summary>
    class IpResult {
        public String ip = string.Empty;
        public bool done = false;
    }
}
