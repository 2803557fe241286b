/*
 * Builds JSON descriptions of agent configurations taken from the AgentFactory singleton. Each
 * getShadows overload fetches a list of AgentConfiguration and passes it to convertAll, which maps
 * each entry through convert into a JObject. One overload fetches every possible agent, and the
 * other fetches the predefined configurations for one agent type.
 */
using Newtonsoft.Json.Linq;
using QuaneVex.Agent;
using System.Collections.Generic;


namespace QuaneVex.Client.Container
{
    public class AgentShadowLoader
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(AgentShadowLoader));

        public AgentShadowLoader()
        {

        }

        public JArray getShadows()
        {
            log4.Info("collect shadow agents");
            List<AgentConfiguration> configs = AgentFactory.Instance.getPossibleAgents();
            log4.Info("finished collect shadow agents");
            return convertAll(configs);
        }

        public JArray getShadows(string agentType)
        {
            log4.InfoFormat("collect shadow agents by agentType {0}", agentType);
            List<AgentConfiguration> configs = AgentFactory.Instance.getPredefinedConfigurations(agentType);
            log4.InfoFormat("finished collect shadow agents by agentType {0}", agentType);
            return convertAll(configs);
        }

        /// <summary>
        /// An empty list yields an empty JArray, and the order of the configurations is kept.
        /// </summary>
        private JArray convertAll(List<AgentConfiguration> configs)
        {
            JArray shadows = new JArray();
            foreach (AgentConfiguration config in configs)
            {
                shadows.Add(convert(config));
            }
            return shadows;
        }

        private JObject convert(AgentConfiguration config)
        {
            JObject shadow = new JObject();
            shadow.Add("agentType", config.AgentType);
            shadow.Add("name", config.Name);
            shadow.Add("intervall", config.Intervall);
            JArray settings = new JArray();
            // Settings become an array of objects with key and value properties, in dictionary
            // enumeration order, rather than a single JSON object.
            foreach (string key in config.Settings.Keys)
            {
                JObject kvp = new JObject();
                kvp.Add("key", key);
                kvp.Add("value", config.Settings[key]);
                settings.Add(kvp);
            }
            shadow.Add("settings", settings);
            return shadow;
        }


    }
}
