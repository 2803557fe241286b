/*
 * Answers the registerContainer call by echoing the caller's container id with success true;
 * returns null when the command is not initialized.
 */
using QuaneVex.Client.Container.ContainerNS;
using Newtonsoft.Json.Linq;
using log4net;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Controller.Command {
    class RegisterContainerCommand: GenericMasterContainerCommand {

        private static readonly ILog log4 = LogManager.GetLogger(typeof(RegisterContainerCommand));

        public override string getMethodName() {
            return "registerContainer";
        }

        public override JObject action(string containerId, JObject data) {
            if(!isInitialized()) {
                return null;
            }
            JObject result = new JObject();
            result.Add("success", true);
            result.Add("containerId", containerId);
            return result;
        }
    }
}
