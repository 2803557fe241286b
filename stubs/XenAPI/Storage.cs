// Stands in for the XenServer .NET SDK (XenAPI), a replacement written for this project: storage,
// the PBD that plugs a storage repository into a host (PBD.get_record) and the SR (SR.get_record).
using System.Collections;

namespace XenAPI
{
    public class PBD
    {
        public XenRef<SR> SR;
        public XenRef<Host> host;

        private PBD(Hashtable record)
        {
            SR = Record.reference<SR>(record, "SR");
            host = Record.reference<Host>(record, "host");
        }

        public static PBD get_record(Session session, XenRef<PBD> pbd) =>
            new PBD((Hashtable)session.call("PBD.get_record", pbd.opaque_ref));
    }

    public class SR
    {
        public string name_label;
        /// <summary>The SR type, e.g. "lvm", "lvmoiscsi", "nfs", "iso".</summary>
        public string type;
        /// <summary>Bytes.</summary>
        public long physical_size;
        /// <summary>Bytes in use.</summary>
        public long physical_utilisation;

        private SR(Hashtable record)
        {
            name_label = Record.str(record, "name_label");
            type = Record.str(record, "type");
            physical_size = Record.int64(record, "physical_size");
            physical_utilisation = Record.int64(record, "physical_utilisation");
        }

        public static SR get_record(Session session, XenRef<SR> sr) =>
            new SR((Hashtable)session.call("SR.get_record", sr.opaque_ref));
    }
}
