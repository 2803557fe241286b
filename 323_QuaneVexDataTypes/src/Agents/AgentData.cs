/*
 * Holds one agent's configuration as a value type: ids, type, description, owning container id,
 * repeat interval, pause fields kept as strings, and its settings.
 */
namespace QuaneVex.DataTypes.Agents{
    public struct AgentData{
        public string id;
        public string name;
        public string agentType;
        public string description;
        public string containerId;
        public int repeatInterval;
        public string pauseStart;
        public string pauseStop;
        public string pause;
        /// <summary>
        /// Arrays are reference types, so copies of this struct share one settings array, and
        /// element changes show in every copy.
        /// </summary>
        public AgentSetting[] agentSettings;
        
        public AgentData(string id, string name, string agentType, string description, string containerId, int repeatInterval, string pauseStart, string pauseStop, string pause, AgentSetting[] agentSettings){
            this.id = id;
            this.name = name;
            this.agentType = agentType;
            this.description = description;
            this.containerId = containerId;
            this.repeatInterval = repeatInterval;
            this.pauseStart = pauseStart;
            this.pauseStop = pauseStop;
            this.pause = pause;
            this.agentSettings = agentSettings;
        }
    }
}
