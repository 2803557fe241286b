/*
 * Fetches proxy data from the master container and returns it as data. success is true unless the
 * proxy string is exactly empty; the request payload is not read.
 */
using log4net;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.Controller.Command
{
    class GetProxyDataCommand : GenericMasterContainerCommand
    {
        public override string getMethodName()
        {
            return "getProxyData";
        }

        public override JObject action(string containerId, JObject data)
        {
            if (isInitialized())
            {
                string proxy = container.getProxyData();
                JObject result = new JObject();
                result.Add("data", proxy);
                result.Add("success", proxy != string.Empty);
                return result;
            }
            return null;
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(GetProxyDataCommand));
    }
}
