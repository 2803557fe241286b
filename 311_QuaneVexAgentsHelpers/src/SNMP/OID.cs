/*
 * Holds an OID string paired with a name; the constructor sets both, the properties keep them
 * writable, and nothing is validated.
 */
using QuaneVex.Agents.Helpers.SNMPWrapper;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.Helpers.SNMP
{
    public class OID
    {
        private string oid;
        private string oidName;

        public OID(string oid,string oidName)
        {
            this.oid = oid;
            this.oidName = oidName;
        }

        public string Oid
        {
            get { return oid; }
            set { oid = value; }
        }
        public string OidName
        {
            get { return oidName; }
            set { oidName = value; }
        }
    }
}
