/*
 * Holds one disk's SMART reading as three strings (device name, name and status), each starting as
 * an empty string rather than null.
 */
namespace QuaneVex.Agents.SynologyNASHealthAgent
{
    public class SmartData
    {
        private string devName = string.Empty;
        private string name = string.Empty;
        private string status = string.Empty;

        public string DevName
        {
            get { return devName; }
            set { devName = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }
    }
}
