// Stands in for the XenServer .NET SDK (XenAPI), a replacement written for this project: host and
// host_metrics (host.get_all, host.get_record, host_metrics.get_live).
using System.Collections;
using System.Collections.Generic;

namespace XenAPI
{
    public class Host
    {
        public string uuid;
        public string name_label;
        /// <summary>The host's management address; metrics (/rrd_updates) are fetched from it.</summary>
        public string address;
        public XenRef<Host_metrics> metrics;
        public List<XenRef<PBD>> PBDs;

        private Host(Hashtable record)
        {
            uuid = Record.str(record, "uuid");
            name_label = Record.str(record, "name_label");
            address = Record.str(record, "address");
            metrics = Record.reference<Host_metrics>(record, "metrics");
            PBDs = Record.references<PBD>(record["PBDs"]);
        }

        public static List<XenRef<Host>> get_all(Session session) => Record.references<Host>(session.call("host.get_all"));

        public static Host get_record(Session session, XenRef<Host> host) =>
            new Host((Hashtable)session.call("host.get_record", host.opaque_ref));
    }

    public class Host_metrics
    {
        /// <summary>True while the host is reachable (its heartbeat is current).</summary>
        public static bool get_live(Session session, string host_metrics) => (bool)session.call("host_metrics.get_live", host_metrics);

        public static bool get_live(Session session, XenRef<Host_metrics> host_metrics) => get_live(session, host_metrics.opaque_ref);
    }
}
