/*
 * Holds the connection settings for an SNMP query: target address, protocol version (2 unless
 * changed) and community string (empty unless changed). The address starts as null until something
 * assigns it.
 */
using System.Net;


namespace QuaneVex.Agents.SophosXGSNMPAgent
{
    public class SNMPSettings
    {
        private IPAddress address;

        public IPAddress Address
        {
            get { return this.address; }
            set { this.address = value; }
        }

        private int snmpVersion = 2;

        public int SnmpVersion
        {
            get { return this.snmpVersion; }
            set { this.snmpVersion = value; }
        }

        private string community = string.Empty;

        public string Community
        {
            get { return this.community; }
            set { this.community = value; }
        }

        public SNMPSettings()
        {

        }

        /// <summary>
        /// Assigns all three values in one call through the public properties. No value is checked,
        /// so null or out-of-range input is stored as given.
        /// </summary>
        public void SetParameters(IPAddress address, int snmpVersion, string community)
        {
            Address = address;
            SnmpVersion = snmpVersion;
            Community = community;
        }
    }
}
