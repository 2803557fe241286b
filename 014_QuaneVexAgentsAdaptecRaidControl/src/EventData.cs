/*
 * Stores one event's message text, the time it was written and whether it is a cache error. All
 * three are plain properties.
 */
using System;

namespace QuaneVex.Agents.AdaptecRaidControllerAgent
{
    class EventData
    {
        private string fullMsg = String.Empty;
        /// <summary>
        /// DateTime.MinValue is the default until a time is assigned.
        /// </summary>
        private DateTime eventWritten = DateTime.MinValue;
        private bool isCacheError = false;

        public string FullMsg
        {
            get { return fullMsg; }
            set { fullMsg = value; }
        }

        public DateTime EventWritten
        {
            get { return eventWritten; }
            set { eventWritten = value; }
        }

        public bool IsCacheError
        {
            get { return isCacheError; }
            set { isCacheError = value; }
        }

    }
}
