/*
 * Nancy module for the container's local HTTP server; a request for the root path gets a temporary
 * redirect to /state, and this module registers no other route.
 */
using QuaneVex.ApplicationState;
using log4net;
using Nancy;
using Nancy.Responses;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer {
  public class MasterContainerHttpRoutes : NancyModule {
    private static readonly ILog log4 = LogManager.GetLogger(typeof(MasterContainerHttpRoutes));

    public MasterContainerHttpRoutes() {

      Get["/"] = _ => Response.AsRedirect("/state", RedirectResponse.RedirectType.Temporary);
    }

  }
}
