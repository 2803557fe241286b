/*
 * Plain holder for one HA cluster node: its name, last contact, node IP and status, all kept as
 * strings with no parsing or validation.
 */
namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    public class AstaroHACluster
    {
        /// <summary>
        /// All four fields start as empty strings, so a fresh object returns "" rather than null.
        /// Setters accept anything, including null, and the last contact is not converted to a
        /// date.
        /// </summary>
        string name = string.Empty;
        string lastContact = string.Empty;
        string nodeIP = string.Empty;
        string status = string.Empty;

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }
        public string LastContact
        {
            get
            {
                return lastContact;
            }

            set
            {
                lastContact = value;
            }
        }
        public string NodeIP
        {
            get
            {
                return nodeIP;
            }

            set
            {
                nodeIP = value;
            }
        }
        public string Status
        {
            get
            {
                return status;
            }

            set
            {
                status = value;
            }
        }

        /**
   * Default Constructor
   */
        public AstaroHACluster()
        {
        }
    }

}
