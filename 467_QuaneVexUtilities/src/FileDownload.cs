using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace QuaneVex.Utilities {
    /// <summary>
    /// Downloads files into the download folder and keeps them for a while. A file depot, where
    /// given, is a caching proxy on the local network that the download goes through.
    /// </summary>
    public class FileDownload {
        public static readonly FileDownload Instance = new FileDownload();

        private FileDownload() { }

        /// <summary>
        /// Downloads in the background and calls done with the local file, or fail with the error,
        /// and then next in either case; callers wait for those calls.
        /// A file downloaded less than cacheFor ago is handed out again without a download.
        /// The file depot parameter is named filedepotHost, the name 318's ManagedSophos passes it by.
        /// </summary>
        public void download(string url, TimeSpan cacheFor = default(TimeSpan), Action<string> done = null,
            Action<Exception> fail = null, Action next = null, string filedepotHost = null) {
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    string file = Path.Combine(PathTools.getDownloadPath(), MD5Hash.MD5(url) + "_" + Path.GetFileName(new Uri(url).LocalPath));
                    if (!File.Exists(file) || DateTime.UtcNow - File.GetLastWriteTimeUtc(file) >= cacheFor) {
                        Directory.CreateDirectory(PathTools.getDownloadPath());
                        using (WebClient client = createClient(filedepotHost)) {
                            client.DownloadFile(url, file + ".part");
                        }
                        File.Delete(file);
                        File.Move(file + ".part", file);
                    }
                    done?.Invoke(file);
                } catch (Exception e) {
                    fail?.Invoke(e);
                } finally {
                    next?.Invoke();
                }
            });
        }

        public string downloadString(string url, string filedepot, TimeSpan cacheFor) {
            using (WebClient client = createClient(filedepot)) {
                return client.DownloadString(url);
            }
        }

        /// <summary>
        /// The Authorization value welrato (049) sends to the file depot's authDownload route
        /// (--AuthHeader=, unquoted on its command line, so it holds no spaces): Base64 of
        /// "&lt;container guid&gt;:&lt;unix seconds&gt;:&lt;HMAC-SHA256 of the two with the container secret, hex&gt;",
        /// guid and secretKey read from se3_cc.conf. Empty when the configuration has no guid.
        /// </summary>
        public string createAuthHeader() {
            PropertyReader config;
            string guid;
            try {
                config = new PropertyReader("se3_cc.conf");
                guid = config.readProperty("guid");
            } catch (Exception) {
                return string.Empty;
            }
            if (string.IsNullOrEmpty(guid)) {
                return string.Empty;
            }
            string payload = guid + ":" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(config.readProperty("secretKey") ?? string.Empty))) {
                string signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", "").ToLowerInvariant();
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(payload + ":" + signature));
            }
        }

        private static WebClient createClient(string filedepot) {
            var client = new WebClient();
            if (!string.IsNullOrEmpty(filedepot)) {
                client.Proxy = new WebProxy(filedepot);
            } else if (NetworkTools.SelectedProxy != null) {
                client.Proxy = NetworkTools.SelectedProxy;
            }
            return client;
        }
    }
}
