/*
 * Extracts an event ID from an event-log instance ID by keeping only its low 16 bits.
 */
using System;

namespace QuaneVex.Agent.Common.OSInformation
{
    public class Eventlog
    {
        private Eventlog()
        {

        }

        public static Int64 GetEventID(Int64 instanceID)
        {
            return instanceID & 65535;
        }

    }
}
