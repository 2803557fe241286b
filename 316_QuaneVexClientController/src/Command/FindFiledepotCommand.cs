/*
 * Asks the master container for a file depot URL and returns it as url. success is true whenever
 * the result is not the empty string.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Controller.Command
{
    class FindFiledepotCommand : GenericMasterContainerCommand
    {
        public override string getMethodName()
        {
            return "findFiledepot";
        }

        public override JObject action(string containerId, JObject data)
        {
            if (isInitialized())
            {
                string furl = container.findFiledepot();
                JObject result = new JObject();
                result.Add("url", furl);
                // Only the empty string counts as failure, so a null URL also yields success true.
                result.Add("success", furl != string.Empty);
                return result;
            }
            return null;
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(FindFiledepotCommand));
    }
}
