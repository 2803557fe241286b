using System;

namespace QuaneVex.Agents.PopBeamerCheckAgent
{
    /// <summary>
    /// Klasse die einen Eintrag der Verbindungen abbilden
    /// </summary>
    class ConnectionEntry
    {
        private string hostName;
        /// <summary>
        /// True after an open line, false after a close line; only open entries older than the
        /// minimum check time are reported.
        /// </summary>
        private bool connectionOpen;
        /// <summary>
        /// Key in the connection dictionary; stays null for entries created by the state-only
        /// constructor.
        /// </summary>
        private string connectionID;
        /// <summary>
        /// Stays MinValue when built from a close line, so the age of such an entry is always huge
        /// but it is never reported because it is closed.
        /// </summary>
        private DateTime establishingTime = DateTime.MinValue;

        public DateTime EstablishingTime
        {
            get { return establishingTime; }
            set { establishingTime = value; }
        }
		
        public string ConnectionID
        {
            get { return connectionID; }
            set { connectionID = value; }
        }

        public bool ConnectionOpen
        {
            get { return connectionOpen; }
            set { connectionOpen = value; }
        }

        public string HostName
        {
            get { return hostName; }
            set { hostName = value; }
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="idString">ID der Verbindung</param>
        /// <param name="hostname">Name des Hosts</param>
        /// <param name="state">Status der Verbindung</param>
        /// <param name="establishingTime">Zeitpunkt des Verbindungsaufbaus</param>
        public ConnectionEntry(string idString, string hostname, bool state,DateTime establishingTime)
        {
            this.connectionID = idString;
            this.hostName = hostname;
            this.connectionOpen = state;
            this.establishingTime = establishingTime;
        }
        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="state">Status der Verbindung</param>
        public ConnectionEntry(bool state)
        {
            // Used when a close line arrives before its open line; host, id and time stay unset
            // until a later open line fills them.
            this.connectionOpen = state;
        }

    }
}
