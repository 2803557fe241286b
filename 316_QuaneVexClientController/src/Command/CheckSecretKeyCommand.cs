/*
 * Answers a checkSecretKey request by passing the request's name field to the master container. It
 * reports success when the returned value equals that same field, and returns null if the command
 * was never initialized.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Interfaces;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Controller.Command
{
    class CheckSecretKeyCommand : GenericMasterContainerCommand
    {
        public override string getMethodName()
        {
            return "checkSecretKey";
        }

        public override JObject action(string containerId, JObject data)
        {
            if (isInitialized())
            {
                JObject resObj = new JObject();
                string key = container.checkSecretKey((string)data["name"]);
                resObj.Add("success", ((string)data["name"]) == key);
                return resObj;
            }
            return null;
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(CheckSecretKeyCommand));
    }
}
