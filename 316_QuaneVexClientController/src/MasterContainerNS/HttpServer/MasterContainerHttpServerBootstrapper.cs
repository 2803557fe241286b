/*
 * Customises Nancy for the REST server by mapping static download and asset folders and the view
 * folder. It also wraps every request with logging and the RestAccessFilter check. Each request
 * runs BeforeRequest (log, then filter), the route, then AfterRequest (log with status code);
 * exceptions are logged in OnError.
 */
using log4net;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.TinyIoc;
using Nancy.ViewEngines;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer
{
    public class MasterContainerHttpServerBootstrapper : DefaultNancyBootstrapper {

        private static readonly ILog log = LogManager.GetLogger(typeof(MasterContainerHttpServerBootstrapper));

        protected override void ConfigureConventions(NancyConventions conventions) {
            // Files in the update folder are served at /update, limited to .zip, .exe and .config;
            // /update is also one of RestAccessFilter's unsigned paths.
            conventions.StaticContentsConventions.Add(StaticContentConventionBuilder.AddDirectory("update", "/update",
                ".zip", ".exe", ".config"));
            conventions.StaticContentsConventions.Add(StaticContentConventionBuilder.AddDirectory("assets", "/MasterContainerNS/HttpServer/assets/", ".js", ".css", ".png"));

            conventions.ViewLocationConventions.Add((string viewName, object model, ViewLocationContext context) => {
                // Every view name is resolved under MasterContainerNS/HttpServer/Views/.
                return "MasterContainerNS/HttpServer/Views/" + viewName;
            });

            base.ConfigureConventions(conventions);
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines) {
            base.ApplicationStartup(container, pipelines);

        pipelines.BeforeRequest += (ctx) => {
                log.InfoFormat("{0} {1} by {2}", ctx.Request.Method, ctx.Request.Url, ctx.Request.UserHostAddress);
                return RestAccessFilter.check(ctx); // null lets Nancy carry on; a Response short-circuits the request
            };
        pipelines.AfterRequest += (ctx) => {
                log.InfoFormat("{0} {1} by {2} results {3}", ctx.Request.Method, ctx.Request.Url, ctx.Request.UserHostAddress, ctx.Response.StatusCode);
            };
        
            // Returning null leaves the response to Nancy's own error handling; the exception is
            // only logged here.
            pipelines.OnError += (ctx, ex) => {
                log.Error("request exception", ex);
                return null;
            };
        }
    }
    
}
