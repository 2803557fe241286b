/*
 * Wraps AgentvalueDB for one agent. The constructor opens the store under the agent name and sets
 * its Guid, the save, read and delete methods pass keys through unchanged, and a run marker is
 * stored under the GUID followed by "ran".
 */
using System;
using QuaneVex.Database;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.Helpers.Sensor
{
    public class SensorDB
    {

        private AgentvalueDB db;
        private string agentType = string.Empty;
        private string guid = string.Empty;

        public SensorDB(string defaultAgentName, string agentGUID)
        {
            this.guid = agentGUID;
            this.agentType = defaultAgentName;

            db = new AgentvalueDB(defaultAgentName);
            db.Guid = agentGUID;
        }

        public bool saveInDB(string key, string value)
        {
            return db.saveInDB(key, value);
        }

        public string readFromDB(string key)
        {
            return db.readDbColumn(key);
        }

        public bool deleteFromDB(string key)
        {
            return db.deleteInDB(key);
        }

        public bool checkIfSensorAlreadyRan()
        {
            bool retVal = false;
            // Any non-empty stored value counts as already ran, and setAlreadyRanFlag stores
            // "Yes". Example: GUID abc uses the key abcran.
            if (!string.IsNullOrEmpty(readFromDB(guid + "ran")))
            {
                retVal = true;
            }
            return retVal;
        }

        public bool setAlreadyRanFlag()
        {
            return saveInDB(guid + "ran", "Yes");
        }
    }
}
