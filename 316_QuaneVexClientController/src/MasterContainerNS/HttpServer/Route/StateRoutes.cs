/*
 * Serves GET /state from the StateManager singleton. A request whose Content-Type header is
 * exactly application/json gets the sections as JSON with status 200, and any other request gets
 * the index view as HTML.
 */
using Nancy;
using Nancy.Helpers;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Route
{
    public class StateRoutes : NancyModule
    {
        public StateRoutes()
        {
            Get["/state"] = _ =>
            {
                var aux = Request.Headers.ContentType;
                // The match is exact, so a value with a charset parameter falls through to the
                // HTML view.
                if (aux == "application/json")
                {
                    return Response.AsJson(new
                    {
                        sections = ApplicationState.StateManager.Instance.getState()
                    }, HttpStatusCode.OK);
                }
                return View["index", new {
                    sections = ApplicationState.StateManager.Instance.getState()
                    }]
                    .WithContentType("text/html; charset=utf-8");
            };
        }
    }
}
