/*
 * Serves a Nancy HTTP module whose routes under /2/container let client containers register,
 * re-attach, fetch settings, validate a secret, send heartbeats and shutdown notices, and upload
 * inventory. Each route binds the request body or reads path parameters, hands the work to the
 * shared MasterContainerHttpServer.Container object and wraps the result with Response.AsJson.
 * Registration and re-attachment both build a ContainerInfo through getContainerInfo. That method
 * takes the customer number and secret key from MasterContainerHttpServer.Properties rather than
 * from the request. All routes are registered in the constructor, so they exist as soon as Nancy
 * creates the module.
 */
using System;
using Nancy;
using Nancy.ModelBinding;
using QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model;
using QuaneVex.DataTypes.RPC;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Domain;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Route
{
    public class ContainerRoutes : NancyModule
    {
        public ContainerRoutes()
        {
            Post["/2/container"] = _ =>
            {
                var model = this.Bind<AddOrUpdateContainerModel>();
                
                // client container already registered
                if (!String.IsNullOrEmpty(model.ContainerId))
                {
                    return Response.AsJson(new { success = false, message = "" }, HttpStatusCode.ExpectationFailed);
                }
                
                // registerClientContainer returns the new id, and success is derived from it: a
                // null or empty id gives success false, yet the status stays 200.
                var generatedId = MasterContainerHttpServer.Container.registerClientContainer(getContainerInfo(model));
                var returnObject = new
                {
                    success = !String.IsNullOrEmpty(generatedId),
                    id = generatedId
                };
                
                return Response.AsJson(returnObject, HttpStatusCode.OK);
            };

            Put["/2/container/{containerId}"] = parameters =>
            {
                var model = this.Bind<AddOrUpdateContainerModel>();
                // container and model refer to the same object, so writing ContainerId below also
                // changes the model passed to getContainerInfo.
                var container = model;
                
                // The id from the path replaces any ContainerId sent in the body.
                container.ContainerId = parameters.containerId;
                
                var successfull = MasterContainerHttpServer.Container.attachClientContainer(
                    container.ContainerId, null,getContainerInfo(model));
                
                // Responds with the bound model, now carrying the path id, with status 200.
                return Response.AsJson(container, HttpStatusCode.OK);
            };
            
            Get["/2/container/{containerId}"] = parameters =>
            {
                // A null result means no settings were found for the id and yields 404 with an
                // empty JSON array.
                var json = MasterContainerHttpServer.Container.loadJsonSettings((string) parameters.containerId);

                if (json != null)
                {
                    return Response.AsJson(json, HttpStatusCode.OK);
                }

                return Response.AsJson(new JArray(), HttpStatusCode.NotFound);
            };

            Get["/2/container/{containerId}/settings"] = parameters =>
            {
                // Settings are fetched with restGet on the same path; the null-conditional keeps a
                // null response from throwing, and either a null response or null Json ends in 404
                // with an empty object.
                var appId = MasterContainerHttpServer.Container.restGet(string.Format("/2/container/{0}/settings", (string)parameters.containerId), null);
                var container = (JObject)appId?.Json;

                if (container != null)
                {
                    return Response.AsJson(container, HttpStatusCode.OK);
                }

                return Response.AsJson(new JObject(), HttpStatusCode.NotFound);
            };
            
            Get["/2/container/{containerId}/agent/{agentId}"] = parameters =>
            {
                var json = MasterContainerHttpServer.Container.loadJsonSettings((string) parameters.containerId, (string) parameters.agentId);
                
                // Only the first entry of the returned list is sent; a null or empty list gives
                // 404 with an empty object.
                if (json != null && json.Count > 0)
                {
                    return Response.AsJson(json[0], HttpStatusCode.OK);
                }
                
                return Response.AsJson(new { }, HttpStatusCode.NotFound);
            };
            
            Post["/2/container/{containerId}/validateSecret"] = _ =>
            {
                var model = this.Bind<CheckSecreatKeyModel>();
                // The secret from the body is decrypted by Enigma before checkSecretKey sees it,
                // and the boolean result is returned in a field named secret.
                var secret = MasterContainerHttpServer.Enigma.decrypt(model.Secret);
                var successfull = MasterContainerHttpServer.Container.checkSecretKey(secret);
                
                var returnObject = new
                {
                    secret = successfull
                };
                
                return Response.AsJson(returnObject, HttpStatusCode.OK);
            };
            
            Post["/2/container/{containerId}/heartbeat"] = parameters =>
            {
                var containerId = (string) parameters.containerId;
                // The heartbeat result is passed back as success with status 200 whether it is
                // true or false.
                var successfull = MasterContainerHttpServer.Container.sendHeartbeat(containerId);
                
                var returnObject = new
                {
                    success = successfull
                };
                
                return Response.AsJson(returnObject, HttpStatusCode.OK);
            };

            Post["/2/container/{containerId}/sendCleanShutdown"] = parameters =>
            {
                var containerId = (string) parameters.containerId;
                // sendCleanShutdown returns nothing here, so the response reports success true on
                // every call.
                MasterContainerHttpServer.Container.sendCleanShutdown(containerId);
                
                var returnObject = new
                {
                    success = true
                };
                
                return Response.AsJson(returnObject, HttpStatusCode.OK);
            };
            
            Post["/2/container/{containerId}/inventory"] = parameters =>
            {
                var model = this.Bind<InventoryModel>();
                model.ContainerId = (string) parameters.containerId;
                
                // POST sends the full Inventory with the flag false, and a failed update gives
                // 500.
                var successfull = MasterContainerHttpServer.Container.updateInventory(model.ContainerId, model.Inventory, false);

                if (!successfull)
                {
                    return Response.AsJson(new { }, HttpStatusCode.InternalServerError);
                }
                
                var returnObject = new
                {
                    success = successfull,
                    inventory = model.Inventory
                };
                
                return Response.AsJson(returnObject, HttpStatusCode.OK);
            };
            
            Put["/2/container/{containerId}/inventory"] = parameters =>
            {
                var model = this.Bind<InventoryModel>();
                model.ContainerId = (string) parameters.containerId;
                
                // PUT sends the Changeset with the flag true, and a failed update gives 417
                // instead of 500.
                var successfull = MasterContainerHttpServer.Container.updateInventory(model.ContainerId, model.Changeset, true);
                
                if (!successfull)
                {
                    return Response.AsJson(new { }, HttpStatusCode.ExpectationFailed);
                }
                
                var returnObject = new
                {
                    changeset = model.Changeset
                };
                
                return Response.AsJson(returnObject, HttpStatusCode.OK);
            };
        }
        
        
        /// <summary>
        ///  Creates <see cref="ContainerInfo"/> object from given model.
        /// </summary>
        /// <param name="model"> <see cref="AddOrUpdateContainerModel"/> from container route. </param>
        /// <returns> New <see cref="ContainerInfo"/> object </returns>
        private ContainerInfo getContainerInfo(AddOrUpdateContainerModel model)
        {
            // When LastRebootInfo is null the object stays empty and is passed on as the string
            // "{}"; otherwise it holds the four reboot fields under distinct keys.
            var rebootInfo = new JObject();

            if (model.LastRebootInfo != null)
            {
                rebootInfo.Add("action", model.LastRebootInfo.Action);       
                rebootInfo.Add("user",   model.LastRebootInfo.User);       
                rebootInfo.Add("comment",model.LastRebootInfo.Comment);       
                rebootInfo.Add("reason", model.LastRebootInfo.Reason);       
            }
            
            // Arguments are positional and must follow the ExtendedContainerInfo constructor
            // order; the fourth is always false for containers built here.
            var extendedInfo = new ExtendedContainerInfo(
                model.MachineName,
                model.Ip,
                model.MacAddresses,
                false,
                model.IsServer,
                model.IsVm,
                model.OsName,
                model.OsVersion,
                model.OsServicePack,
                model.NumberOfProcessors,
                model.TotalRam,
                model.Architecture,
                model.DotNetVersions,
                model.LastBootUpTime,
                model.PcvisitId,
                model.PublicKey,
                rebootInfo.ToString(),
                model.PublicIp,
                model.SeVersion
                );
            
            // The type is always Client and the OS always Windows, whatever the request says. The
            // customer number and secret key come from the server properties. The cast to
            // ContainerProperties throws if Properties holds another type.
            var containerInfo = new ContainerInfo(
                model.ContainerId,
                AgentContainerType.Client.ToString(),
                String.Empty,
                model.Name,
                String.Empty,
                ((ContainerProperties)MasterContainerHttpServer.Properties).CustomerNr,
                String.Empty,
                ((ContainerProperties)MasterContainerHttpServer.Properties).SecretKey,
                OS.Windows.ToString(),
                extendedInfo
            );
            
            return containerInfo;
        }
    }
}
