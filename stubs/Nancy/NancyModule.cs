// Stands in for the Nancy 1.x library (a replacement written for this project): modules with the
// indexer routes Get/Post/Put/Delete[path] (sync) and [path, runAsync] (async), View[...] and
// Bind<T>() from the request (JSON body, form, query, route captures).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nancy
{
    public abstract class NancyModule
    {
        internal readonly List<RouteDefinition> Routes = new List<RouteDefinition>();

        protected NancyModule() : this(string.Empty) { }

        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath ?? string.Empty;
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            Put = new RouteBuilder("PUT", this);
            Delete = new RouteBuilder("DELETE", this);
            View = new ViewRenderer(this);
        }

        public string ModulePath { get; }
        public RouteBuilder Get { get; }
        public RouteBuilder Post { get; }
        public RouteBuilder Put { get; }
        public RouteBuilder Delete { get; }
        public ViewRenderer View { get; }
        public NancyContext Context { get; set; }
        public Request Request => Context?.Request;
        public ResponseFormatter Response { get; } = new ResponseFormatter();
    }

    internal sealed class RouteDefinition
    {
        public string Method, Path;
        public Func<object, CancellationToken, Task<object>> Action;
    }

    public class RouteBuilder
    {
        private readonly string method;
        private readonly NancyModule module;

        internal RouteBuilder(string method, NancyModule module) { this.method = method; this.module = module; }

        public Func<dynamic, dynamic> this[string path] {
            set => Add(path, (p, ct) => Task.FromResult((object)value(p)));
        }

        public Func<dynamic, CancellationToken, Task<dynamic>> this[string path, bool runAsync] {
            set => Add(path, async (p, ct) => (object)await value(p, ct));
        }

        private void Add(string path, Func<object, CancellationToken, Task<object>> action) =>
            module.Routes.Add(new RouteDefinition { Method = method, Path = "/" + (module.ModulePath.Trim('/') + "/" + path.Trim('/')).Trim('/'), Action = action });
    }

    // View["name", model]: a plain file read of the view through the view location conventions
    // (no view engine: that is all 316 needs to answer its pages).
    public class ViewRenderer
    {
        private readonly NancyModule module;
        internal ViewRenderer(NancyModule module) { this.module = module; }

        public Response this[string viewName] => this[viewName, null];

        public Response this[string viewName, object model] =>
            module.Context.ViewFactory.RenderView(viewName, model, new Nancy.ViewEngines.ViewLocationContext { Context = module.Context });
    }
}

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        // Route captures, then the query, then the form or JSON body fill the model; the
        // blacklisted properties stay at their defaults.
        public static TModel Bind<TModel>(this NancyModule module, params string[] blacklistedProperties)
        {
            NancyContext ctx = module.Context;
            var data = new JObject();
            foreach (string key in ctx.Parameters.Keys) Set(data, key, (string)ctx.Parameters[key]);
            DynamicDictionary query = ctx.Request.Query;
            foreach (string key in query.Keys) Set(data, key, (string)query[key]);

            string body = ctx.Request.Body.AsString();
            if (ctx.Request.Headers.ContentType.IndexOf("x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) >= 0) {
                var form = Nancy.Helpers.HttpUtility.ParseQueryString(body);
                foreach (string key in form) Set(data, key, form[key]);
            } else if (body.TrimStart().StartsWith("{") || body.TrimStart().StartsWith("[")) {
                JToken token = JToken.Parse(body);
                if (!(token is JObject obj)) return token.ToObject<TModel>();
                foreach (var prop in obj.Properties()) Set(data, prop.Name, prop.Value);
            }

            foreach (string name in blacklistedProperties ?? new string[0]) Set(data, name, null);
            // a string property given a JSON object or array gets that JSON as its text
            foreach (var p in typeof(TModel).GetProperties().Where(p => p.PropertyType == typeof(string))) {
                var prop = data.Properties().FirstOrDefault(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
                if (prop != null && (prop.Value is JObject || prop.Value is JArray)) prop.Value = prop.Value.ToString(Formatting.None);
            }
            return data.ToObject<TModel>();
        }

        private static void Set(JObject data, string name, JToken value)
        {
            foreach (var old in data.Properties().Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList()) old.Remove();
            if (value != null) data[name] = value;
        }
    }
}
