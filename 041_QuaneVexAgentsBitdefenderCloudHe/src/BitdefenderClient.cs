/*
 * Holds one managed computer from the detailed computer list as four strings: name, IP, update
 * status and last-seen text, each starting empty. BitdefenderCloudFuncs fills it from fixed cell
 * positions and groups instances by name to find machines whose update status is not accepted.
 */
using System;

namespace QuaneVex.Agents.BitdefenderCloudHealthAgent
{
    class BitdefenderClient
    {
        private String name = String.Empty;
        private String ip = String.Empty;
        private String updateStatus = String.Empty;
        private String lastSeen = String.Empty;

        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        public String Ip
        {
            get { return ip; }
            set { ip = value; }
        }

        public String UpdateStatus
        {
            get { return updateStatus; }
            set { updateStatus = value; }
        }

        public String LastSeen
        {
            get { return lastSeen; }
            set { lastSeen = value; }
        }

        public BitdefenderClient()
        { }
    }
}
