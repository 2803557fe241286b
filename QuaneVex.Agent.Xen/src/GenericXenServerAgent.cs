using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using log4net;
using XenAPI;

namespace QuaneVex.Agent.Generics
{
    /// <summary>
    /// Base of the agents that check a XenServer host or its VMs over the XenAPI: a session on the
    /// host's API (createSession/destroySession), the host and VM lists for the settings picker
    /// (getList), and the host's performance data from its /rrd_updates page, whose legend keys
    /// read "AVERAGE:host|vm:&lt;uuid&gt;:&lt;data source&gt;".
    /// </summary>
    public abstract class GenericXenServerAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(GenericXenServerAgent));

        /// <summary>How far back /rrd_updates is asked for: the samples of the last five minutes.</summary>
        private const int MetricsSeconds = 300;

        /// <summary>
        /// Logs in to the XenAPI of hostname ("xen01", or a URL such as "https://xen01") on port;
        /// without a scheme, port 443 means https, any other port http. Throws when the login fails.
        /// </summary>
        public Session createSession(string hostname, int port, string username, string password)
        {
            string host = hostname.Trim();
            string scheme = port == 443 ? "https" : "http";
            int schemeEnd = host.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd >= 0)
            {
                scheme = host.Substring(0, schemeEnd);
                host = host.Substring(schemeEnd + 3);
            }
            host = host.TrimEnd('/');
            var session = new Session(new UriBuilder(scheme, host, port).Uri.ToString());
            session.login_with_password(username, password);
            return session;
        }

        /// <summary>Logs the session out; a null session or a failed logout is only logged.</summary>
        public void destroySession(Session session)
        {
            if (session == null)
                return;
            try
            {
                session.logout();
            }
            catch (Exception e)
            {
                log4.Error("Xen session logout", e);
            }
        }

        /// <summary>The hosts of the pool as a getList answer: key and label are the host's name_label.</summary>
        public string getListHost(Session session)
        {
            var entries = Host.get_all(session)
                .Select(h => Host.get_record(session, h).name_label)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => keyLabelToJson(n, n));
            return "[" + string.Join(",", entries) + "]";
        }

        /// <summary>The VMs of the pool (templates left out) as a getList answer: key and label are the VM's name_label.</summary>
        public string getListVM(Session session)
        {
            var entries = VM.get_all(session)
                .Select(v => VM.get_record(session, v))
                .Where(v => !v.is_a_template)
                .Select(v => v.name_label)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => keyLabelToJson(n, n));
            return "[" + string.Join(",", entries) + "]";
        }

        /// <summary>
        /// The /rrd_updates document of host (the host's data sources and those of the VMs running on
        /// it) for the last five minutes, read with the user's credentials from the host's address on
        /// the session's scheme and port.
        /// </summary>
        public string getMetricsRawXML(Session session, Host host, string username, string password)
        {
            var url = new UriBuilder(session.Url);
            if (!string.IsNullOrEmpty(host.address))
                url.Host = host.address;
            long start = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - MetricsSeconds;
            url.Path = "/rrd_updates";
            url.Query = "start=" + start.ToString(CultureInfo.InvariantCulture) + "&cf=AVERAGE&host=true";

            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.Authorization] =
                    "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
                return client.DownloadString(url.Uri);
            }
        }

        /// <summary>
        /// The columns of an /rrd_updates document: legend key to its samples, oldest first (the
        /// last one is the newest). Keys keep the legend's order.
        /// </summary>
        public Dictionary<string, double[]> getMetricsFromHost(string xml)
        {
            XElement root = XDocument.Parse(xml).Root;
            List<string> legend = root.Element("meta").Element("legend").Elements("entry").Select(e => e.Value).ToList();
            List<XElement> rows = root.Element("data").Elements("row")
                .OrderBy(r => long.Parse(r.Element("t").Value, CultureInfo.InvariantCulture))
                .ToList();

            var metrics = new Dictionary<string, double[]>();
            for (int column = 0; column < legend.Count; column++)
            {
                metrics[legend[column]] = rows
                    .Select(r => double.Parse(r.Elements("v").ElementAt(column).Value, NumberStyles.Float, CultureInfo.InvariantCulture))
                    .ToArray();
            }
            return metrics;
        }

        /// <summary>A legend key split at ':': [0] consolidation, [1] host or vm, [2] its uuid, [3] the data source.</summary>
        public string[] getInfoFromMetricKeyString(string key)
        {
            return key.Split(':');
        }
    }
}
