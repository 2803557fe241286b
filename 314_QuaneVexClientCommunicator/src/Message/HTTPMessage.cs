/*
 * Sends one HTTP request and returns the response body as UTF-8 text. With content it POSTs the
 * bytes as text/plain, and without it it issues a GET. Either way it uses the selected proxy, a 10
 * second timeout and no keep-alive. The whole response is buffered before decoding. The finally
 * block closes every stream and aborts the request whatever happened, so each send opens a fresh
 * connection.
 */
using log4net;
using QuaneVex.Utilities;
using System;
using System.IO;
using System.Net;

namespace QuaneVex.Client.Communicator.Message
{
    class HTTPMessage : GuiMessage
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HTTPMessage));
        private byte[] content;

        public HTTPMessage(string url) : base(url)
        {

        }

        public HTTPMessage(string url, byte[] content) : base(url)
        {
            this.content = content;
        }

        public override string send()
        {
            HttpWebRequest req = null;
            Stream dataStream = null;
            WebResponse resp = null;
            Stream stream = null;
            byte[] buf = null;
            string serverResult = "";
            try
            {
                /* conn*/
                req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.KeepAlive = false;
                req.Proxy = NetworkTools.SelectedProxy;
                req.Timeout = 10000;
                req.ContentType = "text/plain";

                if (content != null)
                {
                    req.Method = "POST";
                    // ContentLength has to be set before GetRequestStream is called, and the whole
                    // array is written after it; an empty array posts a zero-length body.
                    req.ContentLength = content.Length != 0 ? content.Length : 0;
                    dataStream = req.GetRequestStream();
                    dataStream.Write(content, 0, content.Length);
                    dataStream.Flush();
                    dataStream.Close();
                }
                else
                {
                    req.Method = "GET";
                }

                resp = req.GetResponse();
                stream = resp.GetResponseStream();
                // The body is read in 1 KB chunks and decoded as UTF-8 once fully read.
                buf = new byte[1024];
                MemoryStream body = new MemoryStream();
                int size = 0;
                do
                {
                    // Read returns 0 only at end of stream; a short read of, say, 300 bytes writes
                    // just those 300 bytes.
                    size = stream.Read(buf, 0, buf.Length);
                    if (size != 0)
                    {
                        body.Write(buf, 0, size);
                    }
                } while (size > 0);
                // Decoding only after the loop keeps multi-byte characters intact when they are
                // split across two 1 KB chunks.
                serverResult = System.Text.Encoding.UTF8.GetString(body.ToArray());

                try
                {
                    stream.Close();
                    resp.Close();
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Each close sits in its own empty catch, so a stream that was never opened (still
                // null) or was already closed doesn't stop the remaining cleanup.
                try
                {
                    stream.Close();
                    stream = null;
                }
                catch { }
                try
                {
                    resp.Close();
                    resp = null;
                }
                catch { }
                try
                {
                    dataStream.Close();
                    dataStream = null;
                }
                catch { }
                try
                {
                    log4.Info("Abort req from HTTPMessage");
                    req.Abort();
                    req = null;
                }
                catch { }
            }
            return serverResult;
        }
    }
}
