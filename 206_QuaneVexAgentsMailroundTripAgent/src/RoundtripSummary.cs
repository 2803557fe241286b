/*
 * Holds a server name and four timestamps for one roundtrip, a sent and a received time on each of
 * two sides; it only stores these values and computes nothing from them.
 */
using System;

namespace QuaneVex.Agents.MailroundTripAgent
{
    public class RoundtripSummary
    {
        /// <summary>
        /// Starts as an empty string, not null, until the setter is called.
        /// </summary>
        private string seServer = string.Empty;
        /// <summary>
        /// Each timestamp starts at DateTime.MinValue, so that value marks a time that was never
        /// set.
        /// </summary>
        private DateTime sentTimeCustomer = DateTime.MinValue;
        private DateTime receivedTimeCustomer = DateTime.MinValue;
        private DateTime sentTimeQuaneVex = DateTime.MinValue;
        private DateTime receivedTimeQuaneVex = DateTime.MinValue;

        public string SeServer
        {
            get => seServer;
            set => seServer = value;
        }
        public DateTime SentTimeCustomer
        {
            get => sentTimeCustomer;
            set => sentTimeCustomer = value;
        }
        public DateTime ReceivedTimeCustomer
        {
            get => receivedTimeCustomer;
            set => receivedTimeCustomer = value;
        }
        public DateTime SentTimeQuaneVex
        {
            get => sentTimeQuaneVex;
            set => sentTimeQuaneVex = value;
        }
        public DateTime ReceivedTimeQuaneVex
        {
            get => receivedTimeQuaneVex;
            set => receivedTimeQuaneVex = value;
        }

    }
}
