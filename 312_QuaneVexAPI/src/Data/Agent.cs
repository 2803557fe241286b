/*
 * Agent record with ids, a name, a type string and settings text, which Sensors fills with
 * serialized JSON.
 */
namespace QuaneVex.API.Data
{
    public class Agent
    {
        public string id { get; set; }
        public string parentId { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string settings { get; set; }
    }
}
