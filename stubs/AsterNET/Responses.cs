// Stand-in for AsterNET's responses and events (AsterNET.Manager.Response, AsterNET.Manager.Event, AsterNET.Manager).
using System;
using System.Collections.Generic;
using AsterNET.Manager.Event;

namespace AsterNET.Manager.Response
{
    /// <summary>The "Response:" packet that answers an action.</summary>
    public class ManagerResponse
    {
        public string Response { get; set; }
        public string Message { get; set; }

        /// <summary>Success, and Follows (the older form of a command's output), count as success.</summary>
        public bool IsSuccess()
        {
            return "Success".Equals(Response, StringComparison.OrdinalIgnoreCase) || "Follows".Equals(Response, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Answer of a CommandAction: the command's output, one entry per line.</summary>
    public class CommandResponse : ManagerResponse
    {
        public IList<string> Result { get; } = new List<string>();
    }
}

namespace AsterNET.Manager.Event
{
    public class ManagerEvent
    {
        /// <summary>The "Event:" name.</summary>
        public string Name { get; set; }
    }

    /// <summary>An event that belongs to the answer of an event-generating action.</summary>
    public class ResponseEvent : ManagerEvent
    {
    }

    public class PeerEntryEvent : ResponseEvent
    {
        public string ObjectName { get; set; }
        public string Status { get; set; }
    }
}

namespace AsterNET.Manager
{
    /// <summary>Answer of an event-generating action: its response and the events that followed.</summary>
    public class ResponseEvents
    {
        public Response.ManagerResponse Response { get; set; }
        public List<ResponseEvent> Events { get; } = new List<ResponseEvent>();
    }
}
