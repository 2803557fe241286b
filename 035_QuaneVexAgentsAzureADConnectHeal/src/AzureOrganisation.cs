/*
 * Holds the organisation fields read from Graph. The defaults (empty name, sync disabled, dates at
 * MinValue) stand for values that are absent or null in the response.
 */
using System;

namespace QuaneVex.Agents.AzureADConnectHealthAgent
{
    public class AzureOrganisation
    {
        private string name = String.Empty;
        /// <summary>
        /// The check reads MinValue in either date as "never synced" and records no day count for
        /// it.
        /// </summary>
        private DateTime lastDirSync = DateTime.MinValue;
        private DateTime lastPWSync = DateTime.MinValue;
        private bool syncEnabled = false;

        public String Name
        {
            get { return name; }
            set { name = value; }
        }
        public DateTime LastDirSync
        {
            get { return lastDirSync; }
            set { lastDirSync = value; }
        }
        public DateTime LastPWSync
        {
            get { return lastPWSync; }
            set { lastPWSync = value; }
        }
        public bool SyncEnabled
        {
            get { return syncEnabled; }
            set { syncEnabled = value; }
        }
    }
}
