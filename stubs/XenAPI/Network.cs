// Stands in for the XenServer .NET SDK (XenAPI), a replacement written for this project: a VM's
// network interface (VIF.get_record) and the network it is plugged into (network.get_record).
using System.Collections;

namespace XenAPI
{
    public class VIF
    {
        /// <summary>The device number inside the VM ("0", "1", ...); metrics name it vif_&lt;device&gt;_tx/_rx.</summary>
        public string device;
        public XenRef<Network> network;

        private VIF(Hashtable record)
        {
            device = Record.str(record, "device");
            network = Record.reference<Network>(record, "network");
        }

        public static VIF get_record(Session session, XenRef<VIF> vif) =>
            new VIF((Hashtable)session.call("VIF.get_record", vif.opaque_ref));
    }

    public class Network
    {
        public string name_label;

        private Network(Hashtable record)
        {
            name_label = Record.str(record, "name_label");
        }

        public static Network get_record(Session session, XenRef<Network> network) =>
            new Network((Hashtable)session.call("network.get_record", network.opaque_ref));
    }
}
