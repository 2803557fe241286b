using NLog;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneVex.RemoteManagement.DataProvider.explorer.RemoteTransfer
{
    class FileUpload : IRemoteTransfer
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private HttpClient client = new HttpClient();
        private CancellationTokenSource tokenSource = new CancellationTokenSource();

        public string Result { get; private set; } = string.Empty;

        public string State { get; private set; } = "";

        public int Progress { get; private set; } = 0;
        public long BytesTransferred { get; private set; } = 0;
        public long BytesTotal { get; private set; } = 0;

        public Exception Error { get; private set; }

        public FileUpload(string source, string destination)
        {
            var sourceFileInfo = new FileInfo(source);
            BytesTotal = sourceFileInfo.Length;
            Task.Run(async () =>
            {
                try
                {
                    using (var requestContent = new MultipartFormDataContent())
                    {
                        using (var stream = File.Open(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var fileContent = new StreamContent(stream))
                        {
                            fileContent.Headers.ContentLength = this.BytesTotal;
                            using (var progressableStreamContent = new ProgressableStreamContent(fileContent, (uploaded, size) =>
                            {
                                this.BytesTransferred = uploaded;
                            }))
                            {
                                requestContent.Add(progressableStreamContent, "file", Path.GetFileName(sourceFileInfo.Name));
                                using (var request = new HttpRequestMessage())
                                {
                                    request.RequestUri = new Uri(destination);
                                    request.Method = HttpMethod.Post;
                                    request.Content = requestContent;
                                    var operation = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, tokenSource.Token);

                                    byte[] responseBuffer = new byte[500];
                                    Decoder decoder = Encoding.UTF8.GetDecoder();
                                    char[] chars = new char[Encoding.UTF8.GetMaxCharCount(responseBuffer.Length)];
                                    int read = 0;

                                    using (Stream responseStream = await operation.Result.Content.ReadAsStreamAsync())
                                    {
                                        do
                                        {
                                            read = await responseStream.ReadAsync(responseBuffer, 0, responseBuffer.Length);
                                            Result += new string(chars, 0, decoder.GetChars(responseBuffer, 0, read, chars, 0, read == 0));
                                        } while (read != 0);
                                    }

                                    State = "FINISHED";
                                    Progress = 100;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    State = "STOPPED";
                    Error = ex;
                }
            });

            State = "STARTED";
        }

        public void Dispose()
        {
            tokenSource.Cancel();
            if (client != null)
            {
                client.CancelPendingRequests();
                client.Dispose();
            }
            client = null;
        }
    }
}
