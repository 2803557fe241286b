/*
 * Relays a keep-alive for a remote action to the master container using messageId, containerId and
 * senderId from the payload. The containerId parameter is not used, and the answer is always
 * success true once initialized.
 */
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.Controller.Command
{
    class KeepRemoteActionAliveCommand : GenericMasterContainerCommand
    {
        public override string getMethodName()
        {
            return "keepRemoteActionAlive";
        }

        public override JObject action(string containerId, JObject data)
        {
            if (isInitialized())
            {
                string messageId = (string)data["messageId"];
                string cid = (string)data["containerId"];
                string senderId = (string)data["senderId"];

                container.sendKeepRemoteActionAlive(messageId, cid, senderId);

                JObject r = new JObject();
                r.Add("success", true);
                return r;
            }
            return null;
        }
 
    }
}
