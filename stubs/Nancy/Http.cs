// Stands in for the Nancy 1.x library (a replacement written for this project): the request,
// the response and the context that the routes, pipelines and handlers of 316 work with.
// Status codes are System.Net.HttpStatusCode: the callers use them from files that import both
// Nancy and System.Net, so the caller's project names it once (a global using alias).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Nancy.Responses;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Nancy
{
    public class NancyContext
    {
        public Request Request { get; internal set; }
        public Response Response { get; set; }
        public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();
        internal DynamicDictionary Parameters { get; } = new DynamicDictionary();
        internal Nancy.ViewEngines.IViewFactory ViewFactory { get; set; }
    }

    public class Request
    {
        internal Request(string method, Uri url, NameValueCollection headers, string userHostAddress, Stream body)
        {
            Method = method.ToUpperInvariant();
            Url = url;
            Path = Uri.UnescapeDataString(url.AbsolutePath);
            Headers = new RequestHeaders(headers);
            UserHostAddress = userHostAddress;
            Body = body;
            var query = new DynamicDictionary();
            var parsed = Nancy.Helpers.HttpUtility.ParseQueryString(url.Query);
            foreach (string key in parsed) query[key] = parsed[key];
            Query = query;
        }

        public string Method { get; }
        public string Path { get; }
        public Uri Url { get; }
        public RequestHeaders Headers { get; }
        public dynamic Query { get; }
        public string UserHostAddress { get; }
        public Stream Body { get; }
    }

    public class RequestHeaders
    {
        private readonly Dictionary<string, string[]> headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        internal RequestHeaders(NameValueCollection source)
        {
            foreach (string key in source) headers[key] = source.GetValues(key) ?? new string[0];
        }

        public IEnumerable<string> this[string name] => headers.TryGetValue(name, out var v) ? v : Enumerable.Empty<string>();
        public string ContentType => this["Content-Type"].FirstOrDefault() ?? string.Empty;
    }

    public class Response
    {
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }
        };

        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/html";
        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Action<Stream> Contents { get; set; } = _ => { };

        internal static Response Text(string text, string contentType = "text/html; charset=utf-8", HttpStatusCode status = HttpStatusCode.OK)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            return new Response { StatusCode = status, ContentType = contentType, Contents = s => s.Write(bytes, 0, bytes.Length) };
        }

        internal static Response Json(object model, HttpStatusCode status) =>
            Text(JsonConvert.SerializeObject(model, JsonSettings), "application/json; charset=utf-8", status);

        // What a route hands back: a Response, a string (HTML), a status code, or any model (as JSON).
        internal static Response From(object result)
        {
            switch (result) {
                case null: return new Response();
                case Response r: return r;
                case string s: return Text(s);
                case HttpStatusCode code: return new Response { StatusCode = code };
                case int code: return new Response { StatusCode = (HttpStatusCode)code };
                default: return Json(result, HttpStatusCode.OK);
            }
        }
    }

    public static class ResponseExtensions
    {
        public static Response WithContentType(this Response response, string contentType)
        {
            response.ContentType = contentType;
            return response;
        }
    }

    // The module's Response property: Response.AsJson(...), Response.AsRedirect(...).
    public class ResponseFormatter
    {
        public Response AsJson<TModel>(TModel model, HttpStatusCode statusCode = HttpStatusCode.OK) => Response.Json(model, statusCode);

        public Response AsRedirect(string location, RedirectResponse.RedirectType type = RedirectResponse.RedirectType.SeeOther) =>
            new RedirectResponse(location, type);
    }
}

namespace Nancy.Responses
{
    public class RedirectResponse : Response
    {
        public enum RedirectType { Permanent, Temporary, SeeOther }

        public RedirectResponse(string location, RedirectType type = RedirectType.SeeOther)
        {
            StatusCode = type == RedirectType.Permanent ? HttpStatusCode.MovedPermanently
                : type == RedirectType.Temporary ? HttpStatusCode.TemporaryRedirect : HttpStatusCode.SeeOther;
            Headers["Location"] = location;
        }
    }
}

namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        public static NameValueCollection ParseQueryString(string query)
        {
            var result = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (query ?? string.Empty).TrimStart('?').Split('&')) {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string key = UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                result.Add(key, eq < 0 ? string.Empty : UrlDecode(pair.Substring(eq + 1)));
            }
            return result;
        }

        public static string UrlDecode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }
}

namespace Nancy.Extensions
{
    public static class StreamExtensions
    {
        // The whole body as text; the stream is rewound so it can be read again.
        public static string AsString(this Stream stream)
        {
            if (stream == null) return string.Empty;
            if (stream.CanSeek) stream.Position = 0;
            string text = new StreamReader(stream, Encoding.UTF8, true, 4096, true).ReadToEnd();
            if (stream.CanSeek) stream.Position = 0;
            return text;
        }
    }
}
