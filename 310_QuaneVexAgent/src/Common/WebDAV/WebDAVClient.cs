using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace QuaneVex.Agent.Common.WebDAV
{
    /// <summary>
    /// WebDAV client of the agents (443 WebDavSyncAgent). List() sends a PROPFIND (Depth 1) for
    /// Server + BasePath and reports the entries' paths through ListComplete, on a thread-pool
    /// thread, with the HTTP status code (0 when no answer came).
    /// </summary>
    public class WebDAVClient
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(WebDAVClient));
        private const string PROPFIND_BODY = "<?xml version=\"1.0\" encoding=\"utf-8\"?><propfind xmlns=\"DAV:\"><prop><resourcetype/></prop></propfind>";

        public string Server { get; set; }
        public string BasePath { get; set; } = "/";
        public string User { get; set; }
        public string Pass { get; set; }

        public event ListCompleteDel ListComplete;

        public void List()
        {
            string basePath = (BasePath ?? string.Empty).Trim('/');
            Uri folder = new Uri(Server.TrimEnd('/') + "/" + (basePath.Length > 0 ? basePath + "/" : string.Empty));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(folder);
            request.Method = "PROPFIND";
            request.Headers.Add("Depth", "1");
            request.ContentType = "text/xml; charset=utf-8";
            if (!string.IsNullOrEmpty(User))
            {
                request.Credentials = new NetworkCredential(User, Pass);
                request.PreAuthenticate = true;
            }
            byte[] body = Encoding.UTF8.GetBytes(PROPFIND_BODY);
            request.ContentLength = body.Length;
            using (Stream s = request.GetRequestStream())
            {
                s.Write(body, 0, body.Length);
            }
            request.BeginGetResponse(ar => onListResponse(request, folder, ar), null);
        }

        private void onListResponse(HttpWebRequest request, Uri folder, IAsyncResult ar)
        {
            List<string> files = new List<string>();
            int statusCode = 0;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(ar))
                {
                    statusCode = (int)response.StatusCode;
                    XmlDocument doc = new XmlDocument { XmlResolver = null };
                    doc.Load(response.GetResponseStream());
                    foreach (XmlNode href in doc.GetElementsByTagName("href", "DAV:"))
                    {
                        string path = Uri.UnescapeDataString(new Uri(folder, href.InnerText.Trim()).AbsolutePath);
                        if (path.TrimEnd('/') != Uri.UnescapeDataString(folder.AbsolutePath).TrimEnd('/'))
                            files.Add(path);
                    }
                }
            }
            catch (WebException e)
            {
                log4.Debug("WebDAV list " + folder, e);
                if (e.Response is HttpWebResponse r)
                    statusCode = (int)r.StatusCode;
            }
            catch (Exception e)
            {
                log4.Debug("WebDAV list " + folder, e);
            }
            ListComplete?.Invoke(files, statusCode);
        }
    }
}
