/*
 * Groups a list of tickets with an integer sort index, which forms one bracket of tickets.
 */
using System.Collections.Generic;
namespace ErrorReportV2.Classes
{
    public class ConversationTabBracket
    {
        public List<FreshDeskTicket> ticketEntries { get; set; }
        public int sortIndex { get; set; }
    }    
}
