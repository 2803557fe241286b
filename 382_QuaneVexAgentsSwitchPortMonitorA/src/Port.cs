/*
 * Keeps one port's last in/out counter readings, the time they were taken and the port's key, so
 * the next check can measure usage from the change. Counters of -1 or a LastCheck of
 * DateTime.MinValue mean there is no reading yet, and they make the check take a new baseline.
 */
using System;

namespace QuaneVex.Agents.SwitchPortMonitorAgent
{
    class Port
    {
        private string portName = string.Empty;
        private DateTime lastCheck = DateTime.MinValue;
        private long lastBandwithIn = -1;
        private long lastBandwithOut = -1;

        public DateTime LastCheck
        {
            get { return lastCheck; }
            set { lastCheck = value; }
        }

        public long LastBandwithIn
        {
            get { return lastBandwithIn; }
            set { lastBandwithIn = value; }
        }

        public long LastBandwithOut
        {
            get { return lastBandwithOut; }
            set { lastBandwithOut = value; }
        }

        public string PortName
        {
            get { return portName; }
            set { portName = value; }
        }

    }
}
