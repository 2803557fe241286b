using NLog;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneVex.RemoteManagement.DataProvider.explorer.RemoteTransfer
{
    class FileDownload : IRemoteTransfer
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private HttpClient client = new HttpClient();
        private CancellationTokenSource tokenSource = new CancellationTokenSource();

        public string Result { get; } = string.Empty;

        public string State { get; private set; } = "";

        private string Destination { get; set; }
        public int Progress { get; private set; } = 0;

        public long BytesTransferred { get; private set; }
        public long BytesTotal { get; private set; } = 0;

        public Exception Error { get; private set; }

        public FileDownload(string uri, string destination)
        {
            Destination = destination;

            FileInfo fileInfo = new FileInfo(destination);
            //create dir, if it does not exist already
            if (fileInfo.Directory != null && !fileInfo.Directory.Exists)
            {
                fileInfo.Directory.Create();
            }
            Task.Run(async () =>
            {
                try
                {
                    using (var request = new HttpRequestMessage())
                    {
                        request.RequestUri = new Uri(uri);
                        request.Method = HttpMethod.Get;

                        var operation = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, tokenSource.Token);
                        byte[] responseBuffer = new byte[500];

                        int read = 0;
                        int offset = 0;

                        using (var responseStream = await operation.Result.Content.ReadAsStreamAsync())
                        using (var outputStream = new FileStream(destination, FileMode.Create))
                        {
                            if (operation.Result.Content.Headers.ContentLength != null)
                            {
                                BytesTotal = (long)operation.Result.Content.Headers.ContentLength;
                            }
                            do
                            {
                                if (tokenSource.IsCancellationRequested)
                                {
                                    throw new Exception("request canceled");
                                }

                                read = await responseStream.ReadAsync(responseBuffer, 0, responseBuffer.Length);
                                await outputStream.WriteAsync(responseBuffer, 0, read);
                                await outputStream.FlushAsync();

                                offset = offset + read;
                                BytesTransferred = offset;
                                responseBuffer = new Byte[500];

                                if (BytesTotal > 0)
                                {
                                    Progress = Convert.ToInt32((((double)offset) / ((double)BytesTotal)) * 100);
                                }

                            } while (read != 0);

                            State = "FINISHED";
                            Progress = 100;
                        }
                    }
                }
                catch (Exception ex)
                {
                    State = "STOPPED";
                    Error = ex;
                    cleanup();
                }
            });
            State = "STARTED";
        }

        private void cleanup()
        {
            try
            {
                File.Delete(Destination);
            }
            catch (Exception)
            {
            }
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
