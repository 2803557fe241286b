using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Utilities;
using Newtonsoft.Json;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Domain;
using System.Security.Cryptography;
using System.Linq;

namespace QuaneVex.Client.Communicator.Rest
{
    /// <summary>
    /// Sends JSON requests over HttpWebRequest. Credential, transport and HTTP errors come back as
    /// RestResult status codes, not as exceptions.
    /// </summary>
    public class RestDispatcher : IRestDispatcher, IRequestDispatcher
    {
        private static readonly ILog log = LogManager.GetLogger(typeof (RestDispatcher));
        public ICredentialInterceptor CredentialInterceptor { get; set; }

        // counter for request ids and responses (logging)
        private long requestCounter = 0;

        ///
        /// Creates a new instance of the RestDispatcher class without
        /// credential interception.
        /// 
        public RestDispatcher()
            : this(new NoCredentialInterceptor())
        {
        }

        /// <summary>
        /// Milliseconds as HttpWebRequest.Timeout expects them: 20000 is 20 seconds.
        /// </summary>
        readonly int DEFAULT_TIMEOUT = 20000; //aus der temp Klasse und der RestCaller Klasse

        ///
        /// Creates a new instance of the RestDispatcher class
        /// with credential interception.
        /// 
        /// The custom credential interceptor.
        public RestDispatcher(ICredentialInterceptor credentialInterceptor)
        {
            CredentialInterceptor = credentialInterceptor;
        }

        ///
        /// Executes an "asynchronous" http GET request.
        /// 
        /// The server URL.
        /// The route where the request should be redirected to.
        /// Data which gets redirected (adds it as query parameters).
        /// Whether to add client credentials.
        /// Rest Result.
        public IRestResult get(string serverUrl, string path, object data = null, bool addCredentials = true)
        {
            // A null argument becomes an empty anonymous object, so it goes through call(), not
            // the dictionary path.
            if (data == null)
            {
                data = new { };
            }

            if (data is Dictionary<string, object>)
            {
                // Dictionaries go to the private overload, where the interceptor adds its entries
                // to the caller's own dictionary.
                return get(serverUrl, path, (Dictionary<string, object>)data, addCredentials);
            }
            else
            {
                return call(HttpMethod.Get, serverUrl, path, data, addCredentials);
            }
        }

        ///
        /// Executes an "asynchronous" http PUT request.
        /// 
        /// The server URL.
        /// The route where the request should be redirected to.
        /// Data which gets redirected (in the request body).
        /// Whether to add client credentials.
        /// Rest Result.
        public IRestResult put(string serverUrl, string path, object data = null, bool addCredentials = true)
        {
            if (data == null)
            {
                data = new { };
            }

            if (data is Dictionary<string, object>)
            {
                if (data == null)
                    data = new Dictionary<string, object>();
                // The dictionary path uses bodyRequest and credentials end up in the JSON body.
                // Other objects go through call() and performPost.
                return bodyRequest("PUT", serverUrl, path, (Dictionary<string, object>)data, addCredentials);
            }
            else
            {
                return call(HttpMethod.Put, serverUrl, path, data, addCredentials);
            }
        }

        ///
        /// Executes an "asynchronous" http POST request.
        /// 
        /// The server URL.
        /// The route where the request should be redirected to.
        /// Data which gets redirected (in the request body).
        /// Whether to add client credentials.
        /// Rest Result.
        public IRestResult post(string serverUrl, string path, object data = null, bool addCredentials = true)
        {
            if (data == null)
            {
                data = new { };
            }

            if (data is Dictionary<string, object>)
            {
                if (data == null)
                    data = new Dictionary<string, object>();
                return bodyRequest("POST", serverUrl, path, (Dictionary<string, object>)data, addCredentials);
            }
            else
            {
                return call(HttpMethod.Post, serverUrl, path, data, addCredentials);
            }
        }

        ///
        /// Executes a http request synchronously.
        /// 
        /// The method (e.g. GET, PUT, ...) to use.
        /// The server URL.
        /// The route where the request should be redirected to.
        /// Data which gets redirected 
        ///     (GET = in request query, PUT/POST = in request body).
        /// Whether to add client credentials.
        /// Rest Result.
        public IRestResult call(HttpMethod method, string serverUrl, string path, object data, bool addCredentials = true)
        {
            IRestResult result;
            object credentialsData;

            if (addCredentials)
            {
                try
                {
                    // May contact the auth server. Any exception yields 403 and nothing is sent.
                    credentialsData = CredentialInterceptor.getCredentials();
                }
                catch (Exception ex)
                {
                    log.Error("request credential error", ex);
                    return new RestResult(HttpStatusCode.Forbidden);
                }
            }
            else
            {
                credentialsData = new { };
            }

            StringBuilder url = new StringBuilder();
            url.Append(NetworkTools.combineUrl(serverUrl, path));

            // Methods other than GET, POST and PUT are answered locally with 405. No request is
            // made.
            switch (method.Method.ToUpper())
            {
                case "GET":
                    // For GET, data and credentials both become query parameters.
                    url.Append(NetworkTools.dynamicToQuery(data, credentialsData));
                    result = performGet(url.ToString());
                    break;

                case "POST":
                case "PUT":
                    // data and credentialsData arrive as a params array and are merged in that
                    // order.
                    result = performPost(method, url.ToString(), data, credentialsData);
                    break;

                default:
                    result = new RestResult(HttpStatusCode.MethodNotAllowed);
                    break;
            }

            return result;
        }

        private IRestResult performPost(HttpMethod method, string url, params dynamic[] data)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Proxy = NetworkTools.SelectedProxy;
            req.ContentType = "application/json";
            req.Accept = "application/json";
            req.Method = method.Method;
            req.UserAgent =
                "Mozilla/5.0 (Linux; U; Android 2.2; en-us; Nexus One Build/FRF91) AppleWebKit/533.1 (KHTML, like Gecko) Version/4.0 Mobile Safari/533.1";
            req.Timeout = DEFAULT_TIMEOUT;

            // add data to request body
            JObject merged = new JObject();
            // Each element must serialize to a JSON object. Otherwise FromObject throws outside
            // the try below. Later elements overwrite same-named scalar properties, so credentials
            // win over data, and arrays are unioned.
            foreach (dynamic d in data)
            {
                JObject part = JObject.FromObject(d);
                merged.Merge(part, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Union
                });
            }

            try
            {
                // GetRequestStream opens the connection, so a connect failure surfaces here as a
                // WebException and becomes 500. Other exception types propagate.
                using (var sw = new StreamWriter(req.GetRequestStream()))
                {
                    sw.Write(merged.ToString(Formatting.None));
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (WebException ex)
            {
                log.ErrorFormat("request stream WebException: {0} {1}", ex.Status, ex.Message);
                return new RestResult(HttpStatusCode.InternalServerError);
            }

            // send request and return result
            return executeRequest(req);
        }

        private void addCredentialHeaders(HttpWebRequest req)
        {
            // Only interceptors that also implement IRequestHeaderProvider contribute headers.
            IRequestHeaderProvider provider = CredentialInterceptor as IRequestHeaderProvider;
            if (provider == null)
                return;

            try
            {
                IDictionary<string, string> headers = provider.getHeaders();
                if (headers == null)
                    return;

                foreach (KeyValuePair<string, string> header in headers)
                    req.Headers[header.Key] = header.Value;
            }
            catch (Exception ex)
            {
                // Header failures never stop the request.
                log.Warn("could not add credential headers, sending request without them", ex);
            }
        }

        private IRestResult performGet(string fullUrl)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(fullUrl);

            req.Proxy = NetworkTools.SelectedProxy; //assignment of WebProy settings into the field in the HttpWebRequest class
            req.ContentType = "application/json";
            req.Accept = "application/json";
            req.Method = "GET";
            req.UserAgent =
                "Mozilla/5.0 (Linux; U; Android 2.2; en-us; Nexus One Build/FRF91) AppleWebKit/533.1 (KHTML, like Gecko) Version/4.0 Mobile Safari/533.1"; 
            req.Timeout = DEFAULT_TIMEOUT;

            return executeRequest(req);
        }

        public IRestResult executeRequest(HttpWebRequest req)
        {
            // Runs on every request path just before the response is requested.
            addCredentialHeaders(req);

            // set request id
            long eventId = requestCounter++;

            string serverUrl;
            try
            {
                // Only scheme, host and port are logged, so query strings that may carry a token
                // stay out of the log.
                serverUrl = req.RequestUri.GetLeftPart(UriPartial.Authority);
            }
            catch (Exception)
            {
                serverUrl = "Uri parse error for logging";
            }

            // log request url
            log.InfoFormat("{0} request: {1} {2}", eventId, req.Method, serverUrl);

            // log, write response to a json object and return as RestResult
            HttpWebResponse rsp = null; RestResult result = null; bool exception = false;

            try
            {
                try
                {
                    rsp = (HttpWebResponse)req.GetResponse(); //perform actual request
                }
                catch (WebException ex)
                {
                    // log exceptions, return an 500 (internal server error) object to the client
                    log.ErrorFormat("{0} WebException: {1} {2}", eventId, ex.Status, ex.Message);
                    // ProtocolError means the server answered with an error status. That response
                    // is read below and its body is kept. Timeouts, DNS errors and similar become
                    // 500.
                    if (ex.Status == WebExceptionStatus.ProtocolError) //error in http protocol, so its a 404 or 500er error, log it and go on
                    {
                        rsp = (HttpWebResponse)ex.Response;
                        exception = true;
                    }
                    else
                    {
                        result = new RestResult(HttpStatusCode.InternalServerError);

                        return result;
                    }
                }
                catch (ThreadAbortException ex)
                {
                    // ThreadAbortException is raised again when this catch block ends, so the
                    // caller may never see this result.
                    log.Error(eventId + ": the requesting thread has been canceled", ex);
                    result = new RestResult(HttpStatusCode.InternalServerError);

                    return result;
                }
                catch (Exception ex)
                {
                    log.Error(eventId + ": can not perform web request", ex);
                    // Any other failure before a response exists becomes 503.
                    result = new RestResult(HttpStatusCode.ServiceUnavailable);

                    return result;
                }

                log.InfoFormat("{0} status: {1}", eventId, rsp.StatusCode);

                // Bodies are kept for 200 and for error responses. Other success codes, such as
                // 201 or 204, are returned without a body. Error bodies are logged in full at
                // debug level, 200 bodies only by length.
                if (rsp.StatusCode == HttpStatusCode.OK || exception)
                {
                    using (var sr = new StreamReader(rsp.GetResponseStream()))
                    {
                        var body = sr.ReadToEnd();
                        if (exception)
                        {
                            log.DebugFormat("{0} body: {1}", eventId, body);
                        }
                        else
                        {
                            log.DebugFormat("{0} body length: {1}", eventId, body.Length);
                        }
                        result = new RestResult(body, rsp.StatusCode);
                    }

                    return result;
                }
                else
                {
                    // responses other than 200 OK are returned without body
                    //Server kann uns auch Exceptions zum Teil übel verstecken
                    result = new RestResult(rsp.StatusCode);
                    // Only this branch closes the response directly. Above, disposing the reader
                    // closes the stream.
                    rsp.Close();
                    return result;
                }
            }
            finally
            {
                // log result data
                if (result != null)
                {
                    // A status-only result has body "{}" and logs 2 characters. An empty response
                    // body logs 0.
                    log.DebugFormat("Reponse: {0} ({1} characters)", result.HttpStatus, result.Body?.Length ?? 0);
                }
            }
        }

        #region Private methods

        /// <summary>
        /// Credentials go into the data dictionary and travel in the JSON body. Unlike performGet
        /// and performPost, no UserAgent is set.
        /// </summary>
        private IRestResult bodyRequest(string method, string serverUrl, string url, Dictionary<string, object> data, bool addCredentials = true)
        {
            if (data == null)
            {
                data = new Dictionary<string, object>();
            }

            if (addCredentials)
            {
                try
                {
                    CredentialInterceptor.addCredentials(data);
                }
                catch (Exception ex)
                {
                    log.Error("request credential error", ex);
                    return new RestResult(HttpStatusCode.Forbidden);
                }
            }
            // prepare request
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(NetworkTools.combineUrl(serverUrl, url));

            request.Proxy = NetworkTools.SelectedProxy;
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.Method = method;
            request.Timeout = DEFAULT_TIMEOUT;

            // add data to request body
            try
            {
                using (var sw = new StreamWriter(request.GetRequestStream()))
                {
                    string json = JsonTools.dictionaryToJson(data).ToString();
                    log.DebugFormat("request body length: {0}", json.Length);
                    sw.Write(json);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (WebException ex)
            {
                log.ErrorFormat("request stream WebException: {0} {1}", ex.Status, ex.Message);
                return new RestResult(HttpStatusCode.InternalServerError);
            }

            // send request and return result
            return executeRequest(request);
        }

        #endregion

        /// <summary>
        /// Has no data but still adds credentials.
        /// </summary>
        public IRestResult get(string serverUrl, string url)
        {
            return get(serverUrl, url, new Dictionary<string, object>());
        }

        /// <summary>
        /// Credentials are added to the dictionary and then sent as query parameters. An empty
        /// dictionary appends nothing.
        /// </summary>
        private IRestResult get(string serverUrl, string url, Dictionary<string, object> data, bool addCredentials = true)
        {
            if (data == null)
            {
                data = new Dictionary<string, object>();
            }

            if (addCredentials)
            {
                try
                {
                    CredentialInterceptor.addCredentials(data);
                }
                catch (Exception ex)
                {
                    log.Error("request credential error", ex);
                    return new RestResult(HttpStatusCode.Forbidden);
                }
            }
            // add data to get request
            string fullUrl = NetworkTools.combineUrl(serverUrl, url);

            // add credentials
            if (data.Count > 0)
            {
                fullUrl += NetworkTools.dictionaryToQuery(data);
            }

            // perform request
            return performGet(fullUrl);
        }
    }
}
