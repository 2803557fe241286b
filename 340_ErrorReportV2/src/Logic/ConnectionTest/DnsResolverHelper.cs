/*
 * Checks whether the service hosts can be reached, directly by DNS or through a configured proxy.
 * fetch stores the proxy settings in a field and then resolves three fixed hosts, plus an optional
 * custom one, one after another. It returns a map from each host to its result: the first resolved
 * IP address without a proxy, the proxy's type label when a proxied HTTPS GET returns 200, or an
 * empty string on any failure. webRequest reads the same field, so it relies on fetch having set
 * non-null settings first.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using ErrorReportV2.Classes;
using ErrorReportV2.Logic.SEConfig;

namespace ErrorReportV2.Logic.ConnectionTest
{
    class DnsResolverHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string PROXY_REGISTRY_PATH = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings"; // Proxy settings path in Registry
        private const string PROXY_ENABLE_VALUE_NAME = "ProxyEnable"; // Name of the registry value that enables the proxy

        /// <summary>
        /// Set at the start of each fetch and read by resolveAdress and webRequest.
        /// </summary>
        private ProxySettings settings;
        public async Task<Dictionary<string, string>> fetch(string customAdress, ProxySettings proxySettings)
        {
            settings = proxySettings;

            if (settings == null)
            {
                log.Info("No proxy settings found");
            }
            else
            {
                log.Debug("Used Proxy: " + settings.type);
            }

            // Every lookup is awaited before the next one starts, so the total time is the sum of
            // the three.
            Dictionary<string, string> results = new Dictionary<string, string>
            {
                {
                    "push.quanevex.example",
                    await resolveAdress("push.quanevex.example")
                },
                {
                    "config.quanevex.example",
                    await resolveAdress("config.quanevex.example")
                },
                {
                    "queue.quanevex.example",
                    await resolveAdress("queue.quanevex.example")
                }
            };

            // A custom address that matches one of the fixed hosts makes Dictionary.Add throw
            // ArgumentException, which fetch does not catch.
            if (!String.IsNullOrEmpty(customAdress))
            {
                results.Add(customAdress, await resolveAdress(customAdress));
            }

            return results;

        }

        /// <summary>
        /// With proxy settings present, success means a 200 through the proxy, and the returned
        /// value is the proxy type, not an address. Without a proxy it returns the first address
        /// DNS gives back. Any failure becomes an empty string, so the caller cannot tell why a
        /// host failed.
        /// </summary>
        private async Task<string> resolveAdress(string adress)
        {
            try
            {
                bool useProxy = settings != null;
                log.Info(String.Format("Has proxy: {0}", useProxy));

                if (useProxy)
                {
                    try
                    {
                        if(!adress.Contains("https://") && !adress.Contains("http://"))
                        {
                            adress = "https://" + adress;
                        }

                        HttpStatusCode status = await webRequest(adress);

                        log.Debug(String.Format("Status code: {0}",status));

                        if(status == HttpStatusCode.OK)
                        {
                            return settings.type;
                        }

                        return string.Empty;
                    }
                    catch (Exception ex)
                    {
                        log.Error("Failed to resolve adress " + adress + " via proxy",ex);
                        return string.Empty;
                    }
                }

                log.Info("Resolving adress " + adress + " with local method");

                // The result of this lookup is discarded; the value returned comes from the
                // synchronous lookup on the next line.
                await Task.Run(() => {
                    return Dns.GetHostAddresses(adress);
                });

                // An empty address array throws IndexOutOfRangeException here, which the outer
                // catch turns into an empty string.
                return Dns.GetHostAddresses(adress)[0].ToString();

            }
            catch (Exception ex)
            {
                log.Error("Failed to resolve adress " + adress + ": " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a new proxy HttpClient with a 10-second timeout on each call. Credentials are
        /// used unless both user and password are null or empty. A timeout or an
        /// HttpRequestException is not a WebException, so it passes up to resolveAdress, which
        /// returns an empty string for it.
        /// </summary>
        public async Task<HttpStatusCode> webRequest(string url)
        {
            try
            {
                log.Debug("User: " + settings.user + ", Url: " + settings.url + ", Port: " + settings.port);

                HttpClient httpClient;

                if (String.IsNullOrEmpty(settings.user) && String.IsNullOrEmpty(settings.password))
                {
                    httpClient = new HttpClient(new HttpClientHandler
                    {
                        Proxy = new System.Net.WebProxy(settings.url, Int32.Parse(settings.port)),
                        UseProxy = true
                    })
                    { Timeout = TimeSpan.FromSeconds(10) };

                    log.Info("DNS request, Checking adress " + url + ", with Proxy");
                }
                else
                {
                    httpClient = new HttpClient(new HttpClientHandler
                    {
                        Proxy = new System.Net.WebProxy(settings.url, Int32.Parse(settings.port))
                        {
                            Credentials = new NetworkCredential(settings.user, settings.password)
                        },
                        UseProxy = true
                    })
                    { Timeout = TimeSpan.FromSeconds(10) };

                    log.Info("DNS request, Checking adress " + url + ", with Proxy with Credentials");
                }

                HttpResponseMessage response = await httpClient.GetAsync(url);

                return response.StatusCode;
            }
            catch (WebException webEx)
            {
                log.Error(webEx.Message);
            }
            // Forbidden marks a caught WebException; resolveAdress treats it like any status other
            // than 200.
            return HttpStatusCode.Forbidden;
        }
    }
}
