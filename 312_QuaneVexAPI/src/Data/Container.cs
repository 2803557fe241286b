/*
 * Container record holding its own id and links to a parent and a customer, a name, a boolean
 * state with a message, shutdown and isServer flags, dates kept as plain strings, a worker string
 * and integer codes for status, type and subtype.
 */
namespace QuaneVex.API.Data
{
    public class Container
    {
        public string id { get; set; }
        public string parentId { get; set; }
        public string customerId { get; set; }
        public string name { get; set; }
        public bool state { get; set; }
        public string message { get; set; }
        public bool shutdown { get; set; }
        public bool isServer { get; set; }
        public int subtype { get; set; }
        public string date { get; set; }
        public string lastDate { get; set; }
        public string silencedUntil { get; set; }
        public string worker { get; set; }
        public int status { get; set; }
        public int type { get; set; }
    }
}
