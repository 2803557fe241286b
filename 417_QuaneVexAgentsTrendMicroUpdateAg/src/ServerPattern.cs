/*
 * Holds a name, a schedule flag, a last-update time and a version as plain settable properties
 * with no checks. Strings start empty, the flag starts false and the time starts at
 * DateTime.MinValue, so a new instance has no null strings.
 */
using System;

namespace QuaneVex.Agents.TrendMicroUpdateAgent
{
    internal class ServerPattern
    {
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public bool EnableSchedule
        {
            get { return enableSchedule; }
            set { enableSchedule = value; }
        }

        public DateTime LastUpdate
        {
            get { return lastUpdate; }
            set { lastUpdate = value; }
        }

        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        private string name = string.Empty;
        private bool enableSchedule = false;
        private DateTime lastUpdate = DateTime.MinValue;
        private string version = string.Empty;

        public ServerPattern()
        {
        }
    }
}
