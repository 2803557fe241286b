/*
 * Holds the warranty date, booked-service flag and verification timestamp for one machine, and is
 * JSON-serialized as the cache entry. DateTime.MinValue marks a date as not set.
 */
using QuaneVex.Agent.Common.WMI;
using System;
using System.Management;

namespace QuaneVex.Agents.Helpers.Misavia {
    public class MisaviaData {
        /// <summary>
        /// A MinValue here after loading means no warranty line was parsed.
        /// </summary>
        private DateTime warrantyDate = DateTime.MinValue;
        private bool bookedService = false;
        private DateTime timeStamp = DateTime.MinValue;

        public DateTime WarrantyDate {
            get { return warrantyDate; }
            set { warrantyDate = value; }
        }

        public bool BookedService {
            get { return bookedService; }
            set { bookedService = value; }
        }

        /// <summary>
        /// Timestamp of verification at misavia website
        /// </summary>
        public DateTime TimeStamp {
            get { return timeStamp; }
            set { timeStamp = value; }
        }
    }
}
