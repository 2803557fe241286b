/*
 * Builds and sends one HTTP request and returns the response body as a string. Callers add form
 * fields with the addContent overloads, which collect into a dictionary. send joins those fields
 * as key=value pairs with &, posts them as a form body when any exist, and otherwise issues a GET.
 * An optional BeforeSend callback sees each new HttpWebRequest first, and abort() cancels the
 * request most recently created by send. The body is read back in chunks and decoded as UTF-8.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Net;
using System.IO;
using log4net;
using System.Threading;
using System.Web;

namespace QuaneVex.DataTypes
{
    public class HttpRequest
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HttpRequest));

        /// <summary>
        /// Set by send to the request it creates, so abort() can cancel it; it is not cleared after
        /// send finishes.
        /// </summary>
        private HttpWebRequest req;
        public string url;
        public Dictionary<string, object> content;
        public string reqUser;
        public string reqPassword;
        public int timeout;
        private Func<HttpWebRequest, bool> beforeSend = null;
        /// <summary>
        /// An empty user and password mean send adds no credentials, because it sets them only when
        /// reqUser isn't empty.
        /// </summary>
        public HttpRequest(string url) : this(url, string.Empty, string.Empty)
        {
        }

        public HttpRequest(string url, string user, string password)
        {
            this.url = url;
            reqUser = user;
            reqPassword = password;
            content = new Dictionary<string, object>();
            // Milliseconds, copied to HttpWebRequest.Timeout in send.
            timeout = 30000;
        }
        public void prependUrl(String prepend)
        {
            if (!this.url.StartsWith("/") && !prepend.EndsWith("/"))
            {
                prepend += "/";
            }
            this.url = prepend + this.url;


        }

        public void addContent(string key, string value)
        {
            this.addUnsafeContent(key, value, false);
        }

        public void addContent(string key, int value)
        {
            this.addUnsafeContent(key, value, false);
        }
        public void addContent(string key, long value)
        {
            this.addUnsafeContent(key, value, false);
        }

        public void addContent(string key, bool value)
        {
            this.addUnsafeContent(key, value, false);
        }

        public void addUnsafeContent(string key, object value)
        {
            this.addUnsafeContent(key, value, false);
        }

        public void addContent(string key, string value, bool urlencode)
        {
            this.addUnsafeContent(key, value, urlencode);
        }

        public void addContent(string key, int value, bool urlencode)
        {
            this.addUnsafeContent(key, value, urlencode);
        }
        public void addContent(string key, long value, bool urlencode)
        {
            this.addUnsafeContent(key, value, urlencode);
        }

        public void addContent(string key, bool value, bool urlencode)
        {
            this.addUnsafeContent(key, value, urlencode);
        }

        /// <summary>
        /// All addContent overloads lead here. When urlencode is set, the value's ToString is
        /// url-encoded; otherwise the value is stored as given. Dictionary.Add throws on a
        /// duplicate or null key, so each key can be added only once; the failure is logged with
        /// the key and value, then rethrown.
        /// </summary>
        private void addUnsafeContent(string key, object value, bool urlencode)
        {
            if (urlencode && value != null)
            {
                value = HttpUtility.UrlEncode(value.ToString());
            }
            try
            {
                content.Add(key, value);
            }
            catch (Exception e)
            {
                log4.Error("can not add content", e);
                log4.InfoFormat("{0}: {1}", key, value);
                throw e;
            }
        }

        /// <summary>
        /// ASCIIEncoding turns each non-ASCII character into '?', so only plain ASCII or
        /// url-encoded values reach the body unchanged.
        /// </summary>
        private byte[] toByteArr(String s)
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetBytes(s);
        }
        /// <summary>
        /// Joins fields in the dictionary's enumeration order: {a=1, b=x} gives 'a=1&amp;b=x'; no
        /// fields give an empty string, and a null value gives 'a='. Values are inserted as stored,
        /// so any escaping comes only from the urlencode flag.
        /// </summary>
        public string contentAsString()
        {
            List<string> keyValue = new List<string>();
            foreach (string key in this.content.Keys)
            {
                keyValue.Add(String.Format("{0}={1}", key, this.content[key]));
            }
            return String.Join("&", keyValue.ToArray());

        }
        public string send()
        {
            return this.send(null);
        }
        public string send(IWebProxy proxy)
        {
            HttpWebRequest req = null;
            Stream streamRequest = null;
            WebResponse response = null;
            Stream streamResponse = null;
            Byte[] buff = null;

            string resp = string.Empty;

            // Built before the request, so its length can choose between POST and GET.
            byte[] values = toByteArr(this.contentAsString());

            try
            {

                // Create a request using a URL that can receive a post. 
                this.req = req = (HttpWebRequest)WebRequest.Create(url);
                // The callback runs before KeepAlive, Proxy, Timeout and credentials are set
                // below, so those lines override it for those settings; its bool result is
                // ignored.
                if (this.beforeSend != null)
                {
                    this.beforeSend(req);
                }
                req.KeepAlive = false;

                // A null proxy, as send() passes, makes HttpWebRequest connect without a proxy.
                req.Proxy = proxy;
                req.Timeout = timeout;

                if (reqUser != string.Empty)
                {
                    req.Credentials = new NetworkCredential(reqUser, reqPassword);
                }

                if (values.Length != 0)
                {
                    // A non-empty body is posted form-encoded with its exact byte length, and the
                    // request stream is closed before GetResponse is called.
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded";
                    req.ContentLength = (values.Length > 0 ? values.Length : 0);
                    // Get the request stream.
                    streamRequest = req.GetRequestStream();
                    // Write the data to the request stream.
                    streamRequest.Write(values, 0, values.Length);
                    // Close the Stream object.
                    streamRequest.Flush();
                    streamRequest.Close();
                }
                else
                {
                    req.Method = "GET";
                    req.ContentType = "text/plain";
                }


                // Get the response.
                response = req.GetResponse();

                streamResponse = response.GetResponseStream();

                // Reads in 1024-byte chunks and decodes them with one decoder that carries partial
                // characters across chunk boundaries.
                buff = new byte[1024];
                // The char buffer holds the most characters that 1024 UTF-8 bytes can decode to,
                // so GetChars never overflows it.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buff.Length)];

                int bytesRead = 0;

                do
                {
                    bytesRead = streamResponse.Read(buff, 0, buff.Length);

                    if (bytesRead != 0)
                    {
                        int charCount = decoder.GetChars(buff, 0, bytesRead, chars, 0);
                        resp += new string(chars, 0, charCount);
                    }
                } while (bytesRead > 0);

                try
                {
                    streamResponse.Close();
                    response.Close();
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            catch (ThreadAbortException tae) // this occur if the services stopping, its save to catch it
            {
                log4.Warn("this is usually caused by stopping quanevex services and most of the time not an error", tae);
                throw tae;
            }
            catch (Exception e)
            {

                throw e;

            }
            finally
            {
                // Each close runs in its own swallowed try, so an object that is still null or
                // already closed does not skip the others; the request is aborted after every
                // call, even a successful one.
                try
                {
                    streamResponse.Close();
                    streamResponse = null;
                }
                catch { }
                try
                {
                    response.Close();
                    response = null;
                }
                catch { }
                try
                {
                    streamRequest.Close();
                    streamRequest = null;
                }
                catch
                {
                }
                try
                {
                    req.Abort();
                    req = null;
                }
                catch { }
            }
            return resp;
        }

        /// <summary>
        /// Write-only; the callback applies to later send calls.
        /// </summary>
        public Func<HttpWebRequest, bool> BeforeSend
        {
            set
            {
                this.beforeSend = value;
            }
        }

        /// <summary>
        /// Cancels the request last created by send, if any; a failure is only logged at debug
        /// level.
        /// </summary>
        public void abort()
        {
            if (this.req != null)
            {
                try
                {
                    this.req.Abort();
                }
                catch (Exception e)
                {
                    log4.DebugFormat("http request can not be aborted: {0}", e.Message);
                }
            }
        }
    }
}
