// Tests of the Nancy stand-in (stubs/Nancy) over real HTTP on 127.0.0.1.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.ErrorHandling;
using Nancy.Hosting.Self;
using Nancy.ModelBinding;
using Nancy.TinyIoc;
using Nancy.ViewEngines;
using Xunit;

namespace Nancy.Tests
{
    public class Item { public string Name { get; set; } public int Count { get; set; } }

    public class ItemModule : NancyModule
    {
        public ItemModule() : base("/items")
        {
            Get["/{id}"] = p => "item " + ((int)p.id + 1);
            Get["/boom"] = _ => throw new InvalidOperationException("boom");
            Post["/{id}", true] = async (p, ct) => {
                await Task.Yield();
                var item = this.Bind<Item>();
                return Response.AsJson(new { item.Name, item.Count, id = (string)p["id"] }, HttpStatusCode.Created);
            };
        }
    }

    public class TestBootstrapper : DefaultNancyBootstrapper
    {
        public static int Startups;
        public static Exception LastError;

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            Startups++;
            pipelines.BeforeRequest += ctx => ctx.Request.Headers["X-Deny"].Any() ? new Response { StatusCode = HttpStatusCode.Unauthorized } : null;
            pipelines.OnError += (ctx, ex) => { LastError = ex; return null; };
        }
    }

    public class NotFoundHandler : DefaultViewRenderer, IStatusCodeHandler
    {
        public NotFoundHandler(IViewFactory factory) : base(factory) { }
        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context) => statusCode == HttpStatusCode.NotFound;
        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            var response = RenderView(context, "missing-page");
            response.StatusCode = statusCode;
            context.Response = response;
        }
    }

    public sealed class HostFixture : IDisposable
    {
        public readonly NancyHost Host;
        public readonly HttpClient Client = new HttpClient();

        public HostFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Host = new NancyHost(new Uri($"http://127.0.0.1:{port}/"));
            Host.Start();
            Client.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        }

        public void Dispose() { Host.Stop(); Client.Dispose(); }
    }

    public class NancyHostTests : IClassFixture<HostFixture>
    {
        private readonly HttpClient client;
        public NancyHostTests(HostFixture fixture) { client = fixture.Client; }

        [Fact]
        public async Task Route_capture_is_handed_in_and_converted()
        {
            var res = await client.GetAsync("items/41");
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            Assert.Equal("item 42", await res.Content.ReadAsStringAsync());
            Assert.Equal(1, TestBootstrapper.Startups);
        }

        [Fact]
        public async Task Bind_reads_the_json_body_in_an_async_route()
        {
            var body = new StringContent("{\"name\":\"disk\",\"count\":3}", Encoding.UTF8, "application/json");
            var res = await client.PostAsync("items/7", body);
            Assert.Equal(HttpStatusCode.Created, res.StatusCode);
            Assert.Equal("{\"name\":\"disk\",\"count\":3,\"id\":\"7\"}", await res.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task BeforeRequest_response_short_circuits()
        {
            var req = new HttpRequestMessage(HttpMethod.Get, "items/1");
            req.Headers.Add("X-Deny", "1");
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(req)).StatusCode);
        }

        [Fact]
        public async Task Unknown_path_goes_through_the_status_code_handler()
        {
            var res = await client.GetAsync("nowhere");
            Assert.Equal(HttpStatusCode.NotFound, res.StatusCode);
            Assert.Contains("<h1>missing-page</h1>", await res.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Exception_in_a_route_reaches_OnError()
        {
            var res = await client.GetAsync("items/boom");
            Assert.Equal(HttpStatusCode.InternalServerError, res.StatusCode);
            Assert.Equal("boom", Assert.IsType<InvalidOperationException>(TestBootstrapper.LastError).Message);
        }
    }
}
