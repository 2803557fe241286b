/*
 * Asks the master container whether an update is required for the version number in the request
 * and copies required and version from the returned UpdateInfo. success is always true once
 * initialized.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.RPC;

namespace QuaneVex.Client.Controller.Command
{
    class GetUpdateInfoCommand : GenericMasterContainerCommand
    {
        public override string getMethodName()
        {
            return "getUpdateInfo";
        }

        public override JObject action(string containerId, JObject data)
        {
            if (isInitialized())
            {

                JObject resObj = new JObject();
                // A missing or non-numeric version field makes this cast throw out of action.
                UpdateInfo updateInfo = container.getUpdateInfo((int)data["version"]);
                resObj.Add("success", true);
                resObj.Add("required", updateInfo.required);
                resObj.Add("version", updateInfo.version);
                return resObj;
            }
            return null;
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(GetUpdateInfoCommand));
    }
}
