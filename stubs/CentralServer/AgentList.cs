// Stand-in for a host program: part of the central server stand-in (stubs/CentralServer), not of the product.
// Reads the agent list the user writes (a JSON array) and shapes it the way the client's AgentLoader reads it.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Stubs.CentralServer
{
    public sealed class AgentList
    {
        private readonly string path;

        public AgentList(string path)
        {
            this.path = path;
        }

        public string Path => path;

        /// <summary>
        /// The agents of the file for one container, read anew on each call so that edits apply.
        /// Each entry keeps agentTypeName, id, name, interval and settings; parentId is the asking container,
        /// pause is the entry's own or "[]", and settings values are turned into strings (AgentLoader reads strings).
        /// </summary>
        public JArray ForContainer(string containerId)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new FileNotFoundException($"agent list file not found: {path}", path);
            }
            // Comments are allowed in the file.
            JToken root = JToken.Parse(File.ReadAllText(path), new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
            if (root is not JArray entries)
            {
                throw new InvalidDataException($"the agent list file must hold a JSON array: {path}");
            }

            var result = new JArray();
            foreach (JToken token in entries)
            {
                if (token is not JObject entry)
                {
                    throw new InvalidDataException("each agent entry must be a JSON object");
                }
                foreach (string required in new[] { "agentTypeName", "id" })
                {
                    if (string.IsNullOrEmpty((string)entry[required]))
                    {
                        throw new InvalidDataException($"an agent entry lacks '{required}'");
                    }
                }
                var settings = new JObject();
                if (entry["settings"] is JObject given)
                {
                    foreach (JProperty p in given.Properties())
                    {
                        settings[p.Name] = p.Value.Type == JTokenType.Null ? "" :
                            p.Value.Type == JTokenType.String ? (string)p.Value :
                            p.Value.Type == JTokenType.Boolean ? ((bool)p.Value ? "true" : "false") :
                            p.Value.ToString(Newtonsoft.Json.Formatting.None);
                    }
                }
                result.Add(new JObject
                {
                    ["id"] = (string)entry["id"],
                    ["name"] = (string)entry["name"] ?? (string)entry["id"],
                    ["agentTypeName"] = (string)entry["agentTypeName"],
                    ["parentId"] = containerId,
                    ["interval"] = entry["interval"] ?? 30,
                    ["pause"] = entry["pause"] is JArray pause ? pause.ToString(Newtonsoft.Json.Formatting.None)
                              : (string)entry["pause"] ?? "[]",
                    ["settings"] = settings,
                });
            }
            return result;
        }

        public JObject Agent(string containerId, string agentId)
        {
            return ForContainer(containerId).OfType<JObject>().FirstOrDefault(a => (string)a["id"] == agentId);
        }
    }
}
