using System.Collections.Generic;

namespace QuaneVex.Agent
{
    /// <summary>
    /// A predefined configuration ("shadow") that an agent offers: its type, a display name, the
    /// interval in minutes and the settings. AgentShadowLoader sends AgentType, Name, Intervall and
    /// Settings.
    /// </summary>
    public class AgentConfiguration
    {
        public AgentConfiguration(string agentType, string name, int interval)
        {
            AgentType = agentType;
            Name = name;
            Intervall = interval;
        }

        public string AgentType { get; set; }
        public string Name { get; set; }
        public int Intervall { get; set; }
        public string Description { get; set; }
        public bool isChecked { get; set; }
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();

        /// <summary>A later value under the same key replaces the earlier one.</summary>
        public void addSetting(string key, string value)
        {
            Settings[key] = value;
        }
    }
}
