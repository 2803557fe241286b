using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.ProxmoxBackupAgent
{
    /// <summary>
    /// The reading half of the Proxmox API calls: the cluster's nodes (GET nodes) and a node's
    /// vzdump task list (GET nodes/{node}/tasks?typefilter=vzdump), both answered as {"data": [...]}.
    /// </summary>
    public partial class ProxMoxFuncs
    {
        /// <summary>The nodes keyed by node name; an answer without data gives an empty dictionary.</summary>
        public Dictionary<string, BaseNode> getNodes(string ip, int port, string username, string tokenID, string apiToken)
        {
            var nodes = new Dictionary<string, BaseNode>();
            foreach (JToken n in (JObject.Parse(executeGETWebRequest(ip, port, username, tokenID, apiToken, "nodes"))["data"] as JArray) ?? new JArray())
            {
                string name = (string)n["node"] ?? string.Empty;
                nodes[name] = new BaseNode { ID = (string)n["id"] ?? string.Empty, Name = name, State = (string)n["status"] ?? "Unknown" };
            }
            return nodes;
        }

        /// <summary>
        /// The node's latest backup task, keyed by its node: the finished task (one with an endtime)
        /// that started last, or the last started one while none has finished. A list without tasks throws.
        /// </summary>
        private KeyValuePair<string, BackupTask> getBackupTask(string raw_json)
        {
            JToken t = ((JArray)JObject.Parse(raw_json)["data"])
                .OrderByDescending(x => x["endtime"] != null).ThenByDescending(x => (long?)x["starttime"] ?? 0).First();
            var task = new BackupTask { Node = (string)t["node"] ?? string.Empty, Status = (string)t["status"] ?? "Unknown" };
            if (t["endtime"] != null)
                task.EndTime = DateTimeOffset.FromUnixTimeSeconds((long)t["endtime"]).LocalDateTime;
            return new KeyValuePair<string, BackupTask>(task.Node, task);
        }
    }
}
