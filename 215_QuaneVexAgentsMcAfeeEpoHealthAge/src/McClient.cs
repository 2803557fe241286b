/*
 * Plain data holder for one client's name, version, tags, last update time and server flag, with a
 * property over each field and no logic.
 */
using System;

namespace QuaneVex.Agents.McAfeeEpoHealthAgent
{
    class McClient
    {
        /// <summary>
        /// Unset, this holds default(DateTime), which is DateTime.MinValue.
        /// </summary>
        private DateTime lastUpdate;
        public DateTime LastUpdate
        {
            get { return lastUpdate; }
            set { lastUpdate = value; }
        }

        /// <summary>
        /// The string fields start as empty strings, so an unset property reads as "" rather than
        /// null.
        /// </summary>
        private string version = String.Empty;
        public string Version
        {
            get { return version; }
            set { version = value; }
        }
        private string tags = String.Empty;
        public string Tags
        {
            get { return tags; }
            set { tags = value; }
        }
        private bool isServer;
        public bool IsServer
        {
            get { return isServer; }
            set { isServer = value; }
        }
        private string name = String.Empty;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
    }
}
