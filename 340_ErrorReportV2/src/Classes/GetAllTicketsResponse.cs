/*
 * Wraps ticket lists. TicketEntryBrace pairs the tickets with the connection result of the request
 * that fetched them. GetAllTicketsResponse holds the list under the key "tickets".
 */
using System.Collections.Generic;

namespace ErrorReportV2.Classes
{
    public class TicketEntryBrace
    {
        public List<FreshDeskTicket> ticketEntries { get; set; }
        public ConnectionTyp apiAnswer { get; set; }
    }
    public class GetAllTicketsResponse
    {
        public List<FreshDeskTicket> tickets { get; set; }
    }
}
