/*
 * Defines request and result shapes for a FAQ lookup: the text the user typed goes in, and a link
 * with its display text comes out.
 */
using Newtonsoft.Json;

namespace ErrorReportV2.Classes
{
    public class TicketFAQInput
    {
        public string userInput { get; set; }
    }

    public class TicketFAQResult
    {
        public string url { get; set; }
        public string displayText { get; set; }
    }
}
