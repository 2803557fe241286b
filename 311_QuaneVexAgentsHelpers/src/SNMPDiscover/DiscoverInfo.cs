/*
 * Carries one discovered device's stored data text together with its SNMP version number.
 */
namespace QuaneVex.Agents.Helpers.SNMPDiscover
{
    public class DiscoverInfo
    {
        private string data;
        private int snmpVers;

        public string Data
        {
            get { return data; }
            set { data = value; }
        }

        public int SnmpVers
        {
            get { return snmpVers; }
            set { snmpVers = value; }
        }
    }
}
