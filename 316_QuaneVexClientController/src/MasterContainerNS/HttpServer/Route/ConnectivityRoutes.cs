/*
 * A Nancy module with two read-only routes that answer in JSend JSON, using the static container
 * published by MasterContainerHttpServer: one for the file depot location and one for the proxy
 * configuration.
 */
using Nancy;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Route
{
    public class ConnectivityRoutes : NancyModule {

        public ConnectivityRoutes() {
            Get["/2/container/{containerId}/filedepot"] = _ => {
                JSend<string> response = new JSend<string>(MasterContainerHttpServer.Container.findFiledepot());
                return Response.AsJson(response);
            };

            Get["/2/container/{containerId}/proxydata"] = _ => {
                ProxyConfig config = MasterContainerHttpServer.Container.getProxyConfig();
                // the password only leaves the node for signed requests (RestAccessFilter.isSigned).
                if (!RestAccessFilter.isSigned(Context)) {
                    config = config.withoutCredentials();
                }
                JSend<string> response = new JSend<string>(config.toJsonString());
                return Response.AsJson(response);
            };
        }
    }
}
