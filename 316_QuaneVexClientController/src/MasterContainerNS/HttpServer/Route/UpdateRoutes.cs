/*
 * Serves GET /2/update/{containerId} by asking the shared container for update info about the
 * installedVersion query value. It answers with the update flag and available version; the
 * containerId segment is not read.
 */
using Nancy;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Route
{
    public class UpdateRoutes : NancyModule
    {
        public UpdateRoutes()
        {
            Get["/2/update/{containerId}"] = _ =>
            {
                var container = MasterContainerHttpServer.Container;
                var data = container.getUpdateInfo((int) Request.Query["installedVersion"]);
                return Response.AsJson(new { update = data.required, availableVersion = data.version }, HttpStatusCode.OK);
            };
        }
    }
}
