/*
 * Handles sendRemoteActionResult by forwarding the message id, container id, sender id, success
 * flag and message to the container. A "data" array goes along only when the request has one.
 * Returns null before initialization.
 */
using Newtonsoft.Json.Linq;
using log4net;

namespace QuaneVex.Client.Controller.Command {
    
    class SendRemoteActionResultCommand: GenericMasterContainerCommand {

        public override string getMethodName() {
            return "sendRemoteActionResult";
        }

        public override JObject action(string containerId, JObject data) {
            if (!isInitialized()) {
                return null;
            }
            JToken jdata = new JArray();
            // TryGetValue replaces the initial array; a "data" value that is not an array makes
            // the cast throw.
            if (data.TryGetValue("data", out jdata)) {
                container.sendRemoteActionResult(
                    (string)data["messageId"],
                    (string)data["containerId"],
                    (string)data["senderId"],
                    (bool)data["success"],
                    (string)data["message"],
                    (JArray)jdata
                );
            } else {
                container.sendRemoteActionResult(
                    (string)data["messageId"],
                    (string)data["containerId"],
                    (string)data["senderId"],
                    (bool)data["success"],
                    (string)data["message"]
                );
            }
            // Reports success true whatever the container did with the result.
            JObject result = new JObject();
            result.Add("success", true);
            return result;
        }

    }

}
