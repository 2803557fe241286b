/*
 * Runs the cloud steps of a connection test against the config server. setProxyMode has to be
 * called first: it builds the static HttpClient, direct or through a proxy, that every request
 * method uses. The usual order is getAuthString, which fetches an id and a challenge for the
 * customer; then login, which answers with a SHA-1 hash of the secret key plus the challenge and
 * gets a token pair; then refreshToken with both results. Each request returns a
 * ConnectionTestResult that counts only HTTP 200 as success. stopClient and restartClient hand off
 * to ServiceHelper and ManagedDeployHelper.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json;
using log4net;
using ErrorReportV2.Classes;
using ErrorReportV2.Classes.Config;
using ErrorReportV2.Logic.SEConfig;
using System.Security.Cryptography;

namespace ErrorReportV2.Logic.ConnectionTest
{
    class CloudConnectionHelper
    {
        private const string CONFIG_URL = "https://config.quanevex.example";
        private const int API_VERSION = 2;
        /// <summary>
        /// Static, so each setProxyMode call replaces the client for every instance.
        /// </summary>
        private static HttpClient client;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private ServiceHelper serviceHelper = new ServiceHelper();

        /// <summary>
        /// Null settings or mode "NO" give a direct client. Otherwise a proxy client is built, with
        /// credentials unless the user or password is exactly the empty string. Every branch uses a
        /// 30-second timeout and the same base address.
        /// </summary>
        public void setProxyMode(ProxySettings settings)
        {
            if (settings == null)
            {
                log.Info("No proxy settings found");
            }
            else
            {
                log.Debug("Used Proxy: " + settings.type);
            }

            if (settings != null && !settings.mode.Equals("NO"))
            {
                try
                {
                    // Only "" skips credentials; a null user or password takes the credential
                    // branch.
                    if (settings.user == "" || settings.password == "")
                    {
                        // int.Parse throws on a port that is not a number, and the catch below
                        // then falls back to a direct client.
                        client = new HttpClient(new HttpClientHandler()
                        {
                            Proxy = new WebProxy(settings.url, int.Parse(settings.port)),
                            UseProxy = true,
                        })
                        {
                            Timeout = TimeSpan.FromSeconds(30),
                            BaseAddress = new Uri(String.Format("{0}/{1}/", CONFIG_URL, API_VERSION))
                        };

                        log.Info("Use Cloud test with Proxy");
                    }
                    else
                    {
                        client = new HttpClient(new HttpClientHandler()
                        {
                            Proxy = new WebProxy(settings.url, int.Parse(settings.port))
                            {
                                Credentials = new NetworkCredential(settings.user, settings.password)
                            },

                            UseProxy = true,
                        })
                        {
                            Timeout = TimeSpan.FromSeconds(30),
                            BaseAddress = new Uri(String.Format("{0}/{1}/", CONFIG_URL, API_VERSION))
                        };

                        log.Info("Use Cloud test with Proxy");
                    }
                }
                catch (Exception ex)
                {
                    // If the proxy client cannot be built, the test still runs, but without a
                    // proxy.
                    log.Error(string.Format("Failed to set proxy for Cloud HttpClient, {0}", ex));
                    client = new HttpClient()
                    {
                        Timeout = TimeSpan.FromSeconds(30),
                        BaseAddress = new Uri(String.Format("{0}/{1}/", CONFIG_URL, API_VERSION))
                    };
                    log.Info("Use Cloud test without Proxy");
                }
            }
            else
            {
                client = new HttpClient()
                {
                    Timeout = TimeSpan.FromSeconds(30),
                    BaseAddress = new Uri(String.Format("{0}/{1}/", CONFIG_URL, API_VERSION))
                };

                log.Info("Use Cloud test without Proxy");
            }
        }

        /// <summary>
        /// Stopping the services is tried first, and the managed deploy only if that fails; the
        /// result is false only when both fail. There is no await, so the method runs synchronously
        /// and returns a completed task.
        /// </summary>
        public async Task<bool> stopClient()
        {
            log.Debug("Stopping Client");

            if (!serviceHelper.stopServices())
            {
                if (!ManagedDeployHelper.stopManagedDeploy())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends GET auth?customerId=&lt;customer&gt; using the customer from
        /// SEConfigHelper.readCC. On 200 it puts the deserialized AuthStringResponse into
        /// returnValue. Another status sets the error message, and an exception is only logged,
        /// leaving success false and message null.
        /// </summary>
        public async Task<ConnectionTestResult> getAuthString()
        {
            log.Debug("Getting auth string");

            SE3_CC se3Cc = SEConfigHelper.readCC();

            ConnectionTestResult result = new ConnectionTestResult()
            {
                success = false
            };

            // This line uses client outside the try, so setProxyMode must have run before this
            // method.
            log.Debug(String.Format("Calling {0}auth?customerId={1}", client.BaseAddress, se3Cc.Customer));

            try
            {
                // These ServicePointManager settings apply to the whole process, so later
                // connections also use only TLS 1.2 and skip Expect: 100-continue.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;

                HttpResponseMessage response = await client.GetAsync(string.Format("auth?customerId={0}", se3Cc.Customer));
                // Only 200 counts as success; a 204, for example, takes the error branch.
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        result.success = true;
                        result.message = ErrorReportV2.Properties.Resources.ConnectionTestStep1CloudConnectionSuccess;
                        string strResultAnswer = await response.Content.ReadAsStringAsync();
                        AuthStringResponse responseObj = JsonConvert.DeserializeObject<AuthStringResponse>(strResultAnswer);
                        result.returnValue = responseObj;
                        break;
                    default:
                        result.message = ErrorReportV2.Properties.Resources.ConnectionTestStep1CloudConnectionError;
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to get auth string from config server", ex);
            }
            return result;
        }

        /// <summary>
        /// Proves knowledge of the secret key without sending it: the key text and the challenge
        /// from getAuthString are hashed, then posted as JSON with the id and customer. On 200,
        /// returnValue holds the token pair.
        /// </summary>
        public async Task<ConnectionTestResult> login(AuthStringResponse authStringResponse)
        {
            log.Debug("Getting auth token");

            SE3_CC se3Cc = SEConfigHelper.readCC();

            ConnectionTestResult result = new ConnectionTestResult()
            {
                success = false
            };

            log.Debug(String.Format("Calling {0}auth/token", client.BaseAddress));

            try
            {
                // The key comes first and the challenge second; swapping them gives a different
                // hash that the server would not match.
                byte[] bytes = Encoding.UTF8.GetBytes(se3Cc.SecretKey.ToString() + authStringResponse.auth);

                string auth;

                using (var sha1 = SHA1.Create())
                {
                    // BitConverter gives uppercase pairs like "0A-1B-..."; removing the dashes
                    // leaves 40 hex characters such as "0A1B...".
                    auth = BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", "");
                }

                AuthTokenRequestBody requestObj = new AuthTokenRequestBody()
                {
                    id = authStringResponse.id,
                    customerId = se3Cc.Customer.ToString(),
                    auth = auth
                };

                HttpResponseMessage response = await client.PostAsync("auth/token", new StringContent(JsonConvert.SerializeObject(requestObj), Encoding.UTF8, "application/json"));

                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        result.success = true;
                        result.message = ErrorReportV2.Properties.Resources.ConnectionTestStep1CloudConnectionSuccess;
                        string strResultAnswer = await response.Content.ReadAsStringAsync();
                        AuthTokenResponse responseObj = JsonConvert.DeserializeObject<AuthTokenResponse>(strResultAnswer);
                        result.returnValue = responseObj;
                        break;
                    default:
                        result.message = ErrorReportV2.Properties.Resources.ConnectionTestStep1CloudConnectionError;
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to send data to config server: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Posts the container id, token and refresh token as query parameters with an empty body.
        /// Success depends only on a 200 status; returnValue stays null.
        /// </summary>
        public async Task<ConnectionTestResult> refreshToken(AuthTokenResponse authTokenResponse, AuthStringResponse authStringResponse)
        {
            log.Debug("Refreshing auth token");

            ConnectionTestResult result = new ConnectionTestResult()
            {
                success = false
            };

            log.Debug(String.Format("Calling {0}auth/token", client.BaseAddress));

            try
            {
                string URI = "auth/refresh?containerId=" + authStringResponse.id + "&token=" + authTokenResponse.token + "&refreshToken=" + authTokenResponse.refreshToken;
                var content = new StringContent("");

                HttpResponseMessage response = await client.PostAsync(URI, content);

                string responseBody = await response.Content.ReadAsStringAsync();

                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        result.success = true;
                        result.message = ErrorReportV2.Properties.Resources.ConnectionTestStep1CloudConnectionSuccess;
                        break;
                    default:
                        result.message = ErrorReportV2.Properties.Resources.ConnectionTestStep1CloudConnectionError;
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to refresh token: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// The result is false when the services fail to restart; there is no fallback here.
        /// </summary>
        public async Task<bool> restartClient()
        {
            log.Debug("Restarting client");


            if (!serviceHelper.restartServices())
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Setters are internal, so only this assembly fills it. returnValue is an AuthStringResponse
    /// after getAuthString and an AuthTokenResponse after login, and the caller must cast it.
    /// </summary>
    public class ConnectionTestResult
    {
        internal bool success { get; set; }
        internal string message { get; set; }
        internal string details { get; set; }
        internal object returnValue { get; set; }
    }

    /// <summary>
    /// The id is sent again in the token request and as containerId on refresh; auth is the
    /// challenge that login hashes.
    /// </summary>
    public class AuthStringResponse
    {
        public string id { get; set; }
        public string auth { get; set; }
    }

    public class AuthTokenRequestBody
    {
        public string id { get; set; }
        public string customerId { get; set; }
        public string auth { get; set; }
    }

    /// <summary>
    /// Both values are passed back unchanged to refreshToken.
    /// </summary>
    public class AuthTokenResponse
    {
        public string token { get; set; }
        public string refreshToken { get; set; }
    }

    public class AuthTokenRefreshBody
    {
        public string containerid { get; set; }
        public string token {get;set;}
        public string refreshToken { get; set; }
    }
}
