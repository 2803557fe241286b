/*
 * Sends the calling container's shadow data through sendOCCMessage to the fixed path 0.1/shadow
 * with a timeout of 60000. containerId comes from the caller, not the payload, and shadows is read
 * as a string. Failures are logged and answered with success false.
 */
using QuaneVex.DataTypes;
using System;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Controller.Command
{
    class UploadAgentShadows : GenericMasterContainerCommand
    {
        public override string getMethodName()
        {
            return "uploadAgentShadows";
        }

        public override JObject action(string containerId, JObject data)
        {
            if (!isInitialized())
            {
                return null;
            }

            log4.InfoFormat("shadows to upload for {0}", containerId);

            HttpRequest req = new HttpRequest(("0.1/shadow"));
            req.timeout = 60000;
            req.addContent("containerId", containerId);
            // The extra true is passed to addContent as given; a missing shadows field arrives
            // here as null.
            req.addContent("shadows", (string)data["shadows"], true);

            JObject result = new JObject();
            try
            {
                // The content key holds whatever sendOCCMessage returns.
                result.Add("content", container.sendOCCMessage(req));
                result.Add("success", true);
            }
            catch (Exception e)
            {
                log4.ErrorFormat("error calling occ message {0}", req.url);
                log4.Error(e);
                result.Add("success", false);
            }
            return result;
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(UploadAgentShadows));
    }
}
