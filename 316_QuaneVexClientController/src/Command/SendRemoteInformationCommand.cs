/*
 * Handles sendRemoteInformation by forwarding the message, container, sender and information
 * strings to the container; returns null before initialization.
 */
using Newtonsoft.Json.Linq;
using log4net;

namespace QuaneVex.Client.Controller.Command {
    
    class SendRemoteInformationCommand: GenericMasterContainerCommand {

        public override string getMethodName() {
            return "sendRemoteInformation";
        }

        public override JObject action(string containerId, JObject data) {
            if (!isInitialized()) {
                return null;
            }
            container.sendRemoteInformation(
                (string)data["messageId"],
                (string)data["containerId"],
                (string)data["senderId"],
                (string)data["information"]
            );
            // Success is reported as true unconditionally, since the container call returns
            // nothing to check.
            JObject result = new JObject();
            result.Add("success", true);
            return result;
        }

    }

}
