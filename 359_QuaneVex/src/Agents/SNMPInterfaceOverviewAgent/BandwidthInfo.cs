/*
 * A plain holder for the last inbound and outbound values and the time of the last check, with no
 * logic beyond its get and set properties.
 */
using System;

namespace Agents.SNMPInterfaceOverviewAgent
{
    internal class BandwidthInfo
    {
        /// <summary>
        /// Both values start at -1 and LastCheck starts at DateTime.MinValue until a caller sets
        /// them, so a caller can tell a stored reading from an unset one.
        /// </summary>
        private long lastValueIN = -1;
        private long lastValueOUT = -1;
        private DateTime lastCheck = DateTime.MinValue;

        public BandwidthInfo()
        {
        }

        public long LastValueIN
        {
            get
            {
                return lastValueIN;
            }
            set
            {
                lastValueIN = value;
            }
        }

        public long LastValueOUT
        {
            get
            {
                return lastValueOUT;
            }
            set
            {
                lastValueOUT = value;
            }
        }

        public DateTime LastCheck
        {
            get
            {
                return lastCheck;
            }
            set
            {
                lastCheck = value;
            }
        }
    }
}
