using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;

namespace QuaneVex.DataTypes.Domain
{
    /// <summary>
    /// Settings of a master container that the server publishes as JSON at Url and that are
    /// fetched again from time to time; until the first successful refresh the defaults hold.
    /// </summary>
    public class OnlineProperties
    {
        public string Url { get; set; }
        public bool DisableSendMeasurements { get; private set; }
        public bool CompressMeasurements { get; private set; }
        public List<string> HeartbeatDestinations { get; private set; } = new List<string>();

        public bool refresh(IWebProxy proxy)
        {
            if (string.IsNullOrEmpty(Url))
            {
                return false;
            }
            try
            {
                using (var client = new WebClient { Proxy = proxy })
                {
                    JObject json = JObject.Parse(client.DownloadString(Url));
                    DisableSendMeasurements = (bool?)json["disableSendMeasurements"] ?? false;
                    CompressMeasurements = (bool?)json["compressMeasurements"] ?? false;
                    HeartbeatDestinations = json["heartbeatDestinations"]?.ToObject<List<string>>() ?? new List<string>();
                }
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
