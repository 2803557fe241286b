/*
 * Reads a TCP iperf3 JSON report into byte totals and bits-per-second rates for the sending and
 * receiving side. The raw values sit in public fields so that JsonConvert stores and restores the
 * unscaled numbers. The read-only properties divide them by 1024^3 and round to four places for
 * reporting and limits. checkForErrors is a looser pre-check that ignores text which is not JSON.
 */
using System;

namespace QuaneVex.Agents.iPerfAgent
{
    public class iPerfData
    {
        /// <summary>
        /// These raw, unscaled values are what gets serialized; restoring them also restores the
        /// scaled properties.
        /// </summary>
        public long transferSender;
        public long transferReceiver;
        public double bandwithSender;
        public double bandwithReceiver;

        public iPerfData() { }

        public iPerfData(string rawJSONiPerf)
        {
            var jsonString = rawJSONiPerf;
            var jsonData = Newtonsoft.Json.Linq.JObject.Parse(jsonString);

            //Check for an error first
            var errorVal = (Newtonsoft.Json.Linq.JValue)jsonData["error"];
            if (errorVal != null)
            {
                throw new System.Exception(errorVal.Value.ToString());
            }

            // Sender and receiver totals are taken separately from end.sum_sent and
            // end.sum_received.
            var sumSent = (Newtonsoft.Json.Linq.JObject)jsonData["end"]["sum_sent"];
            var sumRec = (Newtonsoft.Json.Linq.JObject)jsonData["end"]["sum_received"];
            //Get the Bytes (not Gbytes) transfered
            transferSender = long.Parse(((Newtonsoft.Json.Linq.JValue)sumSent["bytes"]).Value.ToString());
            transferReceiver = long.Parse(((Newtonsoft.Json.Linq.JValue)sumRec["bytes"]).Value.ToString());

            //Get the Bandwidth in Bits(not Gbits) per second
            bandwithSender = Math.Round(QuaneVex.Agents.Helpers.Windows.DoubleParser.parseDouble((((Newtonsoft.Json.Linq.JValue)sumSent["bits_per_second"]).Value.ToString())), 4);
            bandwithReceiver = Math.Round(QuaneVex.Agents.Helpers.Windows.DoubleParser.parseDouble((((Newtonsoft.Json.Linq.JValue)sumRec["bits_per_second"]).Value.ToString())), 4);
        }

        /// <summary>
        /// Null or empty text passes without error; otherwise it throws for a listener
        /// address-in-use message or a JSON "error" member.
        /// </summary>
        public static void checkForErrors(string rawJSONiPerf)
        {
            Newtonsoft.Json.Linq.JObject jsonData = null;
            if (!String.IsNullOrEmpty(rawJSONiPerf))
            {
                //some catches
                if(rawJSONiPerf.Contains("unable to start listener for connections: Addre"))
                {
                    throw new Exception("unable to start listener for connections: Address already in use");
                }

                try
                {
                    // Text that is not JSON is tolerated here, so only the "error" member check is
                    // skipped.
                    jsonData = Newtonsoft.Json.Linq.JObject.Parse(rawJSONiPerf);
                }
                catch (Exception)
                {
                }

                if (jsonData != null)
                {
                    var errorVal = (Newtonsoft.Json.Linq.JValue)jsonData["error"];
                    if (errorVal != null)
                    {
                        throw new Exception(errorVal.Value.ToString());
                    }
                }
            }
        }

        public double TransferSender
        {
            // Divides by 1024^3 and rounds to four places, for example 3221225472 bytes gives 3.0
            // and 1500000000 bits/s gives 1.397.
            get { return Math.Round((transferSender / 1024.0 / 1024.0 / 1024.0), 4); }
        }
        public double TransferReceiver
        {
            get { return Math.Round((transferReceiver / 1024.0 / 1024.0 / 1024.0), 4); }
        }
        public double BandwithSender
        {
            get { return Math.Round(bandwithSender / 1024.0 / 1024.0 / 1024.0, 4); }
        }
        public double BandwithReceiver
        {
            get { return Math.Round(bandwithReceiver / 1024.0 / 1024.0 / 1024.0, 4); }
        }
    }
}
