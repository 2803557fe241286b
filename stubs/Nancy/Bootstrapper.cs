// Stands in for the Nancy 1.x library (a replacement written for this project): the bootstrapper
// with its two hooks, the pipelines, the conventions (static content, view locations) and a
// small container that builds modules and status code handlers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.TinyIoc;
using Nancy.ViewEngines;

namespace Nancy
{
    public class DefaultNancyBootstrapper
    {
        private NancyEngine engine;

        // ConfigureConventions, then ApplicationStartup, once for this bootstrapper.
        internal NancyEngine Initialise()
        {
            if (engine != null) return engine;
            var conventions = new NancyConventions();
            var pipelines = new Pipelines();
            var container = new TinyIoCContainer();
            ConfigureConventions(conventions);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            container.Register<IViewFactory>(new DefaultViewFactory(conventions, root));
            ApplicationStartup(container, pipelines);
            return engine = new NancyEngine(conventions, pipelines, container, root);
        }

        protected virtual void ConfigureConventions(NancyConventions conventions) { }

        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines) { }

        // Every non-abstract type of the loaded assemblies that derives from or implements T.
        internal static IEnumerable<Type> FindTypes<T>() =>
            AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => {
                try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
            }).Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && IsA<T>(t));

        // A type whose fields name a class this runtime lacks (Mono has no System.Diagnostics.Eventing.Reader)
        // throws on loading; it is no module or bootstrapper of the application.
        private static bool IsA<T>(Type t)
        {
            try { return typeof(T).IsAssignableFrom(t); } catch (TypeLoadException) { return false; }
        }
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        Func<NancyContext, Response> BeforeRequest { get; set; }
        Action<NancyContext> AfterRequest { get; set; }
        Func<NancyContext, Exception, dynamic> OnError { get; set; }
    }

    internal sealed class Pipelines : IPipelines
    {
        public Func<NancyContext, Response> BeforeRequest { get; set; }
        public Action<NancyContext> AfterRequest { get; set; }
        public Func<NancyContext, Exception, dynamic> OnError { get; set; }
    }
}

namespace Nancy.TinyIoc
{
    public sealed class TinyIoCContainer
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public void Register<T>(T instance) => instances[typeof(T)] = instance;

        internal T Resolve<T>() => (T)instances[typeof(T)];

        // Builds a type with the widest public constructor whose parameters are all registered.
        internal object Construct(Type type)
        {
            var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length)
                .First(c => c.GetParameters().All(p => instances.ContainsKey(p.ParameterType)));
            return ctor.Invoke(ctor.GetParameters().Select(p => instances[p.ParameterType]).ToArray());
        }
    }
}

namespace Nancy.Conventions
{
    public class NancyConventions
    {
        // each gets the context and the root path and gives a Response for a static file, or null
        public IList<Func<NancyContext, string, Response>> StaticContentsConventions { get; } = new List<Func<NancyContext, string, Response>>();
        // each gets the view name, the model and the location context and gives a path below the root, or null
        public IList<Func<string, object, ViewLocationContext, string>> ViewLocationConventions { get; } = new List<Func<string, object, ViewLocationContext, string>>();
    }

    public static class StaticContentConventionBuilder
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { ".js", "application/javascript" }, { ".css", "text/css" }, { ".png", "image/png" }, { ".html", "text/html" },
            { ".zip", "application/zip" }, { ".config", "application/xml" }, { ".json", "application/json" }
        };

        // Serves GET /requestedPath/<file> from <root>/contentPath/<file>, for the allowed extensions only.
        public static Func<NancyContext, string, Response> AddDirectory(string requestedPath, string contentPath = null, params string[] allowedExtensions)
        {
            string prefix = "/" + requestedPath.Trim('/') + "/";
            return (ctx, root) => {
                string path = ctx.Request.Path;
                if (ctx.Request.Method != "GET" || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
                string ext = Path.GetExtension(path);
                if (allowedExtensions.Length > 0 && !allowedExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) return null;
                string dir = Path.GetFullPath(Path.Combine(root, (contentPath ?? requestedPath).Trim('/', '\\')));
                string file = Path.GetFullPath(Path.Combine(dir, path.Substring(prefix.Length)));
                if (!file.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file)) return null;
                return new Response {
                    ContentType = MimeTypes.TryGetValue(ext, out var mime) ? mime : "application/octet-stream",
                    Contents = s => { using (var f = File.OpenRead(file)) f.CopyTo(s); }
                };
            };
        }
    }
}
