/*
 * Loads settings for the calling container id and an optional agent id from the payload. It
 * returns them with success true when the settings string is not empty.
 */
using log4net;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.Controller.Command
{
    class LoadSettingsCommand : GenericMasterContainerCommand
    {
        public override string getMethodName()
        {
            return "loadSettings";
        }

        public override JObject action(string containerId, JObject data)
        {
            if(!isInitialized())
            {
                return null;
            }
            JObject result = new JObject();
            string temp = string.Empty;
            // temp stays empty only if the cast throws. An absent agentId yields a null token,
            // which casts to null rather than to the empty string.
            try
            {
                temp = (string)data["agentId"];
            }
            catch (System.Exception) {}
            string settings = container.loadSettings(containerId, temp);
            result.Add("success", settings != string.Empty);
            result.Add("settings", settings);
            return result;
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(LoadSettingsCommand));

    }
}
