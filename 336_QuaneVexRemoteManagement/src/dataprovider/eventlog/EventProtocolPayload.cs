/*
 * One node of the event log tree: a root, folder or protocol, with its children keyed by name or
 * display name. For protocols it also holds size and event counts, and for channel logs an
 * optional provider-based name.
 */
using System.Collections.Generic;

namespace QuaneVex.RemoteManagement.DataProvider.eventlog
{
    public class EventProtocolPayload
    {
        public string Name
        {
            get;
            set;
        }

        public string DisplayName
        {
            get;
            set;
        }
        /// <summary>
        /// -1 marks a count or size that was never read; folders and roots keep -1.
        /// </summary>
        public long EventCount
        {
            get;
            set;
        } = -1;
        public long EventFilteredCount
        {
            get;
            set;
        } = -1;
        public long SizeBytes
        {
            get;
            set;
        } = -1;
        public string MetaProtocolName
        {
            get;
            set;
        }
        public EventType Type
        {
            get;
            set;
        }
        public Dictionary<string, EventProtocolPayload> Children
        {
            get;
            set;
        } = new Dictionary<string, EventProtocolPayload>();
    }
}
