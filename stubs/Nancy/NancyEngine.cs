// Stands in for the Nancy 1.x library (a replacement written for this project): one request's
// way through BeforeRequest, static content, the route table, AfterRequest, OnError and the
// status code handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.ErrorHandling;
using Nancy.TinyIoc;
using Nancy.ViewEngines;

namespace Nancy
{
    internal sealed class NancyEngine
    {
        private sealed class RouteEntry
        {
            public Type Module;
            public int Index, Literals;
            public string Method;
            public Regex Pattern;
        }

        private readonly NancyConventions conventions;
        private readonly IPipelines pipelines;
        private readonly TinyIoCContainer container;
        private readonly string root;
        private readonly List<RouteEntry> routes = new List<RouteEntry>();
        private readonly List<IStatusCodeHandler> handlers;

        public NancyEngine(NancyConventions conventions, IPipelines pipelines, TinyIoCContainer container, string root)
        {
            this.conventions = conventions;
            this.pipelines = pipelines;
            this.container = container;
            this.root = root;
            // a module is built once here to read its routes, and anew for each request it answers
            foreach (Type type in DefaultNancyBootstrapper.FindTypes<NancyModule>()) {
                var module = (NancyModule)container.Construct(type);
                for (int i = 0; i < module.Routes.Count; i++) {
                    string[] segments = module.Routes[i].Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    string pattern = "^/" + string.Join("/", segments.Select(s => s.StartsWith("{") && s.EndsWith("}")
                        ? "(?<" + s.Substring(1, s.Length - 2) + ">[^/]+)" : Regex.Escape(s))) + "$";
                    routes.Add(new RouteEntry {
                        Module = type, Index = i, Method = module.Routes[i].Method,
                        Literals = segments.Count(s => !s.StartsWith("{")),
                        Pattern = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                    });
                }
            }
            handlers = DefaultNancyBootstrapper.FindTypes<IStatusCodeHandler>().Select(t => (IStatusCodeHandler)container.Construct(t)).ToList();
        }

        public async Task HandleRequest(NancyContext ctx)
        {
            ctx.ViewFactory = container.Resolve<IViewFactory>();
            try {
                Response response = null;
                foreach (Func<NancyContext, Response> before in pipelines.BeforeRequest?.GetInvocationList() ?? new Delegate[0])
                    if ((response = before(ctx)) != null) break;
                response = response
                    ?? conventions.StaticContentsConventions.Select(c => c(ctx, root)).FirstOrDefault(r => r != null)
                    ?? await Dispatch(ctx);
                ctx.Response = response;
                pipelines.AfterRequest?.Invoke(ctx);
            } catch (Exception ex) {
                while ((ex is TargetInvocationException || ex is AggregateException) && ex.InnerException != null) ex = ex.InnerException;
                object result = null;
                foreach (Func<NancyContext, Exception, object> onError in pipelines.OnError?.GetInvocationList() ?? new Delegate[0])
                    if ((result = onError(ctx, ex)) != null) break;
                ctx.Response = result != null ? Response.From(result) : new Response { StatusCode = HttpStatusCode.InternalServerError };
            }

            HttpStatusCode status = ctx.Response.StatusCode;
            if ((int)status >= 200 && (int)status < 300) return;
            IStatusCodeHandler handler = handlers.FirstOrDefault(h => h.HandlesStatusCode(status, ctx));
            try {
                handler?.Handle(status, ctx);
            } catch (Exception) {
                ctx.Response = new Response { StatusCode = status };
            }
        }

        private async Task<Response> Dispatch(NancyContext ctx)
        {
            string path = ctx.Request.Path.Length > 1 ? ctx.Request.Path.TrimEnd('/') : ctx.Request.Path;
            var matching = routes.Select(r => new { Route = r, Match = r.Pattern.Match(path) }).Where(x => x.Match.Success).ToList();
            if (matching.Count == 0) return new Response { StatusCode = HttpStatusCode.NotFound };
            var hit = matching.Where(x => x.Route.Method == ctx.Request.Method).OrderByDescending(x => x.Route.Literals).FirstOrDefault();
            if (hit == null) return new Response { StatusCode = HttpStatusCode.MethodNotAllowed };

            foreach (string name in hit.Route.Pattern.GetGroupNames().Where(n => !char.IsDigit(n[0])))
                ctx.Parameters[name] = hit.Match.Groups[name].Value;
            var module = (NancyModule)container.Construct(hit.Route.Module);
            module.Context = ctx;
            object result = await module.Routes[hit.Route.Index].Action(ctx.Parameters, CancellationToken.None);
            return Response.From(result);
        }
    }
}
