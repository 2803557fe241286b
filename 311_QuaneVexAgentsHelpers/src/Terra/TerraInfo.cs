using System;
using System.Net;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.Helpers.Terra
{
    /// <summary>
    /// Verifies a machine as a Wortmann/Terra system by its serial number at the vendor's service
    /// and holds what the service returns (model, warranty end, ASUS board). The Terra agents (403,
    /// 404, 406, 407) run their checks only when Detected is true. Like
    /// MisaviaInformation, the request goes out through the container
    /// link (or directly), and the reply is read as a JSON object with model, warranty and
    /// manufacturer. Anything else, or no reply, leaves Detected false.
    /// </summary>
    public class TerraInfo
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraInfo));
        private const string BASE_URL = "https://service.terra.example/api/serial/{0}";

        public bool Detected { get; set; }
        public string ModelName { get; set; } = string.Empty;
        public DateTime WarrantyDate { get; set; } = DateTime.MinValue;
        public bool IsASSUServer { get; set; }

        /// <summary>The lookup address for one serial, also shown to the user to re-check it.</summary>
        public string getURL(string serial)
        {
            return string.Format(BASE_URL, Uri.EscapeDataString((serial ?? string.Empty).Trim()));
        }

        public void detectInfos(string serial)
        {
            detectInfos(null, serial);
        }

        /// <summary>
        /// Asks the vendor service about the serial. Exceptions of the request reach the caller,
        /// which retries or reports the system as not verified.
        /// </summary>
        public void detectInfos(IContainerLink link, string serial)
        {
            Detected = false;
            string url = getURL(serial);
            string reply = link != null ? link.sendHttpMessage(new HttpRequest(url)) : null;
            if (string.IsNullOrEmpty(reply))
            {
                using (WebClient client = new WebClient())
                {
                    reply = client.DownloadString(url);
                }
            }
            log4.Debug("Terra verification reply: " + reply);
            if (string.IsNullOrEmpty(reply) || !reply.TrimStart().StartsWith("{"))
                return;

            JObject data = JObject.Parse(reply);
            ModelName = (string)data["model"] ?? string.Empty;
            DateTime warranty;
            if (DateTime.TryParse((string)data["warranty"], out warranty))
                WarrantyDate = warranty;
            IsASSUServer = ((string)data["manufacturer"] ?? string.Empty).ToLower().Contains("asus");
            Detected = !string.IsNullOrEmpty(ModelName);
        }

        public bool isMiniServerG1()
        {
            return isModel("miniserver g1");
        }

        public bool isMiniServerG2()
        {
            return isModel("miniserver g2");
        }

        public bool isMiniServerG3()
        {
            return isModel("miniserver g3");
        }

        private bool isModel(string name)
        {
            return (ModelName ?? string.Empty).ToLower().Contains(name);
        }
    }
}
