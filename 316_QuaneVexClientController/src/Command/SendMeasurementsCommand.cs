/*
 * Handles sendMeasurements by handing the request's measurements string to the container and
 * returning the container's success flag; returns null before initialization.
 */
using Newtonsoft.Json.Linq;
using log4net;

namespace QuaneVex.Client.Controller.Command {
    
    class SendMeasurementsCommand: GenericMasterContainerCommand {

        public override string getMethodName() {
            return "sendMeasurements";
        }

        public override JObject action(string containerId, JObject data) {
            if(!isInitialized()) {
                return null;
            }
            // A missing "measurements" key passes null to the container.
            bool success = container.sendMeasurements((string)data["measurements"]);
            JObject result = new JObject();
            result.Add("success", success);
            return result;
        }
        
    }

}
