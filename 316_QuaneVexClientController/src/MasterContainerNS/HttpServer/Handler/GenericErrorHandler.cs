/*
 * Renders the error view for every status code of 400 and above except 404, which
 * PageNotFoundHandler renders. The view receives the numeric code and the response keeps the
 * original status.
 */
using Nancy;
using Nancy.ErrorHandling;
using Nancy.ViewEngines;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Handler
{
    public class GenericErrorHandler : DefaultViewRenderer, IStatusCodeHandler
    {
        public GenericErrorHandler(IViewFactory factory) : base(factory)
        {
        }

        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            // For example, 500 and 403 are handled here, while 404 and 302 are not.
            bool result = (int) statusCode >= 400 && statusCode != HttpStatusCode.NotFound;
            return result ;
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            var response = RenderView(context, "error", new { StatusCode = (int) statusCode });
            response.StatusCode = statusCode;
            context.Response = response;
        }
    }
}
