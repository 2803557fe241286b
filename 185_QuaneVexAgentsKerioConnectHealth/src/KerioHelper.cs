/*
 * Static helpers for talking to the mail server's admin JSON-RPC 2.0 endpoint over HTTPS. They
 * build request bodies and POST requests, extract error text from responses and average the tail
 * of a performance series. buildBaseObj and createBasicWebRequest both take the session token:
 * when it is present, it goes into the body and into an X-Token header. The caller supplies the
 * CookieContainer, so session cookies carry across requests.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace QuaneVex.Agents.KerioConnectHealthAgent
{
    class KerioHelper
    {
        /// <summary>
        /// The id is always "1". The token member is left out when the token is null or empty, as
        /// for a call made before login.
        /// </summary>
        public static JObject buildBaseObj(string method, string token)
        {
            JObject json = new JObject();
            json["jsonrpc"] = "2.0";
            json["id"] = "1";
            json["method"] = method;
            if(!string.IsNullOrEmpty(token))
            {
                json["token"] = token;
            }
            return json;
        }

        public static JObject getApplicationObj()
        {
            JObject json = new JObject();
            json["name"] = "Kerio Health Sensor";
            json["vendor"] = "QuaneVex";
            json["version"] = "2.0";
            return json;
        }

        public static HttpWebRequest createBasicWebRequest(string baseurl, int port, string token, CookieContainer cookie)
        {
            // The host and port are concatenated into the URL unescaped; the path is the fixed
            // admin JSON-RPC endpoint.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create("https://" + baseurl + ":" + port + "/admin/api/jsonrpc/");

            httpWebRequest.ContentType = "application/json-rpc";
            httpWebRequest.Headers.Add("Accept-Language", "de-DE,de");
            httpWebRequest.Method = "POST";
            httpWebRequest.Accept = "application/json-rpc";
            httpWebRequest.CookieContainer = cookie;
            // With KeepAlive off, each request closes its connection.
            httpWebRequest.KeepAlive = false;
            httpWebRequest.UserAgent = "Serve-Eye Kerio Check";
            if (!string.IsNullOrEmpty(token))
            {
                httpWebRequest.Headers.Add("X-Token", token);
            }
            return (httpWebRequest);
        }
        
        /// <summary>
        /// The end argument is sent as limit, a row count. For example, buildQuery("name", 0, 50)
        /// gives {start:0, limit:50, orderby:[{columnName:"name", direction:"ASC"}]}.
        /// </summary>
        public static JObject buildQuery(string columnName, int start, int end){
            JObject reqParams = new JObject();
            reqParams.Add("start", start);
            reqParams.Add("limit", end);
            JArray orderby = new JArray();
            JObject sort= new JObject();
            sort.Add("columnName", columnName);
            sort.Add("direction", "ASC");
            orderby.Add(sort);
            reqParams.Add("orderby", orderby);
            return reqParams;
        }

        /// <summary>
        /// Returns "code: message" from the response's error member. It returns an empty string
        /// when there is no error member, the text does not parse, or code or message is missing.
        /// </summary>
        public static string getError(string response)
        {
            string error = string.Empty;
            try
            {
                JObject j = (JObject)JObject.Parse(response)["error"];
                if (j != null)
                {
                    error = ((JValue)j["code"]).Value.ToString() + ": " + ((JValue)j["message"]).Value.ToString();
                }
            }
            catch (Exception)
            {
                return error;
            }
            return error;
        }

        /// <summary>
        /// Averages the last count values and rounds to one decimal. For [10,20,30,40] with count
        /// 2, position is 2, so 30+40 gives 35.0. A count at or above the length averages
        /// everything. An empty array, or a count of 0, sums nothing and returns NaN.
        /// </summary>
        public static double getAveragePerfFromPerfValues(JArray values, int count)
        {
            double avg = 0;
            int position = values.Count() - count;
            if (position <= 0)
            {
                position = 0;
            }

            int i = 0;
            var avgCounter = 0;
            foreach (JToken t in values)
            {
                JValue jv = (JValue)t;
                if (i >= position)
                {
                    avg += Double.Parse(jv.Value.ToString());
                    avgCounter++;
                }
                i++;
            }

            return Math.Round(avg / avgCounter, 1);
        }
    }
}
