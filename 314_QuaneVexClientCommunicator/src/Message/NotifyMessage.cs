/*
 * Builds the JSON body for a message on the "notify" queue: guid, customer, error flags and text,
 * optional server data and the current time. The base constructor gets empty data, which this
 * constructor then replaces with the serialized object.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;
using System;

namespace QuaneVex.Client.Communicator.Message
{
    public class NotifyMessage : QueueMessage
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NotifyMessage));

        public NotifyMessage(int customerNr, string guid, bool error, bool forceError, string message, string measurementValue, string rsmData, string stateHash)
            : base("notify", string.Empty)
        {
            JObject dict = new JObject();

            // current time
            DateTime tstm = DateTime.Now;
            DateTime utcTstm = DateTime.UtcNow;

            dict.Add("guid", guid);
            dict.Add("customer", customerNr);

            dict.Add("error", error);
            dict.Add("forceError", forceError);
            dict.Add("message", message);

            // add rsm serverdata
            if (!string.IsNullOrEmpty(rsmData))
            {
                // stateHash is sent only together with a non-empty rsmData and is skipped along
                // with it otherwise.
                dict.Add("rsmData", rsmData);
                dict.Add("stateHash", stateHash);

            }

            // timestamp
            dict.Add("utcMs", DateTools.getMilliseconds(utcTstm, true));
            // utcMs goes out as a number, while utcO, the local offset from UTC in milliseconds,
            // goes out as a string.
            dict.Add("utcO", DateTools.getUtcOffsetMs(tstm).ToString());

            log4.Debug(dict.ToString());
            data = dict.ToString();
        }
    }
}
