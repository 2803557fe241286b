/*
 * Response for the event log commands: tree requests fill the two roots, event requests fill
 * currentProtocol and Events, and ToJson serializes every public property, nulls included, through
 * Json.NET.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace QuaneVex.RemoteManagement.DataProvider.eventlog
{
    class EventResponsePayload : IResponsePayload
    {
        public ResultPayload Result{ get; set; } = new ResultPayload();
        //LIST_EVENTLOG_TREE
        public EventProtocolPayload winProtocol { get; set; }
        public EventProtocolPayload appAndServiceProtocol { get; set; }

        //LIST_EVENT
        public EventProtocolPayload currentProtocol { get; set; }
        public List<EventPayload> Events { get; set; }



        public JObject ToJson()
        {
            return JObject.FromObject(this);

        }
    }
}
