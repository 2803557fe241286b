using System;
using System.IO;
using System.Net;

namespace QuaneVex.Utilities {
    /// <summary>
    /// Downloads files into the download folder and keeps them for a while. A file depot, where
    /// given, is a caching proxy on the local network that the download goes through.
    /// </summary>
    public class FileDownload {
        public static readonly FileDownload Instance = new FileDownload();

        private FileDownload() { }

        /// <summary>
        /// Calls done with the local file, or fail with the error, and then next in either case.
        /// A file downloaded less than cacheFor ago is handed out again without a download.
        /// The file depot parameter is named filedepotHost, the name 318's ManagedSophos passes it by.
        /// </summary>
        public void download(string url, TimeSpan cacheFor = default(TimeSpan), Action<string> done = null,
            Action<Exception> fail = null, Action next = null, string filedepotHost = null) {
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
        }

        public string downloadString(string url, string filedepot, TimeSpan cacheFor) {
            using (WebClient client = createClient(filedepot)) {
                return client.DownloadString(url);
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
