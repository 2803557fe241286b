/*
 * Describes one wireless entry: MAC address, SSID, IP, last-seen value, access point id and name
 * as strings, plus a flag marking it as ignored. AstaroWlanStatus uses this type for its
 * disconnected and ignored lists.
 */
namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    public class AstaroWlanInfo
    {
        /// <summary>
        /// All six strings start empty, so a fresh object never returns null from these getters
        /// unless null is assigned. LastSeen stays a string and is never turned into a date here.
        /// </summary>
        private string mac = string.Empty;
        private string ssid = string.Empty;
        private string ip = string.Empty;
        private string lastSeen = string.Empty;
        private string apID = string.Empty;
        private string name = string.Empty;

        public string Mac
        {
            get
            {
                return mac;
            }

            set
            {
                mac = value;
            }
        }
        public string Ssid
        {
            get
            {
                return ssid;
            }

            set
            {
                ssid = value;
            }
        }
        public string Ip
        {
            get
            {
                return ip;
            }

            set
            {
                ip = value;
            }
        }
        public string LastSeen
        {
            get
            {
                return lastSeen;
            }

            set
            {
                lastSeen = value;
            }
        }
        public string ApID
        {
            get
            {
                return apID;
            }

            set
            {
                apID = value;
            }
        }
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


        /// <summary>
        ///     Default Constructor
        /// </summary>
        public AstaroWlanInfo()
        {
        }

        /// <summary>
        /// Set when the access point is on the user's ignore list.
        /// </summary>
        public bool IsIgnored { get; set; }
    }
}
