/*
 * Registers Nancy POST routes through which a container reports to the master container: push
 * registration, agent notifications, measurement uploads and dashboard shadow copies. Each handler
 * takes its input from the route or the bound body and passes it to the shared
 * MasterContainerHttpServer.Container, or to the ClientPush singleton for registration. It answers
 * with a JSON object whose ok flag carries the outcome. The notification and measurement routes
 * are async and run the container call inside Task.Run, so the blocking call executes on a
 * thread-pool thread while the handler awaits it.
 */
using log4net;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using System;
using System.Threading.Tasks;
using ClientPush = QuaneVex.Client.Container.MasterContainerNS.ClientPush.ClientPushManager;
using QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.RPC;
using QuaneVex.Client.Controller.MasterContainerNS;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Route
{
    public class DataRoutes : NancyModule
    {
        /// <summary>
        /// The standard log4net logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DataRoutes));

        public DataRoutes()
        {
            /*
             * SERVER PUSH 
             * */
            /// <summary>
            /// Connect the client to server push service 
            /// </summary>
            Post["/3/connect/{containerId}"] = parameters =>
            {
                string containerId = parameters["containerId"];
                log4.InfoFormat("register container {0} for push notification", containerId);
                // The raw route segment is passed through as the identifier; an exception thrown
                // by register is not caught here.
                ClientPush.Instance.register(containerId);
                // The reply is ok true whenever register returns normally.
                return Response.AsJson(new { ok = true }, HttpStatusCode.OK);
            };


            /*
             * AGENT NOTIFICATIONS
             * */
            /// <summary>
            /// Send agent notification
            /// </summary>
            Post["/3/notify/{containerId}", runAsync: true] = async (parameters, ct) =>
            {
                NotifyModel model = this.Bind<NotifyModel>();
                model.ContainerId = parameters["containerId"]; //Route bindings not supported with this kind of models
                // Data must be a JSON object string, or Parse throws. Missing string keys cast to
                // null, but error and forceError must be present booleans, or the explicit casts
                // throw.
                var o = JObject.Parse(model.Data);
                var data = new AgentInfo((string)o["guid"], model.ContainerId, model.Customer,
                    (string)o["message"], (bool)o["error"], (bool)o["forceError"], String.Empty, (string)o["rsmData"], (string)o["stateHash"]);
                // A false result from reportAgentError is answered with 401 and ok false; true
                // gives 200.
                var success = await Task.Run(() => MasterContainerHttpServer.Container.reportAgentError(data));
                if(success)
                    return Response.AsJson(new { ok = true }, HttpStatusCode.OK);
                else
                    return Response.AsJson(new { ok = false }, HttpStatusCode.Unauthorized);
            };


            /*
             * ADD INSIGHT MEASUREMENTS
             * */
            /// <summary>
            /// Measurements
            /// </summary>
            Post["/3/measurement/{containerId}", true] = async (parameters, ct) =>
            {
                var model = this.Bind<MeasurementModel>();
                var ok = await Task.Run(() => MasterContainerHttpServer.Container.sendMeasurements(model.Data));
                // Only a false result maps to 500; a true result returns 200 with ok true.
                if (!ok)
                    return Response.AsJson(new { ok = false }, HttpStatusCode.InternalServerError);
                else
                    return Response.AsJson(new { ok = ok }, HttpStatusCode.OK);
            };

            /*
             * ADD SHADOW COPIES (DASHBOARD)
             * */
            /// <summary>
            /// Shadows
            /// </summary>
            Post["/0.1/shadow"] =
            Post["/2/container/{containerId}/shadows"] = parameters =>
            {
                // Two paths share this handler through the chained assignment, and the container
                // id is read from the body, not the route.
                var sMod = this.Bind<ShadowModel>();
                var ok = MasterContainerHttpServer.Container.uploadAgentShadows(sMod.ContainerId, sMod.Shadows);
                // The status is 200 either way; only the ok field reports whether the upload
                // succeeded.
                return Response.AsJson(new { ok = ok }, HttpStatusCode.OK);
            };
        }
    }
}
