using System;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.DataTypes.Events
{
    /// <summary>
    /// Carries the name, agent attribute and directory of a plugin that has just been loaded.
    /// </summary>
    public class PluginLoadedEventArgs : EventArgs
    {
        /// <summary>
        /// eventArgsConstructor
        /// </summary>
        /// <param name="name">the name of the plugin</param>
        /// <param name="agent">the agent attribute of this plugin</param>
        /// <param name="dir">the directory of the plugin</param>
        public PluginLoadedEventArgs(string name, AgentAttribute agent, string dir)
        {
            // Values are stored as given, without null checks.
            this.name = name;
            this.agent = agent;
            this.dir = dir;
        }

        /// <summary>
        /// plugin name
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// plugin type
        /// </summary>
        public string Type
        {
            // Type is not set by the constructor; it stays null until a caller assigns it.
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// plugin directory
        /// </summary>
        public string Dir
        {
            get { return dir; }
            set { dir = value; }
        }

        /// <summary>
        /// pluginAttribute
        /// </summary>
        public AgentAttribute Agent
        {
            get { return agent; }
            set { agent = value; }
        }

        private string dir;
        private string name;
        private string type;
        private AgentAttribute agent;
    }
}
