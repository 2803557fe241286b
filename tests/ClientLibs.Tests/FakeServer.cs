using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ClientLibs.Tests {
    /// <summary>
    /// A tiny HTTP server on 127.0.0.1 that records each request and answers it with the
    /// function given by the test (status and body).
    /// </summary>
    internal sealed class FakeServer : IDisposable {
        internal sealed class Request {
            public string Method, Path, Query, Body;
            public WebHeaderCollection Headers;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Func<Request, Tuple<int, string>> answer;
        public readonly BlockingCollection<Request> Requests = new BlockingCollection<Request>();
        public readonly string Url;

        public FakeServer(Func<Request, Tuple<int, string>> answer, int port = 0) {
            this.answer = answer;
            port = port == 0 ? freePort() : port;
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(loop) { IsBackground = true }.Start();
        }

        internal static int freePort() {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void loop() {
            while (listener.IsListening) {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => {
                    var req = new Request {
                        Method = ctx.Request.HttpMethod,
                        Path = ctx.Request.Url.AbsolutePath,
                        Query = ctx.Request.Url.Query,
                        Body = new StreamReader(ctx.Request.InputStream).ReadToEnd(),
                        Headers = new WebHeaderCollection { ctx.Request.Headers }
                    };
                    Requests.Add(req);
                    var rsp = answer(req);
                    byte[] body = Encoding.UTF8.GetBytes(rsp.Item2);
                    ctx.Response.StatusCode = rsp.Item1;
                    ctx.Response.ContentLength64 = body.Length;
                    try { ctx.Response.OutputStream.Write(body, 0, body.Length); ctx.Response.Close(); } catch (Exception) { }
                });
            }
        }

        /// <summary>The next request for which match is true, within 10 s.</summary>
        public Request next(Func<Request, bool> match) {
            var until = DateTime.UtcNow.AddSeconds(10);
            Request r;
            while (Requests.TryTake(out r, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero)) {
                if (match(r)) return r;
            }
            throw new TimeoutException("no matching request");
        }

        public void Dispose() {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }
    }
}
