using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Container.MasterContainerNS.ClientPush;

namespace QuaneVex.Client.Controller.ClientContainer {
    /// <summary>
    /// The controller as the end of a direct channel to the master: messages for this container
    /// are handed to the running container like push messages, and data is sent to the master
    /// through the container's REST link.
    /// </summary>
    public partial class ClientContainerController {

        public JObject sendData(string method, string key, string value) {
            return sendData(method, new Dictionary<string, string> { [key] = value });
        }

        public JObject sendData(string method, Dictionary<string, string> data) {
            return post(container, method, data);
        }

        /// <summary>
        /// Posts data to the REST path method through the container's link and answers with the
        /// outcome; the OCC connector's controller sends the same way through its master container.
        /// </summary>
        internal static JObject post(Container.GenericContainer container, string method, Dictionary<string, string> data) {
            if (container == null) {
                return new JObject { ["success"] = false, ["message"] = "no container" };
            }
            var payload = new Dictionary<string, object>();
            foreach (var entry in data) {
                payload[entry.Key] = entry.Value;
            }
            var result = container.restPost(method, payload);
            return new JObject { ["success"] = result.IsOK, ["status"] = (int)result.HttpStatus, ["body"] = result.Body };
        }

        /// <summary>
        /// data is a push message (ClientPushMessage as JSON) for the container guid names.
        /// </summary>
        public string handle(string guid, string data) {
            if (container == null || guid != containerProperties.ContainerId) {
                return "unknown container";
            }
            var message = JObject.Parse(data).ToObject<ClientPushMessage>();
            container.receiveGuiMessage(message.MessageId, message.OccControl, message.Information, message.SenderId, guid);
            return "ok";
        }
    }
}
