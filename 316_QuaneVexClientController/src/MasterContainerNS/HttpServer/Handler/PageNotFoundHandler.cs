/*
 * Renders the 404 view for NotFound responses only, keeping the original status code. Other error
 * codes are left to GenericErrorHandler.
 */
using Nancy;
using Nancy.ErrorHandling;
using Nancy.ViewEngines;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Handler
{
    public class PageNotFoundHandler : DefaultViewRenderer, IStatusCodeHandler
    {
        public PageNotFoundHandler(IViewFactory factory) : base(factory)
        {
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            var response = RenderView(context, "404");
            response.StatusCode = statusCode;
            context.Response = response;
        }

        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            return statusCode == HttpStatusCode.NotFound;
        }
    }
}
