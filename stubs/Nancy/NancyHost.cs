// Stands in for the Nancy 1.x library (a replacement written for this project): the self host on
// System.Net.HttpListener. With no bootstrapper given it takes the one subclass of
// DefaultNancyBootstrapper found in the loaded assemblies. "localhost" is listened on as "+"
// (all interfaces), as the library does by default, so that the machine name reaches it too.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Nancy.Hosting.Self
{
    public class NancyHost : IDisposable
    {
        private readonly Uri[] baseUris;
        private readonly DefaultNancyBootstrapper bootstrapper;
        private HttpListener listener;

        public NancyHost(params Uri[] baseUris)
        {
            this.baseUris = baseUris;
            Type type = DefaultNancyBootstrapper.FindTypes<DefaultNancyBootstrapper>()
                .FirstOrDefault(t => t != typeof(DefaultNancyBootstrapper)) ?? typeof(DefaultNancyBootstrapper);
            bootstrapper = (DefaultNancyBootstrapper)Activator.CreateInstance(type, true);
        }

        public void Start()
        {
            NancyEngine engine = bootstrapper.Initialise();
            var l = new HttpListener();
            foreach (Uri uri in baseUris) {
                string host = uri.IsLoopback && uri.Host == "localhost" ? "+" : uri.Host;
                l.Prefixes.Add($"{uri.Scheme}://{host}:{uri.Port}/{uri.AbsolutePath.Trim('/')}".TrimEnd('/') + "/");
            }
            l.Start();
            listener = l;
            Task.Run(() => Listen(l, engine));
        }

        public void Stop()
        {
            HttpListener l = listener;
            listener = null;
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch (ObjectDisposedException) { }
        }

        public void Dispose() => Stop();

        private static async Task Listen(HttpListener l, NancyEngine engine)
        {
            while (l.IsListening) {
                HttpListenerContext http;
                try { http = await l.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => Answer(http, engine));
            }
        }

        private static async Task Answer(HttpListenerContext http, NancyEngine engine)
        {
            try {
                var body = new MemoryStream();
                if (http.Request.HasEntityBody) http.Request.InputStream.CopyTo(body);
                body.Position = 0;
                var ctx = new NancyContext {
                    Request = new Request(http.Request.HttpMethod, http.Request.Url, http.Request.Headers,
                        http.Request.RemoteEndPoint?.Address.ToString(), body)
                };
                await engine.HandleRequest(ctx);

                Response response = ctx.Response;
                var output = new MemoryStream();
                response.Contents(output);
                http.Response.StatusCode = (int)response.StatusCode;
                http.Response.ContentType = response.ContentType;
                foreach (var header in response.Headers) http.Response.Headers[header.Key] = header.Value;
                http.Response.ContentLength64 = output.Length;
                output.Position = 0;
                output.CopyTo(http.Response.OutputStream);
            } catch (Exception) {
                try { http.Response.StatusCode = 500; } catch (Exception) { }
            } finally {
                try { http.Response.Close(); } catch (Exception) { }
            }
        }
    }
}
