/*
 * Builds an HttpRequest from JSON the same way SendHttpMessageCommand does, but sends it with the
 * master container's sendOCCMessage. Content entries are unwrapped by JSON type: objects, strings,
 * integers as long and booleans, with other tokens passed unchanged. Errors during sending are
 * logged and answered with success false. Malformed input, such as a missing content array or
 * timeout, throws before the send instead.
 */
using QuaneVex.DataTypes;
using System;
using log4net;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.Controller.Command
{
    class SendOccMessageCommand : GenericMasterContainerCommand
    {
        public override string getMethodName()
        {
            return "sendOccMessage";
        }

        public override JObject action(string containerId, JObject data)
        {
            if (!isInitialized())
            {
                return null;
            }

            HttpRequest req = new HttpRequest((string)data["url"]);
            JArray array = (JArray)data["content"];
            for (int i = 0; i < array.Count; i++)
            {
                JToken curJ = array[i];
                string curKey = (string)curJ["key"];
                object curVal = null;
                // A key-value entry without value makes the Type access throw, ending action.
                if (curJ["value"].Type == JTokenType.Object)
                {
                    curVal = (JObject)curJ["value"];
                }
                else if (curJ["value"].Type == JTokenType.String)
                {
                    curVal = (string)curJ["value"];
                }
                else if (curJ["value"].Type == JTokenType.Integer)
                {
                    // Integers widen to long, so 42 is passed as 42L.
                    curVal = (long)curJ["value"];
                }
                else if (curJ["value"].Type == JTokenType.Boolean)
                {
                    curVal = (bool)curJ["value"];
                }
                else
                {
                    curVal = curJ["value"];
                }
                req.addUnsafeContent(curKey, curVal);
            }
            req.reqUser = (string)data["user"];
            req.reqPassword = (string)data["password"];
            req.timeout = (int)data["timeout"];

            JObject result = new JObject();
            // Only sendOCCMessage is guarded; its returned content is stored as given.
            try
            {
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

        private static readonly ILog log4 = LogManager.GetLogger(typeof(SendOccMessageCommand));
    }
}
