// Stands in for the Nancy 1.x library (a replacement written for this project): status code
// handlers and the view renderer they derive from. Views are not run through a view engine: the
// view file found by the location conventions is read and sent as it is, which is as far as 316
// needs it; where no file exists, a small page with the view name and the model as JSON is sent.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Nancy.Conventions;
using Newtonsoft.Json;

namespace Nancy.ErrorHandling
{
    public interface IStatusCodeHandler
    {
        bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context);
        void Handle(HttpStatusCode statusCode, NancyContext context);
    }
}

namespace Nancy.ViewEngines
{
    public class ViewLocationContext
    {
        public NancyContext Context { get; set; }
    }

    public interface IViewFactory
    {
        Response RenderView(string viewName, object model, ViewLocationContext viewLocationContext);
    }

    public class DefaultViewRenderer
    {
        private readonly IViewFactory factory;

        public DefaultViewRenderer(IViewFactory factory) { this.factory = factory; }

        public Response RenderView(NancyContext context, string viewName, object model = null) =>
            factory.RenderView(viewName, model, new ViewLocationContext { Context = context });
    }

    internal sealed class DefaultViewFactory : IViewFactory
    {
        private static readonly string[] Extensions = { "", ".html", ".htm", ".sshtml", ".cshtml" };
        private readonly NancyConventions conventions;
        private readonly string root;

        public DefaultViewFactory(NancyConventions conventions, string root) { this.conventions = conventions; this.root = root; }

        public Response RenderView(string viewName, object model, ViewLocationContext context)
        {
            var candidates = conventions.ViewLocationConventions.Select(c => c(viewName, model, context))
                .Concat(new[] { "Views/" + viewName, viewName }).Where(c => !string.IsNullOrEmpty(c));
            string file = candidates.SelectMany(c => Extensions.Select(e => Path.Combine(root, c.TrimStart('/') + e))).FirstOrDefault(File.Exists);
            if (file != null) return Response.Text(File.ReadAllText(file));
            string json = WebUtility.HtmlEncode(JsonConvert.SerializeObject(model, Formatting.Indented, Response.JsonSettings));
            return Response.Text($"<html><body><h1>{WebUtility.HtmlEncode(viewName)}</h1><pre>{json}</pre></body></html>");
        }
    }
}
