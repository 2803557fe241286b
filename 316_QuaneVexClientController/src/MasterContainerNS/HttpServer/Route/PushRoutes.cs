/*
 * Serves the push endpoints that containers call. The GET route records heartbeats for the listed
 * IDs, then pulls the next push message for the container from the shared
 * MasterContainerHttpServer.Container and returns it as one pipe-joined string. The ack and result
 * POST routes hand their work to the thread pool and answer at once. Signoff only confirms.
 */
using log4net;
using Nancy;
using Nancy.ModelBinding;
using QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model;
using QuaneVex.Interfaces.ClientPush;
using System;
using System.Threading;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Route
{
	public class PushRoutes : NancyModule
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(PushRoutes));

		public PushRoutes()
		{
			Get["/2/push/{containerId}", true] = async (parameters, ct) =>
			{
				PushRoutes.log.Info("push request");
				PushMessageModel pushMessageModel = this.Bind<PushMessageModel>(new string[0]);
				// Ids is split on commas and each entry gets its own heartbeat, so "a,b" sends
				// two; a null or empty Ids sends none.
				if (!string.IsNullOrEmpty(pushMessageModel.Ids))
				{
					string[] array = pushMessageModel.Ids.Split(',');
					for (int i = 0; i < array.Length; i++)
					{
						string iD = array[i];
						MasterContainerHttpServer.Container.sendHeartbeat(iD);
					}
				}
				IClientPushMessage clientPushMessage;
				try
				{
					clientPushMessage = (await MasterContainerHttpServer.Container.pullClientPushMessage(parameters["containerId"]));
				}
				catch (Exception ex)
				{
					PushRoutes.log.Error("pullClientPushMessage failed", ex);
					// Any exception from the pull answers 401 with an empty success body instead
					// of an error message.
					return base.Response.AsJson<BasicSuccessResponseModel>(new BasicSuccessResponseModel(), HttpStatusCode.Unauthorized);
				}
				if (clientPushMessage == null)
				{
					// A null message means nothing is pending; the client still gets 200, with no
					// data.
					return base.Response.AsJson<BasicSuccessResponseModel>(new BasicSuccessResponseModel(), HttpStatusCode.OK);
				}
				// Five fields are joined by '|' in this order: sender, control, information,
				// container, message ID.
				string data = $"{clientPushMessage.SenderId}|{clientPushMessage.OccControl}|{clientPushMessage.Information}|{clientPushMessage.ContainerId}|{clientPushMessage.MessageId}";
				return base.Response.AsJson<DataResponseModel<bool, object[]>>(new DataResponseModel<bool, object[]>(true, new object[] { new { message = data } }), HttpStatusCode.OK);
			};
			base.Post["/2/push/{containerId}/ack/{messageId}"] = (parameters) =>
			{
				PushMessageModel model = this.Bind<PushMessageModel>(new string[0]);
				// The messageId from the route replaces any value bound from the request.
				model.MessageId = parameters["messageId"];
				// The caller gets 200 before this runs, so failures in the queued work never reach
				// it.
				ThreadPool.QueueUserWorkItem(delegate
				{
					MasterContainerHttpServer.Container.sendKeepRemoteActionAlive(model.MessageId, parameters["containerId"], model.SenderId);
				});
				return base.Response.AsJson<SuccessResponseModel<bool>>(new SuccessResponseModel<bool>(true), HttpStatusCode.OK);
			};
			base.Post["/2/push/{containerId}/result/{messageId}"] = (parameters) =>
			{
				PushMessageModel model = this.Bind<PushMessageModel>(new string[0]);
				model.MessageId = parameters["messageId"];
				ThreadPool.QueueUserWorkItem(delegate
				{
					try
					{
						// Data must parse as a JSON array; a parse failure is caught below and
						// only logged.
						MasterContainerHttpServer.Container.sendRemoteActionResult(model.MessageId, parameters["containerId"], model.SenderId, model.Success, model.Message, global::Newtonsoft.Json.Linq.JArray.Parse(model.Data));
					}
					catch (Exception ex)
					{
						PushRoutes.log.Error("sendRemoteActionResult failed", ex);
					}
				});
				return base.Response.AsJson<SuccessResponseModel<bool>>(new SuccessResponseModel<bool>(true), HttpStatusCode.OK);
			};
			base.Post["/2/push/{containerId}/signoff"] = (parameters) => base.Response.AsJson<SuccessResponseModel<bool>>(new SuccessResponseModel<bool>(true), HttpStatusCode.OK);
		}
	}
}
