namespace QuaneVex.Agent.Common.SnmpWrapper
{
    public class OID
    {
        /// <summary>
        /// OID number
        /// </summary>
        string oid;

        /// <summary>
        /// Human readable name of the OID
        /// </summary>
        string oidName;

        /// <summary>
        /// Stores both values as given; no format check is made.
        /// </summary>
        public OID(string oid, string oidName)
        {
            this.oid = oid;
            this.oidName = oidName;
        }

        public string Oid { get => oid; set => oid = value; }
        public string OidName { get => oidName; set => oidName = value; }
    }
}
