/*
 * Uploads one local file to a share server in two HTTP steps and returns a download link, or an
 * empty string when anything fails. upload first replaces the shared static HttpClient. Then
 * createUpload posts to the upload endpoint to get an UploadRequest carrying an id and a token,
 * and uploadToShareServer posts the file as multipart form data under that id. Both helpers log
 * and return null on failure; upload turns that null into an exception, which it logs itself. The
 * JSON bodies map onto the lower-case property names of UploadRequest and UploadResponse.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using System.IO;

namespace ErrorReportV2.Logic.FileUpload
{
    public class FileForUpload
    {
        public String id { get; set; } = "";
        public String fileName { get; set; } = "";
        public String status { get; set; } = "";
        public String fileMd5 { get; set; } = "";
        public String fileType { get; set; } = "";
        public int fileSize { get; set; } 
        public String reference { get; set; } = "";
        public String createdAt { get; set; } = "";
        /// <summary>
        /// Builds a server-relative path. For example, uploadId u1, id f2 and fileName a.txt give
        /// /file/u1/f2/a.txt.
        /// </summary>
        public String downloadUrl(string uploadId)
        {
            return "/file/" + uploadId + "/" + id + "/" + fileName;
        }

    }

    public static class Uploader
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly string baseURL = "https://share.vendor.example";
        private static HttpClient client = new HttpClient();
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(60);

        public static string upload(string file)
        {
            try
            {
                log.Info("Uploading " + file);

                // A new client is made on each call because HttpClient rejects changes to
                // BaseAddress and Timeout once it has sent a request. Both helpers read this
                // static field, so they must run after this assignment.
                client = new HttpClient();
                client.BaseAddress = new Uri(baseURL);
                client.Timeout = timeout;

                // .Result blocks the calling thread until the request finishes. The helpers report
                // failure as null rather than by throwing.
                UploadRequest upload = createUpload().Result;
                if (upload != null)
                {
                    UploadResponse response = uploadToShareServer(file, upload).Result;
                    if (response != null)
                    {
                        // The link joins the upload id from the first step with the file id and
                        // name from the second step.
                        return baseURL + "/file/" + upload.id + "/" + response.id + "/" + response.fileName;
                    }
                }
                throw new Exception("Couldn't upload the file");
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            return string.Empty;
        }

        private static async Task<UploadRequest> createUpload()
        {
            try
            {
                // The string form of BaseAddress ends in a slash, so the format yields the base
                // address followed by upload.
                var request = new HttpRequestMessage(HttpMethod.Post, string.Format("{0}upload", client.BaseAddress));

                var result = await client.SendAsync(request);

                result.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<UploadRequest>(await result.Content.ReadAsStringAsync());

            }
            catch (Exception e)
            {
                log.Error("Cant create upload, " + e.Message);
                return null;
            }
        }

        private static async Task<UploadResponse> uploadToShareServer(string path, UploadRequest upload)
        {
            try
            {
                FileInfo file = new FileInfo(path);

                var request = new HttpRequestMessage(HttpMethod.Post, string.Format("{0}file/{1}", client.BaseAddress, upload.id));

                // The token returned by createUpload authorizes adding this file to that upload.
                request.Headers.Add("X-UploadToken", upload.uploadToken);

                var form = new MultipartFormDataContent();
                form.Add(new StreamContent(File.OpenRead(file.FullName)), "file", file.Name);
                request.Content = form;

                // The body is deserialized whatever the status code; its id and fileName become
                // the last two parts of the returned link.
                return JsonConvert.DeserializeObject<UploadResponse>(await (await client.SendAsync(request)).Content.ReadAsStringAsync());
            }
            catch (Exception e)
            {
                log.Error("Cant upload File to new ShareServer, " + e.Message);
                return null;
            }
        }
    }

    public class UploadRequest
    {
        public String id { get; set; } = "";
        /// <summary>
        /// Defaults to 30 days in seconds (30 × 86,400 = 2,592,000) until the JSON response
        /// overwrites it.
        /// </summary>
        public int ttl { get; set; } = (int)TimeSpan.FromDays(30).TotalSeconds;
        public String downloadDomain { get; set; } = "";
        public Boolean extend_ttl { get; set; }
        public String comments { get; set; } = "";
        public int uploadDate { get; set; }
        public String uploadToken { get; set; } = "";
        public Boolean admin { get; set; }
        public Boolean stream { get; set; }
        public Boolean oneShot { get; set; }
        public Boolean removeable { get; set; }
        public Boolean protectedByPassword { get; set; }
        public String createdAt { get; set; } = "";
        public String expireAt { get; set; } = "";
    }

    public class UploadResponse
    {
        public String id { get; set; }
        public String fileName { get; set; }
    }
}
