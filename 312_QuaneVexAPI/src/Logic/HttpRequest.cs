/*
 * Sends HTTP requests directly on HttpWebRequest, independent of the RestSharp path in Connect. A
 * caller sets a URL, optionally prefixes it with prependUrl, and adds either form fields or one
 * JSON object, never both. send then issues POST when a body exists and GET otherwise, and returns
 * the reply body as text. Optional network credentials, a per-instance timeout and a proxy shared
 * by all instances apply to each send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using QuaneVex.Vendor;

namespace QuaneVex.API.Logic
{
    public class HttpRequest
    {
        private string url;
        private Dictionary<string, object> content;
        private JObject json;
        private string reqUser;
        private string reqPassword;

        public int Timeout {
            get { return timeout; }
            set { this.timeout = value; }
        }

        /// <summary>
        /// Static, so setting Proxy affects every HttpRequest in the process, including instances
        /// already constructed. The value, null included, is assigned to each request's Proxy.
        /// </summary>
        private static IWebProxy proxy;

        public static IWebProxy Proxy
        {
            get { return proxy; }
            set { proxy = value; }
        }

        /// <summary>
        /// Empty user and password mean send attaches no credentials.
        /// </summary>
        public HttpRequest(string url) : this(url, string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// In milliseconds, and assigned to HttpWebRequest.Timeout in send.
        /// </summary>
        private int timeout = 60 * 1000; // 60 sec

        public HttpRequest(string url, string user, string password)
        {
            this.url = url;
            this.reqUser = user;
            this.reqPassword = password;
            this.content = new Dictionary<string, object>();
        }

        public void prependUrl(string prepend)
        {
            if (!url.StartsWith("/") && !prepend.EndsWith("/"))
            {
                prepend += "/";
            }

            url = prepend + url;
        }

        public void addContent(string key, object value)
        {
            addContent(key, value, true);
        }

        /// <summary>
        /// A JSON object replaces any earlier one but cannot follow form fields. Together with the
        /// matching check in the string overload, this keeps the two kinds of body exclusive.
        /// </summary>
        public void addContent(JObject value)
        {
            if (this.content.Count > 0)
            {
                throw new ArgumentException("Adding json after strings is not possible.");
            }
            this.json = value;
        }

        public void addContent(string key, object value, bool urlencode)
        {
            if (this.json != null)
            {
                throw new ArgumentException("Adding strings after json is not possible.");
            }

            // Only the value is escaped, e.g. "a b&c" becomes "a%20b%26c". Keys go in as given,
            // and a duplicate key throws from Dictionary.Add.
            if (urlencode) value = Uri.EscapeDataString(value.ToString());

            content.Add(key, value);
        }

        private byte[] toByteArr(string s)
        {
            return new UTF8Encoding().GetBytes(s);
        }

        /// <summary>
        /// Joins the pairs as key=value&amp; and then drops the trailing &amp;, so {a:1, b:2} gives
        /// "a=1&amp;b=2". send calls this only when at least one field exists, because Remove on an
        /// empty builder would throw.
        /// </summary>
        private string contentToString()
        {
            StringBuilder s = new StringBuilder();
            foreach (string key in content.Keys)
            {
                s.AppendFormat("{0}={1}&", key, content[key]);
            }
            s.Remove(s.Length - 1, 1);
            return s.ToString();
        }

        public JObject getResponseAsJson()
        {
            return JObject.Parse(this.send());
        }

        public string send()
        {
            HttpWebRequest req = null;
            Stream rstream = null;
            string result = string.Empty;
            StreamReader srdr = null;
            string content_type = "text/plain";

            byte[] request_data = null;
            // JSON takes precedence and keeps the text/plain content type. Form fields switch the
            // type to application/x-www-form-urlencoded.
            if (json != null)
            {
                request_data = toByteArr(json.ToString());
            }
            else if (content.Count > 0)
            {
                request_data = toByteArr(this.contentToString());
                content_type = "application/x-www-form-urlencoded";
            }

            try
            {
                req = (HttpWebRequest)HttpWebRequest.Create(this.url);                
                req.KeepAlive = false;
                req.Proxy = proxy;
                req.Timeout = this.Timeout;

                // Credentials are attached only when a user name was given.
                if (reqUser != string.Empty)
                {
                    req.Credentials = new NetworkCredential(reqUser, reqPassword);
                }
                if (request_data != null)
                {
                    req.Method = "POST";
                    req.ContentType = content_type;
                    req.ContentLength = request_data.Length == 0 ? 0 : request_data.Length;
                    Stream wstrm = req.GetRequestStream();
                    wstrm.Write(request_data, 0, request_data.Length);
                    wstrm.Flush();
                    wstrm.Close();
                }
                else
                {
                    req.Method = "GET";
                    req.ContentType = "text/plain";
                }
                // HttpWebRequest throws WebException on error statuses, so a result is returned
                // only for successful replies. Any exception propagates to the caller.
                WebResponse resp = req.GetResponse();

                rstream = resp.GetResponseStream();

                srdr = new StreamReader(rstream);

                result = srdr.ReadToEnd();

                srdr.Close();
                resp.Close();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Closing the reader also closes the stream beneath it, so the stream is closed
                // directly only when no reader was created.
                if (srdr != null)
                {
                    srdr.Close();
                }
                else if (rstream != null)
                {
                    rstream.Close();
                }
            }
            return result;
        }
    }
}
