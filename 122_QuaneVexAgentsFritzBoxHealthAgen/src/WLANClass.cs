/*
 * Two plain data holders: one for a wireless network's name, on/off flag and status text, one for
 * a VoIP line's username, registrar, phone name and outgoing number.
 */
using System;

namespace QuaneVex.Agents.FritzBoxHealthAgent
{
    public class WLANData
    {
        public String Ssid
        {
            set { ssid = value; }
            get { return this.ssid; }
        }
        bool enabled = false;
        public bool Enabled
        {
            set { enabled = value; }
            get { return this.enabled; }
        }
        public String Status
        {
            set { status = value; }
            get { return this.status; }
        }
        /// <summary>
        /// Backing fields start empty, so Ssid and Status read as an empty string until set;
        /// assigning null is not blocked.
        /// </summary>
        string ssid = string.Empty;
        string status = string.Empty;
    }

    public class VOIPData
    {
        public String Username
        {
            set { username = value; }
            get { return this.username; }
        }
        public String Registrar
        {
            set { registrar = value; }
            get { return this.registrar; }
        }
        public String PhoneName
        {
            set { phoneName = value; }
            get { return this.phoneName; }
        }
        public String OutgoingNumber
        {
            set { outgoingNumber = value; }
            get { return this.outgoingNumber; }
        }
        /// <summary>
        /// Same defaults as in WLANData: each string starts empty.
        /// </summary>
        string username = string.Empty;
        string registrar = string.Empty;
        string phoneName = string.Empty;
        string outgoingNumber = string.Empty;
    }
}
