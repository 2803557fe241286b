/*
 * Holds one counted error line from the log: its timestamp, the four-character id taken from the
 * line, the error number, the message text and a list of kbEntries codes. The log analysis creates
 * it with the default constructor, sets all five properties through their setters and keeps up to
 * ten of them in a queue.
 */
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.PopBeamerCheckAgent
{
    /// <summary>
    /// Klasse die einen Eintrag der Logdatei abbilden
    /// </summary>
    class LogEntry
    {
        private string message;
        private string errorNr;
        private string idString;
        private DateTime entryDate;
        private List<string> kbEntries;

        public List<string> KbEntries
        {
            get { return kbEntries; }
            set { kbEntries = value; }
        }

        public DateTime EntryDate
        {
            get { return entryDate; }
            set { entryDate = value; }
        }

        public string IdString
        {
            get { return idString; }
            set { idString = value; }
        }

        public string ErrorNr
        {
            get { return errorNr; }
            set { errorNr = value; }
        }

        public string Message
        {
            get { return message; }
            set { message = value; }
        }
        /// <summary>
        /// Standard-Konstruktor
        /// </summary>
        public LogEntry()
        {
        }


    }
}
