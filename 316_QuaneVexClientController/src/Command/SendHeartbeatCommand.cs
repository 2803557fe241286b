/*
 * Sends a heartbeat for the calling container id through the master container and returns the
 * container's boolean result as success. It returns null if uninitialized.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Controller.ClientContainer;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.RPC;
using QuaneVex.Interfaces.Container;

namespace QuaneVex.Client.Controller.Command
{
    class SendHeartbeatCommand : GenericMasterContainerCommand
    {
        public override string getMethodName()
        {
            return "sendHeartbeat";
        }

        public override JObject action(string containerId, JObject data)
        {
            if (!isInitialized())
            {
                return null;
            }
            // The payload is ignored; only the containerId parameter identifies the sender.
            bool success = container.sendHeartbeat(containerId);
            JObject result = new JObject();
            result.Add("success", success);
            return result;
        }
    }
}
