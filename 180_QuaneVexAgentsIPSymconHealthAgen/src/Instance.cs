/*
 * Holds one server instance's ID, status code, module name and display name as strings. These are
 * filled from the per-instance JSON reply (shape shown below) and from a separate name lookup.
 */
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.IPSymconHealthAgent
{
    /*
     * {
     *  "InstanceID":23223,
     *  "InstanceStatus":102,
     *  "NextInstanceStatus":0,
     *  "StatusInfo":"Ok",
     *  "ModuleInfo":
     *  {
     *    "ModuleID":"{F6BA53E4-DFD1-4067-B8A4-94C763D55B07}",
     *    "ModuleName":"WebServerData splitter",
     *    "ModuleType":2,
     *    "UpdateURL":""
     *    },
     *    "ConnectionID":0,
     *    "ConnectionLost":true,
     *    "Info":
     *    {
     *       "MemoryUsage":32768,
     *       "CreatedAttachedIDs":[],
     *       "CreatedItems":[],
     *       "CreatedMessages":[]
     *    }
     * }   
     */
    public class Instance
    {
        private string id = string.Empty;
        private string name = string.Empty;
        /// <summary>
        /// Until parseJsonData runs the state is "300", and the health checks treat any value other
        /// than 102 or 104 as failed.
        /// </summary>
        private string state = "300";
        private string displayName = string.Empty;

        public string Id { get => id; set => id = value; }
        public string Name { get => name; set => name = value; }
        public string State { get => state; set => state = value; }
        public string DisplayName { get => displayName; set => displayName = value; }

        public void parseJsonData(JObject obj)
        {
            // Values are converted to text, so InstanceID 23223 becomes "23223", matching
            // dictionary keys and configured IDs. A missing field makes this throw.
            this.id = ((JValue)obj["InstanceID"]).Value.ToString();
            this.state = ((JValue)obj["InstanceStatus"]).Value.ToString();
            this.name = ((JValue)obj["ModuleInfo"]["ModuleName"]).Value.ToString();
        }

        public void addDisplayName(string name)
        {
            this.displayName = name;
        }
    }
}
