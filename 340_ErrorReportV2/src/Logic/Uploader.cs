/*
 * Sends one file as multipart form data to a share service and turns the HTML reply into a
 * download link. upload reads the file, posts it synchronously and passes the reply body to
 * ParseHtml. ParseHtml pulls a hash from the result block and builds the link from the same base
 * address, or throws when no hash is found.
 */
using HtmlAgilityPack;
using log4net;
using RestSharp;
using System;
using System.IO;
using System.Reflection;

namespace ErrorReportV2.Logic
{
    internal class Uploader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The same address is used for the request and as the prefix of the returned link.
        /// </summary>
        private Uri baseURl = new Uri("https://share.vendor.example");

        public Uploader() { }

        public string upload(string file)
        {
            log.InfoFormat("Uploading {0}", file);
            string strResponse = string.Empty;

            RestClient client = new RestClient();
            client.UserAgent = "Mozilla /5.0 (Windows NT 6.3; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/58.0.3029.110 Safari/537.36";
            client.BaseUrl = baseURl;

            RestRequest request = new RestRequest("upload", Method.POST);
            request.RequestFormat = DataFormat.Json;

            request.AddHeader("Accept", "application/json");
            request.AlwaysMultipartFormData = true;

            FileInfo fileInfo = new FileInfo(file);
            // The whole file is held in memory before sending.
            byte[] bytes = File.ReadAllBytes(fileInfo.FullName);
            request.AddFile("dz-payload", bytes, fileInfo.Name, null);

            try
            {
                // If this throws, the error is only logged and strResponse stays empty, so
                // ParseHtml then throws for the missing result.
                strResponse = client.Execute(request).Content; //Execut sync
            }
            catch (Exception e)
            {
                log.Error(e);
            }

            return ParseHtml(strResponse);
        }

        private string ParseHtml(string htmlContent)
        {
            HtmlDocument doc = new HtmlDocument();
            string hash = string.Empty;
            doc.LoadHtml(htmlContent);

            if (doc.DocumentNode != null)
            {
                HtmlNode resultNode = doc.DocumentNode.SelectSingleNode("//div[@class='dz-preview-result']");
                // An empty or error response has no result, so the upload counts as failed.
                if (resultNode == null) { throw new Exception("Upload response holds no result"); }
                HtmlNodeCollection spanNodes = resultNode.ChildNodes;

                // Only direct children of the result block are checked; if several success spans
                // exist, the last one's text wins.
                foreach (HtmlNode node in spanNodes)
                {
                    if (node.Name == "span" && node.HasClass("text-success"))
                    {
                        hash = node.InnerText;
                    }
                }
            }

            // Without the success span the share holds no file, so the upload counts as failed.
            if (string.IsNullOrEmpty(hash)) { throw new Exception("Upload response holds no file hash"); }
            // A Uri with no path prints with a trailing slash, so hash abc123 yields the base
            // address followed by download/abc123.
            return string.Format("{0}download/{1}", baseURl, hash);
        }
    }
}
