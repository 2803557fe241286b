/*
 * Exposes POST routes under /2 through which a container asks the master container to make
 * outbound calls for it: a plain HTTP message, an OCC message, or a REST GET, PUT or POST. The
 * HTTP and OCC handlers copy the bound content into a dictionary and build an HttpRequest from the
 * URL, credentials and timeout. They return the container's string result, and on an exception
 * they log it and send an empty string. The REST handler dispatches on the method name and returns
 * the remote status and body. Every route answers 200, so callers must read the JSON to learn the
 * outcome.
 */
using log4net;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model;
using QuaneVex.DataTypes;
using QuaneVex.Interfaces.Communicator;
using System;
using System.Collections.Generic;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Route
{
    //All routes defined under /2
    public class HttpMessageRoutes : NancyModule
    {
        /// <summary>
        /// The standard log4net logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HttpMessageRoutes));

        public HttpMessageRoutes()
        {
            /*
             * SEND HTTP
             * */
            Post["/2/container/{containerId}/httpmessage"] = _ =>
            {
                var model = this.Bind<HttpMessageModel>();
                var d = new Dictionary<string, object>();
                // This copy runs outside the try block, so a duplicate key (Add throws) or a null
                // Content escapes the handler instead of being logged.
                foreach (var item in model.Content)
                    d.Add(item.Key, item.Value);
                var message = new HttpRequest(model.Url, model.User, model.Password);
                message.timeout = model.Timeout;
                message.content = d;
                // Starting from an empty string means a failed send still produces {response: ""}
                // rather than an error status.
                var result = String.Empty;
                try
                {
                    result = MasterContainerHttpServer.Container.sendHttpMessage(message);
                }
                catch (Exception e)
                {
                    // The exception is logged and swallowed, and the empty result is returned.
                    log4.Error(String.Format("have not been able to request {0}", model.Url), e);
                }
                var resp = new { response = result };
                return Response.AsJson(resp, HttpStatusCode.OK);
            };

            /*
             * SEND OCC
             * */
            /// <summary>
            /// OCC Message
            /// </summary>
            Post["/2/container/{containerId}/occmessage"] = _ =>
            {
                // Identical to the HTTP route except that the request goes to sendOCCMessage.
                var model = this.Bind<HttpMessageModel>();
                var d = new Dictionary<string, object>();
                foreach (var item in model.Content)
                    d.Add(item.Key, item.Value);
                var message = new HttpRequest(model.Url, model.User, model.Password);
                message.timeout = model.Timeout;
                message.content = d;
                var result = String.Empty;
                try
                {
                    result = MasterContainerHttpServer.Container.sendOCCMessage(message);
                }
                catch (Exception e)
                {
                    log4.Error(String.Format("have not been able to request {0}", model.Url), e);
                }
                var resp = new { response = result };
                return Response.AsJson(resp, HttpStatusCode.OK);
            };

            /*
             * SEND REST
             * */
            /// <summary>
            /// Rest Message
            /// </summary>
            Post["/2/container/{containerId}/restmessage"] = _ =>
            {
                var model = this.Bind<RestMessageModel>();
                IRestResult result = null;
                try
                {
                    // The match is exact and case-sensitive. For example, "get", "DELETE" or
                    // "PATCH" fall to default and leave result null.
                    switch (model.Method)
                    {
                        case "GET":
                            // The payload is forwarded even for GET; restGet decides what to do
                            // with it.
                            result = MasterContainerHttpServer.Container.restGet(model.Url, model.Payload);
                            break;
                        case "PUT":
                            result = MasterContainerHttpServer.Container.restPut(model.Url, model.Payload);
                            break;
                        case "POST":
                            result = MasterContainerHttpServer.Container.restPost(model.Url, model.Payload);
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception e)
                {
                    log4.Error(String.Format("have not been able to request {0}", model.Url), e);
                }
                // A null result, from an unmatched method or a caught exception, is reported as a
                // statusCode of MethodNotAllowed in the body while the HTTP status stays 200.
                if (result == null)
                    return Response.AsJson(new { statusCode = HttpStatusCode.MethodNotAllowed }, HttpStatusCode.OK);
                else
                    return Response.AsJson(new { statusCode = result.HttpStatus, body = result.Body }, HttpStatusCode.OK);
            };
        }
    }
}
