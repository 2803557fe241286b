/*
 * Carries a box's identifying fields (type, serial number and owner name) and a health value kept
 * as free text rather than a HealthStatusCode. Every field starts as an empty string, and setters
 * store values unchecked.
 */
namespace QuaneVex.Agents.NetworkBoxHealthAgent
{
    public class InfoData
    {
        private string boxtype = "";
        public string Boxtype
        {
            get { return boxtype; }
            set { boxtype = value; }
        }

        private string serialnumber = "";
        public string Serialnumber
        {
            get { return serialnumber; }
            set { serialnumber = value; }
        }

        private string health = "";
        public string Health
        {
            get { return health; }
            set { health = value; }
        }

        private string ownername = "";
        public string Ownername
        {
            get { return ownername; }
            set { ownername = value; }
        }
    }
}
