/*
 * Status record for one agent: two ids, first and last dates kept as strings, a boolean state, a
 * message, a hint count and a resolved flag.
 */
namespace QuaneVex.API.Data
{
    public class AgentState
    {
        public string sId { get; set; }
        public string aId { get; set; }
        public string date { get; set; }
        public string lastDate { get; set; }
        public bool state { get; set; }
        public string message { get; set; }
        public int hintCount { get; set; }
        public bool resolved { get; set; }
    }
}
