/*
 * Checks whether three monitoring endpoints can be reached with a chosen proxy setup, then writes
 * a report line for each URL next to the executable. Main parses Options into a Proxy.
 * getProxyTestResult sets the process-wide default proxy and calls webRequest for each URL in
 * turn, and writeResult saves the joined report as ASCII. webRequest reports back in two ways: the
 * returned status code, and a message kept in the static errorTestReport field, which the caller
 * reads right after each call, so the calls must stay sequential.
 */
using CommandLine;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace QuaneVex.ProxyConfig.CLI
{
    class Program
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static string CONFIG = "https://config.monitoring.example/";
        private static string QUEUE = "https://queue.monitoring.example/";
        private static string PUSH = "https://push.monitoring.example/";
        /// <summary>
        /// Holds only the message from the most recent webRequest call, which is either "Test ok"
        /// or that call's exception message.
        /// </summary>
        private static string errorTestReport;

        static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            log.InfoFormat("start cli.exe with {0} params", args.Length);
            try
            {
                Proxy proxy = null;
                // WithParsed runs only when parsing succeeds; on a parse error CommandLineParser
                // prints help, and no proxy test runs.
                Parser.Default.ParseArguments<Options>(args)
                .WithParsed(o =>
                {
                    proxy = new Proxy(o.ProxyUrl, o.ProxyPort, o.ProxyType, o.ProxyDomain, o.ProxyUser, o.ProxyPassword);
                    // Main is not async, so it blocks here; any exception that gets through goes
                    // to the catch below and is only logged.
                    var r = getProxyTestResult(proxy).GetAwaiter().GetResult();
                    writeResult(r);
                });
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        private static void writeResult(string testResult)
        {
            var AssemblyFileName = Assembly.GetExecutingAssembly().ManifestModule.Name;
            // Removing the module file name from the full assembly path leaves the directory with
            // its trailing separator, e.g. C:\app\cli.exe becomes C:\app\, so the file name can be
            // appended without a separator.
            var AssemblyNamespace = Assembly.GetExecutingAssembly().Location.Replace(AssemblyFileName, "");
            var exeDir = AssemblyNamespace;
            File.WriteAllText(string.Format("{0}proxyResult.txt", exeDir), testResult, Encoding.ASCII);
        }

        private static async Task<string> getProxyTestResult(Proxy proxy)
        {
            StringBuilder resultStatus = new StringBuilder();
            WebProxy webProxy = null;
            try
            {
                switch (proxy.Type)
                {
                    case DataTypes.Enums.ProxyType.NO:
                        {
                            log.Info("No proxy needed");
                            // With the default cleared and webProxy left null, the requests below
                            // go out directly.
                            WebRequest.DefaultWebProxy = null;
                            break;
                        }
                    case DataTypes.Enums.ProxyType.CUSTOM:
                        {
                            webProxy = new WebProxy(proxy.Url, proxy.Port);
                            log.Debug(proxy.Username);
                            // Credentials are attached only when both user and password are
                            // present, and a non-empty domain selects the three-argument
                            // NetworkCredential.
                            if (!String.IsNullOrEmpty(proxy.Username) && !String.IsNullOrEmpty(proxy.Password))
                            {
                                if (!String.IsNullOrEmpty(proxy.Domain))
                                {
                                    log.Debug("adding proxy credentials with domain");
                                    webProxy.Credentials = new NetworkCredential(proxy.Username, proxy.Password, proxy.Domain);
                                }
                                else
                                {
                                    log.Debug("adding proxy credentials");
                                    webProxy.Credentials = new NetworkCredential(proxy.Username, proxy.Password);
                                }
                            }
                            // Requests to local addresses are sent directly instead of through the
                            // proxy.
                            webProxy.BypassProxyOnLocal = true;
                            WebRequest.DefaultWebProxy = webProxy;
                            break;
                        }
                    // Handles every type other than NO and CUSTOM; with no URL it uses the
                    // operating system's proxy settings and leaves webProxy null, so requests pick
                    // up that default.
                    default:
                        {
                            if (String.IsNullOrEmpty(proxy.Url))
                            {
                                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                                break;
                            }
                            webProxy = new WebProxy(proxy.Url, proxy.Port);
                            WebRequest.DefaultWebProxy = webProxy;
                            break;
                        }
                }
                log.Info("start checking urls with proxy");
                // Each line pairs the status name with GetErrorTestReport, which matches only
                // because it is read straight after the corresponding await.
                var requestStatusCode = await webRequest(webProxy, CONFIG);
                resultStatus.AppendLine("Url: " + CONFIG + " Status: " + Enum.GetName(typeof(HttpStatusCode), requestStatusCode) + "  Details: " + GetErrorTestReport());
                log.InfoFormat("check config: {0}", requestStatusCode);
                requestStatusCode = await webRequest(webProxy, QUEUE);
                resultStatus.AppendLine("Url: " + QUEUE + " Status: " + Enum.GetName(typeof(HttpStatusCode), requestStatusCode) + "  Details: " + GetErrorTestReport());
                log.InfoFormat("check queue: {0}", requestStatusCode);
                requestStatusCode = await webRequest(webProxy, PUSH);
                resultStatus.AppendLine("Url: " + PUSH + " Status: " + Enum.GetName(typeof(HttpStatusCode), requestStatusCode) + "  Details: " + GetErrorTestReport());
                log.InfoFormat("check push: {0}", requestStatusCode);
                log.Info("stop checking urls");
            }
            catch (System.Exception e)
            {
                log.Error(e);
                // A failure outside webRequest, such as building the WebProxy, replaces the whole
                // report with a single ERROR line.
                return String.Format("ERROR: {0}", e.Message);
            }
            return resultStatus.ToString();
        }
        public static async Task<HttpStatusCode> webRequest(WebProxy proxy, string url)
        {
            // Forbidden stays in place on any WebException, so timeouts, name-resolution failures
            // and HTTP error responses such as 404 (which HttpWebRequest raises as exceptions) are
            // all reported as Forbidden; only the details text tells them apart.
            HttpStatusCode statusCode = HttpStatusCode.Forbidden;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 10000;

                // When proxy is null, the request keeps WebRequest.DefaultWebProxy as the caller
                // set it.
                if (proxy != null)
                {
                    request.Proxy = proxy;
                }
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    statusCode = response.StatusCode;
                }
                SetErrorTestReport("Test ok");
            }
            catch (WebException e)
            {
                log.Error(e);
                HttpWebResponse response = e.Response as HttpWebResponse;
                log.Debug(response);
                SetErrorTestReport(e.Message);
            }
            return statusCode;
        }

        public static string GetErrorTestReport()
        {
            return errorTestReport;
        }

        public static void SetErrorTestReport(string error)
        {
            errorTestReport = error;
        }
    }
}
