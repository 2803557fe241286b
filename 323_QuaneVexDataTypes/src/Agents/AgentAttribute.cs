using System;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.DataTypes.Agents {
    /// <summary>
    /// Marks an agent class: its display name, its type id (a GUID string) and whether it is active.
    /// AgentFactory copies Name, Author, CreateDate, Version and AgentType onto the created agent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class AgentAttribute : Attribute {
        public AgentAttribute(string name, string agentType, bool active) {
            Name = name;
            AgentType = agentType;
            Active = active;
        }

        public string Name { get; }
        public string AgentType { get; }
        public bool Active { get; }
        public string Author { get; set; }
        public string Version { get; set; }
        public string CreateDate { get; set; }
        public string Category { get; set; }
        public OS OS { get; set; }
    }
}
