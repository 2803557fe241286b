/*
 * Handles startUpdate by asking the container to update and returning its success flag; returns
 * null before initialization.
 */
using log4net;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.Controller.Command {

    class StartUpdateCommand: GenericMasterContainerCommand {

        private static readonly ILog log4 = LogManager.GetLogger(typeof(StartUpdateCommand));
        
        public override string getMethodName() {
            return "startUpdate";
        }

        public override JObject action(string containerId, JObject data) {
            if (!isInitialized()) {
                return null;
            }
            JObject result = new JObject();
            // Uses the containerId argument of the call, not a field of the request data.
            bool success = container.startUpdate(containerId);
            result.Add("success", success);
            return result;
        }
    }
}
