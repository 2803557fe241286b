/*
 * Holds one detection result built by AlertManager: detection name and type, client IP and
 * workstation name, the event that raised or last refreshed it, readable evidence text and that
 * event's time.
 */
using System;

namespace QuaneVex.Agents.ADSecurityCheckAgent
{
    public class Alert
    {
        public string name;
        public string ip;
        public string hostname;
        public HostEvent last_event;
        public string event_id;
        public string details;
        /// <summary>
        /// AlertManager always passes the same string as name; with hostname, or ip when hostname
        /// is empty, it decides which existing alert InsertAlert merges into.
        /// </summary>
        public string type;
        public DateTime created;

        public Alert(
            string name,
            string ip,
            string hostname,
            HostEvent last_event,
            string event_id,
            string details,
            string type,
            DateTime created)
        {
            this.name = name;
            this.ip = ip;
            this.hostname = hostname;
            this.last_event = last_event;
            this.event_id = event_id;
            this.details = details;
            this.type = type;
            this.created = created;
        }
    }
}
