/*
 * Turns a JSON array of agent descriptions into AgentData objects. Missing fields become empty
 * strings, and a missing interval becomes 30. Each agent's settings object becomes an array of
 * AgentSetting pairs. Any value that starts with Enigma2.FLAG is decrypted through the Enigma2
 * instance passed to the constructor before it is stored.
 */
using System;
using System.Collections.Generic;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container
{
    public class AgentLoader : IDisposable
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AgentLoader));

        private Enigma2 enigma2;

        public AgentLoader(Enigma2 enigma)
        {
            this.enigma2 = enigma;
            log4.Info("finished create AgentLoader");
        }

        /// <summary>
        /// The foreach casts every element of jAgents to JObject, so each element must be one. The
        /// returned list keeps the input order, with one AgentData per element.
        /// </summary>
        public List<AgentData> parseContainerSettings(JArray jAgents)
        {
            List<AgentData> result = new List<AgentData>();

            foreach (JObject jAgent in jAgents)
            {
                AgentData data = new AgentData();
                data.id = JsonTools.getString(jAgent, "id", string.Empty);
                data.name = JsonTools.getString(jAgent, "name", string.Empty);
                data.agentType = JsonTools.getString(jAgent, "agentTypeName", string.Empty);
                data.containerId = JsonTools.getString(jAgent, "parentId", string.Empty);
                data.repeatInterval = JsonTools.getInt(jAgent, "interval", 30);
                data.pause = JsonTools.getString(jAgent, "pause", string.Empty);

                // now parse agent settings - agent types are not used here
                List<AgentSetting> settings = new List<AgentSetting>();
                // Each agent needs a settings object, because the cast and the Properties() call
                // below run on whatever this key holds, with no fallback.
                JObject jSettings = (JObject)jAgent["settings"];
                foreach (JProperty p in jSettings.Properties())
                {
                    string key = p.Name;
                    string value = JsonTools.getString(jSettings, key, string.Empty);
                    if (string.IsNullOrEmpty(value))
                    {
                        // Turning a null result into an empty string keeps the StartsWith check
                        // below from running on null.
                        value = string.Empty;
                    }

                    if (value.StartsWith(Enigma2.FLAG))
                    {
                        try
                        {
                            value = this.enigma2.decrypt(value);
                        }
                        catch (Exception ex)
                        {
                            // On a decryption error the setting keeps its still-encrypted value,
                            // and parsing goes on with the next key.
                            log4.Error("can not decrypt password of " + key, ex);
                        }
                    }

                    settings.Add(new AgentSetting(key, value));
                }

                data.agentSettings = settings.ToArray();
                result.Add(data);
            }

            return result;
        }

        public void Dispose()
        {
        }
    }
}
