/*
 * Carries one SIP peer as read from the peer listing events: a name plus the raw status text, used
 * to build the selectable peer list. Like the channel class, it declares no Equals, so lookups
 * compare references.
 */
using System;

namespace QuaneVex.Agents.AsteriskHealthAgent
{
    class SIPPeer
    {
        private string name = String.Empty;
        private string status = String.Empty;
        /// <summary>
        /// Starts at -1 to mark that no latency has been set.
        /// </summary>
        private int millisecondsLatency = -1;

        public SIPPeer()
        {}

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

        public int MillisecondsLatency
        {
            get
            {
                return millisecondsLatency;
            }
            set
            {
                millisecondsLatency = value;
            }
        }
    }
}
