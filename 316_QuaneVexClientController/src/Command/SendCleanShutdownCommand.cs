/*
 * Forwards a clean-shutdown notice for the calling container id to the master container and
 * answers success true. The payload is not read.
 */
using log4net;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.Controller.Command
{
    class SendCleanShutdownCommand : GenericMasterContainerCommand
    {
        public override string getMethodName()
        {
            return "sendCleanShutdown";
        }

        public override JObject action(string containerId, JObject data)
        {
            if (!isInitialized())
            {
                return null;
            }
            container.sendCleanShutdown(containerId);
            JObject result = new JObject();
            result.Add("success", true);
            return result;
        }

    }
}
