/*
 * Static helpers shared by the data calls. They build JSON-RPC 2.0 request envelopes, create the
 * HTTPS POST request to the server's admin JSON-RPC endpoint, and turn responses into error text
 * or numbers. Every envelope uses the fixed id "1". The token is attached both in the body and in
 * an X-Token header whenever it is non-empty.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;

namespace QuaneVex.Agents.KerioConnectMessageAgent
{
    internal class KerioHelper
    {
        public static JObject buildBaseObj(string method, string token)
        {
            JObject jResult = new JObject();
            jResult["jsonrpc"] = "2.0";
            jResult["id"] = "1";
            jResult["method"] = method;

            // Leaving the token out while it is empty keeps pre-login requests free of a blank
            // "token" field.
            if (!string.IsNullOrEmpty(token))
                jResult["token"] = token;

            return jResult;
        }

        public static JObject getApplicationObj()
        {
            JObject jApp = new JObject();
            jApp["name"] = "Kerio Health Sensor";
            jApp["vendor"] = "QuaneVex";
            jApp["version"] = "2.0";
            return jApp;
        }

        public static HttpWebRequest createBasicWebRequest(string baseurl, int port, string token, CookieContainer cookie)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://" + baseurl + ":" + port + "/admin/api/jsonrpc/");
            httpWebRequest.ContentType = "application/json-rpc";
            httpWebRequest.Headers.Add("Accept-Language", "de-DE,de");
            httpWebRequest.Method = "POST";
            httpWebRequest.Accept = "application/json-rpc";
            // Sharing one container across calls is what carries session cookies from login to
            // later requests.
            httpWebRequest.CookieContainer = cookie;
            // KeepAlive is off, so each call opens and closes its own connection.
            httpWebRequest.KeepAlive = false;
            httpWebRequest.UserAgent = "Serve-Eye Kerio Check";

            if (!string.IsNullOrEmpty(token)) httpWebRequest.Headers.Add("X-Token", token);

            return httpWebRequest;
        }

        /// <summary>
        /// The third argument becomes "limit", not an end index. (folderName, 0, 50) asks for up to
        /// 50 rows from 0, sorted ascending.
        /// </summary>
        public static JObject buildQuery(string columnName, int start, int end)
        {
            JObject jQuery = new JObject();
            jQuery.Add("start", start);
            jQuery.Add("limit", end);
            JArray jOrder = new JArray();
            JObject jItem = new JObject();
            jItem.Add("columnName", columnName);
            jItem.Add("direction", "ASC");
            jOrder.Add(jItem);
            jQuery.Add("orderby", jOrder);
            return jQuery;
        }

        /// <summary>
        /// Returns "code: message" from the response's error object. It returns an empty string
        /// when there is no error object or when parsing fails, because the exception is swallowed.
        /// </summary>
        public static string getError(string response)
        {
            string err = string.Empty;

            try
            {
                JObject jError = (JObject)JObject.Parse(response)["error"];

                if (jError != null) err = ((JValue)jError["code"]).Value.ToString() + ": " + ((JValue)jError["message"]).Value.ToString();

            }
            catch (Exception) { }

            return err;
        }

        /// <summary>
        /// Averages the last count values and rounds to one decimal. For [1,2,3,4] with count 2,
        /// the start index is 2, the sum is 7 and the result is 3.5. A count of at least the length
        /// averages everything, and an empty array divides 0 by 0, giving NaN.
        /// </summary>
        public static double getAveragePerfFromPerfValues(JArray values, int count)
        {
            double ret = 0;
            int i = values.Count - count;
            if (i <= 0) i = 0;
            int n = 0;
            int div = 0;
            foreach (var item in values)
            {
                JValue jValue = (JValue)item;

                if (n >= i)
                {
                    ret += double.Parse(jValue.Value.ToString());
                    div++;
                }
                n++;
            }
            return Math.Round(ret / div, 1);
        }

        /// <summary>
        /// Adds every element as a double. An empty array gives 0, and a value that isn't numeric
        /// throws FormatException.
        /// </summary>
        public static double getSumFromChartValues(JArray values)
        {
            double ret = 0;
            foreach (var item in values)
            {
                JValue jValue = (JValue)item;
                double newValue = double.Parse(jValue.Value.ToString());
                ret = ret + newValue;
            }

            return ret;
        }
    }
}
