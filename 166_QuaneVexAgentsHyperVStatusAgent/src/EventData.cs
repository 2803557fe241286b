/*
 * Plain data holder for one event's message, write time, source and help link; each property reads
 * and writes its own private field, with no checks or logic.
 */
using System;

namespace QuaneVex.Agents.HyperVStatusAgent
{
    class EventData
    {
        /// <summary>
        /// Strings start empty, so unset text reads as "" rather than null; the setters still
        /// accept null.
        /// </summary>
        private string fullMsg = string.Empty;
        public string FullMsg
        {
            get { return fullMsg; }
            set { fullMsg = value; }
        }

        /// <summary>
        /// An instance whose time is never assigned reports DateTime.MinValue.
        /// </summary>
        private DateTime eventWritten = DateTime.MinValue;
        public DateTime EventWritten
        {
            get { return eventWritten; }
            set { eventWritten = value; }
        }

        private string source = string.Empty;
        public string Source
        {
            get { return source; }
            set { source = value; }
        }

        private string helpURL = string.Empty;
        public string HelpURL
        {
            get { return helpURL; }
            set { helpURL = value; }
        }
    }
}
