/*
 * Collects the overall wireless state: a list of connected entries of type AstaroWlanInfo2, a list
 * of disconnected AstaroWlanInfo entries, a last update time, an int status and a list of ignored
 * entries.
 */
using System;
using System.Collections.Generic;
namespace QuaneVex.Agents.SophosUTMPerformanceAgent{

   

    public class AstaroWlanStatus
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them at once. The setters
        /// replace the whole list and accept null.
        /// </summary>
        List<AstaroWlanInfo2> connected = new List<AstaroWlanInfo2>();
        List<AstaroWlanInfo> disconnected = new List<AstaroWlanInfo>();
        /// <summary>
        /// Stays at DateTime.MinValue until assigned, which marks a status that has never been
        /// updated.
        /// </summary>
        DateTime lastUpdate = DateTime.MinValue;

        /// <summary>
        /// Defaults to 0. No mapping of status values exists in this class.
        /// </summary>
        private int status;

        public List<AstaroWlanInfo2> Connected
        {
            get
            {
                return connected;
            }

            set
            {
                connected = value;
            }
        }

        public List<AstaroWlanInfo> Disconnected
        {
            get
            {
                return disconnected;
            }

            set
            {
                disconnected = value;
            }
        }

        public DateTime LastUpdate
        {
            get
            {
                return lastUpdate;
            }

            set
            {
                lastUpdate = value;
            }
        }

        public int Status
        {
            get
            {
                return status;
            }

            set
            {
                status = value;
            }
        }

        /// <summary>
        ///     Default Constructor
        /// </summary>
        public AstaroWlanStatus()
        {
        }

        /// <summary>
        /// Access points on the ignore list, connected (AstaroWlanInfo2) and disconnected alike.
        /// </summary>
        public List<AstaroWlanInfo> IgnoredAP { get; set; } = new List<AstaroWlanInfo>();
    }

}
